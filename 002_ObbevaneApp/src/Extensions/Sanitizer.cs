/*
 * Converts between XML entity codes and plain characters. ReplaceAll and ReplaceAllInverted apply
 * a table of string pairs in sequence, and the two fixed tables give decoding and escaping.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Obbevan.eApp.Extensions
{
    public static class Sanitizer
    {
        /// <summary>
        /// Entity code to character. "&amp;#160;" becomes a plain space, not a non-breaking space.
        /// </summary>
        public static IReadOnlyDictionary<string, string> CodeValuePairs = new ReadOnlyDictionary<string, string>(
            new Dictionary<string, string> {
            {"&amp;", "&"},
            {"&lt;", "<"},
            {"&gt;", ">"},
            {"&quot;", "\""},
            {"&apos;", "'"},
            {"&#160;", " "}
            });

        /// <summary>
        /// Escapes only '&amp;' and the two quote marks; '&lt;' and '&gt;' are left as they are.
        /// </summary>
        public static IReadOnlyDictionary<string, string> EscapeValuePairs = new ReadOnlyDictionary<string, string>(
            new Dictionary<string, string> {
            {"&", "&amp;"},
            {"\"", "&quot;"},
            {"'", "&apos;"}
            });

        public static string SanitizeMixedEncoding(this string mixedEncodedSource)
        {
            return mixedEncodedSource.ReplaceAll(CodeValuePairs);
        }

        public static string EscapeXmlCharacters(this string mixedEncodedSource)
        {
            return mixedEncodedSource.ReplaceAll(EscapeValuePairs);
        }

        public static string ReplaceAllInverted(this string source, IDictionary<string, string> predicateValuePairs)
        {
            // Maps values back to keys. With EscapeValuePairs, "&amp;" becomes "&".
            return predicateValuePairs.Where(p => source.Contains(p.Value)).Aggregate(source, (a, c) => a.Replace(c.Value, c.Key));
        }

        public static string ReplaceAllInverted(this string source, IReadOnlyDictionary<string, string> predicateValuePairs)
        {
            return predicateValuePairs.Where(p => source.Contains(p.Value)).Aggregate(source, (a, c) => a.Replace(c.Value, c.Key));
        }

        public static string ReplaceAll(this string source, IDictionary<string, string> predicateValuePairs)
        {
            // A pair is applied only if its key occurs in the original source, and pairs are
            // applied in the dictionary's enumeration order. Text created by an earlier
            // replacement is therefore only changed if that key was already present in the input.
            // For example, "&amp;lt;" decodes to "&lt;", not "<".
            return predicateValuePairs.Where(p => source.Contains(p.Key)).Aggregate(source, (a, c) => a.Replace(c.Key, c.Value));
        }

        public static string ReplaceAll(this string source, IReadOnlyDictionary<string, string> predicateValuePairs)
        {
            return predicateValuePairs.Where(p => source.Contains(p.Key)).Aggregate(source, (a, c) => a.Replace(c.Key, c.Value));
        }
    }
}
