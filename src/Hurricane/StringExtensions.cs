namespace uneX.Hurricane.Extensions
{
    using System;

    /// <summary>
    /// Cuts pieces out of the lines of the game's logs and pages.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// The first characters of the value, or the whole value when it is shorter.
        /// </summary>
        public static string Left(this string value, int length)
        {
            return value.Length <= length ? value : value.Substring(0, length);
        }

        /// <summary>
        /// The text after the first start up to the next end, both ordinal and case-sensitive. An
        /// empty start means from the beginning and an empty end to the end of the value; a start
        /// or end that is not found gives string.Empty.
        /// </summary>
        public static string Extract(this string value, string start, string end)
        {
            var startIndex = 0;
            if (!string.IsNullOrEmpty(start))
            {
                startIndex = value.IndexOf(start, StringComparison.Ordinal);
                if (startIndex < 0)
                {
                    return string.Empty;
                }
                startIndex += start.Length;
            }

            if (string.IsNullOrEmpty(end))
            {
                return value.Substring(startIndex);
            }

            var endIndex = value.IndexOf(end, startIndex, StringComparison.Ordinal);
            return endIndex < 0 ? string.Empty : value.Substring(startIndex, endIndex - startIndex);
        }
    }
}
