/*
 * Splits text on a separator while treating separators between paired encapsulation characters as
 * ordinary text, and wraps text in quote strings. SplitExtended walks the text one character at a
 * time, flips an encapsulated flag at each encapsulation character and cuts an entry at each
 * separator match found outside it.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PriraTor.Primitives.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Splits on the separator where it stands outside the encapsulation character, dropping the encapsulation characters.
        /// split_count -1 means no limit.
        /// </summary>
        public static string[] SplitExtended(this string text, string separator, bool trim_entries, int split_count, StringComparison comparison_type, char encapsulation_char)
        {
            var entries = new List<string>();
            var entry = new StringBuilder();
            bool encapsulated = false;
            int i = 0;
            while (i < text.Length)
            {
                if (text[i] == encapsulation_char)
                {
                    // The encapsulation character is never copied into an entry, so a,"b,c",d with
                    // a double quote as that character gives a, b,c and d.
                    encapsulated = !encapsulated;
                    i++;
                }
                else if (!encapsulated && (split_count < 0 || entries.Count < split_count - 1) && string.Compare(text, i, separator, 0, separator.Length, comparison_type) == 0)
                {
                    // A cut happens only outside encapsulation and under the limit. A limit of n
                    // allows n - 1 cuts, so with split_count 2 the text a,b,c gives a and b,c, and
                    // 0 allows no cut at all.
                    entries.Add(entry.ToString());
                    entry.Clear();
                    i += separator.Length;
                }
                else
                {
                    entry.Append(text[i]);
                    i++;
                }
            }
            // The last entry is always added, so empty text gives one empty entry, and an unclosed
            // encapsulation character keeps the rest of the text in one entry.
            entries.Add(entry.ToString());

            if (trim_entries)
            {
                entries = entries.ConvertAll(item => item.Trim());
            }
            return entries.ToArray();
        }

        public static string SurroundWithQuotes(this string text, string quote)
        {
            return quote + text + quote;
        }
    }
}
