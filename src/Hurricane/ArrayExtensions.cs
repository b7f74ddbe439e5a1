namespace uneX.Hurricane.Extensions
{
    using System;

    public static class ArrayExtensions
    {
        /// <summary>
        /// A copy of the new length: cut at the end, or filled up with default values.
        /// </summary>
        public static T[] Resize<T>(this T[] array, int newSize)
        {
            var resized = new T[newSize];
            Array.Copy(array, resized, Math.Min(array.Length, newSize));
            return resized;
        }
    }
}
