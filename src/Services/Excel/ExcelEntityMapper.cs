/*
 * Turns one spreadsheet row, given as a header-to-cell dictionary, into the app's record models
 * for subscribers, GSM calls, messages, internet sessions and landline, international and STH
 * calls. Every typed getter goes through GetRawValue, which finds a cell by comparing
 * Turkish-folded headers, first exactly and then by substring with exclusions, and skips blank and
 * "no record" cells. The getters then turn the raw object into text, digits, dates, seconds or
 * numbers. The MapTo methods combine these getters, read the row number from the "_ExcelRowNumber"
 * entry, and catch any exception so a bad row yields null instead of stopping the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GartaTro.UI.Models;
using GartaTro.UI.Helpers;
using Serilog;

namespace GartaTro.UI.Services.Excel;

/// <summary>
/// Holds no state: every member is static and works only on the row passed in, so calls can run in
/// any order.
/// </summary>
public static class ExcelEntityMapper
{
    #region Generic Helpers
    /// <summary>
    /// Looks up a cell in two passes over the candidate keys, in the order given. Pass one wants a
    /// header equal to the key after NormalizeForSearch; pass two accepts a header that contains
    /// the key, minus the exclusions below. A found cell whose text is blank or matches
    /// IsRecordNotFoundText is passed over and the search goes on. The cell object is returned
    /// unchanged, so DateTime, double or long values reach the typed getters intact; null means
    /// nothing fitted.
    /// </summary>
    public static object? GetRawValue(Dictionary<string, object> row, params string[] possibleKeys)
    {
        // A null or empty row or key list returns null before any header is scanned.
        if (row == null || row.Count == 0 || possibleKeys == null || possibleKeys.Length == 0) return null;

        // FAZ 1: Tam Eşleşme (Exact Match)
        foreach (var key in possibleKeys)
        {
            // Every header is normalized again for each key, so one call costs keys times headers
            // normalizations.
            string normalizedSearchKey = NormalizeForSearch(key);
            // FirstOrDefault takes the first header in dictionary enumeration order; if two
            // headers fold to the same text, only that first one is tried for this key.
            string? exactKey = row.Keys.FirstOrDefault(k => 
                NormalizeForSearch(k).Equals(normalizedSearchKey, StringComparison.OrdinalIgnoreCase));
            
            // When the exact header holds an empty or "no record" value, the loop moves to the
            // next key instead of trying another header for the same key.
            if (exactKey != null && row.TryGetValue(exactKey, out var exactVal) && exactVal != null)
            {
                var strVal = exactVal.ToString()?.Trim();
                // Example: keys ("NUMARA", "TELEFON") on a row whose "Numara" cell reads "Kayıt
                // Bulunamadı" skip that cell and try "TELEFON" next.
                if (!string.IsNullOrWhiteSpace(strVal) && !IsRecordNotFoundText(strVal))
                {
                    return exactVal;
                }
            }
        }

        // FAZ 2: Kısmi Eşleşme (Contains Match)
        foreach (var key in possibleKeys)
        {
            // Pass two runs only after every key failed in pass one, so an exact hit on a later
            // key beats a substring hit on an earlier key.
            string normalizedSearchKey = NormalizeForSearch(key);
            // Returns the first header that contains the normalized key and survives every
            // exclusion rule. The rules compare the already folded key, so "İL" and "IL" both
            // trigger the "IL" rule.
            string? dictKey = row.Keys.FirstOrDefault(k => {
                string normalizedDictKey = NormalizeForSearch(k);
                
                // Temel contains kontrolü
                if (!normalizedDictKey.Contains(normalizedSearchKey, StringComparison.OrdinalIgnoreCase)) return false;

                // KRİTİK: Başka bir "NUMARA" (örn: Diğer Numara) anahtarına takılmayı engelle
                if (normalizedSearchKey == "NUMARA" && (normalizedDictKey.Contains("DIGER") || normalizedDictKey.Contains("ARANAN"))) 
                    return false;

                // KRİTİK: Soyisim, Diğer İsim, Adres vb. sütunlara takılmayı engelle
                if ((normalizedSearchKey == "AD" || normalizedSearchKey == "ADI") && 
                    (normalizedDictKey.Contains("SOYAD") || 
                     normalizedDictKey.Contains("ADRES") || 
                     normalizedDictKey.Contains("DIGER") || 
                     normalizedDictKey.Contains("ARANAN") || 
                     normalizedDictKey.Contains("BABA") ||
                     normalizedDictKey.Contains("ANNE"))) 
                    return false;

                // KRİTİK: TC kimlik numarası aramalarında diğer TC'ye takılmayı engelle
                if (normalizedSearchKey == "TC" && (normalizedDictKey.Contains("DIGER") || normalizedDictKey.Contains("ARANAN")))
                    return false;

                // KRİTİK: İsim aramalarında "Diğer" isimlere takılmayı engelle
                if ((normalizedSearchKey == "ISIM" || normalizedSearchKey == "ISIM SOYISIM") && (normalizedDictKey.Contains("DIGER") || normalizedDictKey.Contains("ARANAN")))
                    return false;

                // KRİTİK: TİP aramalarında DATA TİP gibi özel sütunlara takılmayı engelle
                if (normalizedSearchKey == "TIP" && (normalizedDictKey.Contains("DATA TIP") || normalizedDictKey.Contains("ICERIK TIPI")))
                    return false;

                // KRİTİK: Baz aramalarında tesis/yeni baz sütunlarına takılmayı engelle
                if (normalizedSearchKey == "BAZ" && 
                    (normalizedDictKey.Contains("TESISI") || 
                     normalizedDictKey.Contains("YENI"))) 
                    return false;

                // KRİTİK: Soyad aramalarında birleşik "AD SOYAD" sütunlarına takılmayı engelle
                if ((normalizedSearchKey == "SOYAD" || normalizedSearchKey == "SOYADI") &&
                    (normalizedDictKey.Contains("AD SOYAD") || normalizedDictKey.Contains("ADI SOYAD")))
                    return false;

                // KRİTİK: İl aramalarında İLÇE sütununa takılmayı engelle
                if (normalizedSearchKey == "IL" && normalizedDictKey.Contains("ILCE"))
                    return false;

                // KRİTİK: IP aramalarında TİP sütununa takılmayı engelle
                if (normalizedSearchKey == "IP" && normalizedDictKey.Contains("TIP"))
                    return false;

                // Example: searching "NUMARA" over headers "DİĞER NUMARA" and "ABONE NUMARA"
                // rejects the first by the DIGER rule and returns the second; searching "IP"
                // rejects "TİP", which folds to "TIP", and can match "HEDEF IP".
                return true;
            });
            
            // The same value filter as pass one applies: a blank or "no record" cell under a
            // substring match lets the next key be tried.
            if (dictKey != null && row.TryGetValue(dictKey, out var val) && val != null)
            {
                var strVal = val.ToString()?.Trim();
                if (!string.IsNullOrWhiteSpace(strVal) && 
                    !IsRecordNotFoundText(strVal))
                {
                    return val;
                }
            }
        }
        // Reached only when no key, exact or partial, led to a usable cell.
        return null;
    }

    /// <summary>
    /// Gives the text form of GetRawValue. The value is trimmed and passed through
    /// TurkishMojibakeHelper.RepairMojibake, and a blank result becomes null so callers see a
    /// single "missing" value.
    /// </summary>
    public static string? GetString(Dictionary<string, object> row, params string[] possibleKeys)
    {
        var val = GetRawValue(row, possibleKeys);
        if (val == null) return null;
        var s = TurkishMojibakeHelper.RepairMojibake(val.ToString()?.Trim());
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    /// <summary>
    /// Produces a "dd.MM.yyyy HH:mm:ss" string from whatever the cell holds. It tries a typed
    /// DateTime, a numeric day serial, a serial written as text, the fixed formats, then a tr-TR
    /// parse. If all of these fail, the trimmed original text is returned, so the result is not
    /// always a formatted date.
    /// </summary>
    public static string? GetDateString(Dictionary<string, object> row, params string[] possibleKeys)
    {
        var rawVal = GetRawValue(row, possibleKeys);
        if (rawVal == null) return null;

        if (rawVal is DateTime dt)
        {
            return dt.ToString("dd.MM.yyyy HH:mm:ss");
        }

        if (rawVal is double doubleVal)
        {
            // Only numbers from 20000 to 80000 are read as OLE Automation day serials; other
            // doubles fall to the text path. Example: a serial ending in .5 converts to that day
            // at 12:00:00.
            if (doubleVal >= 20000 && doubleVal <= 80000)
            {
                try
                {
                    // FromOADate throws for out-of-range input; the catch lets such a value
                    // continue to the string path.
                    DateTime fromOa = DateTime.FromOADate(doubleVal);
                    return fromOa.ToString("dd.MM.yyyy HH:mm:ss");
                }
                catch 
                {
                    // Sayı tarihe çevrilemezse metin olarak devam et
                }
            }
        }

        // Non-date values, and doubles outside the serial range, are handled as their trimmed
        // ToString text.
        string? strVal = rawVal.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(strVal)) return null;

        // 1. Sayısal Serial Date Kontrolü (Excel 1900 Tarih Serisi)
        if (double.TryParse(strVal, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedVal) && parsedVal >= 20000 && parsedVal <= 80000)
        {
            try
            {
                DateTime fromOa = DateTime.FromOADate(parsedVal);
                return fromOa.ToString("dd.MM.yyyy HH:mm:ss");
            }
            catch { /* Diğer formatlara devam et */ }
        }

        // 2. Manuel Format Denemeleri
        string[] formats = {
            "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "dd.MM.yyyy",
            "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss",
            "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm", "dd/MM/yyyy",
            "d.M.yyyy H:m:s", "d.M.yyyy",
            "M/d/yyyy h:mm:ss tt", "M/d/yyyy H:mm:ss", "M/d/yyyy"
        };

        // TryParseExact must match one whole pattern. The "d.M.yyyy" entries cover single-digit
        // day and month, and the "tt" patterns use the invariant AM/PM designators.
        if (DateTime.TryParseExact(strVal, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime exactDt))
        {
            return exactDt.ToString("dd.MM.yyyy HH:mm:ss");
        }

        // 3. Esnek (Fuzzy) Parsing
        var culture = new CultureInfo("tr-TR");
        // The last attempt uses Turkish culture rules, so day-first order and Turkish month names
        // are accepted. A new CultureInfo is built on every call that gets this far.
        if (DateTime.TryParse(strVal, culture, DateTimeStyles.None, out DateTime fuzzyDt))
        {
            return fuzzyDt.ToString("dd.MM.yyyy HH:mm:ss");
        }

        // Unparseable text is kept, not dropped, so the original value still appears in the
        // record.
        return strVal;
    }

    /// <summary>
    /// Uses the same lookup and serial handling as GetDateString but formats only "dd.MM.yyyy", so
    /// any time part of a DateTime or a fractional serial is dropped.
    /// </summary>
    public static string? GetDateOnlyString(Dictionary<string, object> row, params string[] possibleKeys)
    {
        var rawVal = GetRawValue(row, possibleKeys);
        if (rawVal == null) return null;

        if (rawVal is DateTime dt)
        {
            return dt.ToString("dd.MM.yyyy");
        }

        if (rawVal is double doubleVal)
        {
            if (doubleVal >= 20000 && doubleVal <= 80000)
            {
                try
                {
                    DateTime fromOa = DateTime.FromOADate(doubleVal);
                    return fromOa.ToString("dd.MM.yyyy");
                }
                catch 
                {
                    // Sayı tarihe çevrilemezse metin olarak devam et
                }
            }
        }

        // Text values go to DateHelper.FormatBirthDate without the exact-format or culture parsing
        // that GetDateString uses.
        string? strVal = rawVal.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(strVal)) return null;

        // GG.AA.YYYY formatından sondaki ".0" gibi eklentileri temizle
        return DateHelper.FormatBirthDate(strVal);
    }

    /// <summary>
    /// Excel'den gelen telefon numarasını alır; rakamları ayıklar ve 905/05/0 öneklerini soyarak normalize eder.
    /// </summary>
    public static string? GetPhoneNumber(Dictionary<string, object> row, params string[] possibleKeys)
    {
        // Returns null only when no cell is found or its text is blank. Otherwise it returns the
        // normalized digits, or the untouched text when the text holds no digits.
        var rawVal = GetRawValue(row, possibleKeys);
        if (rawVal == null) return null;

        string strVal;
        // A numeric cell is printed with format "0", so 5321234567 keeps all its digits instead of
        // turning into exponent form; a fractional double is rounded by the format.
        if (rawVal is double doubleVal)
        {
            strVal = doubleVal.ToString("0", CultureInfo.InvariantCulture);
        }
        else if (rawVal is long longVal)
        {
            strVal = longVal.ToString(CultureInfo.InvariantCulture);
        }
        else
        {
            strVal = rawVal.ToString()?.Trim() ?? string.Empty;
        }
        
        if (string.IsNullOrWhiteSpace(strVal)) return null;

        // Bilimsel notasyonu (örn: 5.38E+10) normal sayıya çevirelim
        if (strVal.Contains("E+", StringComparison.OrdinalIgnoreCase) || strVal.Contains("e+", StringComparison.OrdinalIgnoreCase))
        {
            // If the exponent text does not parse, it is left as is and later cut down to its
            // digits.
            if (double.TryParse(strVal, NumberStyles.Float, CultureInfo.InvariantCulture, out double sciNum))
            {
                strVal = sciNum.ToString("0", CultureInfo.InvariantCulture);
            }
        }

        // .0 sonrası temizleme (genelde sayı olarak okunduğunda olur)
        if (strVal.EndsWith(".0"))
        {
            // This must run before the digit filter, or "5321234567.0" would become the 11-digit
            // "53212345670".
            strVal = strVal.Substring(0, strVal.Length - 2);
        }

        // SADECE RAKAMLARI TUT: Yorumlardaki metinleri ([TELEFON], [0532...]) tamamen atlar
        string digits = new string(strVal.Where(char.IsDigit).ToArray());
        
        // Example: text with no digits at all is returned unchanged, not null, so
        // MapToSubscriber's IsDigit check is what rejects it.
        if (string.IsNullOrEmpty(digits)) return strVal; // Rakam yoksa olduğu gibi dön

        // NORMALIZE EDİYORUZ: baştaki sıfırları ve ülke kodunu soyuyoruz
        if (digits.Length == 12 && digits.StartsWith("905")) return digits.Substring(2); // 905321234567 -> 5321234567
        // The 12-digit rule above turns "+90 (532) 123 45 67", whose digits are "905321234567",
        // into "5321234567". Here an 11-digit value starting with 0 loses only that zero.
        if (digits.Length == 11 && digits.StartsWith("05")) return digits.Substring(1); // 05321234567 -> 5321234567
        if (digits.Length == 11 && digits.StartsWith("0")) return digits.Substring(1);

        // Kısa kodlar (112, 155, vs) veya yurtdışı numaraları ise olduğu gibi dön
        if (digits.Length < 10) return digits;
        
        // Any other length, such as a 10-digit national number or a longer foreign number, comes
        // back as the bare digit string.
        return digits;
    }

    /// <summary>
    /// Repeats GetPhoneNumber's number-to-text steps but does not strip prefixes. The result is the
    /// cell's digits, or the original text when it has none. Example: "IMEI: 123456789012345"
    /// becomes "123456789012345".
    /// </summary>
    public static string? GetImei(Dictionary<string, object> row, params string[] possibleKeys)
    {
        var rawVal = GetRawValue(row, possibleKeys);
        if (rawVal == null) return null;

        string strVal;
        if (rawVal is double doubleVal)
        {
            // Format "0" prints a 15-digit numeric cell in full, because a double holds integers
            // exactly up to 2^53, which is larger than any 15-digit value.
            strVal = doubleVal.ToString("0", CultureInfo.InvariantCulture);
        }
        else if (rawVal is long longVal)
        {
            strVal = longVal.ToString(CultureInfo.InvariantCulture);
        }
        else
        {
            strVal = rawVal.ToString()?.Trim() ?? string.Empty;
        }

        if (string.IsNullOrWhiteSpace(strVal)) return null;

        // Bilimsel notasyonu normal sayıya çevirelim
        if (strVal.Contains("E+", StringComparison.OrdinalIgnoreCase) || strVal.Contains("e+", StringComparison.OrdinalIgnoreCase))
        {
            if (double.TryParse(strVal, NumberStyles.Float, CultureInfo.InvariantCulture, out double sciNum))
            {
                strVal = sciNum.ToString("0", CultureInfo.InvariantCulture);
            }
        }

        // .0 sonrası temizleme
        if (strVal.EndsWith(".0"))
        {
            strVal = strVal.Substring(0, strVal.Length - 2);
        }

        // Sadece rakamları tut: Başına "IMEI: " gibi prefixler veya açıklamalar gelirse silinir
        string digits = new string(strVal.Where(char.IsDigit).ToArray());

        return string.IsNullOrEmpty(digits) ? strVal : digits;
    }

    /// <summary>
    /// Excel'den gelen süre değerlerini saniye cinsinden metin olarak alır.
    /// </summary>
    public static string? GetDurationString(Dictionary<string, object> row, params string[] possibleKeys)
    {
        // Returns whole seconds as text. Integer cells pass through unchanged. Doubles greater
        // than 0 and less than 1 are read as a fraction of a day, which is how spreadsheet time
        // cells are stored; any other double is taken as seconds already.
        var rawVal = GetRawValue(row, possibleKeys);
        if (rawVal == null) return null;

        // Tam sayı ise olduğu gibi dön
        if (rawVal is int intSec) return intSec.ToString();
        if (rawVal is long longSec) return longSec.ToString();

        if (rawVal is double doubleSec)
        {
            if (doubleSec > 0 && doubleSec < 1)
            {
                // Example: 0.5 of a day gives 43200 seconds. A double of exactly 1 or more skips
                // this branch, so 1.0 means one second, not one day.
                var ts = TimeSpan.FromDays(doubleSec);
                return $"{(long)Math.Round(ts.TotalSeconds)}";
            }
            // Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes 4.
            return $"{(long)Math.Round(doubleSec)}";
        }

        // TimeSpan cells give their total seconds, rounded.
        if (rawVal is TimeSpan tsVal)
        {
            return $"{(long)Math.Round(tsVal.TotalSeconds)}";
        }

        string strVal = rawVal.ToString()?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(strVal)) return null;

        // A numeric text is taken as seconds with no day-fraction rule, so the text "0.5" gives
        // "0" while the double 0.5 gives 43200. NumberStyles.Any with invariant culture also
        // allows thousands separators, so "1,200" reads as 1200.
        if (double.TryParse(strVal, NumberStyles.Any, CultureInfo.InvariantCulture, out double parsedVal))
        {
            return $"{(long)Math.Round(parsedVal)}";
        }

        // Colon text such as "00:01:30" fails the number parse and is read as a TimeSpan, giving
        // "90". TimeSpan.TryParse here uses the current culture.
        if (strVal.Contains(':') && TimeSpan.TryParse(strVal, out TimeSpan tsResult))
        {
            return $"{(long)Math.Round(tsResult.TotalSeconds)}";
        }

        // Text that fits neither form is returned as is rather than as null.
        return strVal;
    }

    /// <summary>
    /// Prefers separate name and surname columns. If both are empty it splits a combined full-name
    /// column, and if neither exists both outputs are null.
    /// </summary>
    public static void GetNameAndSurname(Dictionary<string, object> row, out string? name, out string? surname)
    {
        // In GetRawValue's partial pass, "AD" is kept off surname, address, father, mother, DIGER
        // and ARANAN headers, and "SOYAD" is kept off combined "AD SOYAD" headers.
        string? explicitName = GetString(row, "AD", "ADI");
        string? explicitSurname = GetString(row, "SOYAD", "SOYADI");

        // If only one of the two is found, the other stays null and the combined column is not
        // consulted.
        if (!string.IsNullOrWhiteSpace(explicitName) || !string.IsNullOrWhiteSpace(explicitSurname))
        {
            name = explicitName;
            surname = explicitSurname;
            return;
        }

        string? combined = GetString(row, "AD SOYAD", "AD SOYADI", "ADI SOYAD", "İSİM SOYİSİM", "ISIM SOYISIM");
        if (!string.IsNullOrWhiteSpace(combined))
        {
            // Example: "A B C" gives name "A B" and surname "C"; a single word gives that word as
            // the name and an empty, not null, surname. Repeated spaces collapse because empty
            // entries are removed.
            string[] parts = combined.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 1)
            {
                name = parts[0];
                surname = string.Empty;
            }
            else
            {
                // Son kelime soyad, kalanı ad
                name = string.Join(" ", parts.Take(parts.Length - 1));
                surname = parts.Last();
            }
            return;
        }

        name = null;
        surname = null;
    }

    /// <summary>
    /// Folds Turkish letters to ASCII capitals so header lookups ignore case and diacritics: "Doğum
    /// Yeri" becomes "DOGUM YERI". Lower-case 'i' and 'ı' are replaced before ToUpperInvariant so
    /// both end up as plain 'I', and capital 'İ' is replaced afterwards. Blank input returns an
    /// empty string.
    /// </summary>
    public static string NormalizeForSearch(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        
        // Türkçe karakterleri ASCII büyük harf karşılıklarına çevir
        return text.Replace('ı', 'I').Replace('i', 'I')
                   .Replace('ş', 'S').Replace('ğ', 'G')
                   .Replace('ü', 'U').Replace('ö', 'O')
                   .Replace('ç', 'C')
                   .ToUpperInvariant()
                   .Replace("İ", "I").Replace("Ş", "S").Replace("Ğ", "G")
                   .Replace("Ü", "U").Replace("Ö", "O").Replace("Ç", "C");
    }

    /// <summary>
    /// Detects placeholder texts that mean no data, after removing spaces and tabs and folding
    /// letters as NormalizeForSearch does. Example: "Kayıt Bulunamadı" becomes "KAYITBULUNAMADI"
    /// and matches. The checks are substring tests, so any longer text containing "BULUNAMADI" also
    /// counts as empty.
    /// </summary>
    private static bool IsRecordNotFoundText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        string normalized = text.Replace(" ", "").Replace("\t", "")
            .Replace('ı', 'I').Replace('i', 'I').Replace('ş', 'S').Replace('ğ', 'G')
            .Replace('ü', 'U').Replace('ö', 'O').Replace('ç', 'C')
            .ToUpperInvariant()
            .Replace("İ", "I").Replace("Ş", "S").Replace("Ğ", "G")
            .Replace("Ü", "U").Replace("Ö", "O").Replace("Ç", "C");
        return normalized.Contains("KAYITBULUNAMADI") || 
               normalized.Contains("KAYITYOK") ||
               normalized.Contains("KAYITIOK") ||
               normalized.Contains("BULUNAMADI") ||
               normalized.Contains("BILGIYOK");
    }

    /// <summary>
    /// Converts the cell to int: typed int, double and long directly, and text through int.TryParse
    /// and then a double parse with commas turned into dots. Example: "3,7" becomes "3.7" and
    /// rounds to 4. Here it mainly reads "_ExcelRowNumber", which goes through the same fuzzy
    /// header lookup as every other column.
    /// </summary>
    private static int? GetInt(Dictionary<string, object> row, string key)
    {
        var rawVal = GetRawValue(row, key);
        if (rawVal == null) return null;
        
        if (rawVal is int i) return i;
        if (rawVal is double d) return (int)Math.Round(d);
        if (rawVal is long l) return (int)l;
        
        string? strVal = rawVal.ToString()?.Trim();
        if (string.IsNullOrEmpty(strVal)) return null;
        
        // int.TryParse uses the current culture, while the double fallback uses invariant culture.
        if (int.TryParse(strVal, out int parsedInt)) return parsedInt;
        if (double.TryParse(strVal.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double parsedDouble))
            return (int)Math.Round(parsedDouble);
        
        return null;
    }

    /// <summary>
    /// Long version of GetInt with the same order of checks, used for the upload and download
    /// sizes.
    /// </summary>
    private static long? GetLong(Dictionary<string, object> row, string key)
    {
        var rawVal = GetRawValue(row, key);
        if (rawVal == null) return null;
        
        if (rawVal is long l) return l;
        if (rawVal is int i) return i;
        if (rawVal is double d) return (long)Math.Round(d);
        
        string? strVal = rawVal.ToString()?.Trim();
        if (string.IsNullOrEmpty(strVal)) return null;
        
        if (long.TryParse(strVal, out long parsedLong)) return parsedLong;
        if (double.TryParse(strVal.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double parsedDouble))
            return (long)Math.Round(parsedDouble);
        
        return null;
    }

    /// <summary>
    /// Finds the other party's full name in three tiers. The first is a header containing DIGER or
    /// ARANAN that also looks like a name column, the second a name header ending in "NUMARA)", the
    /// third fixed name keys through GetString. Each tier falls through when its cell is missing,
    /// blank or a no-record text.
    /// </summary>
    public static string? GetOtherFullName(Dictionary<string, object> row)
    {
        // 1) Normalize edilmiş başlıkları içinde "DİĞER/DIGER/ARANAN" geçen bir TAM İSİM sütunu ara (ör: "DİĞER ISIM SOYISIM" veya "ARANAN ABONENİN ADI SOYADI")
        string? keyWithOther = row.Keys.FirstOrDefault(k => 
        {
            string normalized = NormalizeForSearch(k);
            bool isOther = normalized.Contains("DIGER") || normalized.Contains("ARANAN");
            // A bare "AD" test also matches headers such as "ADI" or "SOYADI", and "ADRES" is
            // ruled out so an address column is not taken as a name. Header order decides when
            // several headers qualify.
            bool isName = normalized.Contains("ISIM") || normalized.Contains("SOYISIM") || normalized.Contains("SAHIBI") || (normalized.Contains("AD") && !normalized.Contains("ADRES"));
            return isOther && isName;
        });
        
        if (keyWithOther != null && row.TryGetValue(keyWithOther, out var valOther) && valOther != null)
        {
            var s = TurkishMojibakeHelper.RepairMojibake(valOther.ToString()?.Trim());
            if (!string.IsNullOrWhiteSpace(s) && !IsRecordNotFoundText(s)) return s;
        }

        // 2) Yedek: "(NUMARA)" / "NUMARA)" ile biten başlıklar (ör: "İSİM SOYİSİM (NUMARA)", "ABONE SAHİBİNİN ADI SOYADI (NUMARA)")
        string? keyInBrackets = row.Keys.FirstOrDefault(k =>
        {
            string normalized = NormalizeForSearch(k);
            // The "NUMARA)" test already covers "(NUMARA)". Headers containing DIGER are left out
            // because tier one handles them.
            bool isEnd = normalized.Contains("(NUMARA)") || normalized.Contains("( NUMARA)") || normalized.Contains("NUMARA)");
            bool isName = normalized.Contains("ISIM") || normalized.Contains("SOYISIM") || (normalized.Contains("AD") && !normalized.Contains("ADRES"));
            return isEnd && isName && !normalized.Contains("DIGER");
        });

        if (keyInBrackets != null && row.TryGetValue(keyInBrackets, out var valB) && valB != null)
        {
            var s = TurkishMojibakeHelper.RepairMojibake(valB.ToString()?.Trim());
            if (!string.IsNullOrWhiteSpace(s) && !IsRecordNotFoundText(s)) return s;
        }

        // 3) Yedek: Doğrudan bilinen İsim anahtarları
        return GetString(row, "İSİM SOYİSİM", "ISIM SOYISIM", "AD SOYAD", "DIGER ISIM");
    }

    /// <summary>
    /// "DİĞER TC KİMLİK NO" sütunu. Sayı olarak okunan değerler bilimsel gösterim ve ".0" eki olmadan döner.
    /// </summary>
    public static string? GetOtherIdentityNo(Dictionary<string, object> row)
    {
        // Runs the same three-tier search as GetOtherFullName, but for identity numbers, and
        // formats each value with FormatIdentityValue. The last tier includes the plain "TC KİMLİK
        // NO" and "TC" keys, so it can return a value from a header without DIGER or ARANAN.
        string? keyWithOther = row.Keys.FirstOrDefault(k =>
        {
            string normalized = NormalizeForSearch(k);
            bool isOther = normalized.Contains("DIGER") || normalized.Contains("ARANAN");
            // "TC" is a two-letter substring, so any header that holds those letters together with
            // DIGER or ARANAN qualifies.
            bool isId = normalized.Contains("TC") || normalized.Contains("KIMLIK");
            return isOther && isId;
        });

        if (keyWithOther != null && row.TryGetValue(keyWithOther, out var valOther) && valOther != null)
        {
            var s2 = FormatIdentityValue(valOther);
            if (!string.IsNullOrWhiteSpace(s2) && !IsRecordNotFoundText(s2)) return s2;
        }

        string? keyInBrackets = row.Keys.FirstOrDefault(k =>
        {
            string normalized = NormalizeForSearch(k);
            bool isEnd = normalized.Contains("(NUMARA)") || normalized.Contains("( NUMARA)") || normalized.Contains("NUMARA)");
            bool isId = normalized.Contains("TC") || normalized.Contains("KIMLIK");
            return isEnd && isId && !normalized.Contains("DIGER");
        });

        if (keyInBrackets != null && row.TryGetValue(keyInBrackets, out var valB) && valB != null)
        {
            var s2 = FormatIdentityValue(valB);
            if (!string.IsNullOrWhiteSpace(s2) && !IsRecordNotFoundText(s2)) return s2;
        }

        return GetString(row, "DİĞER TC KİMLİK NO", "DIGER TC KIMLIK NO", "DİĞER TC", "DIGER TC", "TC KİMLİK NO", "TC KIMLIK NO", "TC");
    }
    /// <summary>
    /// Example: the double 12345678901 prints as "12345678901" instead of "1.2345678901E+10", and
    /// the text "12345678901.0" loses its ".0".
    /// </summary>
    private static string? FormatIdentityValue(object? raw)
    {
        if (raw == null) return null;
        if (raw is double d) return d.ToString("0", CultureInfo.InvariantCulture);
        if (raw is long l) return l.ToString(CultureInfo.InvariantCulture);
        string? s = raw.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Sondaki ".0" ekini temizle
        if (s.EndsWith(".0")) s = s.Substring(0, s.Length - 2);
        return s;
    }
    #endregion

    #region Entity Mapping
    
    /// <summary>
    /// Builds a Subscriber. A row whose phone value has no digit is logged at debug level and
    /// skipped with null. The other fields are looked up one by one, so each missing column just
    /// leaves its property null.
    /// </summary>
    public static Subscriber? MapToSubscriber(Dictionary<string, object> row, string fileName, int? caseId)
    {
        try
        {
            // "NUMARA" is tried before "TELEFON", and an exact match on either key wins over a
            // partial one.
            var phone = GetPhoneNumber(row, "NUMARA", "TELEFON");
            if (string.IsNullOrWhiteSpace(phone) || !phone.Any(char.IsDigit))
            {
                Log.Debug("Abone satırı atlandı: NUMARA alanı boş veya geçersiz @ Excel Satır {Row}", GetInt(row, "_ExcelRowNumber") ?? 0);
                return null;
            }

            // The name lookup is separate because the name may come from two columns or from one
            // combined column.
            GetNameAndSurname(row, out var name, out var surname);

            // "İL" and "IL" fold to the same key, and the partial pass keeps "IL" off "ILCE"
            // headers, so District and City stay apart. IdentityNo uses the plain TC keys, which
            // the partial pass keeps off DIGER and ARANAN headers.
            var sub = new Subscriber
            {
                FileName = fileName,
                ProjectId = caseId,
                PhoneNumber = phone,
                Status = GetString(row, "DURUM"),
                Name = name,
                Surname = surname,
                Address = GetString(row, "ADRES"),
                BirthDate = GetDateOnlyString(row, "DOĞUM TARİHİ", "DOGUM TARIHI"),
                BirthPlace = GetString(row, "DOĞUM YERİ", "DOGUM YERI"),
                District = GetString(row, "İLÇE", "ILCE"),
                City = GetString(row, "İL", "IL"),
                IdentityNo = GetString(row, "TC KİMLİK NO", "TC KIMLIK NO", "TC"),
                MotherName = GetString(row, "ANNE ADI", "ANNE"),
                FatherName = GetString(row, "BABA ADI", "BABA"),
                QueryDateRange = GetString(row, "ABONE SORGU ARALIĞI", "SORGU ARALIGI"),
                SubscriptionStartDate = GetDateString(row, "ABONE BAŞLANGIÇ", "BASLANGIC"),
                SubscriptionEndDate = GetDateString(row, "ABONE BİTİŞ", "BITIS"),
                Operator = GetString(row, "OPERATÖR", "OPERATOR"),
                ExcelRowNumber = GetInt(row, "_ExcelRowNumber")
            };
            
            Log.Debug("✅ Abone oluşturuldu: {PhoneNumber} @ Excel Satır {Row}", phone, sub.ExcelRowNumber ?? 0);
            return sub;
        }
        catch (Exception ex)
        {
            // The row number is read again inside the catch through the same GetRawValue lookup
            // used on success.
            Log.Error(ex, "Subscriber mapping hatası @ Excel Satır {Row}", GetInt(row, "_ExcelRowNumber") ?? 0);
            return null;
        }
    }

    /// <summary>
    /// Builds a CdrRecord. Only a blank phone skips the row, so, unlike MapToSubscriber, a text
    /// with no digits is kept as the phone. The base-station text is read once, and the raw text is
    /// stored in BaseNumber next to its parsed parts.
    /// </summary>
    public static CdrRecord? MapToCdrRecord(Dictionary<string, object> row, string fileName, int? caseId)
    {
        try
        {
            var phone = GetPhoneNumber(row, "NUMARA", "TELEFON");
            if (string.IsNullOrWhiteSpace(phone))
            {
                Log.Debug("GSM görüşme satırı atlandı: NUMARA alanı boş @ Excel Satır {Row}", GetInt(row, "_ExcelRowNumber") ?? 0);
                return null;
            }

            // Baz bilgisini oku ve ayrıştır
            var baseRaw = GetString(row, "BAZ", "BAZ İSTASYONU");
            // BaseStationParser.ParseBaseStationInfo gets the raw text, which is null when no base
            // column is found, and its six results fill the base fields below.
            var (parsedNo, parsedCity, parsedDist, parsedAddr, lat, lon) = BaseStationParser.ParseBaseStationInfo(baseRaw);

            // OtherNumber is "" rather than null when no matching column exists. Only this mapping
            // adds "ARANAN" as a third candidate for it.
            var cdr = new CdrRecord
            {
                FileName = fileName,
                ProjectId = caseId,
                
                PhoneNumber = phone,
                // Gelen değeri direkt kullan, eşleme yapma
                Type = GetString(row, "TİP", "TIP"),
                OtherNumber = GetPhoneNumber(row, "DİĞER NUMARA", "DIGER NUMARA", "ARANAN") ?? string.Empty,
                CallDate = GetDateString(row, "TARİH", "TARIH"),
                Duration = GetDurationString(row, "SÜRE", "SURE"),
                OtherFullName = GetOtherFullName(row),
                OtherIdentityNo = GetOtherIdentityNo(row),
                IMEI = GetImei(row, "IMEI"),
                
                BaseNumber = baseRaw,
                BaseNo = parsedNo,
                BaseCity = parsedCity,
                BaseDistrict = parsedDist,
                BaseAddress = parsedAddr,
                Latitude = lat,
                Longitude = lon,
                
                ExcelRowNumber = GetInt(row, "_ExcelRowNumber")
            };

            return cdr;
        }
        catch (Exception ex)
        {
            // Unlike MapToSubscriber, the failure log here carries no row number.
            Log.Error(ex, "CdrRecord mapping hatası");
            return null;
        }
    }

    /// <summary>
    /// Builds a MessageRecord. A row is skipped only when phone, date and other number are all
    /// blank, so a row holding just one of them still yields a record.
    /// </summary>
    public static MessageRecord? MapToMessageRecord(Dictionary<string, object> row, string fileName, int? caseId)
    {
        try
        {
            // Only "NUMARA" is tried, not "TELEFON". Null becomes "", so the blank test below
            // covers both cases.
            var phone = GetPhoneNumber(row, "NUMARA") ?? string.Empty;
            var msgDate = GetDateString(row, "TARİH", "TARIH");
            var other = GetPhoneNumber(row, "DİĞER NUMARA", "DIGER NUMARA") ?? string.Empty;

            if (string.IsNullOrWhiteSpace(phone) && string.IsNullOrWhiteSpace(msgDate) && string.IsNullOrWhiteSpace(other))
            {
                return null;
            }

            // MessageSize is read with GetInt from a single key. "ICERIK TIPI" is a header the
            // "TIP" exclusion in GetRawValue keeps apart from the Type column.
            var msg = new MessageRecord
            {
                FileName = fileName,
                ProjectId = caseId,
                
                PhoneNumber = phone,
                Type = GetString(row, "TİP", "TIP"),
                OtherNumber = other,
                MessageDate = msgDate,
                Duration = GetDurationString(row, "SÜRE", "SURE"),
                OtherFullName = GetOtherFullName(row),
                OtherIdentityNo = GetOtherIdentityNo(row),
                MessageSize = GetInt(row, "MESAJ BOYUTU"),
                MessageContentType = GetString(row, "MESAJ İÇERİK TİPİ", "ICERIK TIPI"),
                ExcelRowNumber = GetInt(row, "_ExcelRowNumber")
            };

            return msg;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "MessageRecord mapping hatası");
            return null;
        }
    }

    /// <summary>
    /// Builds an InternetGprsRecord. The row is kept if any of phone, access date or base text is
    /// present, and the base text is parsed only after that check.
    /// </summary>
    public static InternetGprsRecord? MapToInternetGprsRecord(Dictionary<string, object> row, string fileName, int? caseId)
    {
        try
        {
            var phone = GetPhoneNumber(row, "NUMARA") ?? string.Empty;
            var accessDate = GetDateString(row, "TARİH", "TARIH");
            var baseRaw = GetString(row, "BAZ", "BAZ İSTASYONU");

            if (string.IsNullOrWhiteSpace(phone) && string.IsNullOrWhiteSpace(accessDate) && string.IsNullOrWhiteSpace(baseRaw))
            {
                return null;
            }

            var (parsedNo, parsedCity, parsedDist, parsedAddr, lat, lon) = BaseStationParser.ParseBaseStationInfo(baseRaw);

            // SourceIP falls back to a bare "IP" key, whose partial match GetRawValue keeps off
            // "TIP" headers. Upload and download sizes are read as long.
            var record = new InternetGprsRecord
            {
                FileName = fileName,
                ProjectId = caseId,
                
                PhoneNumber = phone,
                Type = GetString(row, "TİP", "TIP"),
                AccessDate = accessDate,
                Duration = GetDurationString(row, "SÜRE", "SURE"),
                IMEI = GetImei(row, "IMEI"),
                SourceIP = GetString(row, "KAYNAK IP", "IP"),
                UploadSize = GetLong(row, "GÖNDERME BOYUTU"),
                DownloadSize = GetLong(row, "İNDİRME BOYUTU"),
                
                BaseNumber = baseRaw,
                BaseNo = parsedNo,
                BaseCity = parsedCity,
                BaseDistrict = parsedDist,
                BaseAddress = parsedAddr,
                Latitude = lat,
                Longitude = lon,
                
                ExcelRowNumber = GetInt(row, "_ExcelRowNumber")
            };

            return record;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "InternetGprsRecord mapping hatası");
            return null;
        }
    }

    /// <summary>
    /// Mirrors the GPRS mapping and adds target IP and accessed page. Here SourceIP has no bare
    /// "IP" fallback.
    /// </summary>
    public static InternetWapRecord? MapToInternetWapRecord(Dictionary<string, object> row, string fileName, int? caseId)
    {
        try
        {
            var phone = GetPhoneNumber(row, "NUMARA") ?? string.Empty;
            var accessDate = GetDateString(row, "TARİH", "TARIH");
            var baseRaw = GetString(row, "BAZ", "BAZ İSTASYONU");

            if (string.IsNullOrWhiteSpace(phone) && string.IsNullOrWhiteSpace(accessDate) && string.IsNullOrWhiteSpace(baseRaw))
            {
                return null;
            }

            var (parsedNo, parsedCity, parsedDist, parsedAddr, lat, lon) = BaseStationParser.ParseBaseStationInfo(baseRaw);

            // AccessedPage falls back to any header that contains "SAYFA".
            var record = new InternetWapRecord
            {
                FileName = fileName,
                ProjectId = caseId,
                
                PhoneNumber = phone,
                Type = GetString(row, "TİP", "TIP"),
                AccessDate = accessDate,
                Duration = GetDurationString(row, "SÜRE", "SURE"),
                IMEI = GetImei(row, "IMEI"),
                SourceIP = GetString(row, "KAYNAK IP"),
                TargetIP = GetString(row, "HEDEF IP"),
                AccessedPage = GetString(row, "ERİŞİLEN SAYFA", "SAYFA"),
                UploadSize = GetLong(row, "GÖNDERME BOYUTU"),
                DownloadSize = GetLong(row, "İNDİRME BOYUTU"),
                
                BaseNumber = baseRaw,
                BaseNo = parsedNo,
                BaseCity = parsedCity,
                BaseDistrict = parsedDist,
                BaseAddress = parsedAddr,
                Latitude = lat,
                Longitude = lon,
                
                ExcelRowNumber = GetInt(row, "_ExcelRowNumber")
            };

            return record;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "InternetWapRecord mapping hatası");
            return null;
        }
    }

    /// <summary>
    /// Builds a LandlineCallRecord with no skip check, so every row that does not throw yields a
    /// record, even one whose fields are all empty.
    /// </summary>
    public static LandlineCallRecord? MapToLandlineCallRecord(Dictionary<string, object> row, string fileName, int? caseId)
    {
        try
        {
            var record = new LandlineCallRecord
            {
                FileName = fileName,
                ProjectId = caseId,
                
                PhoneNumber = GetPhoneNumber(row, "NUMARA") ?? string.Empty,
                Type = GetString(row, "TİP", "TIP"),
                OtherNumber = GetPhoneNumber(row, "DİĞER NUMARA", "DIGER NUMARA") ?? string.Empty,
                CallDate = GetDateString(row, "TARİH", "TARIH"),
                Duration = GetDurationString(row, "SÜRE", "SURE"),
                OtherFullName = GetOtherFullName(row),
                OtherIdentityNo = GetOtherIdentityNo(row),
                
                ExcelRowNumber = GetInt(row, "_ExcelRowNumber")
            };

            return record;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "LandlineCallRecord mapping hatası");
            return null;
        }
    }

    /// <summary>
    /// Has the same fields and behavior as MapToLandlineCallRecord, for international calls; no row
    /// is filtered out.
    /// </summary>
    public static InternationalCallRecord? MapToInternationalCallRecord(Dictionary<string, object> row, string fileName, int? caseId)
    {
        try
        {
            var record = new InternationalCallRecord
            {
                FileName = fileName,
                ProjectId = caseId,
                
                PhoneNumber = GetPhoneNumber(row, "NUMARA") ?? string.Empty,
                Type = GetString(row, "TİP", "TIP"),
                OtherNumber = GetPhoneNumber(row, "DİĞER NUMARA", "DIGER NUMARA") ?? string.Empty,
                CallDate = GetDateString(row, "TARİH", "TARIH"),
                Duration = GetDurationString(row, "SÜRE", "SURE"),
                OtherFullName = GetOtherFullName(row),
                OtherIdentityNo = GetOtherIdentityNo(row),
                
                ExcelRowNumber = GetInt(row, "_ExcelRowNumber")
            };

            return record;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "InternationalCallRecord mapping hatası");
            return null;
        }
    }

    /// <summary>
    /// Builds an SthCallRecord from the call fields plus operator, data type, status, PIN and the
    /// gateway and exchange columns. Like the landline mapping, it filters out no rows.
    /// </summary>
    public static SthCallRecord? MapToSthCallRecord(Dictionary<string, object> row, string fileName, int? caseId)
    {
        try
        {
            // DataType reads "DATA TİP", while the partial pass keeps the "TIP" key used for Type
            // off "DATA TIP" headers. "SON GATEWAY" and "SON SANTRAL" each have a single key, so
            // only a header equal to or containing that text matches.
            var record = new SthCallRecord
            {
                FileName = fileName,
                ProjectId = caseId,
                
                PhoneNumber = GetPhoneNumber(row, "NUMARA") ?? string.Empty,
                Type = GetString(row, "TİP", "TIP"),
                OtherNumber = GetPhoneNumber(row, "DİĞER NUMARA", "DIGER NUMARA") ?? string.Empty,
                CallDate = GetDateString(row, "TARİH", "TARIH"),
                Duration = GetDurationString(row, "SÜRE", "SURE"),
                Operator = GetString(row, "OPERATÖR", "OPERATOR"),
                OtherFullName = GetOtherFullName(row),
                OtherIdentityNo = GetOtherIdentityNo(row),
                DataType = GetString(row, "DATA TİP"),
                Status = GetString(row, "DURUM"),
                PinNo = GetString(row, "PIN NO"),
                StartGateway = GetString(row, "BAŞLANGIÇ GATEWAY", "BASLANGIC GATEWAY"),
                EndGateway = GetString(row, "SON GATEWAY"),
                StartExchange = GetString(row, "BAŞLANGIÇ SANTRAL", "BASLANGIC SANTRAL"),
                EndExchange = GetString(row, "SON SANTRAL"),
                
                ExcelRowNumber = GetInt(row, "_ExcelRowNumber")
            };

            return record;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SthCallRecord mapping hatası");
            return null;
        }
    }
    
    #endregion
}
