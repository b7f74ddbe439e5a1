namespace Ixsarix.Pegasus.IO.VirtualFileSystem
{
    /// <summary>
    /// One file that holds a single compressed payload.
    /// </summary>
    public interface ISinglePackage
    {
        byte[] Decrypt(byte[] data);

        byte[] Encrypt(byte[] data);

        byte[] ReadFile(string fileName);

        void WriteFile(string fileName, byte[] data);
    }
}
