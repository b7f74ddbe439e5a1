/*
 * Holds one parsed console log line: its time, channel, writer and text, plus flags for lines
 * without a writer and for text starting with a slash.
 */
namespace Ixsarix.Pegasus.IO.Parser
{
    using System;

    public class ConsoleLogItem
    {
        public DateTime TimeStamp { get; set; }

        public string Channel { get; set; }
        public string Writer { get; set; }

        public string Text { get; set; }

        public bool IsLocalOnly { get; set; }
        public bool IsCommand { get; set; }
    }
}
