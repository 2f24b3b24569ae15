using System.IO;

namespace GartaTro.UI.Services.Excel;

/// <summary>
/// Excel dosyalarındaki yapısal bölümleri (GSM_GORUSME, INTERNET_GPRS, STH vb.) tanır.
/// Esnek ve konum bağımsız tablo algılama sistemi.
/// </summary>
public class ExcelStructureAnalyzer
{
    /// <summary>
    /// BTK Excel bölüm başlıkları (normalize edilmiş versiyonları).
    /// </summary>
    private static readonly Dictionary<string, string[]> SectionTitles = new()
    {
        ["ABONE_BILGILERI"] = new[] { "ABONE BILGILERI", "ABONE BILGISI", "KULLANICI BILGILERI", "HAT BILGILERI", "ABONELIK BILGILERI", "KULLANAN NUMARALAR VE ABONELIK BILGILERI", "KULLANAN NUMARALAR", "IMEI'YI KULLANAN NUMARALAR", "NO'LU IMEI'YI KULLANAN NUMARALAR" },
        ["GSM_GORUSME"] = new[] { "GSM GORUSME", "GSM GORUSME SORGU SONUCLARI", "GSM GORUSMELERI", "SES GORUSMELERI", "GSM SORGU SONUCLARI", "SEBEKE ICI GORUSMELER", "SEBEKELER ARASI GORUSMELER", "CAGRI DETAYLARI", "SES TRAFIGI" },
        ["STH"] = new[] { "STH GORUSME", "STH GORUSME SORGU SONUCLARI", "STH SORGU SONUCLARI", "SABIT TELEKOMUNIKASYON HIZMETI", "SABIT TELEFON HIZMETI", "STH TRAFIGI" },
        ["SABIT_TELEFON"] = new[] { "SABIT TELEFON", "SABIT TELEFON GORUSME", "SABIT HAT GORUSME", "SABIT HAT" },
        ["ULUSLARARASI"] = new[] { "ULUSLARARASI GORUSME", "ULUSLARARASI GORUSMELER", "ULUSLARARASI DOLASIM", "ROAMING GORUSME", "ULUSLARARASI CAGRI" },
        ["MESAJ"] = new[] { "MESAJ BILGILERI", "MESAJ BILGILERI (MMS VE SMS)", "MMS VE SMS", "KISA MESAJ", "SMS ILETISIM", "SMS TRAFIGI", "MESAJ TRAFIGI", "SMS MESAJ BILGILERI", "MESAJ SORGU SONUCLARI", "SMS SORGU SONUCLARI" },
        ["INTERNET_GPRS"] = new[] { "INTERNET BAGLANTI GPRS", "INTERNET BAGLANTI (GPRS)", "GPRS ILETISIM", "GPRS ILETISIM SORGU SONUCLARI", "GPRS SORGU SONUCLARI", "INTERNET GPRS", "DATA GPRS", "GPRS BAGLANTI", "GPRS TRAFIGI", "DATA KULLANIMI (GPRS)" },
        ["INTERNET_WAP"] = new[] { "INTERNET BAGLANTI WAP", "INTERNET BAGLANTI (WAP)", "WAP ILETISIM", "WAP ILETISIM SORGU SONUCLARI", "WAP SORGU SONUCLARI", "INTERNET WAP", "DATA WAP", "WAP BAGLANTI", "WAP TRAFIGI" }
    };

    /// <summary>
    /// BTK Excel tablo başlık kalıpları (normalize edilmiş versiyonları).
    /// Tespit mantığı: En az %35 başlık eşleşmesi.
    /// </summary>
    private static readonly Dictionary<string, string[]> TableHeaders = new()
    {
        ["ABONE_BILGILERI"] = new[] { "SIRA NO", "NUMARA", "DURUM", "AD", "SOYAD", "ADRES", "DOGUM TARIHI", "DOGUM YERI", "ILCE", "IL", "TC KIMLIK NO", "ANNE ADI", "BABA ADI", "ABONE SORGU ARALIGI", "ABONE BASLANGIC", "ABONE BITIS", "OPERATOR" },
        ["GSM_GORUSME"] = new[] { "SIRA NO", "NUMARA", "TIP", "DIGER NUMARA", "TARIH", "SURE", "ISIM SOYISIM", "TC KIMLIK NO", "DIGER ISIM", "DIGER TC", "IMEI", "BAZ" },
        ["SABIT_TELEFON"] = new[] { "SIRA NO", "NUMARA", "TIP", "DIGER NUMARA", "TARIH", "SURE", "ISIM SOYISIM", "TC KIMLIK NO", "DIGER ISIM", "DIGER TC" },
        ["ULUSLARARASI"] = new[] { "SIRA NO", "NUMARA", "TIP", "DIGER NUMARA", "TARIH", "SURE", "ISIM SOYISIM", "TC KIMLIK NO", "DIGER ISIM", "DIGER TC" },
        ["MESAJ"] = new[] { "SIRA NO", "NUMARA", "TIP", "DIGER NUMARA", "TARIH", "SURE", "ISIM SOYISIM", "TC KIMLIK NO", "DIGER ISIM", "DIGER TC", "MESAJ BOYUTU", "MESAJ ICERIK TIPI" },
        ["INTERNET_GPRS"] = new[] { "SIRA NO", "NUMARA", "TIP", "TARIH", "SURE", "IMEI", "KAYNAK IP", "GONDERME BOYUTU", "INDIRME BOYUTU", "BAZ" },
        ["INTERNET_WAP"] = new[] { "SIRA NO", "NUMARA", "TIP", "TARIH", "SURE", "IMEI", "KAYNAK IP", "HEDEF IP", "ERISILEN SAYFA", "GONDERME BOYUTU", "INDIRME BOYUTU", "BAZ" },
        ["STH"] = new[] { "SIRA NO", "NUMARA", "TIP", "DIGER NUMARA", "TARIH", "SURE", "OPERATOR", "ISIM SOYISIM", "TC KIMLIK NO", "DIGER ISIM", "DIGER TC", "DATA TIP", "DURUM", "PIN NO", "BASL GATEWAY", "SONL GATEWAY", "BASL SANTRAL", "SONL SANTRAL" }
    };

    /// <summary>
    /// Tek bir hücrenin bölüm başlığı olup olmadığını bilinen başlık adlarıyla karşılaştırarak tespit eder.
    /// </summary>
    public static string? DetectSectionTitle(string? cellText)
    {
        // Cells longer than 120 characters are treated as running text, not titles.
        if (string.IsNullOrWhiteSpace(cellText) || cellText.Trim().Length > 120)
            return null;

        var normalized = NormalizeHeader(cellText);

        // KORUMA: Meta veri satırlarını atla (bunlar veri alanlarıdır, bölüm değil)
        if (normalized.Contains("DOSYA BILGILERI"))
        {
            Serilog.Log.Debug("Meta veri bölümü atlanıyor: '{Text}'", cellText);
            return null;
        }

        // KORUMA: Tarih formatlarını atlat (meta veri tarihleri)
        if (normalized.Contains("TARIHI") || (normalized.Contains("TARIH") && !normalized.Contains("DOGUM") && !normalized.Contains("KAYIT")))
        {
            Serilog.Log.Debug("Meta veri alanı atlanıyor (tarih): '{Text}'", cellText);
            return null;
        }

        // KORUMA: Bilgilendirme mesajı ve açıklama satırlarını atlat
        if (IsInformationMessage(normalized))
        {
            Serilog.Log.Debug("📝 Bilgilendirme mesajı atlanıyor: '{Text}'", cellText);
            return null;
        }

        // The first substring hit wins, in dictionary order. Because the title lists overlap,
        // "ABONE_BILGILERI" and "GSM_GORUSME" take precedence over later entries.
        foreach (var kvp in SectionTitles)
        {
            foreach (var name in kvp.Value)
            {
                // The stored names are already in normalized form, so this normalization should
                // change nothing. It is kept so that names containing Turkish characters would
                // still match.
                var normalizedName = NormalizeHeader(name);
                if (normalized.Contains(normalizedName))
                {
                    Serilog.Log.Debug("✅ Bölüm eşleşmesi: '{Text}' → {Type}", cellText, kvp.Key);
                    return kvp.Key;
                }
            }
        }

        // This branch only writes a log entry and never changes the result; it helps spot title
        // variants that are not yet in the list.
        if (normalized.Contains("SORGU") || normalized.Contains("BILGILERI"))
        {
            if (!IsInformationMessage(normalized))
                Serilog.Log.Debug("⚠️ Eşleşmeyen bölüm başlığı: '{Text}'", cellText);
        }

        return null;
    }

    /// <summary>
    /// Hücrenin bilgilendirme mesajı olup olmadığını kontrol eder.
    /// Bilgilendirme mesajları genel olarak "SORGU SONUÇLARININ", "ILE ILGILI", "YAPILAN" gibi kelimeler içerir.
    /// </summary>
    private static bool IsInformationMessage(string normalizedText)
    {
        if (string.IsNullOrWhiteSpace(normalizedText))
            return false;

        // Bilgilendirme mesajı belirteçlerinden herhangi biri varsa
        var infoMarkers = new[]
        {
            "ILE ILGILI",           // İstem metinlerinde
            "HAKKINDA",             // Genel bilgilendirme
            "YAPILAN",              // "SORGU YAPILAN"
            "TARAFINDAN",           // "SORGU TARAFINDAN"
            "KAYIT BULUNAMADI",     // Boş sonuç
            "SORGU SONUCLARININ",   // Açıklayıcı cümle
            "SORGU SONUCU GORUNTULENEN", // Açıklayıcı cümle
            "BILGILENDIRME",        // Açıklama bölümü
            "ACIKLAMA",             // Açıklama
            "DIPNOT",               // Dipnot
            "UYARI",                // Uyarı mesajı
            "DIKKAT",               // Dikkat notu
            "TESISI:"               // "G.S.M. Tesisi:" gibi bilgi setleri
        };

        foreach (var marker in infoMarkers)
        {
            if (normalizedText.Contains(marker))
                return true;
        }

        return false;
    }



    /// <summary>
    /// Satır verisini analiz ederek başlık/bölüm tanıma yapar.
    /// </summary>
    public static string? DetectSectionTitleFromRow(object[] row)
    {
        if (row == null || row.Length == 0) return null;

        // Bölüm başlığı satırında en fazla iki dolu hücre bulunur.
        int filled = 0;
        // Counting stops at the third filled cell, because a title row has at most two filled
        // cells.
        for (int i = 0; i < row.Length; i++)
        {
            if (row[i] != null && !string.IsNullOrWhiteSpace(row[i].ToString()))
            {
                filled++;
                if (filled > 2) return null; // 3 ve üzeri dolu hücre varsa bu bir sütun başlığı veya veri satırıdır.
            }
        }
        if (filled == 0) return null;

        var firstCell = row.FirstOrDefault(c => c != null && !string.IsNullOrWhiteSpace(c.ToString()))?.ToString()?.Trim();
        if (string.IsNullOrEmpty(firstCell))
            return null;

        // A numeric first cell marks a data row with a sequence number.
        if (int.TryParse(firstCell, out _)) return null;

        var norm = NormalizeHeader(firstCell);
        // A bare column name on its own would otherwise be mistaken for a title.
        if (norm == "SIRA NO" || norm == "NUMARA" || norm == "TARIH" || norm == "TIP") return null;

        // row[0], row[1], row[2], row[3] indekslerini tara
        for (int i = 0; i < Math.Min(row.Length, 4); i++)
        {
            var cellText = row[i]?.ToString()?.Trim();
            if (!string.IsNullOrEmpty(cellText))
            {
                var title = DetectSectionTitle(cellText);
                if (title != null)
                    return title;
            }
        }

        return null;
    }

    /// <summary>
    /// Tablo header'ını analiz ederek tablo tipini tespit eder.
    /// Konum bağımsız, esnek tespit sistemi - START ROW kısıtlaması yok.
    /// </summary>
    public static string? DetectTableType(string[] headerRow, string? expectedSectionType = null)
    {
        if (headerRow == null || headerRow.Length == 0)
        {
            Serilog.Log.Debug("Header satırı boş veya null");
            return null;
        }

        // Null, boş veya sadece whitespace olan değerleri filtrele
        var normalizedHeaders = headerRow
            .Select(h => NormalizeHeader(h))
            .Where(h => !string.IsNullOrEmpty(h))
            .ToArray();

        if (normalizedHeaders.Length == 0)
        {
            Serilog.Log.Debug("Normalize edilmiş header bulunamadı");
            return null;
        }

        Serilog.Log.Debug("Bulunan header'lar: {Headers}", string.Join(", ", normalizedHeaders));

        // --- BAĞLAM EŞLEŞMESİ (CONTEXT MATCH) ---
        if (!string.IsNullOrEmpty(expectedSectionType))
        {
            bool hasNumaraOrTel = normalizedHeaders.Any(h => h.Contains("NUMARA") || h.Contains("TELEFON"));
            bool hasTarihOrZaman = normalizedHeaders.Any(h => h.Contains("TARIH") || h.Contains("ZAMAN"));
            bool hasBaz = normalizedHeaders.Any(h => h.Contains("BAZ"));

            if (expectedSectionType == "GSM_GORUSME" && hasNumaraOrTel && (hasTarihOrZaman || hasBaz))
                return "GSM_GORUSME";
            
            if (expectedSectionType == "ABONE_BILGILERI" && hasNumaraOrTel)
            {
                // This check is a plain substring test, so "AD" also matches "ADRES" or "TARIH
                // SAAT"-style cells that contain those letters. It is only a weak confirmation
                // once the section title has matched.
                bool isAbone = normalizedHeaders.Any(h => h.Contains("AD") || h.Contains("TC") || h.Contains("DURUM"));
                if (isAbone) return "ABONE_BILGILERI";
            }

            if (expectedSectionType == "MESAJ" && (hasNumaraOrTel))
            {
                bool isMesaj = hasTarihOrZaman || normalizedHeaders.Any(h => h.Contains("MESAJ"));
                if (isMesaj) return "MESAJ";
            }

            if (expectedSectionType == "INTERNET_GPRS" && (hasNumaraOrTel || hasTarihOrZaman))
            {
                bool isInternet = hasBaz || normalizedHeaders.Any(h => h.Contains("IP") || h.Contains("BOYUT") || h.Contains("IMEI"));
                if (isInternet) return "INTERNET_GPRS";
            }

            if (expectedSectionType == "INTERNET_WAP" && (hasNumaraOrTel || hasTarihOrZaman))
            {
                bool isInternet = normalizedHeaders.Any(h => h.Contains("SAYFA") || h.Contains("IP") || h.Contains("WAP"));
                if (isInternet) return "INTERNET_WAP";
            }

            if (expectedSectionType == "SABIT_TELEFON" && hasNumaraOrTel)
            {
                bool isSabit = hasTarihOrZaman || normalizedHeaders.Any(h => h.Contains("DIGER"));
                if (isSabit) return "SABIT_TELEFON";
            }

            if (expectedSectionType == "ULUSLARARASI" && hasNumaraOrTel)
            {
                bool isUluslarasi = hasTarihOrZaman || normalizedHeaders.Any(h => h.Contains("DIGER"));
                if (isUluslarasi) return "ULUSLARARASI";
            }

            if (expectedSectionType == "STH" && hasNumaraOrTel)
            {
                bool isSth = hasTarihOrZaman || normalizedHeaders.Any(h => h.Contains("OPERATOR") || h.Contains("GATEWAY"));
                if (isSth) return "STH";
            }
        }

        // --- HEADER FALLBACK (ESNETME) ---
        
        // INTERNET_WAP: "ERİŞİLEN SAYFA" veya ("HEDEF IP" + "KAYNAK IP")
        if (normalizedHeaders.Any(h => h.Contains("ERISILEN SAYFA") || (h.Contains("HEDEF IP") && h.Contains("KAYNAK IP"))))
            return "INTERNET_WAP";

        // INTERNET_GPRS: "KAYNAK IP", "GONDERME BOYUTU", "INDIRME BOYUTU"
        if (normalizedHeaders.Any(h => h.Contains("KAYNAK IP") || h.Contains("GONDERME BOYUTU") || h.Contains("INDIRME BOYUTU")))
            return "INTERNET_GPRS";

        // MESAJ: "MESAJ BOYUTU", "MESAJ İÇERİK TIPI", "ICERIK TIPI"
        if (normalizedHeaders.Any(h => h.Contains("MESAJ BOYUTU") || h.Contains("MESAJ ICERIK TIPI") || h.Contains("ICERIK TIPI")))
            return "MESAJ";

        // ABONE_BILGILERI: "ANNE ADI", "BABA ADI", "DOGUM TARIHI", "DOGUM YERI", "ABONE BASLANGIC"
        if (normalizedHeaders.Any(h => h.Contains("ANNE ADI") || h.Contains("BABA ADI") || h.Contains("DOGUM TARIHI") || h.Contains("DOGUM YERI") || h.Contains("ABONE BASLANGIC")))
            return "ABONE_BILGILERI";

        // STH: "GATEWAY", "SANTRAL", "PIN NO", "DATA TIP"
        if (normalizedHeaders.Any(h => h.Contains("GATEWAY") || h.Contains("SANTRAL") || h.Contains("PIN NO") || h.Contains("DATA TIP")))
            return "STH";

        // Her tabloya 'skor' ver (Header eşleşme yüzdesi)
        var bestMatch = new { TableType = string.Empty, MatchCount = 0, RequiredCount = 0, Percentage = 0.0 };

        foreach (var kvp in TableHeaders)
        {
            var requiredFields = kvp.Value;
            // A table type's score counts each expected field matched by any header cell, either
            // by substring or within edit distance 2, so short fields like "AD" or "IL" also match
            // inside longer headers such as "ADRES" or "IMEI".
            var matchCount = requiredFields.Count(required =>
                normalizedHeaders.Any(h => h.Contains(required) || LevenshteinDistance(h, required) <= 2)
            );

            // Scores are fractions of each type's own list, so short lists reach the threshold
            // sooner; for example, 4 of 10 SABIT_TELEFON fields gives 0.40, while 4 of 18 STH
            // fields gives about 0.22.
            var percentage = (double)matchCount / requiredFields.Length;

            // The comparison is strictly greater, so on a tie the type met first in dictionary
            // order keeps the result.
            if (percentage > bestMatch.Percentage)
            {
                bestMatch = new { TableType = kvp.Key, MatchCount = matchCount, RequiredCount = requiredFields.Length, Percentage = percentage };
            }

            Serilog.Log.Debug("Tablo tipi kontrol: {TableType} - {MatchCount}/{RequiredCount} eşleşme (%{Percentage:F0})",
                kvp.Key, matchCount, requiredFields.Length, percentage * 100);
        }

        // En az %35 eşleşme gerekir
        if (bestMatch.Percentage >= 0.35)
        {
            Serilog.Log.Information("✅ Tablo tipi tespit edildi: {TableType} ({MatchCount}/{RequiredCount} eşleşme, %{Percentage:F0})",
                bestMatch.TableType, bestMatch.MatchCount, bestMatch.RequiredCount, bestMatch.Percentage * 100);
            return bestMatch.TableType;
        }

        Serilog.Log.Warning("❌ Tablo tipi tespit edilemedi. En yakın: {TableType} (%{Percentage:F0})",
            bestMatch.TableType, bestMatch.Percentage * 100);
        return null;
    }

    /// <summary>
    /// Header metnini normalize eder — Türkçe karakterleri ASCII büyük harfe çevirir.
    /// </summary>
    public static string NormalizeHeader(string? header)
    {
        if (string.IsNullOrWhiteSpace(header))
            return string.Empty;

        // Türkçe karakter değişimleri
        return header
            .Trim()
            .Replace('ı', 'I')
            .Replace('i', 'I')
            .Replace('ş', 'S')
            .Replace('ğ', 'G')
            .Replace('ü', 'U')
            .Replace('ö', 'O')
            .Replace('ç', 'C')
            .ToUpperInvariant()
            .Replace("İ", "I")
            .Replace("Ş", "S")
            .Replace("Ğ", "G")
            .Replace("Ü", "U")
            .Replace("Ö", "O")
            .Replace("Ç", "C")
            .Replace("  ", " ");
    }

    /// <summary>
    /// Dosyanın bir IMEI sorgu dosyası olup olmadığını kontrol eder.
    /// Önce metadata'deki "tespit" alanına bakılır: "ILETISIMIN TESPITI" ise numara sorgusudur,
    /// IMEI ifadeleri içeriyorsa IMEI dosyasıdır. Ardından "baslik" alanı, son olarak da
    /// sheet'in ilk satırlarındaki ilk hücreler incelenir.
    /// </summary>
    public static bool IsImeiInquiryFile(Dictionary<string, string> metadata, IReadOnlyList<object[]>? sheetRows = null)
    {
        // 1) Öncelik: Metadata'deki "tespit" ve "baslik" alanları.
        if (metadata != null)
        {
            // "tespit" is checked first, and an explicit "ILETISIMIN TESPITI" returns false right
            // away, even if "baslik" would say IMEI.
            if (metadata.TryGetValue("tespit", out var dosyaTipiAlani) && !string.IsNullOrWhiteSpace(dosyaTipiAlani))
            {
                var normDosyaTipi = NormalizeHeader(dosyaTipiAlani);
                // "ILETISIMIN TESPITI" → numara sorgusu, IMEI değil.
                if (normDosyaTipi.Contains("ILETISIMIN TESPITI")) return false;
                // IMEI ifadeleri → IMEI dosyasıdır.
                if (normDosyaTipi.Contains("IMEI SORGUSU") || normDosyaTipi.Contains("KULLANAN IMEI")
                    || normDosyaTipi.Contains("KULLANDIGI IMEI") || normDosyaTipi.Contains("IMEI BILGILERI")
                    || normDosyaTipi.Contains("IMEI TESPITI"))
                    return true;
            }
            if (metadata.TryGetValue("baslik", out var baslik) && !string.IsNullOrWhiteSpace(baslik))
            {
                var normBaslik = NormalizeHeader(baslik);
                if (normBaslik.Contains("IMEI SORGUSU") || normBaslik.Contains("KULLANAN IMEI")
                    || normBaslik.Contains("KULLANDIGI IMEI") || normBaslik.Contains("IMEI BILGILERI"))
                    return true;
            }
        }

        // 2) Fallback: Sheet'in ilk satırlarındaki metin — "NUMARANIN KULLANDIĞI IMEI BILGILERI" gibi.
        if (sheetRows != null)
        {
            // At most the first 80 rows and the first 4 columns are scanned.
            var maxScan = Math.Min(sheetRows.Count, 80);
            for (int i = 0; i < maxScan; i++)
            {
                var row = sheetRows[i];
                if (row == null) continue;
                for (int j = 0; j < Math.Min(row.Length, 4); j++)
                {
                    var cell = row[j]?.ToString();
                    if (string.IsNullOrWhiteSpace(cell)) continue;
                    var norm = NormalizeHeader(cell);
                    if (norm.Contains("NUMARA KULLANAN IMEI SORGUSU")
                        || norm.Contains("NUMARANIN KULLANDIGI IMEI BILGILERI")
                        || norm.Contains("KULLANDIGI IMEI BILGILERI"))
                        return true;
                }
            }
        }

        return false;
    }

    private static int LevenshteinDistance(string s, string t)
    {
        int n = s.Length;
        int m = t.Length;
        // The table is allocated before the empty-string checks; an empty input returns the other
        // string's length.
        var d = new int[n + 1, m + 1];

        if (n == 0) return m;
        if (m == 0) return n;

        // The first row and column hold the cost of deleting or inserting every character up to
        // that position.
        for (int i = 0; i <= n; d[i, 0] = i++) { }
        for (int j = 0; j <= m; d[0, j] = j++) { }

        for (int j = 1; j <= m; j++)
        {
            for (int i = 1; i <= n; i++)
            {
                int cost = (s[i - 1] == t[j - 1]) ? 0 : 1;
                d[i, j] = Math.Min(
                    Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                    d[i - 1, j - 1] + cost);
            }
        }

        return d[n, m];
    }

    /// <summary>
    /// Satırın boş olup olmadığını kontrol eder (ayırıcı veya gereksiz satır).
    /// </summary>
    public static bool IsEmptyOrSeparator(object[] row)
    {
        return row == null || row.All(cell => cell == null || string.IsNullOrWhiteSpace(cell.ToString()));
    }

    /// <summary>
    /// Satırın "SIRA NO", "NUMARA", "TİP", "DİĞER NUMARA" vb. gibi bir tablo başlık deseni içerip içermediğini kontrol eder.
    /// En az üç dolu hücre ve en az iki başlık anahtar kelimesi eşleşmesi gerekir.
    /// </summary>
    public static bool LooksLikeHeader(object[] row)
    {
        if (row == null || row.Length == 0)
            return false;

        var filledCells = row
            .Where(c => c != null && !string.IsNullOrWhiteSpace(c.ToString()))
            .Select(c => c.ToString()!.Trim())
            .ToArray();

        if (filledCells.Length < 3)
            return false;

        // Sayı formatında başlangıç (Örn: "1", "2") ise bu veri satırıdır, header değil
        if (int.TryParse(filledCells[0], out _))
            return false;

        // Tarih/süre gibi değerler → veri satırı (ör. "14:30:15" veya DateTime)
        if (filledCells.Any(t => t.Length >= 10 && (t.Contains(':') || t.Contains('.')) && (DateTime.TryParse(t, out _) || t.Contains(" sn."))))
            return false;

        // Çok uzun metinler → muhtemelen açıklama, header değil
        if (filledCells.Average(t => t.Length) > 50)
            return false;

        var headerKeywords = new[] {
            "SIRA NO", "SIRA", "NUMARA", "TELEFON", "TARIH", "ZAMAN", "SURE", "ISIM", "SOYISIM",
            "AD SOYAD", "TC KIMLIK", "TC NO", "IMEI", "BAZ", "DIGER NUMARA", "ARANAN", "DURUM",
            "OPERATOR", "KAYNAK IP", "HEDEF IP"
        };
        return filledCells.Count(t =>
        {
            var norm = NormalizeHeader(t);
            // A keyword must be a whole word in the cell, so "TARIH" matches "TARIH SAAT" but not
            // "TARIHI".
            return headerKeywords.Any(k => norm == k || norm.StartsWith(k + " ") || norm.EndsWith(" " + k) || norm.Contains(" " + k + " "));
        }) >= 2;
    }

    /// <summary>
    /// Dosya başlığı (A1 grid satırları) metin formatındaki meta verilerini ayrıştırır.
    /// Dinamik label-value eşleştirmesi — Fallback: Sabit indeks 0-5.
    /// </summary>
    public static Dictionary<string, string> ExtractFileMetadata(IEnumerable<object[]> metadataRows)
    {
        var result = new Dictionary<string, string>();
        var rows = metadataRows.ToList();

        Serilog.Log.Information("📄 DOSYA BİLGİLERİ meta veri çıkarma başlatıldı ({Count} satır inceleniyor)", rows.Count);

        // Adım 1: Etiket (sütun 0) ve değer (sütun 1) eşleştirmesi
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if (row == null || row.Length < 2)
                continue;

            var label = row[0]?.ToString()?.Trim() ?? "";
            var value = row[1]?.ToString()?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(label) && string.IsNullOrWhiteSpace(value))
                continue;

            var normLabel = NormalizeHeader(label);

            // 1. TALEP EDEN MAKAM / BİRİM
            if (normLabel.Contains("TALEP EDEN MAKAM") && !result.ContainsKey("talep_eden_makam"))
            {
                if (!string.IsNullOrWhiteSpace(value))
                    result["talep_eden_makam"] = value;
                continue;
            }

            // 2. SORGULANAN (sorgulanan no / imei)
            if (normLabel.Contains("SORGULANAN IMEI") || (normLabel.StartsWith("SORGULANAN") && normLabel.Contains("IMEI")))
            {
                if (!result.ContainsKey("sorgulanan_imei"))
                {
                    if (string.IsNullOrWhiteSpace(value))
                        continue;
                    // Spaces are removed because some files write numbers in grouped form.
                    result["sorgulanan_imei"] = value.Replace(" ", "").Trim();
                    continue;
                }
            }
            if (normLabel.Contains("SORGULANAN NO") || normLabel.Contains("SORGULANAN TELEFON") || normLabel.Contains("SORGULANAN NUMARA") || (normLabel.StartsWith("SORGULANAN") && !normLabel.Contains("IMEI")))
            {
                if (!result.ContainsKey("sorgulanan_no"))
                {
                    if (string.IsNullOrWhiteSpace(value))
                        continue;
                    result["sorgulanan_no"] = value.Replace(" ", "").Trim();
                    continue;
                }
            }

            // 3. DİĞER NO
            if (normLabel.Contains("DIGER NO") && !result.ContainsKey("diger_no"))
            {
                if (!string.IsNullOrWhiteSpace(value))
                    result["diger_no"] = value;
                continue;
            }

            // 4. SORGU BAŞLANGIÇ / BİTİŞ TARİH-ZAMANI
            if (normLabel.Contains("SORGU BASLANGIC") && !result.ContainsKey("sorgu_baslangic_tarihi"))
            {
                if (!string.IsNullOrWhiteSpace(value))
                    result["sorgu_baslangic_tarihi"] = value;
                continue;
            }
            if (normLabel.Contains("SORGU BITIS") && !result.ContainsKey("sorgu_bitis_tarihi"))
            {
                if (!string.IsNullOrWhiteSpace(value))
                    result["sorgu_bitis_tarihi"] = value;
                continue;
            }

            // 5. TESPIT / SORGU AMACI
            if (normLabel.Contains("TESPIT") && !result.ContainsKey("tespit") && !string.IsNullOrWhiteSpace(value))
            {
                result["tespit"] = value;
                continue;
            }
        }

        // The fixed-index fallback only runs when no label matched at all. Even a single matched
        // label prevents it.
        if (result.Count > 0)
        {
            Serilog.Log.Information("📋 DOSYA BİLGİLERİ dinamik etiket eşleştirmesi ile {Count} alan bulundu", result.Count);
            return result;
        }

        // Dinamik eşleştirme başarısız olursa Fallback olarak Sabit İndeks eşleştirmesi
        var fixedFieldMap = new Dictionary<int, string>
        {
            { 0, "talep_eden_makam" },
            { 1, "sorgulanan_no" },
            { 2, "diger_no" },
            { 3, "sorgu_baslangic_tarihi" },
            { 4, "sorgu_bitis_tarihi" },
            { 5, "tespit" }
        };

        var descriptiveFieldNames = new Dictionary<int, string>
        {
            { 0, "Talep Eden Makam" },
            { 1, "Sorgulanan No" },
            { 2, "Diğer No" },
            { 3, "Sorgu Başlangıç Tarihi" },
            { 4, "Sorgu Bitiş Tarihi" },
            { 5, "Tespit" }
        };

        // The fallback assumes that rows 0 to 5 of the header block hold the six fields in fixed
        // order, with the value always in column 1.
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];

            if (!fixedFieldMap.ContainsKey(i))
                continue;

            if (row == null || row.Length < 2)
                continue;

            // Etiket formatı: Column[0] -> Column[1]. Veriler her zaman index 1.
            var valueText = row[1]?.ToString()?.Trim() ?? "";

            if (!string.IsNullOrEmpty(valueText))
            {
                var fieldKey = fixedFieldMap[i];

            // KORUMA: Sorgulanan No alanında boşluk varsa temizle (bazı Excel dosyalarında numara boşluklu yazılıyor)
            if (fieldKey == "sorgulanan_no")
            {
                valueText = valueText.Replace(" ", "").Trim();
            }

            result[fieldKey] = valueText;
                Serilog.Log.Information("✅ Satır Index {Index} - {Field}: {Value}",
                    i, descriptiveFieldNames[i], valueText);
            }
        }

        Serilog.Log.Information("📋 DOSYA BİLGİLERİ sabit indeks ile meta veri çıkarma tamamlandı: {Count} alan bulundu", result.Count);
        return result;
    }
}

/// <summary>
/// Excel'deki tablo bölümü - tip belirsiz olabilir tüm veri aralığı.
/// </summary>
public class ExcelTableSection
{
    public int StartRow { get; set; }
    public int EndRow { get; set; }
    public int HeaderRow { get; set; }
    public string TableType { get; set; } = string.Empty; // "GSM_GORUSME", "INTERNET_GPRS" vb.
    public string[] Headers { get; set; } = Array.Empty<string>();
    
    /// <summary>
    /// This is the number of rows between the header and EndRow, excluding both; for example,
    /// HeaderRow 4 and EndRow 10 give 5. The value can be negative if EndRow is not after
    /// HeaderRow.
    /// </summary>
    public int DataRowCount => EndRow - HeaderRow - 1;
}

/// <summary>
/// Excel workbook datası - tüm sayfa & satırlar.
/// </summary>
public class ExcelWorkbookData
{
    public string FilePath { get; set; } = string.Empty;
    public string FileName => Path.GetFileName(FilePath);
    public List<ExcelSheetData> Sheets { get; set; } = new();
    
    public ExcelSheetData? PrimarySheet => Sheets.FirstOrDefault();
    /// <summary>
    /// An index outside the range returns a new empty list, not the sheet's list, so additions to
    /// it are lost.
    /// </summary>
    public List<object[]> GetRows(int sheetIndex = 0) => 
        sheetIndex >= 0 && sheetIndex < Sheets.Count ? Sheets[sheetIndex].Rows : new();
}

/// <summary>
/// Excel'deki tek sayfa datası.
/// </summary>
public class ExcelSheetData
{
    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<object[]> Rows { get; set; } = new();
    public int RowCount => Rows.Count;
}

/// <summary>
/// Progress raporu - import ilerlemesi için.
/// </summary>
public class ImportProgressReport
{
    public int TotalFiles { get; set; }
    public int ProcessedFiles { get; set; }
    public int TotalRecords { get; set; }
    public int ProcessedRecords { get; set; }
    public string CurrentFile { get; set; } = string.Empty;
    public string CurrentTable { get; set; } = string.Empty;
    /// <summary>
    /// Integer math truncates the result; for example, 2 of 3 records gives 66. The multiplication
    /// can overflow above about 21 million processed records.
    /// </summary>
    public int PercentComplete => TotalRecords > 0 ? (ProcessedRecords * 100) / TotalRecords : 0;
    public string Status { get; set; } = string.Empty;
}
