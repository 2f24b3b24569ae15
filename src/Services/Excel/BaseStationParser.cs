/*
 * Turns free-text base-station cell strings into a node key, province, district, leftover address
 * and an optional GPS pair, then builds display labels and Turkish narrative sentences from those
 * parts. ParseBaseStationInfo first cuts coordinates out with ExtractCoordinates. It then tries
 * split rules in a fixed order (' - opr:', an IP:port head, ' - ', '/', '|', spaces) and hands the
 * location text to ParseLocationPart, which finds the province segment and treats its neighbour as
 * the district. Province and district candidates are confirmed through TurkishLocationCatalog, and
 * the GPS pair goes to TurkishBoundaryService only when the text leaves one of them unresolved.
 * ExtractLocationHierarchy adds a neighbourhood search on top of that parse, and the incident
 * formatters group its results by province and district. Three static ConcurrentDictionary caches
 * shared by every caller memoise parse, hierarchy and format results, so repeated inputs can skip
 * the work.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace GartaTro.UI.Services.Excel
{
    /// <summary>
    /// Baz istasyonu adreslerini (raw string) deterministik olarak parse eden
    /// kurumsal ayrı sınıf (SRP). Türkçe ve İngilizce karışık, kod ağırlıklı
    /// karmaşık adreslerden Il, Ilce, Mahalle (Adres) çıkarır.
    /// </summary>
    public static class BaseStationParser
    {
        /// <summary>
        /// Size bound for the caches: _parseCache and _hierarchyCache are emptied entirely once
        /// their count exceeds it, while _formatLocCache simply stops taking new keys once it
        /// reaches it.
        /// </summary>
        private const int MaxCacheSize = 25000;
        
        /// <summary>
        /// Results of ParseBaseStationInfo, keyed by the raw argument exactly as passed and
        /// compared ordinally and case-sensitively, so "Konya" and "KONYA" are cached separately.
        /// Static, so every caller shares it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (string NodeNo, string City, string District, string ParsedAddress, double? Lat, double? Lon)> _parseCache 
            = new(StringComparer.Ordinal);

        /// <summary>
        /// Results of ExtractLocationHierarchy, keyed by its four arguments joined with '|'; a null
        /// argument and an empty one produce the same key.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (string City, string District, string Neighborhood)> _hierarchyCache
            = new(StringComparer.Ordinal);

        /// <summary>
        /// Output of FormatCityDistrictMahalle, keyed by city|district|address with nulls written
        /// as empty text.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _formatLocCache
            = new(StringComparer.Ordinal);

        #region Türkiye 81 İl Statik Sözlüğü (Tesis Üretim Garantisi)

        private static readonly Dictionary<string, string> TurkishProvinces = new(StringComparer.OrdinalIgnoreCase)
        {
            { "ADANA", "ADANA" }, { "ADIYAMAN", "ADIYAMAN" }, { "AFYON", "AFYONKARAHİSAR" }, { "AFYONKARAHISAR", "AFYONKARAHİSAR" },
            { "AGRI", "AĞRI" }, { "AMASYA", "AMASYA" }, { "ANKARA", "ANKARA" }, { "ANTALYA", "ANTALYA" },
            { "ARTVIN", "ARTVİN" }, { "AYDIN", "AYDIN" }, { "BALIKESIR", "BALIKESİR" }, { "BILECIK", "BİLECİK" },
            { "BINGOL", "BİNGÖL" }, { "BITLIS", "BİTLİS" }, { "BOLU", "BOLU" }, { "BURDUR", "BURDUR" },
            { "BURSA", "BURSA" }, { "CANAKKALE", "ÇANAKKALE" }, { "CANKIRI", "ÇANKIRI" }, { "CORUM", "ÇORUM" },
            { "DENIZLI", "DENİZLİ" }, { "DIYARBAKIR", "DİYARBAKIR" }, { "EDIRNE", "EDİRNE" }, { "ELAZIG", "ELAZIĞ" },
            { "ERZINCAN", "ERZİNCAN" }, { "ERZURUM", "ERZURUM" }, { "ESKISEHIR", "ESKİŞEHİR" }, { "ANTEP", "GAZİANTEP" },
            { "GAZIANTEP", "GAZİANTEP" }, { "GIRESUN", "GİRESUN" }, { "GUMUSHANE", "GÜMÜŞHANE" }, { "HAKKARI", "HAKKARİ" },
            { "HATAY", "HATAY" }, { "ANTAKYA", "HATAY" }, { "ISPARTA", "ISPARTA" }, { "ICEL", "MERSİN" },
            { "MERSIN", "MERSİN" }, { "ISTANBUL", "İSTANBUL" }, { "IZMIR", "İZMİR" }, { "KARS", "KARS" },
            { "KASTAMONU", "KASTAMONU" }, { "KAYSERI", "KAYSERİ" }, { "KIRKLARELI", "KIRKLARELİ" }, { "KIRSEHIR", "KIRŞEHİR" },
            { "KOCAELI", "KOCAELİ" }, { "IZMIT", "KOCAELİ" }, { "KONYA", "KONYA" }, { "KUTAHYA", "KÜTAHYA" },
            { "MALATYA", "MALATYA" }, { "MANISA", "MANİSA" }, { "MARAS", "KAHRAMANMARAŞ" }, { "KAHRAMANMARAS", "KAHRAMANMARAŞ" },
            { "MARDIN", "MARDİN" }, { "MUGLA", "MUĞLA" }, { "MUS", "MUŞ" }, { "NEVSEHIR", "NEVŞEHİR" },
            { "NIGDE", "NİĞDE" }, { "ORDU", "ORDU" }, { "RIZE", "RİZE" }, { "ADAPAZARI", "SAKARYA" },
            { "SAKARYA", "SAKARYA" }, { "SAMSUN", "SAMSUN" }, { "SIIRT", "SİİRT" }, { "SINOP", "SİNOP" },
            { "SIVAS", "SİVAS" }, { "TEKIRDAG", "TEKİRDAĞ" }, { "TOKAT", "TOKAT" }, { "TRABZON", "TRABZON" },
            { "TUNCELI", "TUNCELİ" }, { "URFA", "ŞANLIURFA" }, { "SANLIURFA", "ŞANLIURFA" }, { "USAK", "UŞAK" },
            { "VAN", "VAN" }, { "YOZGAT", "YOZGAT" }, { "ZONGULDAK", "ZONGULDAK" }, { "AKSARAY", "AKSARAY" },
            { "BAYBURT", "BAYBURT" }, { "KARAMAN", "KARAMAN" }, { "KIRIKKALE", "KIRIKKALE" }, { "BATMAN", "BATMAN" },
            { "SIRNAK", "ŞIRNAK" }, { "BARTIN", "BARTIN" }, { "ARDAHAN", "ARDAHAN" }, { "IGDIR", "IĞDIR" },
            { "YALOVA", "YALOVA" }, { "KARABUK", "KARABÜK" }, { "KILIS", "KİLİS" }, { "OSMANIYE", "OSMANİYE" },
            { "DUZCE", "DÜZCE" }
        };

        #endregion

        /// <summary>
        /// Baz istasyonu stringini parse eder ve il, ilçe, mahalle bilgilerini ayrıştırır.
        /// Optimizasyon: In-Memory Dictionary Caching.
        /// </summary>
        public static (string? NodeNo, string? City, string? District, string? ParsedAddress, double? Lat, double? Lon) ParseBaseStationInfo(string raw)
        {
            // Blank input and text carrying a not-found marker (IsRecordNotFoundText) return an
            // all-null tuple and are never cached. Otherwise the steps run in a fixed order: cache
            // lookup, coordinate removal, separator dispatch, token sanitising, catalog
            // resolution, GPS fallback, address clean-up, cache store. Any exception inside the
            // parse is logged and turned into a tuple carrying the raw text as NodeNo and no
            // location.
            if (string.IsNullOrWhiteSpace(raw))
                return (null, null, null, null, null, null);

            // 1. Hızlı In-Memory Sözlük Lookup (Cache Hit)
            if (_parseCache.TryGetValue(raw, out var cached))
                return cached;

            // A second lookup with the trimmed text lets " 12345 - KONYA " reuse a result stored
            // earlier under "12345 - KONYA"; results are only ever stored under the untrimmed raw
            // key.
            var trimmedRaw = raw.Trim();
            if (_parseCache.TryGetValue(trimmedRaw, out cached))
                return cached;

            // ÖNCE: "Kayıt Bulunamadı" grup/TT başlık kayıtları filtrelenir
            if (IsRecordNotFoundText(trimmedRaw))
                return (null, null, null, null, null, null);

            // Declared before the try so the catch block can still return whatever coordinates
            // were extracted.
            double? customLat = null;
            double? customLon = null;

            // ÖNCE: GPS Koordinatı Ayıkla (Örn: "KASTAMONU MERKEZ 41.23232211, 33.512123")
            var (cleanedStr, extractedLat, extractedLon) = ExtractCoordinates(trimmedRaw);
            // From here on trimmedRaw holds the text with the coordinate pair cut out, so the
            // split rules below never see those numbers; "KASTAMONU MERKEZ 41.23232211, 33.512123"
            // becomes "KASTAMONU MERKEZ" with Lat 41.23232211 and Lon 33.512123.
            trimmedRaw = cleanedStr;
            customLat = extractedLat;
            customLon = extractedLon;

            try
            {
                // The branch tests run in a fixed order and only the first that matches is used,
                // so text holding both ' - ' and '/' is split on ' - ' and the '/' is left to
                // ParseLocationPart. Variables a branch leaves null stay null here and are filled
                // later from the catalog or from GPS.
                string nodeIndex = null;
                string city = null;
                string district = null;
                string address = null;

                // 1) Ana Taksonomi Dispatcher:
                if (trimmedRaw.Contains(" - opr:", StringComparison.OrdinalIgnoreCase))
                {
                    // HUAWEI İndeks Formatı: "27432 - (MASB_MASB_01) SAMSUN/ATAKUM - (35.192606, 41.757356) - opr:HUAWEI"
                    int sepIdx = trimmedRaw.IndexOf(" - opr:", StringComparison.OrdinalIgnoreCase);
                    // For "27432 - (MASB_MASB_01) SAMSUN/ATAKUM - opr:HUAWEI", the text before " -
                    // opr:" is "27432 - (MASB_MASB_01) SAMSUN/ATAKUM"; the next step separates
                    // "27432" from "(MASB_MASB_01) SAMSUN/ATAKUM".
                    var firstPart = trimmedRaw.Substring(0, sepIdx).Trim();
                    // The location stands before " - opr:", after the base number's own " - ".
                    var beforeOpr = firstPart;
                    
                    int nextDashIdx = beforeOpr.IndexOf(" - ", StringComparison.Ordinal);
                    string locationPart = null;
                    
                    if (nextDashIdx >= 0)
                    {
                        locationPart = beforeOpr.Substring(nextDashIdx + 3).Trim();
                        firstPart = beforeOpr.Substring(0, nextDashIdx).Trim();
                    }
                    else
                    {
                        // Without an inner ' - ', the location is the text after the first ')', so
                        // "(MASB_01) SAMSUN/ATAKUM" gives "SAMSUN/ATAKUM". With no ')' the whole
                        // prefix is used, and firstPart still holds that same whole prefix as the
                        // base number.
                        var closingParen = beforeOpr.IndexOf(')');
                        locationPart = closingParen >= 0 ? beforeOpr.Substring(closingParen + 1).Trim() : beforeOpr.Trim();
                    }

                    // ParseLocationPart returns the base number unchanged alongside the province,
                    // district and address it finds; each branch below copies the same four
                    // fields.
                    var result = ParseLocationPart(firstPart, locationPart);
                    nodeIndex = result.BaseNo;
                    city = result.Province;
                    district = result.District;
                    address = result.AddressPart;
                }
                else if (trimmedRaw.Contains(':') && Regex.IsMatch(trimmedRaw, @"^\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}:\d+"))
                {
                    var ipParts = trimmedRaw.Split(':');
                    if (ipParts.Length >= 2)
                    {
                        var extractedNode = ipParts[0].Trim() + ":" + ipParts[1].Trim();
                        nodeIndex = extractedNode;
                    }
                }
                else if (trimmedRaw.Contains(" - "))
                {
                    // Standart ZTE/Ericsson Formatı: "20252 - KARADENIZ Konya MERKEZ, Urartu Bulvari..."
                    int sepIdx = trimmedRaw.IndexOf(" - ", StringComparison.Ordinal);
                    // Only the first ' - ' splits: "20252 - KARADENIZ Konya MERKEZ, Urartu
                    // Bulvari" gives firstPart "20252" and locationPart "KARADENIZ Konya MERKEZ,
                    // Urartu Bulvari", which ParseLocationPart then splits on the comma.
                    var firstPart = trimmedRaw.Substring(0, sepIdx).Trim();
                    var locationPart = trimmedRaw.Substring(sepIdx + 3).Trim();

                    // When the text before ' - ' does not look like a base key, the whole string,
                    // dashes included, is parsed as location with no base number.
                    if (IsNumericOrBaseKey(firstPart))
                    {
                        var result = ParseLocationPart(firstPart, locationPart);
                        nodeIndex = result.BaseNo;
                        city = result.Province;
                        district = result.District;
                        address = result.AddressPart;
                    }
                    else
                    {
                        var result = ParseLocationPart(null, trimmedRaw);
                        nodeIndex = result.BaseNo;
                        city = result.Province;
                        district = result.District;
                        address = result.AddressPart;
                    }
                }
                else if (trimmedRaw.Contains('/'))
                {
                    // Empty pieces are dropped, so "12345//KONYA/MERAM" yields three parts. With
                    // fewer than two parts nothing is set, and the row relies on the catalog pass
                    // alone.
                    var slashParts = trimmedRaw.Split('/')
                        .Select(p => p.Trim())
                        .Where(p => !string.IsNullOrEmpty(p))
                        .ToArray();

                    if (slashParts.Length >= 2)
                    {
                        if (IsNumericOrBaseKey(slashParts[0]))
                        {
                            if (slashParts.Length >= 3)
                            {
                                var firstPart = slashParts[0];
                                // With three or more parts the tail is re-joined with " / " so
                                // that ParseLocationPart applies its own '/' rule:
                                // ["12345","KONYA","MERAM"] becomes base "12345" and location
                                // "KONYA / MERAM".
                                var locPart = string.Join(" / ", slashParts.Skip(1));
                                var result = ParseLocationPart(firstPart, locPart);
                                nodeIndex = result.BaseNo;
                                city = result.Province;
                                district = result.District;
                                address = result.AddressPart;
                            }
                            else
                            {
                                // With exactly two parts the second piece alone is the location,
                                // e.g. "12345/KONYA" gives location "KONYA", which falls to the
                                // single-word rule in ParseLocationPart.
                                var firstPart = slashParts[0];
                                var locPart = slashParts[1];
                                var result = ParseLocationPart(firstPart, locPart);
                                nodeIndex = result.BaseNo;
                                city = result.Province;
                                district = result.District;
                                address = result.AddressPart;
                            }
                        }
                        else
                        {
                            var result = ParseLocationPart(null, trimmedRaw);
                            nodeIndex = result.BaseNo;
                            city = result.Province;
                            district = result.District;
                            address = result.AddressPart;
                        }
                    }
                }
                else if (trimmedRaw.Contains('|'))
                {
                    // Same shape as the '/' rule, but re-joined with " | " and without a separate
                    // two-part case; "12345 | Istanbul | Kucukcekmece" becomes base "12345" and
                    // location "Istanbul | Kucukcekmece".
                    var pipeParts = trimmedRaw.Split('|')
                        .Select(p => p.Trim())
                        .Where(p => !string.IsNullOrEmpty(p))
                        .ToArray();

                    if (pipeParts.Length >= 2)
                    {
                        if (IsNumericOrBaseKey(pipeParts[0]))
                        {
                            var firstPart = pipeParts[0];
                            var locPart = string.Join(" | ", pipeParts.Skip(1));
                            var result = ParseLocationPart(firstPart, locPart);
                            nodeIndex = result.BaseNo;
                            city = result.Province;
                            district = result.District;
                            address = result.AddressPart;
                        }
                        else
                        {
                            var result = ParseLocationPart(null, trimmedRaw);
                            nodeIndex = result.BaseNo;
                            city = result.Province;
                            district = result.District;
                            address = result.AddressPart;
                        }
                    }
                }
                else
                {
                    // With no separator, a leading key token followed by more words splits there
                    // ("12345 KONYA MERKEZ" gives base "12345" and location "KONYA MERKEZ"). A
                    // lone key token becomes the node number with no location, and anything else
                    // is parsed whole as location.
                    var spaceParts = trimmedRaw.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (spaceParts.Length > 1 && IsNumericOrBaseKey(spaceParts[0]))
                    {
                        var firstPart = spaceParts[0];
                        var locPart = string.Join(" ", spaceParts.Skip(1));
                        var result = ParseLocationPart(firstPart, locPart);
                        nodeIndex = result.BaseNo;
                        city = result.Province;
                        district = result.District;
                        address = result.AddressPart;
                    }
                    else if (spaceParts.Length >= 1 && IsNumericOrBaseKey(spaceParts[0]))
                    {
                        nodeIndex = spaceParts[0];
                    }
                    else
                    {
                        var result = ParseLocationPart(null, trimmedRaw);
                        nodeIndex = result.BaseNo;
                        city = result.Province;
                        district = result.District;
                        address = result.AddressPart;
                    }
                }

                // Fallback validation for native string tokens
                string cleanedCity = SanitizeLocationToken(city);
                // Both raw tokens pass through SanitizeLocationToken, which drops blank or
                // coordinate-looking values, before the catalog decides the final city and
                // district; the coordinate-free trimmedRaw is passed as the third argument.
                string cleanedDistrict = SanitizeLocationToken(district);

                var resolved = TurkishLocationCatalog.ResolveCanonicalCityAndDistrict(cleanedCity, cleanedDistrict, trimmedRaw);
                string finalCityStr = resolved.City;
                string finalDistrictStr = resolved.District;
                
                // GPS koordinatı varsa ve il/ilçe tam bulunamadıysa gps bazlı sınır tespiti dene:
                if (string.IsNullOrEmpty(finalCityStr) || string.IsNullOrEmpty(finalDistrictStr))
                {
                    // The GPS lookup runs only when the text leaves a gap and both coordinates
                    // exist, and it only fills a value that is still null; a non-null city from
                    // the text is never overwritten by the coordinate result.
                    if (customLat.HasValue && customLon.HasValue && TurkishBoundaryService.TryResolveCityAndDistrictFromCoordinate(customLat.Value, customLon.Value, out var gpsCity, out var gpsDist))
                    {
                        if (finalCityStr == null) finalCityStr = gpsCity;
                        if (finalDistrictStr == null) finalDistrictStr = gpsDist;
                    }
                }
                
                string finalAddress = address;
                
                // Çözümlenen il/ilçeyle eşleşmeyen ham ilçe adı adresin başına eklenir (Örn: "Atakum")
                if (!string.IsNullOrWhiteSpace(cleanedDistrict) &&
                    !string.Equals(TurkishLocationCatalog.ToAsciiKey(cleanedDistrict), TurkishLocationCatalog.ToAsciiKey(finalDistrictStr), StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(TurkishLocationCatalog.ToAsciiKey(cleanedDistrict), TurkishLocationCatalog.ToAsciiKey(finalCityStr), StringComparison.OrdinalIgnoreCase))
                {
                    // Example: the raw district "ATAKUM" is kept as neither the final district nor
                    // the city, and the address is "Cumhuriyet Cd.", so the result is "ATAKUM,
                    // Cumhuriyet Cd.". An address that already contains the word is left as it is.
                    // Both sides of each comparison go through TurkishLocationCatalog.ToAsciiKey.
                    if (string.IsNullOrWhiteSpace(finalAddress))
                        finalAddress = cleanedDistrict;
                    else if (!finalAddress.Contains(cleanedDistrict, StringComparison.OrdinalIgnoreCase))
                        finalAddress = cleanedDistrict + ", " + finalAddress;
                }

                // CleanAddress runs last so that words equal to the final city or district,
                // including a GPS-filled one, are removed from the address.
                finalAddress = CleanAddress(finalAddress, finalCityStr, finalDistrictStr);
                
                var resultTuple = (
                    NodeNo: nodeIndex,
                    City: finalCityStr,
                    District: finalDistrictStr,
                    ParsedAddress: finalAddress,
                    Lat: customLat,
                    Lon: customLon
                );

                // Once the cache grows past MaxCacheSize it is emptied completely rather than
                // trimmed, and then the new result is stored under the untrimmed raw key.
                if (_parseCache.Count > MaxCacheSize) _parseCache.Clear();
                _parseCache[raw] = resultTuple;
                
                return resultTuple;
            }
            catch (Exception ex)
            {
                // The failure result keeps the raw text as NodeNo along with any coordinates
                // already extracted, and it is cached, so the same input is not parsed again.
                Serilog.Log.Warning(ex, "Baz parse hatası: {Raw}", raw);
                
                var errorReturn = (
                    NodeNo: raw,
                    City: (string?)null,
                    District: (string?)null,
                    ParsedAddress: (string?)null,
                    Lat: customLat,
                    Lon: customLon
                );
                _parseCache[raw] = errorReturn;
                return errorReturn;
            }
        }

        /// <summary>
        /// Tries three patterns in turn and returns at the first success: dot decimals, then comma
        /// decimals, then the last two comma-separated fields. The matched numbers are cut out of
        /// the text and trailing separators are trimmed. With no match the text comes back
        /// unchanged with null coordinates, and blank input is returned as given.
        /// </summary>
        public static (string CleanedText, double? Lat, double? Lon) ExtractCoordinates(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return (text!, null, null);

            // 1. Normal formatta Latitude, Longitude ayrımı (örn: "41.2711064, 33.7692487" veya "41.2711064 33.7692487")
            // Desteklenen format: \d{2}\.\d{2,18} (nokta ile)
            string pattern = @"(?:,\s*)?(\b\d{2}\.\d{2,18})\s*[\-,\/; ]\s*(\d{2}\.\d{2,18})\b";
            // Dot decimals need exactly two integer digits and at least two decimals, joined by
            // '-', ',', '/', ';' or a space, and a comma before the pair is consumed too. For
            // "KASTAMONU MERKEZ, 41.2711064, 33.7692487" the match is ", 41.2711064, 33.7692487",
            // which leaves "KASTAMONU MERKEZ".
            var match = Regex.Match(text, pattern);
            if (match.Success)
            {
                var sLat = match.Groups[1].Value;
                var sLon = match.Groups[2].Value;
                if (TryParseCoordinatePair(sLat, sLon, out double lat, out double lon))
                {
                    string cleanedText = CleanTrailingPunctuation(text.Remove(match.Index, match.Length).Trim());
                    return (cleanedText, lat, lon);
                }
            }

            // 2. Virgül ile ondalık ayıran Latitude / Longitude kontrolü (örn: "29,0836452884 40,9793652 2416" veya "42,0220553 34,4859367 4224")
            // Zip kodu hataları önlemek adına minimum 2 basamaklı ondalık şartı konulmuştur.
            string pattern2 = @"(?:,\s*)?(\b\d{2},\d{2,18})\s*[\-\/; ]\s*(\d{2},\d{2,18})\b";
            // Comma decimals cannot use ',' as the pair separator, so only '-', '/', ';' or a
            // space is accepted. "29,0836452884 40,9793652 2416" matches the first two numbers and
            // leaves "2416", and TryParseCoordinatePair swaps them into Lat 40.9793652 and Lon
            // 29.0836452884.
            var match2 = Regex.Match(text, pattern2);
            if (match2.Success)
            {
                var sLat = match2.Groups[1].Value;
                var sLon = match2.Groups[2].Value;
                if (TryParseCoordinatePair(sLat, sLon, out double lat, out double lon))
                {
                    string cleanedText = CleanTrailingPunctuation(text.Remove(match2.Index, match2.Length).Trim());
                    return (cleanedText, lat, lon);
                }
            }

            // 3. Virgül ile ayrılmış fakat her birinin farklı hücreye düştüğü (Latitude, Longitude) format parse'ı (örn: "KASTAMONU MERKEZ, 41.2711064, 33.7692487")
            var parts = text.Split(',');
            // Fallback that reads the last two comma fields as separate numbers; each must pass
            // TryParseSingleCoordinate (two integer digits, value 20 to 50). The fields before
            // them, re-joined with commas, become the cleaned text.
            if (parts.Length >= 3)
            {
                var sLon = parts[parts.Length - 1].Trim();
                var sLat = parts[parts.Length - 2].Trim();
                if (TryParseSingleCoordinate(sLat, out double lat) && TryParseSingleCoordinate(sLon, out double lon))
                {
                    double finalLat = lat;
                    double finalLon = lon;

                    // Koordinat doğrulaması & Normalizasyon
                    if (lat < 30.0 && lon >= 35.0)
                    {
                        // Same swap rule as TryParseCoordinatePair: a first value under 30 paired
                        // with a second of 35 or more is read as longitude first.
                        finalLat = lon;
                        finalLon = lat;
                    }
                    string cleanedText = CleanTrailingPunctuation(string.Join(",", parts.Take(parts.Length - 2)).Trim());
                    return (cleanedText, finalLat, finalLon);
                }
            }

            return (text, null, null);
        }

        /// <summary>
        /// Metinde koordinat olup olmadığını kontrol eder.
        /// </summary>
        public static bool IsCoordinateLike(string? token)
        {
            // Decides whether a token is numeric noise rather than a place name. A letter-free
            // token with digits and any of '.', ',', '-' or '/' counts, so "10/5" and "41.27" are
            // coordinate-like while "2416" is not. Tokens containing letters count only if they
            // start with a signed 1-3 digit number with three or more decimals, or contain a
            // lat/lon-shaped pair. Used to filter segments, reject districts and clear fields
            // throughout the class.
            if (string.IsNullOrWhiteSpace(token)) return false;
            var trimmed = token.Trim();

            bool hasLetters = trimmed.Any(char.IsLetter);
            bool hasDigits = trimmed.Any(char.IsDigit);

            // Harf içermeyen, rakam ve noktalama işaretleri barındıran tokenlar koordinattır
            if (!hasLetters && hasDigits)
            {
                if (trimmed.Contains('.') || trimmed.Contains(',') || trimmed.Contains('-') || trimmed.Contains('/')) return true;
            }

            // Enlem/Boylam gerçek desenleri
            if (Regex.IsMatch(trimmed, @"^[\+\-]?\d{1,3}[\.,]\d{3,}")) return true;
            // The pair pattern can match anywhere in the token, so "Direk 41.271, 33.769" counts
            // as coordinate-like even though it has letters.
            if (Regex.IsMatch(trimmed, @"\b\d{2}[\.,]\d{3,}\s*[\-,\/]\s*\d{2}[\.,]\d{3,}\b")) return true;

            return false;
        }

        /// <summary>
        /// Single entry point for province lookup: every province test in this class goes through
        /// TurkishLocationCatalog.TryGetProvince, and the out value is whatever canonical form the
        /// catalog returns.
        /// </summary>
        public static bool TryGetProvince(string? token, out string? canonicalProvince)
        {
            return TurkishLocationCatalog.TryGetProvince(token, out canonicalProvince);
        }

        /// <summary>
        /// Splits location text into province, district and leftover address, and echoes baseNo
        /// back unchanged. The rules run in order, and the first that yields at least two usable
        /// segments returns: the "(CODE) District, Province" pattern, then commas, '/', '|', and
        /// finally spaces. Every district set here comes from CleanDistrict, so a district the
        /// catalog cannot confirm ends up null. Blank input returns only baseNo.
        /// </summary>
        private static (string BaseNo, string? Province, string? District, string? AddressPart) ParseLocationPart(string? baseNo, string? locationPart)
        {
            if (string.IsNullOrWhiteSpace(locationPart))
                return (baseNo, null, null, null);

            string trimmedLoc = locationPart.Trim();

            // TT/Ericsson Ara İl İlçe Normalizasyon Kuralı: "(MASB_...) İlçe, İl" 
            // Örn: "(MASB_MASB_01) TERME, SAMSUN" -> Province: SAMSUN, District: TERME
            var ttRegex = Regex.Match(trimmedLoc, @"\(([A-Za-z0-9_]+)\)\s*([A-Za-zÇĞİÖŞÜçğıöşü\s]+?)\s*,\s*([A-Za-zÇĞİÖŞÜçğıöşü]+)\s*$", RegexOptions.IgnoreCase);
            // Example "(MASB_MASB_01) TERME, SAMSUN": group 2 is "TERME" and group 3 is "SAMSUN".
            // The province group is a single letter-only word at the very end, so a trailing comma
            // or a two-word province defeats this rule. The address is whatever precedes the
            // parenthesis, here empty. If the last word is not a known province, parsing continues
            // below.
            if (ttRegex.Success)
            {
                var cityCand = ttRegex.Groups[3].Value.Trim();
                if (TryGetProvince(cityCand, out string? ttProv))
                {
                    var distRaw = ttRegex.Groups[2].Value.Trim();
                    var distClean = CleanDistrict(distRaw, ttProv);
                    string addressClean = CleanAddress(trimmedLoc.Substring(0, ttRegex.Index).Trim(), ttProv, distClean);
                    return (baseNo, SanitizeLocationToken(ttProv), SanitizeLocationToken(distClean), addressClean);
                }
            }

            // Parantezli koordinat ve kod bloklarını bastır
            locationPart = RemoveParenthesizedCodes(locationPart);
            // RemoveParenthesizedCodes strips only upper-case, digit and underscore codes.
            // Collapsing the spaces afterwards keeps the later split rules from seeing empty or
            // doubled words.
            locationPart = NormalizeWhitespace(locationPart);

            string? foundProvince = null;
            string? foundDistrict = null;
            string? addressPart = null;

            if (locationPart.Contains(','))
            {
                // "ISTANBUL, SARIYER" veya "ISTANBUL/EMINONU , ZEYTINBURNU ( )"
                var segments = locationPart.Split(',').Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s) && !IsCoordinateLike(s)).ToList();
                // Coordinate-like segments are discarded before counting. With fewer than two
                // segments left (e.g. "KONYA,"), control falls through to the '/', '|' and space
                // rules with the comma still in the text.
                if (segments.Count >= 2)
                {
                    // When the last segment is a province, the one before it is the district and
                    // everything earlier is the address. So "Urartu Bulvari, MERKEZ, KONYA" gives
                    // address "Urartu Bulvari", with "MERKEZ" offered to CleanDistrict, provided
                    // the catalog knows "KONYA".
                    if (TryGetProvince(segments.Last(), out string? pFromLast))
                    {
                        foundProvince = pFromLast;
                        var distRaw = segments[segments.Count - 2];
                        foundDistrict = CleanDistrict(distRaw, foundProvince);
                        // Kalan segmentlerin tamamı (baştan sona) birleştirilir
                        addressPart = segments.Count > 2
                            ? string.Join(", ", segments.Take(segments.Count - 2))
                            : null;
                        
                        // İki segment varsa ve ilçe adı segmentin içinde geçiyorsa, ilçe adından önceki kısım adres olarak alınır
                        if (segments.Count == 2)
                        {
                            // With only two segments, the district segment may carry a street
                            // prefix. For "Cumhuriyet Cd. ATAKUM, SAMSUN", if CleanDistrict
                            // returns "ATAKUM", the text before its last occurrence, "Cumhuriyet
                            // Cd.", becomes the address. A district found at position 0 leaves the
                            // address null.
                            if (!string.IsNullOrWhiteSpace(foundDistrict) && distRaw.Contains(foundDistrict, StringComparison.OrdinalIgnoreCase))
                            {
                                int adIndex = distRaw.LastIndexOf(foundDistrict, StringComparison.OrdinalIgnoreCase);
                                if (adIndex > 0)
                                {
                                    addressPart = distRaw.Substring(0, adIndex).Trim();
                                }
                            }
                        }
                    }
                    else if (TryGetProvince(segments[0], out string? pFromFirst))
                    {
                        // When the first segment is the province, the second segment is the
                        // district and the segments from the third onward form the address.
                        foundProvince = pFromFirst;
                        if (segments.Count > 1)
                        {
                            foundDistrict = CleanDistrict(segments[1], foundProvince);
                            addressPart = segments.Count > 2 ? string.Join(", ", segments.Skip(2)) : null;
                        }
                    }
                    else
                    {
                        // İl adı ilk veya son segmentte bulunamadıysa devrik yazım (İlçe/İl) kontrolü yap
                        int provinceIdx = -1;
                        // When neither end is a province, the rightmost recognised segment wins.
                        // Its left neighbour becomes the district and all other segments, in
                        // order, become the address: for [A, KARATAY, KONYA, B] with KONYA
                        // recognised, that gives district candidate KARATAY and address "A, B".
                        for (int i = segments.Count - 1; i >= 0; i--)
                        {
                            if (TryGetProvince(segments[i], out var p))
                            {
                                foundProvince = p;
                                provinceIdx = i;
                                break;
                            }
                        }

                        if (provinceIdx >= 0)
                        {
                            if (provinceIdx > 0)
                            {
                                foundDistrict = CleanDistrict(segments[provinceIdx - 1], foundProvince);
                                var adSegments = segments.Take(provinceIdx - 1).Concat(segments.Skip(provinceIdx + 1));
                                addressPart = string.Join(", ", adSegments);
                            }
                            else if (provinceIdx + 1 < segments.Count)
                            {
                                foundDistrict = CleanDistrict(segments[provinceIdx + 1], foundProvince);
                                var adSegments = segments.Take(provinceIdx).Concat(segments.Skip(provinceIdx + 2));
                                addressPart = string.Join(", ", adSegments);
                            }
                        }
                        else
                        {
                            // ASCII İngilizce fallback kontrolü
                            foundProvince = segments.Last().ToUpperInvariant();
                            // No segment is a known province, so the last segment has been kept
                            // upper-cased as the province anyway and the one before it is tried as
                            // district. CleanDistrict then judges that district through the
                            // catalog against this unverified province.
                            if (segments.Count > 1)
                            {
                                foundDistrict = CleanDistrict(segments[segments.Count - 2], foundProvince);
                                addressPart = segments.Count > 2 ? string.Join(", ", segments.Take(segments.Count - 2)) : null;
                            }
                        }
                    }
                    // Every comma case with two or more segments returns here, even when no
                    // province was recognised.
                    addressPart = CleanAddress(addressPart, foundProvince, foundDistrict);
                    return (baseNo, SanitizeLocationToken(foundProvince), SanitizeLocationToken(foundDistrict), addressPart);
                }
            }

            if (locationPart.Contains('/'))
            {
                // "ISTANBUL/EMINONU"
                var segments = locationPart.Split('/').Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s) && !IsCoordinateLike(s)).ToList();
                // The slash rule checks for a province at the start before the end, so
                // "ISTANBUL/EMINONU" reads as province then district, and "EMINONU/ISTANBUL" reads
                // the other way round. When neither end is recognised, the first piece is taken
                // upper-cased as the province.
                if (segments.Count >= 2)
                {
                    if (TryGetProvince(segments[0], out string? pFirst))
                    {
                        foundProvince = pFirst;
                        foundDistrict = CleanDistrict(segments[1], foundProvince);
                        addressPart = segments.Count > 2 ? string.Join(" / ", segments.Skip(2)) : null;
                    }
                    else if (TryGetProvince(segments[segments.Count - 1], out string? pSecond))
                    {
                        foundProvince = pSecond;
                        foundDistrict = CleanDistrict(segments[segments.Count - 2], foundProvince);
                        addressPart = segments.Count > 2 ? string.Join(" / ", segments.Take(segments.Count - 2)) : null;
                    }
                    else
                    {
                        foundProvince = segments[0].ToUpperInvariant();
                        foundDistrict = CleanDistrict(segments[1], foundProvince);
                        addressPart = segments.Count > 2 ? string.Join(" / ", segments.Skip(2)) : null;
                    }
                    addressPart = CleanAddress(addressPart, foundProvince, foundDistrict);
                    return (baseNo, SanitizeLocationToken(foundProvince), SanitizeLocationToken(foundDistrict), addressPart);
                }
            }

            if (locationPart.Contains('|'))
            {
                // "Istanbul | Kucukcekmece"
                var segments = locationPart.Split('|').Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s) && !IsCoordinateLike(s)).ToList();
                // The pipe rule mirrors the slash rule, except that with no recognised province at
                // either end nothing is assigned, so "A | B" returns null province, district and
                // address.
                if (segments.Count >= 2)
                {
                    if (TryGetProvince(segments[0], out string? pFirst))
                    {
                        foundProvince = pFirst;
                        foundDistrict = CleanDistrict(segments[1], foundProvince);
                        addressPart = segments.Count > 2 ? string.Join(" | ", segments.Skip(2)) : null;
                    }
                    else if (TryGetProvince(segments[segments.Count - 1], out string? pSecond))
                    {
                        foundProvince = pSecond;
                        foundDistrict = CleanDistrict(segments[segments.Count - 2], foundProvince);
                        addressPart = segments.Count > 2 ? string.Join(" | ", segments.Take(segments.Count - 2)) : null;
                    }
                    addressPart = CleanAddress(addressPart, foundProvince, foundDistrict);
                    return (baseNo, SanitizeLocationToken(foundProvince), SanitizeLocationToken(foundDistrict), addressPart);
                }
            }

            // Aksi hâlde boşluk ile ayrılmış parçalı parse
            var words = locationPart.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Space rule: a two-word province name is tried first, then the first word, then the
            // last word, and finally a guess from upper-case words.
            if (words.Length >= 2)
            {
                // Çift kelimelik il isimleri kontrolü ("KAHRAMANMARAS ONIKI SUBAT MAH.", "AGRI ZORKUN MAH.")
                if (TryGetProvince(words[0] + " " + words[1], out string? twoWordProv))
                {
                    // The third word is tried as district only when it is neither an address
                    // keyword nor a neighbourhood word; otherwise everything after the two-word
                    // province is address.
                    foundProvince = twoWordProv;
                    if (words.Length > 2 && !IsCommonAddressKeyword(words[2]) && !IsMahalleWord(words[2]))
                    {
                        foundDistrict = CleanDistrict(words[2], foundProvince);
                        addressPart = words.Length > 3 ? string.Join(" ", words.Skip(3)) : null;
                    }
                    else
                    {
                        addressPart = words.Length > 2 ? string.Join(" ", words.Skip(2)) : null;
                    }
                }
                else if (TryGetProvince(words[0], out string? oneWordProv))
                {
                    // When the first word is a known province, the second word is the district
                    // candidate and the rest is address: "KONYA MERAM Yeni Cd." gives candidate
                    // "MERAM" and address "Yeni Cd." before CleanAddress, if the catalog knows
                    // "KONYA".
                    foundProvince = oneWordProv;
                    if (words.Length > 1)
                    {
                        foundDistrict = CleanDistrict(words[1], foundProvince);
                        addressPart = words.Length > 2 ? string.Join(" ", words.Skip(2)) : null;
                    }
                }
                else if (TryGetProvince(words[words.Length - 1], out string? oneWordProvLast))
                {
                    // When the last word is a province, the word before it is the district
                    // candidate and all earlier words are the address.
                    foundProvince = oneWordProvLast;
                    if (words.Length > 1)
                    {
                        foundDistrict = CleanDistrict(words[words.Length - 2], foundProvince);
                        addressPart = words.Length > 2 ? string.Join(" ", words.Take(words.Length - 2)) : null;
                    }
                }
                else
                {
                    // Used when no word is a known province: candidates are words longer than two
                    // characters that equal their upper-case form and are not keywords,
                    // neighbourhood words or coordinates. A word with no letters, such as "123",
                    // also passes the upper-case test. The first candidate is taken as the
                    // province and the second as the district candidate, and the address keeps the
                    // whole text minus the words equal to them.
                    var potentialIlce = words.Where(w => w.Length > 2 && w == w.ToUpperInvariant()).Where(w => !IsCommonAddressKeyword(w)).Where(w => !IsMahalleWord(w)).Where(w => !IsCoordinateLike(w)).ToList();
                    if (potentialIlce.Count >= 2)
                    {
                        foundProvince = potentialIlce[0];
                        foundDistrict = CleanDistrict(potentialIlce[1], foundProvince);
                        addressPart = CleanAddress(locationPart, foundProvince, foundDistrict);
                    }
                    else if (potentialIlce.Count == 1)
                    {
                        foundProvince = potentialIlce[0];
                        addressPart = CleanAddress(locationPart, foundProvince, null);
                    }
                    else
                    {
                        // With no candidate, the whole location text is returned as address with
                        // no province.
                        addressPart = locationPart;
                    }
                }
            }
            else if (words.Length == 1)
            {
                // With a single word, a known province is used in canonical form; any other word
                // that is not coordinate-like is kept upper-cased as province, so "Foo" becomes
                // "FOO".
                if (TryGetProvince(words[0], out string? oneWordProv))
                {
                    foundProvince = oneWordProv;
                }
                else if (!IsCoordinateLike(words[0]))
                {
                    foundProvince = words[0].ToUpperInvariant();
                }
            }

            addressPart = CleanAddress(addressPart, foundProvince, foundDistrict);
            return (baseNo, SanitizeLocationToken(foundProvince), SanitizeLocationToken(foundDistrict), addressPart);
        }

        /// <summary>
        /// İlçe adayını temizler ve katalogdan doğrular; il ile aynı olan veya katalogda bulunmayan adayları reddeder.
        /// Kesin Kural: B.DUZTEPE, B.NURIPASA, B.KEMANKES gibi cadde/sokak/nokta adları asla ilçe olarak kabul edilmez.
        /// </summary>
        public static string? CleanDistrict(string? candidateDistrict, string? city = null)
        {
            // Returns only a district the catalog resolves for this candidate; any other
            // candidate, including street names and blank or coordinate-looking text, yields null.
            // Trailing separators are trimmed first, so "TERME," is looked up as "TERME".
            if (string.IsNullOrWhiteSpace(candidateDistrict)) return null;

            var clean = candidateDistrict.Trim().TrimEnd(',', '-', '/', ';', ' ').Trim();

            // Koordinat bloğu kontrolü
            if (IsCoordinateLike(clean))
                return null;

            // Eğer ilçe parametresi de aynı zamanda province listesindeyse ilçe DEĞİLDİR.
            if (!string.IsNullOrWhiteSpace(city))
            {
                // A candidate that maps to the same canonical province as city is the province
                // repeated, e.g. "KONYA" with city "Konya", and it is rejected before the catalog
                // lookup.
                if (TryGetProvince(clean, out var cand) && TryGetProvince(city, out var cityVal) && cand == cityVal)
                    return null;
            }

            // The catalog receives the city as context and no raw text; only its District field is
            // used here.
            var resolved = TurkishLocationCatalog.ResolveCanonicalCityAndDistrict(city, clean, null);
            if (!string.IsNullOrWhiteSpace(resolved.District))
                return resolved.District;

            return null;
        }

        /// <summary>
        /// Returns null for blank or coordinate-like tokens; otherwise returns the token with
        /// trailing ',', '-', '/', ';' and spaces removed, so "ATAKUM -" becomes "ATAKUM".
        /// </summary>
        private static string? SanitizeLocationToken(string? token)
        {
            if (string.IsNullOrWhiteSpace(token)) return null;
            var clean = token.Trim().TrimEnd(',', '-', '/', ';', ' ').Trim();
            if (IsCoordinateLike(clean)) return null;
            return string.IsNullOrWhiteSpace(clean) ? null : clean;
        }

        private static bool IsNumericOrBaseKey(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return false;
            
            var trimmed = token.Trim();
            if (trimmed.All(char.IsDigit)) return true;
            
            // İP adresi uzantısı taşıyan baz istasyonu formatları (Örn: "10.0.0.1:2354")
            if (trimmed.Contains(':') && Regex.IsMatch(trimmed, @"^\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}"))
                return true;
                
            // Rakam içeren, boşluksuz ve virgülsüz kısa alfanümerik baz eşleşmeleri
            if (trimmed.Length <= 25)
            {
                if (trimmed.Any(char.IsDigit) && !trimmed.Contains(' ') && !trimmed.Contains(','))
                    return true;
            }
            
            return false;
        }

        /// <summary>
        /// Turns two matched strings into a lat/lon pair, accepting comma or dot decimals. It fails
        /// when either value does not parse with the invariant culture or falls outside ±90 / ±180,
        /// and both outputs are 0 on failure.
        /// </summary>
        private static bool TryParseCoordinatePair(string sLat, string sLon, out double lat, out double lon)
        {
            lat = 0;
            lon = 0;
            // Virgülleri noktaya çevir
            sLat = sLat.Replace(',', '.').Trim();
            sLon = sLon.Replace(',', '.').Trim();

            if (double.TryParse(sLat, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double p1) &&
                double.TryParse(sLon, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double p2))
            {
                if (p1 >= -90 && p1 <= 90 && p2 >= -180 && p2 <= 180)
                {
                    // Boylam önce yazılmışsa (örn: "29,0836452884 40,9793652") pattern 3'teki gibi yer değiştirilir
                    bool swapped = p1 < 30.0 && p2 >= 35.0;
                    // Example: "29,0836452884" and "40,9793652" parse to about 29.08 and 40.98.
                    // Since 29.08 is below 30 and 40.98 is at least 35, the pair is swapped to Lat
                    // 40.9793652 and Lon 29.0836452884, while "41.27, 33.77" stays as given.
                    lat = swapped ? p2 : p1;
                    lon = swapped ? p1 : p2;
                    return true;
                }
            }
            return false;
        }

        private static bool TryParseSingleCoordinate(string s, out double coord)
        {
            coord = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;

            // After commas become dots, a field is accepted only if it is exactly two digits, a
            // dot and 2 to 18 decimals, so "2416" and "41" are rejected.
            var clean = s.Replace(',', '.').Trim();
            // Zip kodunu koordinat olarak algılamamak için en az 2 basamaklı tam sayı kısmı ve ondalık gerektirilir.
            if (Regex.IsMatch(clean, @"^\d{2}\.\d{2,18}$") && double.TryParse(clean, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double result))
            {
                // Türkiye çevresi için geniş sınır: 20-50
                if (result >= 20 && result <= 50)
                {
                    // The 20 to 50 range is inclusive and applies to latitude and longitude alike;
                    // "19.50" fails.
                    coord = result;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Used after a coordinate pair is cut out: "KONYA MERKEZ - 37.87/32.48" loses
        /// "37.87/32.48" and becomes "KONYA MERKEZ -", which this reduces to "KONYA MERKEZ".
        /// </summary>
        private static string CleanTrailingPunctuation(string text)
        {
            return text.Trim().TrimEnd(',', '-', '/', ';', ' ').Trim();
        }

        /// <summary>
        /// Adres metninden il ve ilçe kelime tekrarlarını temizler.
        /// </summary>
        private static string? CleanAddress(string? address, string? city, string? district)
        {
            // Removes whole words equal to the city or district, comparing the raw forms
            // case-insensitively and also their ToAsciiUpper forms, so "Kahramanmaras" is dropped
            // for city "KAHRAMANMARAŞ". Words with attached punctuation, such as "KONYA,", are not
            // equal and stay. Blank input is returned as given, input with no city or district
            // returns trimmed, and an address left empty becomes null.
            if (string.IsNullOrWhiteSpace(address)) return address;

            var rawClean = address.Trim();

            // İl ve İlçe kelimelerini adresten tamamen temizle (Case-insensitive)
            var locationsToRemove = new List<string>();
            if (!string.IsNullOrWhiteSpace(city)) locationsToRemove.Add(city);
            if (!string.IsNullOrWhiteSpace(district)) locationsToRemove.Add(district);

            if (locationsToRemove.Count == 0) return rawClean;

            // Kelimelere ayır
            var words = rawClean.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            
            // The comparison is per word, so a two-word city or district name matches no single
            // word and is not removed.
            var cleanedWords = words.Where(word => 
                !locationsToRemove.Any(loc => 
                    word.Equals(loc, StringComparison.OrdinalIgnoreCase) || 
                    ToAsciiUpper(word).Equals(ToAsciiUpper(loc), StringComparison.OrdinalIgnoreCase)
                )
            ).ToList();

            var result = string.Join(" ", cleanedWords).Trim();
            result = NormalizeWhitespace(result);

            return string.IsNullOrWhiteSpace(result) ? null : result;
        }

        /// <summary>
        /// Maps Turkish letters to plain Latin capitals before upper-casing, so "Şişli" becomes
        /// "SISLI" and "İzmir" becomes "IZMIR"; blank input gives an empty string. Used wherever
        /// two spellings of a place name must compare equal.
        /// </summary>
        public static string ToAsciiUpper(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            return text.Trim()
                .Replace("İ", "I").Replace("I", "I").Replace("ı", "I").Replace("i", "I")
                .Replace("Ş", "S").Replace("ş", "S")
                .Replace("Ğ", "G").Replace("ğ", "G")
                .Replace("Ü", "U").Replace("ü", "U")
                .Replace("Ö", "O").Replace("ö", "O")
                .Replace("Ç", "C").Replace("ç", "C")
                .ToUpperInvariant();
        }

        private static bool IsMahalleWord(string word)
        {
            if (string.IsNullOrWhiteSpace(word)) return false;
            // True when the ASCII form ends with MAH, MH or MAHALLESI (e.g. "ZORKUNMAH") or is one
            // of the listed neighbourhood and street names. ParseLocationPart uses it to keep such
            // words from being read as districts.
            var ascii = ToAsciiUpper(word);
            
            // Kısaltmalar ve sonlar
            if (ascii.EndsWith("MAH") || ascii.EndsWith("MH") || ascii.EndsWith("MAHALLESI"))
                return true;
                
            // Sık geçen semt veya cadde/sokak adları blacklist
            var blacklist = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "DUZTEPE", "NURIPASA", "NURI", "PASA", "KEMANKES", "KARAMUSTAFA", "SIRKECI",
                "KARAKOY", "EMINONU", "KEMERALTI", "RAGIP", "GUMUSPALA", "SIVRICEHUYUK", "SIVRICEHÜYÜK", "DULKADIROGLU", "ÇILDIROBA", "CILDIROBA",
                "SALHAN", "DEVEHUYUGU", "DEVEHÜYÜGÜ", "BASPINAR", "ETILER"
            };
            return blacklist.Contains(ascii);
        }

        /// <summary>
        /// Matches the ASCII form as a whole word against street, building and landmark words, so
        /// "Caddesi" matches as "CADDESI" but "Cad." does not. This keeps such words from being
        /// guessed as province or district, and from being taken as a neighbourhood name.
        /// </summary>
        private static bool IsCommonAddressKeyword(string word)
        {
            var ascii = ToAsciiUpper(word);
            var keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "MAH", "MAHALLE", "MAHALLESI", "CAD", "CADDE", "CADDESI", "SOK", "SOKAK", "SOKAGI",
                "SK", "CD", "BLV", "BULVAR", "BULVARI", "APT", "SIT", "SITE", "SITESI", "NO", "NUM",
                "NUMARA", "KAT", "DAIRE", "D", "MEVKI", "MEVKII", "KONUT", "RES", "IS", "TIC", "MH", "MHL", "ST",
                "KARSI", "KARSISI", "ONUNDE", "ONUNDEKI", "ARKASI", "ARKASINDA", "UZERI", "UZERINDE",
                "YANI", "YANINDA", "ICI", "ICINDE", "UST", "USTUNDE", "ALT", "ALTINDA", "KULLE", "KULESI",
                "BINA", "BINASI", "FABRIKA", "FABRIKASI", "OKUL", "OKULU", "HASTANE", "HASTANESI", "PARK",
                "PARKI", "TERMINAL", "TERMINALI", "OTOPARK", "GAR", "GARI", "DIREGI", "DIREK", "TABELA",
                "TABELASI", "BOLGE", "BOLGESI", "ALAN", "ALANI", "SAHA", "SAHASI", "ORGANIZE", "SANAYI",
                "MERKEZ", "MERKEZI", "ACIK", "KAPALI", "GECICI", "BARINMA", "KAMPI"
            };
            return keywords.Contains(ascii);
        }

        private static string RemoveParenthesizedCodes(string? text)
        {
            // Removes only parenthesised codes made of upper-case ASCII letters, digits and
            // underscore, replacing each with a space: "(MASB_MASB_01) SAMSUN" becomes "SAMSUN",
            // while "(Merkez)" and "()" are kept.
            if (string.IsNullOrWhiteSpace(text)) return text!;
            // (MASB_MASB_01), (1), (A) gibi parantez içi kodları sil
            return Regex.Replace(text, @"\s*\([A-Z0-9_]+\)\s*", " ").Trim();
        }

        /// <summary>
        /// Collapses every whitespace run to one space and trims; blank input is returned
        /// unchanged.
        /// </summary>
        private static string? NormalizeWhitespace(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return text;
            return Regex.Replace(text, @"\s+", " ").Trim();
        }

        private static bool IsRecordNotFoundText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;
                
            // Upper-cases, removes spaces and folds İ and ı to I, so "Kayıt Bulunamadı" and "KAYIT
            // BULUNAMADI" both become "KAYITBULUNAMADI". The marker may appear anywhere in the
            // text.
            var normalized = text.ToUpperInvariant()
                .Replace(" ", "")
                .Replace("İ", "I")
                .Replace("ı", "I");
                
            return normalized.Contains("KAYITBULUNAMADI") || normalized.Contains("KAYITYOK") || 
                   normalized.Contains("VERIYOK") || normalized.Contains("RECORDNOTFOUND");
        }

        /// <summary>
        /// Returns "-" only when all three arguments are null; empty strings do not count as null
        /// and go through the formatter. Results are cached by city|district|address until the
        /// cache holds MaxCacheSize entries, after which new keys are computed on every call
        /// without being stored.
        /// </summary>
        public static string FormatCityDistrictMahalle(string? city, string? district, string? address)
        {
            if (city == null && district == null && address == null)
                return "-";

            var key = $"{city ?? ""}|{district ?? ""}|{address ?? ""}";
            if (_formatLocCache.TryGetValue(key, out var cached))
                return cached;

            var result = FormatCityDistrictMahalleInternal(city, district, address);
            if (_formatLocCache.Count < MaxCacheSize) _formatLocCache[key] = result;
            return result;
        }

        /// <summary>
        /// Builds "CITY / DISTRICT / MAHALLE" from the three fields, drops empty parts, and returns
        /// "-" when nothing is left. The neighbourhood comes from the address: either an "X MAH"
        /// phrase, or a short address without street markers taken whole.
        /// </summary>
        private static string FormatCityDistrictMahalleInternal(string? city, string? district, string? address)
        {
            // Koordinat ayrımı & İl-İlçe otomatik dağıtımı
            if (IsCoordinateLike(city)) city = null;
            // Coordinate-looking city or district values are cleared before the province check
            // below, so a coordinate in the district field can never be promoted to city.
            if (IsCoordinateLike(district)) district = null;

            // İl boşsa ve ilçe alanında il adı varsa toparla (Örn: district="EDIRNE")
            if (string.IsNullOrWhiteSpace(city) && !string.IsNullOrWhiteSpace(district) && TryGetProvince(district, out string? resolvedCity))
            {
                city = resolvedCity;
                district = null;
            }

            // Adres alanından mahalle/köy ayıklama
            string? mahalle = null;
            if (!string.IsNullOrWhiteSpace(address))
            {
                var raw = address.Trim();
                
                // Mahalle/MH kelimeleriyle başlayan baz istasyonu adres formatları (Örn: "Mahalle Ziya Gokalp")
                if (Regex.IsMatch(raw, @"^(?:MAH\.?|MAHALLE|MAHALLESİ|MH\.?)\b", RegexOptions.IgnoreCase))
                {
                    // When the address starts with a neighbourhood word, no separate mahalle is
                    // taken from it; instead " MAH." is appended to the district unless the
                    // district already ends that way. Address "Mahalle Ziya Gokalp" with district
                    // "YENI" therefore ends in "YENI MAH.".
                    if (!string.IsNullOrWhiteSpace(district) && !district!.EndsWith("MAH", StringComparison.OrdinalIgnoreCase) && !district.EndsWith("MAH.", StringComparison.OrdinalIgnoreCase) && !district.EndsWith("MAHALLE", StringComparison.OrdinalIgnoreCase) && !district.EndsWith("MAHALLESİ", StringComparison.OrdinalIgnoreCase))
                    {
                        district += " MAH.";
                    }
                }
                else
                {
                    // Finds the shortest 2-30 character run before a MAHALLESİ/MAHALLE/MAH/MH
                    // word. For "Cumhuriyet Mah Atatürk Cd." the match is "Cumhuriyet Mah", which
                    // gets a dot and becomes "CUMHURIYET MAH.".
                    var mahMatch = Regex.Match(raw, @"\b([A-ZÇĞİÖŞÜa-zçğıöşü0-9\s]{2,30}?)\s+(?:MAHALLESİ|MAHALLE|MAH\.?|MH\.?)(?:\s|$|\b)", RegexOptions.IgnoreCase);
                    if (mahMatch.Success)
                    {
                        var found = mahMatch.Value.Trim().TrimEnd(',', '-', ';', '/');
                        // MAH veya MH ile bitiyorsa nokta ekle (MH. veya MAH. gösterimi)
                        if (found.EndsWith("MAH", StringComparison.OrdinalIgnoreCase) || found.EndsWith("MH", StringComparison.OrdinalIgnoreCase))
                        {
                            found += ".";
                        }

                        // The neighbourhood is dropped when its ASCII form already contains the
                        // district, so district "MERAM" with phrase "Meram Mah" yields no separate
                        // mahalle.
                        if (!string.IsNullOrWhiteSpace(found) && (string.IsNullOrWhiteSpace(district) || !ToAsciiUpper(found).Contains(ToAsciiUpper(district))))
                        {
                            mahalle = found.ToUpperInvariant();
                        }
                    }
                    else if (!raw.Contains("Sok", StringComparison.OrdinalIgnoreCase) &&
                             !raw.Contains("Cad", StringComparison.OrdinalIgnoreCase) &&
                             !raw.Contains("No:", StringComparison.OrdinalIgnoreCase) &&
                             !raw.Contains("Meydan", StringComparison.OrdinalIgnoreCase) &&
                             !raw.Contains("Bulv", StringComparison.OrdinalIgnoreCase) &&
                             raw.Length <= 40)
                    {
                        // Fallback for addresses of at most 40 characters with no street, number,
                        // square or boulevard markers: the whole address becomes the
                        // neighbourhood, so "Yeni" becomes "YENI MAH.".
                        var simpleNeigh = raw;
                        // Sonunda Mah. / Mahallesi yoksa ekle
                        if (!simpleNeigh.EndsWith("MAH.", StringComparison.OrdinalIgnoreCase) && 
                            !simpleNeigh.EndsWith("MAH", StringComparison.OrdinalIgnoreCase) && 
                            !simpleNeigh.EndsWith("MAHALLE", StringComparison.OrdinalIgnoreCase) &&
                            !simpleNeigh.EndsWith("MAHALLESİ", StringComparison.OrdinalIgnoreCase))
                        {
                            simpleNeigh += " MAH.";
                        }
                        mahalle = simpleNeigh.ToUpperInvariant();
                    }
                }
            }

            // Temiz concatenation
            var props = new List<string>();
            if (!string.IsNullOrWhiteSpace(city)) props.Add(city.Trim());
            if (!string.IsNullOrWhiteSpace(district)) props.Add(district.Trim());
            
            // Mahalle seçildiyse ilçe bilgisi içinde zaten aynı kelime geçiyorsa tekrar koyma
            if (!string.IsNullOrWhiteSpace(mahalle) && !props.Any(p => ToAsciiUpper(p).Contains(ToAsciiUpper(mahalle!))))
            {
                // Skipped when the city or district already contains the whole neighbourhood text
                // in ASCII form, e.g. district "YENI MAH." with mahalle "YENI MAH.".
                props.Add(mahalle!.Trim());
            }

            if (props.Count == 0) return "-";
            // City "KONYA", district "MERAM" and mahalle "YENI MAH." join to "KONYA / MERAM / YENI
            // MAH.".
            return string.Join(" / ", props);
        }

        public static string CleanMahalleName(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return string.Empty;

            // Strips every MAHALLESİ/MAHALLE/MAH/MH word and trailing separators or dots, so
            // "Cumhuriyet Mah." becomes "Cumhuriyet"; blank input gives an empty string.
            var clean = raw.Trim();
            // Eklenti kelimelerini temizle
            clean = Regex.Replace(clean, @"\b(?:MAHALLESİ|MAHALLE|MAH\.?|MH\.?)\b", "", RegexOptions.IgnoreCase);
            // In "Cumhuriyet Mah." the replacement stops before the dot and leaves "Cumhuriyet .";
            // this trim removes the leftover dot.
            clean = clean.Trim().TrimEnd(',', '-', '/', ';', '.').Trim();
            return clean;
        }

        /// <summary>
        /// Ham adres ve veritabanı kolonlarından akıllı metin tabanlı İl, İlçe ve Mahalle tespiti yapar.
        /// Regex tabanlı mahalle eklenti fallback filtreleriyle Türkçe sözlük il/ilçe doğrulaması birleştirilmiştir.
        /// </summary>
        public static (string? City, string? District, string? Neighborhood) ExtractLocationHierarchy(string? city, string? district, string? address, string? rawBase)
        {
            // Resolves province, district and neighbourhood for one record from its stored
            // columns, and parses rawBase when a column is empty. The neighbourhood comes from a
            // MAH phrase in the address (or rawBase), else from a district value ending in MAH,
            // else from a catalog search of the text. All three outputs are upper-cased with
            // TurkishLocationCatalog.TrCulture and cached, e.g. under "KONYA||Yeni Mah.|" for a
            // record with no district or raw text.
            string key = $"{city}|{district}|{address}|{rawBase}";
            if (_hierarchyCache.TryGetValue(key, out var cached)) return cached;

            // İl/İlçe çözümlemesi öncesi koordinat metinleri filtreleniyor
            if (IsCoordinateLike(city)) city = null;
            // As in FormatCityDistrictMahalleInternal, coordinate values are cleared before a
            // province in the district field is promoted to city.
            if (IsCoordinateLike(district)) district = null;

            // İl boşsa ve ilçe alanında il adı varsa toparla
            if (string.IsNullOrWhiteSpace(city) && !string.IsNullOrWhiteSpace(district) && TryGetProvince(district, out string? resolvedCity))
            {
                city = resolvedCity;
                district = null;
            }

            // Eğer il veya ilçe yoksa ham baz istasyonu raw metninden extract etmeyi dene
            if (string.IsNullOrWhiteSpace(city) || string.IsNullOrWhiteSpace(district))
            {
                // The parse only fills columns that are still empty and skips coordinate-looking
                // values; the parsed address is used only when no address column was given.
                // ParseBaseStationInfo's own cache makes repeated rawBase values cheap.
                if (!string.IsNullOrWhiteSpace(rawBase))
                {
                    var parsed = ParseBaseStationInfo(rawBase);
                    if (string.IsNullOrWhiteSpace(city) && !string.IsNullOrWhiteSpace(parsed.City) && !IsCoordinateLike(parsed.City))
                        city = parsed.City;
                    if (string.IsNullOrWhiteSpace(district) && !string.IsNullOrWhiteSpace(parsed.District) && !IsCoordinateLike(parsed.District))
                        district = parsed.District;
                    if (string.IsNullOrWhiteSpace(address) && !string.IsNullOrWhiteSpace(parsed.ParsedAddress))
                        address = parsed.ParsedAddress;
                }
            }

            // Canonicalises the city through the catalog so the neighbourhood checks below see the
            // catalog spelling; an unknown city is kept as given.
            if (!string.IsNullOrWhiteSpace(city) && TryGetProvince(city, out string? canonCity))
                city = canonCity;

            string? neighborhood = null;

            // Adres üzerinden Regex Fallback Ayrıştırması
            var textToCheck = !string.IsNullOrWhiteSpace(address) ? address : rawBase;
            // The neighbourhood search reads the address column, or rawBase when there is no
            // address.
            if (!string.IsNullOrWhiteSpace(textToCheck))
            {
                var raw = textToCheck.Trim();
                // When the text starts with a neighbourhood word and the district column is not a
                // catalog district, the district column is taken as the neighbourhood name and the
                // district is cleared. Address "Mah. ..." with district "ZIYA GOKALP" thus gives
                // neighbourhood "ZIYA GOKALP" if the catalog has no such district.
                if (Regex.IsMatch(raw, @"^(?:MAH\.?|MAHALLE|MAHALLES[İI]|MH\.?)\b", RegexOptions.IgnoreCase))
                {
                    // Metin mahalle ile başlıyorsa ve district katalogda ilçe olarak bulunmuyorsa mahalle olarak al
                    if (!string.IsNullOrWhiteSpace(district) && 
                        !TurkishLocationCatalog.TryGetDistrict(district, city, out _, out _))
                    {
                        neighborhood = CleanMahalleName(district);
                        district = null;
                    }
                }
                else
                {
                    var mahMatch = Regex.Match(raw, @"\b([A-ZÇĞİÖŞÜa-zçğıöşü0-9\s\?]{2,35}?)\s+(?:MAHALLES[İI]|MAHALLE|MAH\.?|MH\.?)(?:\s|$|\b|[,\.;\-])", RegexOptions.IgnoreCase);
                    if (mahMatch.Success)
                    {
                        // Unlike the formatter, only group 1 is kept, so "Cumhuriyet Mah., Atatürk
                        // Cd." gives "Cumhuriyet". A bare keyword such as "Site", or a name equal
                        // to the district in ASCII form, is ignored.
                        var found = mahMatch.Groups[1].Value.Trim().TrimEnd(',', '-', ';', '/');
                        if (!string.IsNullOrWhiteSpace(found) && !IsCommonAddressKeyword(found))
                        {
                            if (string.IsNullOrWhiteSpace(district) || !ToAsciiUpper(found).Equals(ToAsciiUpper(district)))
                            {
                                neighborhood = CleanMahalleName(found);
                            }
                        }
                    }
                }
            }

            // Mahalle bulunamadıysa ve district MAH ile bitiyorsa, district mahalle olarak alınır
            if (string.IsNullOrWhiteSpace(neighborhood) && !string.IsNullOrWhiteSpace(district))
            {
                // Last resort before the catalog: a district ending in MAH, MAH., MH, MH., MAHALLE
                // or MAHALLESİ is treated as a neighbourhood, so district "YENI MAH." becomes
                // neighbourhood "YENI" and no district.
                if (district!.EndsWith("MAH", StringComparison.OrdinalIgnoreCase) || 
                    district.EndsWith("MAH.", StringComparison.OrdinalIgnoreCase) || 
                    district.EndsWith("MH", StringComparison.OrdinalIgnoreCase) || 
                    district.EndsWith("MH.", StringComparison.OrdinalIgnoreCase) ||
                    district.EndsWith("MAHALLE", StringComparison.OrdinalIgnoreCase) ||
                    district.EndsWith("MAHALLESİ", StringComparison.OrdinalIgnoreCase))
                {
                    neighborhood = CleanMahalleName(district);
                    district = null;
                }
            }

            var culture = TurkishLocationCatalog.TrCulture;
            // Catalog resolution runs after the neighbourhood steps because those steps may have
            // cleared the district; rawBase is passed as the third argument.
            var resolvedLoc = TurkishLocationCatalog.ResolveCanonicalCityAndDistrict(city, district, rawBase);
            string? finalCity = resolvedLoc.City;
            string? finalDistrict = resolvedLoc.District;

            // Blank or coordinate-like tokens become null here, and the rest are upper-cased with
            // the catalog culture.
            string? finalCityLoc = SanitizeLocationToken(finalCity)?.ToUpper(culture);
            string? finalDistLoc = SanitizeLocationToken(finalDistrict)?.ToUpper(culture);
            string? finalNeighborhood = SanitizeLocationToken(neighborhood)?.ToUpper(culture);

            // Neighborhood Catalog Resolution (TryGetMahalle)
            if (!string.IsNullOrEmpty(finalNeighborhood))
            {
                // A neighbourhood name taken from text is replaced by the catalog form when
                // TryGetMahalle knows it for this city and district; otherwise the text form is
                // kept.
                if (TurkishLocationCatalog.TryGetMahalle(finalNeighborhood, finalCityLoc, finalDistLoc, out var canonNeigh))
                {
                    finalNeighborhood = canonNeigh;
                }
            }
            else
            {
                // Eğer adresin kendisinden mahalle parse edilmediyse sözlükte arama yap
                if (!string.IsNullOrWhiteSpace(address))
                {
                    // With no neighbourhood from text, the catalog searches the address first and
                    // rawBase second, scoped by the resolved city and district; the first
                    // non-empty hit is used.
                    var foundInAddr = TurkishLocationCatalog.FindMahalleInText(address, finalCityLoc, finalDistLoc);
                    if (!string.IsNullOrEmpty(foundInAddr))
                    {
                        finalNeighborhood = foundInAddr;
                    }
                }
                if (string.IsNullOrEmpty(finalNeighborhood) && !string.IsNullOrWhiteSpace(rawBase))
                {
                    var foundInRaw = TurkishLocationCatalog.FindMahalleInText(rawBase, finalCityLoc, finalDistLoc);
                    if (!string.IsNullOrEmpty(foundInRaw))
                    {
                        finalNeighborhood = foundInRaw;
                    }
                }
            }

            var finalResult = (City: finalCityLoc, District: finalDistLoc, Neighborhood: finalNeighborhood);
            // Like _parseCache, the hierarchy cache is emptied completely once it exceeds
            // MaxCacheSize, and then this result is stored.
            if (_hierarchyCache.Count > MaxCacheSize) _hierarchyCache.Clear();
            _hierarchyCache[key] = finalResult;
            return finalResult;
        }

        /// <summary>
        /// Builds one Turkish sentence stating where the phone was seen, from the number,
        /// subscriber names, a date label and the base-station records. Records are resolved with
        /// ExtractLocationHierarchy and grouped by province, then by district, and each province
        /// contributes a clause naming its districts and neighbourhoods. A no-signal wording is
        /// used when there are no records or none resolves to any place.
        /// </summary>
        public static string FormatIncidentLocationNarrative(
            string? phoneNumber,
            string? registeredName,
            string? actualUser,
            string? eventDateStr,
            IEnumerable<(string? RawBase, string? City, string? District, string? Address)> baseRecords)
        {
            // A missing number prints as "Belirtilmeyen", and a missing registered name falls back
            // to the number. The actual user is mentioned only when it differs from the registered
            // name ignoring case, giving "X kullanımında olan Y adına kayıtlı".
            var msisdn = string.IsNullOrWhiteSpace(phoneNumber) ? "Belirtilmeyen" : phoneNumber.Trim();
            var rn = string.IsNullOrWhiteSpace(registeredName) ? msisdn : registeredName.Trim();
            var auDisplay = !string.IsNullOrWhiteSpace(actualUser) && !string.Equals(actualUser.Trim(), rn, StringComparison.OrdinalIgnoreCase)
                ? actualUser.Trim() + " kullanımında olan " + rn + " adına kayıtlı"
                : rn + " adına kayıtlı";

            // The literal "Tüm Dosya Kapsamı" is treated like no date, so the parenthesised date
            // is omitted.
            var dateDisplay = !string.IsNullOrWhiteSpace(eventDateStr) && eventDateStr != "Tüm Dosya Kapsamı"
                ? "olay tarihinde (" + eventDateStr.Trim() + ")"
                : "olay tarihinde";

            if (baseRecords == null || !baseRecords.Any())
            {
                return $"Yapılan Zamansal ve Mekansal incelemede {msisdn} numaralı {auDisplay} telefonun {dateDisplay} herhangi bir baz istasyonu sinyali veya iletişim kaydına rastlanılmadığı BTK tarafından gönderilen HTS kayıtlarında tespit edilmiştir.";
            }

            // 1. Her bir kaydı analiz et ve tüm adres parçalarını (İl, İlçe, Mahalle) tespit et
            var parsedLocations = baseRecords.Select(r => 
                ExtractLocationHierarchy(r.City, r.District, r.Address, r.RawBase)
            ).Where(loc => !string.IsNullOrWhiteSpace(loc.City) || !string.IsNullOrWhiteSpace(loc.District) || !string.IsNullOrWhiteSpace(loc.Neighborhood))
             .ToList();

            // Records whose province, district and neighbourhood all came back empty were
            // discarded; if that removed every record, the same no-signal sentence is returned.
            if (!parsedLocations.Any())
            {
                return $"Yapılan Zamansal ve Mekansal incelemede {msisdn} numaralı {auDisplay} telefonun {dateDisplay} herhangi bir baz istasyonu sinyali veya iletişim kaydına rastlanılmadığı BTK tarafından gönderilen HTS kayıtlarında tespit edilmiştir.";
            }

            // 2. İllere göre grupla
            var groupedByCity = parsedLocations.GroupBy(l => string.IsNullOrWhiteSpace(l.City) ? "BİLİNMEYEN İL" : l.City!)
                                               .OrderByDescending(g => g.Count())
                                               .ToList();

            // Provinces are ordered by record count, most first. LINQ's ordering is stable, so
            // tied provinces keep their first-seen order. Records with no province are grouped
            // under "BİLİNMEYEN İL".
            var cityClauses = new List<string>();

            foreach (var cityGroup in groupedByCity)
            {
                var city = cityGroup.Key;
                
                // Bu il içindeki (null olmayan) ilçelerine göre grupla
                var groupedByDistrict = cityGroup.Where(l => !string.IsNullOrWhiteSpace(l.District))
                                                 .GroupBy(l => l.District!)
                                                 .OrderByDescending(g => g.Count())
                                                 .ToList();

                // Records without a district are left out of the district grouping, so the clause
                // form depends on how many distinct named districts the province has: one,
                // several, or none.
                string clause;

                if (groupedByDistrict.Count == 1)
                {
                    // Tek ilçe -> Bu ilçedeki benzersiz mahalleleri topla
                    var districtName = groupedByDistrict[0].Key;
                    
                    // With a single district, only that district's records supply neighbourhoods,
                    // and same-province records without a district are not mentioned. Names are
                    // de-duplicated ignoring case.
                    var uniqueNeighborhoods = groupedByDistrict[0].Where(l => !string.IsNullOrWhiteSpace(l.Neighborhood))
                                                                 .Select(l => l.Neighborhood!)
                                                                 .Distinct(StringComparer.OrdinalIgnoreCase)
                                                                 .ToList();

                    if (uniqueNeighborhoods.Count == 1)
                    {
                        // Tek mahalle
                        clause = $"{city} ili {districtName} ilçesi {uniqueNeighborhoods[0]} mahallesi sınırlarında";
                    }
                    else if (uniqueNeighborhoods.Count > 1)
                    {
                        // Çoklu mahalle -> virgül ve "ve" bağlacı ile
                        var neighborhoodNames = uniqueNeighborhoods.Select(n => $"{n}").ToList();
                        // City "KONYA", district "MERAM" and neighbourhoods YENI, KOZAGAC and DERE
                        // give "KONYA ili MERAM ilçesi YENI, KOZAGAC ve DERE mahallelerinde".
                        clause = $"{city} ili {districtName} ilçesi {FormatListWithConjunction(neighborhoodNames)} mahallelerinde";
                    }
                    else
                    {
                        // Mahallesiz net ilçe bilgisi
                        clause = $"{city} ili {districtName} ilçesinde";
                    }
                }
                else if (groupedByDistrict.Count > 1)
                {
                    // Birden fazla ilçe -> Ve/virgül bağlacı ile birleştir (Örn: "Erzurum ili Aziziye ilçesi (Büyükdoyan Mah.) ve Çat ilçesi (Ali Ağa Mah.) sınırlarında")
                    var districtClauses = new List<string>();
                    foreach (var dGroup in groupedByDistrict)
                    {
                        var dName = dGroup.Key;
                        var neighs = dGroup.Where(l => !string.IsNullOrWhiteSpace(l.Neighborhood))
                                           .Select(l => l.Neighborhood!)
                                           .Distinct(StringComparer.OrdinalIgnoreCase)
                                           .ToList();

                        // Each district adds "NAME ilçesi (X Mah.)", "NAME ilçesi (X, Y ve Z
                        // mahalleleri)" or just "NAME ilçesi", in descending record count.
                        if (neighs.Count == 1)
                        {
                            districtClauses.Add($"{dName} ilçesi ({neighs[0]} Mah.)");
                        }
                        else if (neighs.Count > 1)
                        {
                            districtClauses.Add($"{dName} ilçesi ({FormatListWithConjunction(neighs)} mahalleleri)");
                        }
                        else
                        {
                            districtClauses.Add($"{dName} ilçesi");
                        }
                    }

                    // District clauses are joined into one phrase, e.g. "ERZURUM ili AZIZIYE
                    // ilçesi (A Mah.) ve ÇAT ilçesi sınırlarında".
                    clause = $"{city} ili {FormatListWithConjunction(districtClauses)} sınırlarında";
                }
                else
                {
                    // İlçe yok, il içinde mahalle varsa onu ekle
                    var anyNeighborhoods = cityGroup.Where(l => !string.IsNullOrWhiteSpace(l.Neighborhood))
                                                    .Select(l => l.Neighborhood!)
                                                    .Distinct(StringComparer.OrdinalIgnoreCase)
                                                    .ToList();
                    
                    // With no named district, neighbourhoods from all of the province's records
                    // are listed directly under the province; with none, the clause is just "X
                    // ilinde".
                    if (anyNeighborhoods.Count == 1)
                    {
                        clause = $"{city} ili {anyNeighborhoods[0]} mahallesi sınırlarında";
                    }
                    else if (anyNeighborhoods.Count > 1)
                    {
                        clause = $"{city} ili {FormatListWithConjunction(anyNeighborhoods)} mahallelerinde";
                    }
                    else
                    {
                        clause = $"{city} ilinde";
                    }
                }

                cityClauses.Add(clause);
            }

            // 3. Tüm il cümlelerini birleştir
            var finalLocationStatement = FormatListWithConjunction(cityClauses);

            // Province clauses are joined with commas and a final "ve", in the count order set
            // above.
            return $"Yapılan Zamansal ve Mekansal incelemede {msisdn} numaralı {auDisplay} telefonun {dateDisplay} {finalLocationStatement} olduğu BTK tarafından gönderilen HTS kayıtlarında tespit edilmiştir.";
        }

        /// <summary>
        /// Joins items as Turkish prose: ["A"] gives "A", ["A","B"] gives "A ve B", and
        /// ["A","B","C"] gives "A, B ve C"; null or empty input gives an empty string.
        /// </summary>
        public static string FormatListWithConjunction(IList<string> items)
        {
            if (items == null || items.Count == 0) return string.Empty;
            if (items.Count == 1) return items[0];
            if (items.Count == 2) return $"{items[0]} ve {items[1]}";
            
            var firstPart = string.Join(", ", items.Take(items.Count - 1));
            return $"{firstPart} ve {items[items.Count - 1]}";
        }

        /// <summary>
        /// Produces a compact "CITY / DISTRICT / NEIGHBOURHOODS MAH." label for the most frequent
        /// place among the records, or "-" when there are no records or none resolves to a place.
        /// </summary>
        public static string FormatIncidentLocationShortSummary(
            IEnumerable<(string? RawBase, string? City, string? District, string? Address)> baseRecords)
        {
            if (baseRecords == null || !baseRecords.Any())
                return "-";

            var parsedLocations = baseRecords.Select(r => 
                ExtractLocationHierarchy(r.City, r.District, r.Address, r.RawBase)
            ).Where(loc => !string.IsNullOrWhiteSpace(loc.City) || !string.IsNullOrWhiteSpace(loc.District) || !string.IsNullOrWhiteSpace(loc.Neighborhood))
             .ToList();

            if (!parsedLocations.Any())
                return "-";

            // The most frequent province wins, and a tie goes to the one seen first. Records with
            // no province form their own group and can win, in which case no city is printed.
            var topCity = parsedLocations.GroupBy(l => l.City)
                                         .OrderByDescending(g => g.Count())
                                         .FirstOrDefault()?.Key;

            // The district is chosen the same way, but only among records of the winning province
            // that have a district.
            var topDistrict = parsedLocations.Where(l => l.City == topCity && !string.IsNullOrWhiteSpace(l.District))
                                             .GroupBy(l => l.District)
                                             .OrderByDescending(g => g.Count())
                                             .FirstOrDefault()?.Key;

            // Up to three distinct neighbourhoods, in first-seen order, are taken from the winning
            // district, or from the whole province when no district was chosen. "MAH." is appended
            // once after the list, e.g. "KONYA / MERAM / YENI, DERE MAH.".
            var topNeighborhoods = parsedLocations.Where(l => l.City == topCity && (topDistrict == null || l.District == topDistrict) && !string.IsNullOrWhiteSpace(l.Neighborhood))
                                                  .Select(l => l.Neighborhood!)
                                                  .Distinct(StringComparer.OrdinalIgnoreCase)
                                                  .Take(3)
                                                  .ToList();

            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(topCity)) parts.Add(topCity!);
            if (!string.IsNullOrWhiteSpace(topDistrict)) parts.Add(topDistrict!);
            
            if (topNeighborhoods.Count == 1)
                parts.Add($"{topNeighborhoods[0]} MAH.");
            else if (topNeighborhoods.Count > 1)
                parts.Add(string.Join(", ", topNeighborhoods) + " MAH.");

            return parts.Count > 0 ? string.Join(" / ", parts) : "-";
        }
    }
}
