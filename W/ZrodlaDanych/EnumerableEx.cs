using System;
using System.Collections.Generic;

namespace ZrodlaDanych
{
    /// <summary>
    /// Extends strings and arrays by allowing to break them into chunks
    /// </summary>
    public static class EnumerableEx
    {
        /// <summary>
        /// Breaks a string into chunks (substrings) with a certain length
        /// </summary>
        /// <param name="str">String to break into chunks</param>
        /// <param name="chunkLength">The chunk length</param>
        public static IEnumerable<string> SplitBy(this string str, int chunkLength)
        {
            // Empty input is rejected rather than producing no chunks.
            if (String.IsNullOrEmpty(str)) throw new ArgumentException();
            if (chunkLength < 1) throw new ArgumentException();

            for (int i = 0; i < str.Length; i += chunkLength)
            {
                // The final chunk is shortened to whatever remains. For example, "abcde" with
                // length 2 gives "ab", "cd", "e".
                if (chunkLength + i > str.Length)
                    chunkLength = str.Length - i;

                yield return str.Substring(i, chunkLength);
            }
        }

    }
}
