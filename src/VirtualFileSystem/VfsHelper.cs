/*
 * Turns forward slashes into backslashes and adds a leading backslash when one is missing, so
 * "a/b.txt" and "\a\b.txt" both become "\a\b.txt".
 */
using System;

namespace Ixsarix.Pegasus.IO.VirtualFileSystem
{
    public static class VfsHelper
    {
        /// <summary>
        ///     Normalizes the path.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public static string NormalizePath(string path)
        {
            var normalizedPath = path.Replace("/", @"\");
            normalizedPath = !normalizedPath.StartsWith(@"\") ? $@"\{normalizedPath}" : normalizedPath;
            return normalizedPath;
        }
    }
}
