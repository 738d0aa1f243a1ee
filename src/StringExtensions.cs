/*
 * Works like Substring, but the length is cut at the string's end, and a start at or past the end
 * gives "".
 */
using System;

namespace BravoZa
{
    public static class StringExtensions
    {
        public static string SafeSubstring(this string input, int start, int length)
        {
            if (start >= input.Length)
            {
                return "";
            }
            return input.Substring(start, Math.Min(length, input.Length - start));
        }
    }
}
