/*
 * Reads a launcher news HTML page, given as a file or as bytes, into a list of LauncherNewsItem.
 * The page is decoded and cut at each news headline div. From each part it takes the title, the
 * content with some tags turned into line breaks or removed, and the footer timestamp. The patch
 * level is read once from the server-version div and given to every item. Any failure during
 * parsing is rethrown as InvalidOperationException with the original as its inner exception.
 */
namespace Ixsarix.Pegasus.IO.Parser
{
    using System;
    using System.IO;
    using System.Text;
    using System.Collections.Generic;

    using uneX.Hurricane.Extensions;

    [Obsolete("This kind of page isn't existing anymore")]
    public class LauncherNewsParser : ILauncherNewsParser
    {
        public IEnumerable<LauncherNewsItem> Parse(string htmlContentFile)
        {
            // A missing file raises FileNotFoundException directly rather than the wrapped parse
            // error.
            if (!File.Exists(htmlContentFile)) { throw new FileNotFoundException(htmlContentFile); }
            return Parse(File.ReadAllBytes(htmlContentFile));
        }

        public IEnumerable<LauncherNewsItem> Parse(byte[] stream)
        {
            try
            {
                return ProcessingFile(stream);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Can't parse file, is this the correct format?", ex);
            }
        }

        private static IEnumerable<LauncherNewsItem> ProcessingFile(byte[] stream)
        {
            var tempNewsItemList = new List<LauncherNewsItem>();

            // Encoding.Default depends on the runtime and the machine's settings, so non-ASCII
            // text can decode differently between machines.
            var resultStreamAsString = Encoding.Default.GetString(stream);
            var parseString = resultStreamAsString.Extract("<div class='newshl'>", "</body>");
            // The split limit is the string's length, which is large enough never to cap the
            // count. The first part starts after the first headline div, and each later part
            // starts after a divider.
            var newsItem = parseString.Split(new[] { "</div><div class='newshl'>" }, parseString.Length, StringSplitOptions.None);

            // A patch level that is not an integer makes int.Parse throw, which Parse reports as
            // the wrapped error.
            var patchLevel = int.Parse(resultStreamAsString.Extract("<div>Server version: ", "</div>"));

            foreach (var newsItemSplit in newsItem)
            {
                var tempNewsItem = new LauncherNewsItem();

                var titleString = newsItemSplit.Extract(string.Empty, "</div>");
                // If the text before the first "</div>" is itself a div tag once line breaks are
                // dropped, the title is taken from inside the headline div instead.
                if (titleString.Replace("\r", string.Empty).Replace("\n", string.Empty).Trim().StartsWith("<div"))
                {
                    titleString = newsItemSplit.Extract("<div class='newshl'>", "</div>");
                }
                tempNewsItem.Title = titleString;

                var contentString = newsItemSplit.Extract("<div class='newstxt'>", "</div>");
                // "<br />" and "<p />" become line breaks, while "<p>", "<i>" and "<br>" are
                // dropped. Other tags remain in the content.
                contentString = contentString.Replace("<br />", Environment.NewLine);
                contentString = contentString.Replace("<p />", Environment.NewLine);
                contentString = contentString.Replace("<p>", string.Empty);
                contentString = contentString.Replace("<i>", string.Empty);
                contentString = contentString.Replace("<br>", string.Empty);


                tempNewsItem.Content = contentString;

                var timeStampString = newsItemSplit.Extract("<div class='newsfoot'>", string.Empty);
                if (timeStampString.Contains("</div>"))
                {
                    timeStampString = timeStampString.Extract(string.Empty, "</div>");
                }
                // A slash selects the English form, with the first field as the month. Otherwise
                // the fields are split on dots with the day first, so "15.03.2010 22:30" gives 15
                // March 2010, 22:30.
                tempNewsItem.TimeStamp = timeStampString.Contains("/") ? ConvertToDateTime(timeStampString, "/") : ConvertToDateTime(timeStampString, ".", false);

                tempNewsItem.PatchLevel = patchLevel;

                tempNewsItemList.Add(tempNewsItem);
            }

            return tempNewsItemList;
        }

        /// <summary>
        /// In the English form the first field goes to the month argument. For "03/15/2010 10:30pm"
        /// the result is 15 March, 22:30; a time without "am" or "pm" is kept as it is.
        /// </summary>
        private static DateTime ConvertToDateTime(string ixsarixTimeStamp, string separator = "-", bool isEnglish = true)
        {
            // Fields are cut at the separator. For "15.03.2010 22:30", day is "15" and month is
            // "03", and the year runs from after the second separator to the space.
            var day = ixsarixTimeStamp.Extract(string.Empty, separator);
            var month = ixsarixTimeStamp.Extract(day + separator, separator);
            // The year is read after both fields, since the month can stand in the day too, as in
            // "03/03/2010".
            var year = ixsarixTimeStamp.Extract(day + separator + month + separator, " ");

            var time = ixsarixTimeStamp.Extract(" ", string.Empty);
            var secondTimeStamp = time.Extract(string.Empty, ":");
            // The time after the first space splits at its colon into the hour text and the minute
            // text, so "10:30pm" gives "10" and "30pm".
            var millisecondTimeStamp = time.Extract(secondTimeStamp + ":", string.Empty);

            // With "pm" the hour is twelve later and with "am" 12 is 0, so "10:30pm" gives 22:30
            // and "12:15am" 0:15; the markers are then removed.
            var hour = int.Parse(secondTimeStamp);
            if (millisecondTimeStamp.Contains("am") || millisecondTimeStamp.Contains("pm"))
            {
                hour = hour % 12 + (millisecondTimeStamp.Contains("pm") ? 12 : 0);
            }
            millisecondTimeStamp = millisecondTimeStamp.Replace("pm", string.Empty).Replace("am", string.Empty);

            if (!isEnglish)
            {
                // Non-English stamps keep day and month in their written order, and seconds are
                // always 0.
                return new DateTime(int.Parse(year), int.Parse(month), int.Parse(day), hour, int.Parse(millisecondTimeStamp), 0);
            }
            return new DateTime(int.Parse(year), int.Parse(day), int.Parse(month), hour, int.Parse(millisecondTimeStamp), 0);
        }
    }
}
