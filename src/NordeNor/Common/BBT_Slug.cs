/*
 * Turns free text into a lowercase key of ASCII letters, digits and single underscores, or into
 * the caller's fallback when nothing usable remains.
 */
using System;
using System.Linq;
using System.Text;

namespace NordeNor
{
    public static class BBT_Slug
    {
        public static string ToKey(string value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(fallback)) throw new ArgumentException("fallback is required.", nameof(fallback));

            if (string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }

            // Lowercase, keep [a-z0-9], turn everything else into '_'
            var sb = new StringBuilder(value.Length);
            var lastWasUnderscore = false;

            foreach (var ch in value.Trim().ToLowerInvariant())
            {
                var isAllowed =
                    (ch >= 'a' && ch <= 'z') ||
                    (ch >= '0' && ch <= '9');

                if (isAllowed)
                {
                    sb.Append(ch);
                    lastWasUnderscore = false;
                    continue;
                }

                // Runs of disallowed characters, including spaces and non-ASCII letters, collapse
                // to one underscore, so "  Foo  Bar!! " becomes "foo_bar_" here.
                if (!lastWasUnderscore)
                {
                    sb.Append('_');
                    lastWasUnderscore = true;
                }
            }

            // Trimming turns "foo_bar_" into "foo_bar"; an input like "!!!" collapses to "_",
            // trims to empty, and yields the fallback.
            var slug = sb.ToString().Trim('_');
            return slug.Length == 0 ? fallback : slug;
        }
    }
}
