namespace Ixsarix.Pegasus.IO.Parser
{
    using System.Collections.Generic;

    /// <summary>
    /// Reads the news items of a launcher page, from a file or from its bytes.
    /// </summary>
    public interface ILauncherNewsParser
    {
        IEnumerable<LauncherNewsItem> Parse(string htmlContentFile);

        IEnumerable<LauncherNewsItem> Parse(byte[] stream);
    }
}
