/*
 * Tails a console log file and raises OnChange with one ConsoleLogItem for each non-blank line of
 * newly appended text. The constructor subscribes to the inherited text notification, whose text
 * is split into lines that are parsed one by one.
 */
namespace Ixsarix.Pegasus.IO.Parser
{
    using System;
    using System.Globalization;
    using uneX.Hurricane.Extensions;
    using uneX.Hurricane.IO.Parser;
    
    public class ConsoleLogParser : TailParser, IConsoleLogParser
    {
        public delegate void Change(ConsoleLogItem consoleLogItem);

        public new event Change OnChange;

        public ConsoleLogParser(string fileName) : base(fileName)
        {
            base.OnChange += ConsoleLogParser_OnChange;
        }

        bool IConsoleLogParser.IsEnabled { get { return base.IsEnabled; } set { base.IsEnabled = value; } }

        private void ConsoleLogParser_OnChange(byte[] buffer, string text)
        {
            // Splitting on both CR and LF leaves an empty entry for each CRLF pair, and the blank
            // check skips it.
            foreach (var line in text.Split(Environment.NewLine.ToCharArray()))
            {
                if (!string.IsNullOrEmpty(line.Trim()))
                {
                    ParseLine(line);
                }
            }
        }

        private void ParseLine(string text)
        {
            try
            {
                var timeStampDateData = text.Extract(string.Empty, ">").Trim();
                var consoleLogItem = new ConsoleLogItem();
                consoleLogItem.TimeStamp = ConvertToDateTime(timeStampDateData);
                var channel = string.Empty;
                string writer;
                // More than two parts around "> " means a channel sits between the timestamp and
                // the writer. Otherwise the writer follows the timestamp directly.
                if (text.Split(new[] { "> " }, StringSplitOptions.RemoveEmptyEntries).Length > 2)
                {
                    channel = text.Extract($"{timeStampDateData} >", "> ").Trim();
                    writer = text.Extract($"{timeStampDateData} > {channel}> ", " : ").Trim();
                }
                else
                {
                    writer = text.Extract(timeStampDateData + " > ", " : ").Trim();
                }

                consoleLogItem.Channel = channel;
                consoleLogItem.Writer = writer;
                // A line with no writer counts as local only, and its text is everything after the
                // timestamp marker. Otherwise the text follows "writer : ".
                consoleLogItem.IsLocalOnly = string.IsNullOrEmpty(consoleLogItem.Writer);
                consoleLogItem.Text = consoleLogItem.IsLocalOnly ? text.Extract(timeStampDateData + " > ", string.Empty) :
                                                                   text.Extract(consoleLogItem.Writer + " : ", string.Empty);
                consoleLogItem.IsCommand = consoleLogItem.Text.StartsWith("/");

                if (OnChange != null && !string.IsNullOrEmpty(consoleLogItem.Text))
                {
                    OnChange(consoleLogItem);
                }
            }
            catch {}
        }

        private static DateTime ConvertToDateTime(string ixsarixTimeStamp)
        {
            // Example: "03-15-2010 22:30:00" parses as 15 March 2010, 22:30:00 under the invariant
            // culture.
            return DateTime.ParseExact(ixsarixTimeStamp, "MM-dd-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
