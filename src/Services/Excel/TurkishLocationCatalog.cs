/*
 * Matches neighbourhood names from OCR or address text against the lists loaded by
 * EnsureNeighborhoodsLoaded. TryGetMahalle resolves a single token, while FindMahalleInText
 * searches a whole text. FindMahalleInText tries the given district's list, then an explicit "...
 * MAHALLESİ" phrase, then the province's other districts with stricter length limits. Both prefer
 * the province-plus-district lookup and fall back to the district key merged across provinces, and
 * a '?' in the input counts as one unknown character. The name returned can be a catalog spelling
 * or, from the explicit-phrase step, the phrase itself in title case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GartaTro.UI.Services.Excel;

/// <summary>
/// Türkiye vilayet katalogu - mahalle arama ve eslestirme.
/// Ascii/diacritic fark etmeksizin eslestirme yapar.
/// </summary>
public static partial class TurkishLocationCatalog
{
    /// <summary>
    /// Match order within each lookup: exact key, then prefix, then wildcard. The
    /// province-plus-district lookup is tried before the global district one.
    /// </summary>
    public static bool TryGetMahalle(string? token, string? province, string? district, out string? canonicalMahalle)
    {
        // On failure canonicalMahalle is left as an empty string rather than null.
        canonicalMahalle = string.Empty;
        if (string.IsNullOrWhiteSpace(token)) return false;

        EnsureNeighborhoodsLoaded();

        var tKey = ToAsciiKey(token);
        if (string.IsNullOrEmpty(tKey)) return false;

        // Both keys are ASCII-folded to match how the neighbourhood tables were keyed at load
        // time.
        var dKey = !string.IsNullOrWhiteSpace(district) ? ToAsciiKey(district) : null;
        var pKey = !string.IsNullOrWhiteSpace(province) ? ToAsciiKey(province) : null;

        // 1) Spesifik il + ilçe
        if (pKey != null && dKey != null &&
            ProvinceDistrictMahalleLookup.TryGetValue(pKey, out var dMap) &&
            dMap.TryGetValue(dKey, out var mLookup))
        {
            // The exact ASCII match is tried first, so "Kizilay" finds "KIZILAY" regardless of
            // diacritics.
            if (mLookup.TryGetValue(tKey, out var m)) { canonicalMahalle = m; return true; }
            // A token of four or more ASCII characters may be a truncated name; the first key in
            // enumeration order that starts with it is returned.
            if (tKey.Length >= 4)
            {
                foreach (var kvp in mLookup)
                {
                    if (kvp.Key.StartsWith(tKey, StringComparison.OrdinalIgnoreCase))
                    { canonicalMahalle = kvp.Value; return true; }
                }
            }
            // The wildcard pass needs the raw token to contain '?', and it uses ToAsciiPattern
            // because ToAsciiKey drops the '?'.
            if (token.Contains('?'))
            {
                var tPattern = ToAsciiPattern(token);
                foreach (var kvp in mLookup)
                {
                    if (MatchesWithWildcard(tPattern, kvp.Key))
                    { canonicalMahalle = kvp.Value; return true; }
                }
            }
        }

        // 2) Yalnızca ilçe eşleşmesi (küresel)
        if (dKey != null && GlobalDistrictMahalleLookup.TryGetValue(dKey, out var gLookup))
        {
            // The district-only step repeats the exact and prefix checks on the merged lists but
            // has no wildcard pass.
            if (gLookup.TryGetValue(tKey, out var gm)) { canonicalMahalle = gm; return true; }
            if (tKey.Length >= 4)
            {
                foreach (var kvp in gLookup)
                {
                    if (kvp.Key.StartsWith(tKey, StringComparison.OrdinalIgnoreCase))
                    { canonicalMahalle = kvp.Value; return true; }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// A window of the target's length slides along the source pattern: source "ABK?ZILAYX" and
    /// target "KIZILAY" match at index 2.
    /// </summary>
    private static bool ContainsWithWildcard(string sourcePattern, string target)
    {
        if (string.IsNullOrEmpty(sourcePattern) || string.IsNullOrEmpty(target)) return false;
        // Without any '?' in the source this is plain case-insensitive containment.
        if (!sourcePattern.Contains('?')) return sourcePattern.Contains(target, StringComparison.OrdinalIgnoreCase);
        // A target longer than the source cannot fit in any window.
        if (sourcePattern.Length < target.Length) return false;

        for (int i = 0; i <= sourcePattern.Length - target.Length; i++)
        {
            if (MatchesWithWildcard(sourcePattern.Substring(i, target.Length), target)) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns null for blank text; otherwise the result can be a catalog name or a title-cased
    /// phrase not in any list.
    /// </summary>
    public static string? FindMahalleInText(string? text, string? province, string? district)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        EnsureNeighborhoodsLoaded();

        var dKey = !string.IsNullOrWhiteSpace(district) ? ToAsciiKey(district) : null;
        var pKey = !string.IsNullOrWhiteSpace(province) ? ToAsciiKey(province) : null;

        // The province-plus-district lookup is chosen when both keys resolve, otherwise the merged
        // district lookup; it stays null when the district is blank or absent from the JSON.
        Dictionary<string, string>? lookup = null;
        if (pKey != null && dKey != null &&
            ProvinceDistrictMahalleLookup.TryGetValue(pKey, out var dMap) &&
            dMap.TryGetValue(dKey, out var exact))
        {
            lookup = exact;
        }
        else if (dKey != null && GlobalDistrictMahalleLookup.TryGetValue(dKey, out var global))
        {
            lookup = global;
        }

        if (lookup != null && lookup.Count > 0)
        {
            // SearchInLookup also tries the explicit phrase first, but against the chosen lookup
            // only.
            var found = SearchInLookup(text, dKey, pKey, lookup);
            if (found != null) return found;
        }

        // This step runs even without a lookup and returns any non-wildcard "... MAH" phrase in
        // title case. The cross-district loop below is therefore reached only when no such phrase
        // exists or the phrase contains '?'.
        var explicitMahalleName = ExtractExplicitMahalleFromText(text, dKey, pKey, lookup);
        if (explicitMahalleName != null) return explicitMahalleName;

        // Safety net: try the province's other districts
        if (pKey != null && ProvinceDistrictMahalleLookup.TryGetValue(pKey, out var fallbackDistricts))
        {
            // The given district is skipped because it was already searched; each other district
            // is searched with the stricter cross-district limits, and the first hit wins.
            foreach (var (fallbackDistKey, fallbackLookup) in fallbackDistricts)
            {
                if (dKey != null && string.Equals(fallbackDistKey, dKey, StringComparison.OrdinalIgnoreCase))
                    continue;
                var found = SearchInLookup(text, fallbackDistKey, pKey, fallbackLookup, isCrossDistrict: true);
                if (found != null) return found;
            }
        }

        return null;
    }

    /// <summary>
    /// The match is tried exactly, then by wildcard, then by prefix, then with leading words
    /// dropped. Without a lookup, or when nothing matches, a non-wildcard name is title-cased and
    /// returned as it stands.
    /// </summary>
    private static string? ExtractExplicitMahalleFromText(
        string text,
        string? dKey,
        string? pKey,
        Dictionary<string, string>? lookup)
    {
        // Captures up to 40 characters before MAHALLESİ, MAHALLE, MAH or MH. The lazy quantifier
        // keeps the shortest prefix that ends at the first such suffix standing as a separate word.
        var pattern = @"(?:^|[\s,;\(\)\[\]\/])([A-Za-zÇĞİÖŞÜçğıöşü0-9\?\s]{2,40}?)\s*(?<![A-Za-zÇĞİÖŞÜçğıöşü0-9])(?:MAHALLES[İI]|MAHALLE|MAH\.?|MH\.?)(?:\s|$|[,\.;\-\)\/\]])";
        // Only the first match in the text is used, and matching ignores case.
        var match = System.Text.RegularExpressions.Regex.Match(text, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!match.Success) return null;

        // The match can begin several words before the quarter suffix, such as a district name, so
        // leading words are trimmed below.
        var matchedPrefix = match.Groups[1].Value.Trim();
        var prefixTokens = matchedPrefix.Split(new[] { ' ', ',', '-', '/', '.' }, StringSplitOptions.RemoveEmptyEntries);
        int startIndex = 0;
        // startIndex moves past the last street or road word, or a word equal to the district or
        // province key. For "Atatürk Cad. Çankaya Kızılay Mah." with district Çankaya, the prefix
        // is "Çankaya Kızılay" and only "Kızılay" remains.
        for (int i = 0; i < prefixTokens.Length; i++)
        {
            var key = ToAsciiKey(prefixTokens[i]);
            if (key is "CAD" or "SOK" or "BLV" or "YOL" or "CADDE" or "SOKAK" or "MEVKI" or "CADDESI" or "BULVARI"
                or "CD" or "SK" or "SOKAGI" or "BULVAR" or "MEVKII" or "EVLERI" or "BULV" or "YOLU" or "KUME")
            {
                startIndex = i + 1;
            }
            else if (string.Equals(key, dKey, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(key, pKey, StringComparison.OrdinalIgnoreCase))
            {
                startIndex = i + 1;
            }
        }

        // A prefix made only of skipped words yields nothing.
        if (startIndex >= prefixTokens.Length) return null;
        var explicitName = string.Join(" ", prefixTokens.Skip(startIndex)).Trim();
        if (string.IsNullOrEmpty(explicitName)) return null;

        var explicitKey = ToAsciiKey(explicitName);
        var explicitPattern = ToAsciiPattern(explicitName);
        bool hasWildcard = explicitName.Contains('?');

        if (lookup != null)
        {
            // An exact ASCII-key match returns the catalog spelling.
            if (lookup.TryGetValue(explicitKey, out var cm)) return cm;
            if (hasWildcard)
            {
                foreach (var kvp in lookup)
                {
                    if (MatchesWithWildcard(explicitPattern, kvp.Key))
                        return kvp.Value;
                }
            }
            // The prefix pass runs only for names of four or more characters, to treat a truncated
            // name as the start of a longer one. With '?', the pattern is compared against the
            // same-length start of each key.
            if (explicitKey.Length >= 4 || explicitPattern.Length >= 4)
            {
                foreach (var kvp in lookup)
                {
                    if (kvp.Key.StartsWith(explicitKey, StringComparison.OrdinalIgnoreCase) ||
                        (hasWildcard && kvp.Key.Length >= explicitPattern.Length &&
                         MatchesWithWildcard(explicitPattern, kvp.Key[..explicitPattern.Length])))
                        return kvp.Value;
                }
            }

            // The trailing k words are tried, from all but the first word down to the last word
            // alone, to drop leading noise: "Yeni Kızılay" tries "KIZILAY". Joined keys shorter
            // than three characters are ignored.
            var explicitWords = explicitName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (int k = explicitWords.Length - 1; k >= 1; k--)
            {
                var suffixNameKey = string.Join("", explicitWords.Skip(explicitWords.Length - k).Select(ToAsciiKey));
                if (suffixNameKey.Length >= 3 && lookup.TryGetValue(suffixNameKey, out var sm)) return sm;
                if (hasWildcard)
                {
                    var suffixNamePattern = string.Join("", explicitWords.Skip(explicitWords.Length - k).Select(ToAsciiPattern));
                    if (suffixNamePattern.Length >= 3)
                    {
                        foreach (var kvp in lookup)
                        {
                            if (MatchesWithWildcard(suffixNamePattern, kvp.Key))
                                return kvp.Value;
                        }
                    }
                }
            }
        }

        // With no catalog match, the phrase is returned in Turkish title case, so "KIZILAY"
        // becomes "Kızılay". A phrase with '?' is never returned uncorrected.
        if (explicitName.Length >= 2 && !hasWildcard)
            return TrCulture.TextInfo.ToTitleCase(explicitName.ToLower(TrCulture));
        return null;
    }

    /// <summary>
    /// Strategies in order: the explicit phrase, then the words after the district name, then
    /// whole-text containment, then containment of the first eight characters of each key.
    /// isCrossDistrict skips the district-anchored step and raises the length limits.
    /// </summary>
    private static string? SearchInLookup(string text, string? dKey, string? pKey, Dictionary<string, string> lookup, bool isCrossDistrict = false)
    {
        var explicitMahalle = ExtractExplicitMahalleFromText(text, dKey, pKey, lookup);
        if (explicitMahalle != null) return explicitMahalle;

        // The district-anchored step needs the district key and runs only for the caller's own
        // district.
        if (!isCrossDistrict && !string.IsNullOrEmpty(dKey))
        {
            var tokens = System.Text.RegularExpressions.Regex
                .Split(text, @"[\s,\/\|;\-\(\)\[\]\.]+")
                .Select(t => t.Trim())
                .Where(t => t.Length >= 2 && !t.All(char.IsDigit))
                .ToList();

            // The first token equal to the district key anchors the search, and the neighbourhood
            // is expected in the tokens after it.
            int iDIdx = -1;
            for (int j = 0; j < tokens.Count; j++)
            {
                var tokenKey = ToAsciiKey(tokens[j]);
                if (string.Equals(tokenKey, dKey, StringComparison.OrdinalIgnoreCase))
                {
                    iDIdx = j;
                    break;
                }
            }

            if (iDIdx >= 0 && iDIdx + 1 < tokens.Count)
            {
                // Up to three following tokens are joined, longest first. "Çankaya Bahçelievler 7.
                // Cadde" first tries "BAHCELIEVLERCADDE", then "BAHCELIEVLER"; the single-digit
                // "7" was filtered out.
                int maxLen = Math.Min(3, tokens.Count - (iDIdx + 1));
                for (int len = maxLen; len >= 1; len--)
                {
                    var suffixTokens = tokens.Skip(iDIdx + 1).Take(len);
                    var suffix = string.Join("", suffixTokens.Select(ToAsciiKey));
                    var suffixPattern = string.Join("", suffixTokens.Select(ToAsciiPattern));
                    bool hasWildcard = suffixPattern.Contains('?');

                    // Joined keys under three characters are too short to trust and are skipped.
                    if (suffix.Length >= 3)
                    {
                        if (lookup.TryGetValue(suffix, out var m))
                        {
                            return m;
                        }
                        if (hasWildcard)
                        {
                            foreach (var kvp in lookup)
                            {
                                if (MatchesWithWildcard(suffixPattern, kvp.Key))
                                {
                                    return kvp.Value;
                                }
                            }
                        }
                        // The prefix pass needs four or more characters; with '?', the pattern is
                        // compared against the same-length start of each key.
                        if (suffix.Length >= 4)
                        {
                            foreach (var kvp in lookup)
                            {
                                if (kvp.Key.StartsWith(suffix, StringComparison.OrdinalIgnoreCase) ||
                                    (hasWildcard && kvp.Key.Length >= suffixPattern.Length && MatchesWithWildcard(suffixPattern, kvp.Key[..suffixPattern.Length])))
                                {
                                    return kvp.Value;
                                }
                            }
                        }
                    }
                }
            }
        }

        // Folding removes spaces, so a multi-word name matches across them: "Yeni Mahalle"
        // contains "YENIMAHALLE".
        var textAscii = ToAsciiKey(text);
        var textPattern = ToAsciiPattern(text);
        bool hasWildcardText = text.Contains('?');
        // Cross-district searches require keys of at least six characters instead of three, so
        // short names from another district are not matched.
        var minLen = isCrossDistrict ? 6 : 3;

        var matches = lookup
            .Where(kvp =>
            {
                if (kvp.Key.Length < minLen) return false;
                // Names equal to the district or province key are skipped, because those words
                // appear in the address for their own reason.
                if (dKey != null && string.Equals(kvp.Key, dKey, StringComparison.OrdinalIgnoreCase)) return false;
                if (pKey != null && string.Equals(kvp.Key, pKey, StringComparison.OrdinalIgnoreCase)) return false;
                // In cross-district searches, keys listed by IsGenericQuarterName are skipped.
                if (isCrossDistrict && IsGenericQuarterName(kvp.Key)) return false;
                return textAscii.Contains(kvp.Key, StringComparison.OrdinalIgnoreCase) || (hasWildcardText && ContainsWithWildcard(textPattern, kvp.Key));
            })
            .OrderByDescending(kvp => kvp.Key.Length)
            .ToList();

        // Matches are ordered by key length, longest first, so "YENIKENT" beats "YENI" when both
        // occur in the text.
        if (matches.Count > 0) return matches.First().Value;

        // Last pass: a key matches when its first eight characters (or all of it, if shorter)
        // occur in the text. Keys must be at least five characters, or seven when cross-district;
        // "KARSIYAKA" matches on "KARSIYAK".
        var partialMinLen = isCrossDistrict ? 7 : 5;
        var partialMatches = lookup
            .Where(kvp =>
            {
                if (kvp.Key.Length < partialMinLen) return false;
                if (dKey != null && string.Equals(kvp.Key, dKey, StringComparison.OrdinalIgnoreCase)) return false;
                if (pKey != null && string.Equals(kvp.Key, pKey, StringComparison.OrdinalIgnoreCase)) return false;
                if (isCrossDistrict && IsGenericQuarterName(kvp.Key)) return false;

                return textAscii.Contains(kvp.Key[..Math.Min(kvp.Key.Length, 8)], StringComparison.OrdinalIgnoreCase) || (hasWildcardText && ContainsWithWildcard(textPattern, kvp.Key[..Math.Min(kvp.Key.Length, 8)]));
            })
            .OrderByDescending(kvp => kvp.Key.Length)
            .ToList();

        // The longest qualifying key wins, as in the full-containment pass.
        if (partialMatches.Count > 0) return partialMatches.First().Value;

        return null;
    }

    /// <summary>
    /// ASCII keys listed here are skipped only in cross-district searches; same-district searches
    /// still match them.
    /// </summary>
    private static bool IsGenericQuarterName(string key) => key switch
    {
        "MERKEZ" or "CUMHURIYET" or "HURRIYET" or "ISTIKLAL" or "BARBAROS" or "ATATURK"
        or "YENI" or "GAZI" or "KALE" or "ORTA" or "ESKI" or "CAMI" or "FATIH" or "FEVZI"
        or "INONU" or "YESIL" => true,
        _ => false
    };
}
