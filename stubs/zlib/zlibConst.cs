// Stands in for zlib.NET, which no registry here serves: only the constant that the library uses.
namespace zlib
{
    public static class zlibConst
    {
        public const int Z_DEFAULT_COMPRESSION = -1;
    }
}
