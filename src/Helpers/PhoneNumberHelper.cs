/*
 * Turns phone number strings into one comparison key and expands a number into other spellings for
 * matching. NormalizePhoneNumber keeps only the digits, strips configured leading prefixes and
 * keeps the last ten digits; short text that contains letters is upper-cased instead.
 * GetPhoneNumberVariations and IsShortOrServiceNumber both build on that key. Two process-wide
 * concurrent caches with ordinal keys store results and are emptied all at once when they grow
 * past a size limit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using App.Strings;

namespace GartaTro.UI.Helpers
{
    public static class PhoneNumberHelper
    {
        /// <summary>
        /// Both caches are checked against this size just before an insert and cleared completely
        /// when it is exceeded; no single entry is ever evicted.
        /// </summary>
        private const int MaxCacheSize = 30000;
        private static readonly ConcurrentDictionary<string, string> _normalizeCache = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<string, List<string>> _variationsCache = new ConcurrentDictionary<string, List<string>>(StringComparer.Ordinal);
        public static string NormalizePhoneNumber(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            // Results are stored only under the raw key, so the trimmed lookup below hits only if
            // an earlier caller passed the already-trimmed text.
            if (_normalizeCache.TryGetValue(raw, out var cached)) return cached;

            var trimmed = raw.Trim();
            if (_normalizeCache.TryGetValue(trimmed, out cached)) return cached;

            var digits = new string(trimmed.Where(char.IsDigit).ToArray());
            string normalized;
            if (string.IsNullOrEmpty(digits))
            {
                normalized = trimmed.ToUpperInvariant();
            }
            else if (trimmed.Any(char.IsLetter) && digits.Length < 10)
            {
                normalized = trimmed.ToUpperInvariant();
            }
            else
            {
                // Each length threshold leaves at least ten digits after stripping (14-4, 12-2,
                // 11-1), and the short prefix is checked even after a long or medium one is
                // removed.
                if (digits.StartsWith(StringTable.PrefixLong(), StringComparison.Ordinal) && digits.Length >= 14) digits = digits.Substring(4);
                else if (digits.StartsWith(StringTable.PrefixMedium(), StringComparison.Ordinal) && digits.Length >= 12) digits = digits.Substring(2);
                if (digits.StartsWith(StringTable.PrefixShort(), StringComparison.Ordinal) && digits.Length >= 11) digits = digits.Substring(1);
                // A 12-digit number with no known prefix keeps only its last ten digits.
                normalized = digits.Length > 10 ? digits[^10..] : digits;
            }

            if (_normalizeCache.Count > MaxCacheSize) _normalizeCache.Clear();
            _normalizeCache[raw] = normalized;
            return normalized;
        }

        public static List<string> GetPhoneNumberVariations(string phoneNumber)
        {
            if (string.IsNullOrWhiteSpace(phoneNumber)) return new List<string>();
            var trimmed = phoneNumber.Trim();
            // Callers get a copy, so changing the returned list never changes the cached one.
            if (_variationsCache.TryGetValue(trimmed, out var cached)) return new List<string>(cached);

            var variations = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                trimmed
            };
            variations.Add(trimmed.Replace(StringTable.Separator(), StringTable.CachedString628()));

            var digits = new string(trimmed.Where(char.IsDigit).ToArray());
            if (!string.IsNullOrEmpty(digits)) variations.Add(digits);

            var normal = NormalizePhoneNumber(trimmed);
            if (!string.IsNullOrEmpty(normal))
            {
                variations.Add(normal);
                // Prefixed forms are added only for keys made only of digits with at least seven
                // of them.
                if (normal.All(char.IsDigit) && normal.Length >= 7)
                {
                    var tail = normal.Length >= 10 ? normal[^10..] : normal;
                    variations.Add(tail);
                    variations.Add(StringTable.PrefixShort() + tail);
                    variations.Add(StringTable.PrefixMedium() + tail);
                    variations.Add(StringTable.PrefixAlternate() + tail);
                    variations.Add(StringTable.PrefixLong() + tail);

                    // A ten-digit key such as 5551234567 is also split into the groups
                    // 555/123/45/67 and 555/123/4567, each joined by the separator, with and
                    // without the short prefix.
                    if (tail.Length == 10)
                    {
                        variations.Add($"{StringTable.PrefixShort()}{tail.Substring(0, 3)}{StringTable.Separator()}{tail.Substring(3, 3)}{StringTable.Separator()}{tail.Substring(6, 2)}{StringTable.Separator()}{tail.Substring(8, 2)}");
                        variations.Add($"{tail.Substring(0, 3)}{StringTable.Separator()}{tail.Substring(3, 3)}{StringTable.Separator()}{tail.Substring(6, 2)}{StringTable.Separator()}{tail.Substring(8, 2)}");
                        variations.Add($"{StringTable.PrefixShort()}{tail.Substring(0, 3)}{StringTable.Separator()}{tail.Substring(3, 3)}{StringTable.Separator()}{tail.Substring(6, 4)}");
                        variations.Add($"{tail.Substring(0, 3)}{StringTable.Separator()}{tail.Substring(3, 3)}{StringTable.Separator()}{tail.Substring(6, 4)}");
                    }
                }
            }

            var list = variations.ToList();
            if (_variationsCache.Count > MaxCacheSize) _variationsCache.Clear();
            _variationsCache[trimmed] = list;
            return new List<string>(list);
        }

        public static bool IsShortOrServiceNumber(string raw)
        {
            // Blank input, text with letters, or fewer than ten normalized digits all count as
            // short or service numbers, so "112" returns true.
            if (string.IsNullOrWhiteSpace(raw)) return true;
            var normalized = NormalizePhoneNumber(raw);
            if (string.IsNullOrEmpty(normalized)) return true;
            if (normalized.Any(char.IsLetter)) return true;
            if (normalized.Length < 10) return true;
            return false;
        }
    }
}
