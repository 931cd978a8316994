using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZalraRia.Cylefen.Config
{
    /// <summary>
    /// Durable encoding for authored lock decisions keyed by stable IDs.
    /// </summary>
    public static class LockedValues
    {
        /// <summary>Escaped <c>id=value</c> pairs joined by unescaped <c>;</c>.</summary>
        public static string Encode(IEnumerable<KeyValuePair<string, string>> values)
        {
            if (values == null)
            {
                throw new ArgumentNullException(nameof(values));
            }
            // A null value is written as empty text, so it decodes back as "" rather than being
            // dropped.
            return string.Join(";", values.Select(v => Escape(v.Key) + "=" + Escape(v.Value ?? "")));
        }

        /// <summary>
        /// Decodes the authored text. Empty or null text yields no values; a non-blank entry
        /// without exactly one split is ignored, so the valid entries around it survive.
        /// Keys are trimmed; the first value wins on a duplicate (case-insensitive) id.
        /// </summary>
        public static IReadOnlyDictionary<string, string> Decode(string text)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(text))
            {
                return result;
            }
            foreach (var raw in Split(text, ';'))
            {
                // Pieces still hold their escapes, so an escaped '=' never splits; "a=b=c" gives
                // three pieces and the entry is skipped.
                var pair = Split(raw, '=').ToList();
                if (pair.Count != 2)
                {
                    continue;
                }
                var key = Unescape(pair[0]);
                var value = Unescape(pair[1]);
                // A null value means the piece ended in a lone backslash, so the entry is dropped.
                if (string.IsNullOrWhiteSpace(key) || value is null)
                {
                    continue;
                }
                // Trimming happens after unescaping, so " a" and "a" are the same id and the
                // earlier one is kept.
                if (!result.ContainsKey(key.Trim()))
                {
                    result.Add(key.Trim(), value);
                }
            }
            return result;
        }

        /// <summary>
        /// Values for exactly the locked IDs in <paramref name="list"/>: IDs without a
        /// resolvable authored value are skipped.
        /// </summary>
        public static string Compose(LockList list, Func<string, string?> ownText)
        {
            if (list == null)
            {
                throw new ArgumentNullException(nameof(list));
            }
            if (ownText == null)
            {
                throw new ArgumentNullException(nameof(ownText));
            }
            // An id whose ownText is null is left out entirely rather than written as empty text.
            return Encode(list.Locked
                .Select(id => new KeyValuePair<string, string>(id, ownText(id)))
                .Where(p => p.Value != null)
                .Select(p => new KeyValuePair<string, string>(p.Key, p.Value!)));
        }

        private static string Escape(string text)
        {
            var result = new StringBuilder(text.Length);
            foreach (var character in text)
            {
                // The backslash is escaped too, so Unescape can undo every escape; "a;b" becomes
                // "a\;b".
                if (character == '\\' || character == ';' || character == '=')
                {
                    result.Append('\\');
                }
                result.Append(character);
            }
            return result.ToString();
        }

        // Splits on separators not escaped by a preceding backslash; pieces keep their escapes.
        private static IEnumerable<string> Split(string text, char separator)
        {
            var start = 0;
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] == '\\')
                {
                    // Skips the escaped character so "\;" is not taken as a separator. A final
                    // lone backslash just ends the loop.
                    i++;
                }
                else if (text[i] == separator)
                {
                    yield return text.Substring(start, i - start);
                    start = i + 1;
                }
            }
            // The last piece is always returned, so a trailing ';' yields an empty piece. That
            // piece has no '=' and Decode ignores it.
            yield return text.Substring(start);
        }

        // Strict inverse of Escape: a trailing lone backslash makes the entry unusable so it
        // cannot be mistaken for an unescaped separator.
        private static string? Unescape(string text)
        {
            var result = new StringBuilder(text.Length);
            for (var i = 0; i < text.Length; i++)
            {
                // After ++i the escaped character is appended as-is.
                if (text[i] == '\\' && ++i >= text.Length)
                {
                    return null;
                }
                result.Append(text[i]);
            }
            return result.ToString();
        }
    }
}
