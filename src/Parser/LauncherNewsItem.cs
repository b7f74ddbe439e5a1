/*
 * Holds one launcher news entry: its title, content, timestamp and the page's server patch level.
 */
namespace Ixsarix.Pegasus.IO.Parser
{
    using System;

    public class LauncherNewsItem
    {
        public int PatchLevel { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        public DateTime TimeStamp { get; set; }
    }
}
