/*
 * Provides case-insensitive wildcard matching for strings and converts string arrays into
 * Newtonsoft JSON arrays.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Text.RegularExpressions;

namespace TextJsonExtensions
{
    internal static class StringExtensions
    {
        public static bool MatchesEscapedText(this String text, String wildcard)
        {
            // Everything is escaped first, then only the escaped star and question mark become
            // wildcards, so "a*.txt" yields "^a.*\.txt$".
            var pattern = "^" + Regex.Escape(wildcard).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase);
        }

        public static JArray ToJArray(this string[] values)
        {
            // Null or empty input still yields an empty array, never null.
            if (values == null || values.Length == 0)
            {
                return new JArray();
            }

            var array = new JArray();
            foreach (var item in values)
            {
                array.Add(item);
            }

            return array;
        }
    }
}
