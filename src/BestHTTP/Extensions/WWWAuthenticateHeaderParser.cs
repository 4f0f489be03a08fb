using System;
using System.Collections.Generic;

#pragma warning disable 1591

namespace BestHTTP.Extensions
{
    /// <summary>
    /// Parses header values  in format of 'Scheme k1="v1", k2="v2''.
    /// </summary>
    public sealed class WWWAuthenticateHeaderParser : KeyValuePairList
    {
        /// <summary>
        /// Parse WWW-Authenticate header values.
        /// </summary>
        /// <param name="headerValue">Header values to parse</param>
        public WWWAuthenticateHeaderParser(string headerValue)
        {
            // Entries keep the order in which they appear in the header.
            this.Values = ParseQuotedHeader(headerValue);
        }

        /// <summary>
        /// Parses quotedHeader. The parsed values will be available in the Values property.
        /// </summary>
        private List<KeyValuePair> ParseQuotedHeader(string str)
        {
            List<KeyValuePair> foundPairs = new List<KeyValuePair>();

            // A null header yields an empty list rather than an exception.
            if (str != null)
            {
                int pos = 0; // position in the text

                // Read the scheme (we need to limit the characters to read. In this way we will get the scheme {space} without any modification {space} quotedString)
                //      Try looking for: Basic blablablablablalblba
                //              the second blablablablablalblba is the quotedString, we can't simply read to the next space, because we will get: 'Basic blablablablablalblba'
                string scheme = str.Read(ref pos, (ch) => { return !char.IsWhiteSpace(ch) && !char.IsControl(ch); }, true).TrimAndLower();
                // The scheme is always stored as the first entry, holding only a lower-cased key,
                // so callers find it at index 0 ahead of any key/value pairs.
                foundPairs.Add(new KeyValuePair(scheme));

                // While NOT reached the end of the string
                while (pos < str.Length)
                {
                    // Keys are trimmed and lower-cased so lookups don't depend on the casing or
                    // spacing the server used.
                    string chunkKey = str.Read(ref pos, '=', true).TrimAndLower();  // Read to '=' to get the key

                    KeyValuePair result = new KeyValuePair(chunkKey);

                    str.SkipWhiteSpace(ref pos); // skip all kind of leading white spaces

                    result.Value = str.ReadQuotedText(ref pos); // Get quoted text
                    foundPairs.Add(result);        // Store it
                }

            }

            return foundPairs;
        }
    }
}
