// Small replacement for the BestHTTP helpers that src/BestHTTP/Extensions/WWWAuthenticateHeaderParser.cs uses.
using System;
using System.Collections.Generic;

namespace BestHTTP.Extensions
{
    /// <summary>
    /// Base of the header parsers: the entries found, in header order.
    /// </summary>
    public class KeyValuePairList
    {
        public List<KeyValuePair> Values { get; protected set; }
    }

    public sealed class KeyValuePair
    {
        public string Key { get; set; }

        public string Value { get; set; }

        public KeyValuePair(string key)
        {
            Key = key;
        }
    }

    public static class Extensions
    {
        /// <summary>
        /// Reads from pos while block(ch) is true; pos is left on the first char that stops it.
        /// </summary>
        public static string Read(this string str, ref int pos, Func<char, bool> block, bool needResult = true)
        {
            int start = pos;
            while (pos < str.Length && block(str[pos]))
            {
                ++pos;
            }
            return needResult ? str.Substring(start, pos - start) : null;
        }

        /// <summary>
        /// Reads from pos up to the char block; pos is left past it.
        /// </summary>
        public static string Read(this string str, ref int pos, char block, bool needResult = true)
        {
            string result = str.Read(ref pos, ch => ch != block, needResult);
            if (pos < str.Length)
            {
                ++pos;
            }
            return result;
        }

        /// <summary>
        /// Reads a "quoted" value, or plain text up to ',' when it has no quote, and leaves pos
        /// past the ',' that ends the entry.
        /// </summary>
        public static string ReadQuotedText(this string str, ref int pos)
        {
            string result;
            if (pos < str.Length && str[pos] == '"')
            {
                ++pos;
                result = str.Read(ref pos, '"');
                str.Read(ref pos, ',', false);
            }
            else
            {
                result = str.Read(ref pos, ',').Trim();
            }
            return result;
        }

        public static void SkipWhiteSpace(this string str, ref int pos)
        {
            str.Read(ref pos, char.IsWhiteSpace, false);
        }

        public static string TrimAndLower(this string str)
        {
            return str == null ? null : str.Trim().ToLowerInvariant();
        }
    }
}
