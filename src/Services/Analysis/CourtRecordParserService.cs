/*
 * Reads a court record file (PDF, DOCX, UDF or plain text), turns it into plain text and fills a
 * CourtRecordData with the court, case number, complainant, defendants, crime type, dates, allowed
 * days and expert name. ParseFileAsync picks an extractor from the file extension and hands the
 * text to ParseCourtRecord. ParseCourtRecord splits the text into trimmed, non-empty lines and
 * calls the field parsers in a fixed order. Some parsers scan the whole normalized text and others
 * scan the lines; most try several patterns in turn and stop at the first usable value.
 * BuildFileRecordInfo runs last because it composes the incident summary from the fields the
 * earlier steps have set.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using App.Strings;
using DocumentFormat.OpenXml.Packaging;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Services.Excel;
using Serilog;
using UglyToad.PdfPig;

namespace GartaTro.UI.Services.Analysis;

/// <summary>
/// Adli sicil kaydı (mahkeme kararı / dosya) metnini İSG İş Güvenliği Etki Analizi
/// alanlarına ayrıştırır. Ardından "KURUMDA OLAY ÖZETİ"ni sistematik bir formatta derler.
/// </summary>
public class CourtRecordParserService
{
    /// <summary>
    /// Turkish casing rules are needed so that ToUpper maps 'i' to 'İ' and ToLower maps 'I' to 'ı';
    /// the court suffix checks and the month-name switch below depend on that mapping.
    /// </summary>
    private static readonly CultureInfo TrCulture = new("tr-TR");

    /// <summary>
    /// Throws FileNotFoundException for a blank or missing path; otherwise it extracts the text and
    /// parses it with only the file name, not the full path, stored as the source.
    /// </summary>
    public async Task<CourtRecordData> ParseFileAsync(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            throw new FileNotFoundException("Dosya bulunamadı.", filePath);

        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        // The extension is lower-cased before matching, so ".PDF" and ".pdf" take the same path;
        // any unlisted extension is read as plain text.
        var text = extension switch
        {
            ".pdf" => ExtractTextFromPdf(filePath),
            ".docx" => ExtractTextFromDocx(filePath),
            ".udf" => await ExtractTextFromUdfAsync(filePath),
            ".txt" => await ExtractTextFromTxtAsync(filePath),
            _ => await ExtractTextFromTxtAsync(filePath),
        };

        var fileName = Path.GetFileName(filePath);
        return ParseCourtRecord(text, fileName);
    }

    /// <summary>
    /// Keeps the raw text even when nothing can be parsed. Every field the parsers do not find
    /// keeps whatever CourtRecordData sets by default, except CourtName and AllowedDaysText, which
    /// are always assigned once parsing starts.
    /// </summary>
    public CourtRecordData ParseCourtRecord(string text, string? fileName = null)
    {
        var data = new CourtRecordData
        {
            RawText = text,
            SourceFileName = fileName
        };

        // Blank input returns an object with only RawText and SourceFileName set, and no incident
        // summary is built.
        if (string.IsNullOrWhiteSpace(text))
            return data;

        // "\r\n" is replaced before the lone '\r', so a Windows line break becomes one '\n' and
        // not two. Empty lines are dropped after trimming, so the "next line" lookups in the
        // parsers move past blank lines to the next line with text.
        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
        var lines = normalized.Split('\n')
            .Select(l => l.Trim())
            .Where(l => !string.IsNullOrEmpty(l))
            .ToList();

        // 1) Başlık + Başlangıç (Mahkeme adı, Suçtarih yeri, Mübrez sanığı)
        ParseCourtNameAndCity(lines, data);

        // 2) Esas numarası - Satır [B] / Esas
        ParseCaseNumber(normalized, lines, data);

        // 3) Mağdur (Müştekinin) adı
        ParseComplainant(lines, data);

        // 3b) Sanık(lar)
        ParseDefendants(lines, data);

        // 4) Suçun unsurları ("Olay Niteliği") - Sanık(lar)ın suçunun unsurları ve nelerisiz
        ParseCrimeType(normalized, lines, data);

        // 5) Suç tarihi
        ParseCrimeDate(normalized, lines, data);

        // 6) Atanma tarihi
        ParseAssignmentDate(normalized, lines, data);

        // 7) İzin Verilen Gün
        ParseAllowedDays(normalized, lines, data);

        // 8) Suç Mahkeme Kararı ve numarası
        data.CourtDecreeText = string.Empty;

        // 9) Ek Bilgiler — uzman adı (aracı)
        ParseExpertName(normalized, data);

        // 10) Dosya Kayıt Bilgileri (KURUMDA OLAY ÖZETİ)
        BuildFileRecordInfo(data);

        return data;
    }

    // ============================================================
    // METİN ÇIKARMA
    // ============================================================

    public static string ExtractTextFromPdf(string filePath)
    {
        try
        {
            // Each page that has text adds one AppendLine, and blank pages are skipped. Any
            // failure is logged and rethrown as InvalidOperationException, so callers see one
            // exception type for PDF errors.
            using var document = PdfDocument.Open(filePath);
            var sb = new StringBuilder();
            foreach (var page in document.GetPages())
            {
                var text = page.Text;
                if (!string.IsNullOrWhiteSpace(text))
                    sb.AppendLine(text);
            }
            return sb.ToString();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "PDF dosyası okunurken hata oluştu: {Path}", filePath);
            throw new InvalidOperationException("PDF okuma hatası: " + ex.Message, ex);
        }
    }

    public static string ExtractTextFromDocx(string filePath)
    {
        try
        {
            // The second argument opens the package read-only. A document with no main part or
            // body yields an empty string, which ParseCourtRecord treats as blank input.
            using var document = WordprocessingDocument.Open(filePath, false);
            var body = document.MainDocumentPart?.Document.Body;
            if (body is null) return string.Empty;

            var sb = new StringBuilder();
            // Descendants also reaches paragraphs nested inside tables. Each non-blank paragraph's
            // joined run text becomes one line, so the line-based parsers see one paragraph per
            // line.
            foreach (var paragraph in body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>())
            {
                var paraText = paragraph.InnerText;
                if (!string.IsNullOrWhiteSpace(paraText))
                    sb.AppendLine(paraText);
            }
            return sb.ToString();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "DOCX dosyası okunurken hata oluştu: {Path}", filePath);
            throw new InvalidOperationException("DOCX okuma hatası: " + ex.Message, ex);
        }
    }

    public static async Task<string> ExtractTextFromUdfAsync(string filePath)
    {
        try
        {
            // .udf dosyaları, Ulusal Yargı Ağı Projesi (UYAP) tarafından oluşturulan
            // ZIP tabanlı bir belgedir. İçinde content.xml bulunur.
            using var fileStream = File.OpenRead(filePath);
            using var archive = new System.IO.Compression.ZipArchive(fileStream, System.IO.Compression.ZipArchiveMode.Read);
            // content.xml is preferred; if it is absent, the first entry whose name ends in .xml
            // is used instead.
            var entry = archive.GetEntry("content.xml")
                      ?? archive.Entries.FirstOrDefault(e => e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));

            if (entry is not null)
            {
                using var stream = entry.Open();
                using var reader = new StreamReader(stream, Encoding.UTF8);
                return StripHtml(await reader.ReadToEndAsync());
            }
        }
        catch (InvalidDataException)
        {
            // ZIP değilse sıradan düz metin olarak dene
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "UDF (ZIP) dosyası okunamadı, düz metin olarak denenecek: {Path}", filePath);
        }

        // Reached when the archive has no XML entry, when the file is not a ZIP (that case is
        // ignored silently), or after any other failure (logged as a warning). The whole file is
        // then read as text and still passed through StripHtml.
        return StripHtml(await ExtractTextFromTxtAsync(filePath));
    }

    public static async Task<string> ExtractTextFromTxtAsync(string filePath)
    {
        try
        {
            // The second UTF8Encoding argument makes invalid byte sequences throw instead of being
            // replaced, so a file that is not valid UTF-8 drops into the catch block.
            return await File.ReadAllTextAsync(filePath, new UTF8Encoding(false, true));
        }
        catch
        {
            // Any failure of the strict read leads here, and the file is read again with legacy
            // code page 1254 from the registered provider. If the file cannot be read at all, this
            // second read's exception reaches the caller.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return await File.ReadAllTextAsync(filePath, Encoding.GetEncoding(1254));
        }
    }

    private static string StripHtml(string html)
    {
        // Text with no '<' or no '>' is returned unchanged.
        if (string.IsNullOrWhiteSpace(html)) return string.Empty;

        // CDATA içindeki HTML'i temizle
        if (html.Contains('<') && html.Contains('>'))
        {
            try
            {
                // When the input parses as XML, each text node, CDATA included, is trimmed and put
                // on its own line.
                var doc = System.Xml.Linq.XDocument.Parse(html);
                var sb = new StringBuilder();
                foreach (var node in doc.DescendantNodes().OfType<System.Xml.Linq.XText>())
                {
                    var value = node.Value?.Trim();
                    if (!string.IsNullOrEmpty(value))
                        sb.AppendLine(value);
                }
                var result = sb.ToString();
                // An XML document with no non-blank text falls through to the regex path, as does
                // markup that fails to parse.
                if (!string.IsNullOrWhiteSpace(result)) return result;
            }
            catch
            {
                // Hatalı XML ise Regex ile temizle
            }

            // "&nbsp;" is replaced before decoding so it becomes a plain space rather than a
            // non-breaking one.
            return System.Net.WebUtility.HtmlDecode(
                Regex.Replace(html, "<[^>]+>|&nbsp;", " "));
        }

        // Only text without angle brackets reaches this line, so it is returned unchanged.
        return html;
    }

    // ============================================================
    // ALAN AYRIŞTIRMA
    // ============================================================

    private void ParseCourtNameAndCity(List<string> lines, CourtRecordData data)
    {
        // Adli sicil kaydında mahkeme bilgisi genelde ilk sırada, örneğin:
        // "20.CEZA MAHKEMESİ     SUÇ TARİHİ YERİ: İSTANBUL  MÜBREZ SANIĞI: ..."
        // "Ankara 3. Asliye Ceza Mahkemesi" gibi standart mahkeme formatları
        var scope = lines.Take(35).ToList();
        // Only the first 35 non-empty lines are searched, for both the court and the city.
        string? cityCandidate = null;
        string? courtCandidate = null;

        // Regex.Match returns the leftmost match, so in "Ağır Ceza Mahkemesi" the ağır alternative
        // matches at "Ağır" before the plain "ceza mahkeme si" alternative can match later in the
        // line. "\s*" between "mahkeme" and "si" also accepts the word split by a space.
        var courtRegex = new Regex(
            @"((?:\d+\.?\s*)?(?:asliye\s+)?ceza\s+mahkeme\s*si|ağır\s+ceza\s+mahkeme\s*si|asliye\s+ceza\s+mahkeme\s*si|ceza\s+mahkeme\s*si|sulh\s+ceza\s+hâkim\s*liği|icra\s+ceza\s+mahkeme\s*si)",
            RegexOptions.IgnoreCase);

        foreach (var line in scope)
        {
            // The first line in scope that contains a court match sets the court name, and the
            // loop stops at that line.
            var match = courtRegex.Match(line);
            if (match.Success)
            {
                courtCandidate = match.Value.Trim();
                
                // Şehir ismini mahkeme adından önceki kısımdan çıkar:
                // örn: "20.CEZA MAHKEMESİ     SUÇ TARİHİ YERİ: İSTANBUL"
                var prefix = line.Substring(0, match.Index).Trim();
                // Removes the "SUÇ TARİHİ YERİ:" label so only the place text before the court
                // name is sent to the location lookup. Example: in "Ankara 3. Asliye Ceza
                // Mahkemesi" the match starts at "3.", which leaves the prefix "Ankara".
                prefix = Regex.Replace(prefix, @"SUÇ TARİHİ YERİ:\s*", "", RegexOptions.IgnoreCase).Trim();
                if (!string.IsNullOrWhiteSpace(prefix))
                {
                    var locations = TurkishLocationCatalog.ExtractFromFreeText(prefix);
                    if (!string.IsNullOrWhiteSpace(locations.City))
                    {
                        cityCandidate = locations.City;
                    }
                    else
                    {
                        // When the catalog finds no city, the whole remaining prefix, upper-cased,
                        // is used as the city.
                        cityCandidate = prefix.ToUpper(TrCulture);
                    }
                }
                
                // Grup değeri adın başında yoksa başa ekle
                if (string.IsNullOrEmpty(match.Groups[1].Value) || courtCandidate.StartsWith(match.Groups[1].Value))
                {
                    break;
                }
                courtCandidate = match.Groups[1].Value + " " + courtCandidate;
                break;
            }
        }

        // Şehir bulunamadıysa, ilk 35 satırda sadece İl/İlçe bilgisi arayalım
        if (string.IsNullOrEmpty(cityCandidate))
        {
            foreach (var line in scope)
            {
                var cleanLine = Regex.Replace(line, @"SUÇ TARİHİ YERİ:\s*", "", RegexOptions.IgnoreCase).Trim();
                // The fallback city search checks only short lines of 3 to 29 characters and takes
                // the first one for which the catalog returns a city.
                if (cleanLine.Length > 2 && cleanLine.Length < 30)
                {
                    var locations = TurkishLocationCatalog.ExtractFromFreeText(cleanLine);
                    if (!string.IsNullOrWhiteSpace(locations.City))
                    {
                        cityCandidate = locations.City;
                        break;
                    }
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(courtCandidate))
        {
            // With Turkish upper-casing, "3. Asliye Ceza Mahkemesi" becomes "3. ASLİYE CEZA
            // MAHKEMESİ" and then gets " HAKİMLİĞİ" appended. The dotless "MAHKEMESI" branch
            // covers text that was already upper case with a plain 'I', and adds the dotless
            // suffix to match.
            var courtName = courtCandidate.ToUpper(TrCulture);
            if (courtName.EndsWith("MAHKEMESİ"))
                data.CourtName = courtName + " HAKİMLİĞİ";
            else if (courtName.EndsWith("MAHKEMESI"))
                data.CourtName = courtName + " HAKIMLIGI";
            else
                data.CourtName = courtName;
        }
        else
        {
            // Used when no court line is found in the first 35 lines, so CourtName is left empty
            // rather than filled with a court that was not parsed.
            data.CourtName = string.Empty;
        }

        // The city is upper-cased again with Turkish rules whether it came from the catalog or
        // from the raw prefix.
        if (!string.IsNullOrWhiteSpace(cityCandidate))
            data.CourtCity = cityCandidate.ToUpper(TrCulture);
    }

    private void ParseCaseNumber(string text, List<string> lines, CourtRecordData data)
    {
        // [B] bölümü: "5479/5303 Esas" veya "20.CEZA MAHKEMESİ ..." satırı ile başlar
        var caseRegex = new Regex(@"(\d+\/\d+)\s*Esas", RegexOptions.IgnoreCase);
        // The first "number/number Esas" in the whole text wins. Example: "5479/5303 Esas" is
        // stored as "5479 Esas No 5303".
        var match = caseRegex.Match(text);
        if (match.Success)
        {
            var caseNo = match.Groups[1].Value.Replace("＼", "\\").Trim();
            // 5479/5303 -> 5479 Esas No 5303
            var parts = caseNo.Split('/');
            if (parts.Length == 2)
            {
                data.CaseNo = parts[0].Trim() + " Esas No " + parts[1].Trim();
            }
            else
            {
                data.CaseNo = caseNo;
            }
            return;
        }

        // Yedek: "XXXX Esas No"
        var backup = new Regex(@"(\d{4}\/\d+|\d+\s*Esas)", RegexOptions.IgnoreCase);
        // The fallback keeps the matched text as it is: a four-digit/number pair such as
        // "2024/123" with no "Esas" after it, or a lone "123 Esas", whichever occurs first in the
        // text.
        var backupMatch = backup.Match(text);
        if (backupMatch.Success)
        {
            data.CaseNo = backupMatch.Groups[1].Value.Trim();
        }
    }

    private void ParseComplainant(List<string> lines, CourtRecordData data)
    {
        // Örn: "Hmd.Müştekisi : ..."
        var regex = new Regex(@"(?:Müştekisi|Müştekinin|Katılanı)\s*:\s*(.+)", RegexOptions.IgnoreCase);
        // The first line with a complainant label whose value is still a name after SanitizeName
        // wins. Example: "Müştekisi : Ad Soyad, ..." gives "AD SOYAD" because the text is cut at
        // the comma.
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var match = regex.Match(line);
            if (match.Success)
            {
                var name = SanitizeName(match.Groups[1].Value.Trim());
                if (!string.IsNullOrWhiteSpace(name))
                {
                    data.Complainant = name;
                    break;
                }
            }
        }
    }

    private void ParseDefendants(List<string> lines, CourtRecordData data)
    {
        // The start pattern must capture the text after the defendant label in group 1; that text
        // is taken as the first name when it is not empty.
        var startRegex = new Regex(StringTable.DefendantsStartPattern(), RegexOptions.IgnoreCase);
        var endRegex = new Regex(StringTable.DefendantsEndPattern(), RegexOptions.IgnoreCase);
        var defendants = new List<string>();
        // After the start line matches, every following line counts as a defendant candidate until
        // a line matches the end pattern or the text runs out.
        var inSection = false;

        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            if (!inSection)
            {
                var match = startRegex.Match(line);
                if (match.Success)
                {
                    inSection = true;
                    var firstValue = match.Groups[1].Value.Trim();
                    if (!string.IsNullOrWhiteSpace(firstValue))
                    {
                        var firstName = SanitizeName(firstValue);
                        if (!string.IsNullOrWhiteSpace(firstName))
                            defendants.Add(firstName);
                    }
                }
            }
            else
            {
                // The end check runs before the line is sanitized, so the closing line itself is
                // never added as a name.
                if (endRegex.IsMatch(line))
                    break;

                var name = SanitizeName(line);
                // Duplicates are skipped case-insensitively, and names shorter than three
                // characters after cleaning are dropped.
                if (!string.IsNullOrWhiteSpace(name) && name.Length >= 3 &&
                    !defendants.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    defendants.Add(name);
                }

                // Collection stops once 20 names are held, even if the end pattern has not
                // appeared yet.
                if (defendants.Count >= 20)
                    break;
            }
        }

        // Nothing is written when no defendant was found, so DefendantsText keeps its prior value
        // and BuildFileRecordInfo uses its generic sentence.
        if (defendants.Count > 0)
            data.DefendantsText = string.Join(StringTable.CachedString723(), defendants);
    }

    private void ParseCrimeType(string text, List<string> lines, CourtRecordData data)
    {
        // Singleline lets the block pattern span line breaks in the normalized text. This tier
        // wins only if its cleaned result has at least three characters; otherwise the line search
        // below runs.
        var blockMatch = Regex.Match(
            text,
            StringTable.CrimeTypeBlockPattern(),
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (blockMatch.Success)
        {
            var blockCrime = SanitizeCrimeType(blockMatch.Groups[1].Value.Trim());
            if (!string.IsNullOrWhiteSpace(blockCrime) && blockCrime.Length >= 3)
            {
                data.CrimeType = blockCrime;
                return;
            }
        }

        // Sanık(lar)ın suçunun unsurları - Olay Niteliği alanları
        // Örn: "Sanık ...'in suçunun unsurları : Asgari Ücretin Ödenmemesi Olarak Tekrarlanan Suç"
        var crimeRegex = new Regex(
            @"(?:suçunun\s+unsurları|olay\s+niteli|suç\s+nitelendirmesi)\s*:\s*(.*)",
            RegexOptions.IgnoreCase);

        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var match = crimeRegex.Match(line);
            if (match.Success)
            {
                var crime = match.Groups[1].Value.Trim();
                // "... suçunun unsurları : Asgari Ücretin Ödenmemesi Olarak Tekrarlanan Suç Kanuni Nedenler :..." 
                // gibi birleşik satırları temizle
                var endMatch = Regex.Match(crime, "Kanuni Nedenler", RegexOptions.IgnoreCase);
                // Example: "suçunun unsurları : Asgari Ücretin Ödenmemesi Olarak Tekrarlanan Suç
                // Kanuni Nedenler :..." is cut to "Asgari Ücretin Ödenmemesi Olarak Tekrarlanan
                // Suç". SanitizeCrimeType then leaves it whole, because "Kanuni" no longer follows
                // "Tekrarlanan Suç".
                if (endMatch.Success)
                {
                    crime = crime.Substring(0, endMatch.Index).Trim();
                }

                // A label with nothing after it takes the next non-empty line, unless that line
                // starts with TCK, Sanık or Müştekinin followed by ':', '.' or whitespace. That
                // check is case-sensitive.
                if (string.IsNullOrWhiteSpace(crime) && i + 1 < lines.Count)
                {
                    var nextLine = lines[i + 1].Trim();
                    if (!Regex.IsMatch(nextLine, @"^(?:TCK|Sanık|Müştekinin)\s*[:\.\s]"))
                    {
                        crime = nextLine;
                    }
                }

                // A result shorter than three characters is dropped, and the search goes on with
                // later labelled lines.
                crime = SanitizeCrimeType(crime);
                if (!string.IsNullOrWhiteSpace(crime) && crime.Length >= 3)
                {
                    data.CrimeType = crime;
                    return;
                }
            }
        }

        // Alternatif: "TCK 106/1" suç niteliği metni
        var tckMatch = Regex.Match(
            text,
            @"TCK\s+\d+/\d+\s*[-(]\s*(.+?)(?:\)|\s+Kanuni)",
            RegexOptions.IgnoreCase);
        // Last tier: the lazy group stops at the first ')' or " Kanuni". Example: "TCK 106/1
        // (Tehdit)" gives "Tehdit". Unlike the earlier tiers, there is no three-character minimum
        // here.
        if (tckMatch.Success)
        {
            var crime = SanitizeCrimeType(tckMatch.Groups[1].Value);
            if (!string.IsNullOrWhiteSpace(crime))
            {
                data.CrimeType = crime;
            }
        }
    }

    private static string SanitizeCrimeType(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;

        // "Tekrarlanan Suç Kanuni Nedenler :" gibi ek heading bilgilerini kes
        var match = Regex.Match(raw, @"\s+(?:Kanuni\s+Nedenler|Tekrarlanan\s+Suç\s+Kanuni)", RegexOptions.IgnoreCase);
        // The cut happens at the leftmost of the two phrases. In "X Tekrarlanan Suç Kanuni
        // Nedenler" the "Tekrarlanan Suç Kanuni" match starts first, so only "X" remains.
        if (match.Success)
        {
            raw = raw.Substring(0, match.Index).Trim();
        }

        // Gereksiz boşluklar
        raw = Regex.Replace(raw, @"\s{2,}", " ").Trim();

        // Ardışık noktalama ve sondaki noktalama işaretlerini temizle
        raw = raw.TrimEnd(';', ':', '-', ',', '.');
        return raw;
    }

    /// <summary>
    /// Four tiers, tried in order: the block pattern, the labelled lines, a text-wide label search,
    /// and otherwise no change. Each earlier tier stops the method as soon as CleanDateString
    /// returns a non-empty value.
    /// </summary>
    private void ParseCrimeDate(string text, List<string> lines, CourtRecordData data)
    {
        var blockMatch = Regex.Match(
            text,
            StringTable.CrimeDateBlockPattern(),
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (blockMatch.Success)
        {
            var blockDate = CleanDateString(blockMatch.Groups[1].Value.Trim());
            if (!string.IsNullOrWhiteSpace(blockDate))
            {
                data.CrimeDateText = blockDate;
                return;
            }
        }

        // Örn: "Suçun İşlendiği Yer ve Tarih : İSTANBUL / 30.04.2024 11:30"
        var dateRegex = new Regex(
            @"(?:SUÇ\s*TARİHİ\s*YERİ|Suçun\s+İşlendiği\s+Yer\s+ve\s+Tarih|Suç\s+Tarihi)\s*:\s*(.*)",
            RegexOptions.IgnoreCase);

        // The first label is the same "SUÇ TARİHİ YERİ" text that ParseCourtNameAndCity strips
        // when it looks for the city.
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var match = dateRegex.Match(line);
            if (match.Success)
            {
                var rawDate = match.Groups[1].Value.Trim();
                
                // When the label ends the line, the next non-empty line is used as the date text.
                if (string.IsNullOrWhiteSpace(rawDate) && i + 1 < lines.Count)
                {
                    rawDate = lines[i + 1].Trim();
                }

                var clean = CleanDateString(rawDate);
                if (!string.IsNullOrWhiteSpace(clean))
                {
                    data.CrimeDateText = clean;
                    return;
                }
            }
        }

        // Metinde tam "[E] Suçun işlendiği yer ve tarih :" ifadesi varsa
        var eMatch = Regex.Match(
            text,
            @"Suçun\s+işlendiği\s+yer\s+ve\s+tarih\s*:\s*(.*)",
            RegexOptions.IgnoreCase);
        // The capture runs only to the end of its line, because '.' does not cross newlines
        // without Singleline. NormalizeDate reformats it only when the whole capture is exactly
        // three dot-separated integers; otherwise it is stored trimmed as it is.
        if (eMatch.Success)
        {
            data.CrimeDateText = NormalizeDate(eMatch.Groups[1].Value);
        }
    }

    /// <summary>
    /// Returns the first form that matches: a date range, a single date, a reversed three-part
    /// date, or a Turkish month-name date. If none matches, it returns the cut text with whitespace
    /// collapsed, so any non-blank leftover counts as a date for the callers.
    /// </summary>
    private static string CleanDateString(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;

        // Everything from the first cut-pattern match onward is removed before any date pattern is
        // tried.
        var cutMatch = Regex.Match(raw, StringTable.DateCutPattern(), RegexOptions.IgnoreCase);
        if (cutMatch.Success)
        {
            raw = raw.Substring(0, cutMatch.Index).Trim();
        }

        var rangeMatch = Regex.Match(raw, StringTable.DateRangePattern());
        if (rangeMatch.Success)
        {
            // Both ends of a range are normalized separately and joined with the separator from
            // StringTable.
            return NormalizeDate(rangeMatch.Groups[1].Value) + StringTable.CachedString711() + NormalizeDate(rangeMatch.Groups[2].Value);
        }

        var singleMatch = Regex.Match(raw, StringTable.SingleDatePattern());
        if (singleMatch.Success)
        {
            return NormalizeDate(singleMatch.Groups[1].Value);
        }

        var reversedMatch = Regex.Match(raw, StringTable.ReversedDatePattern());
        if (reversedMatch.Success)
        {
            var first = reversedMatch.Groups[1].Value;
            var second = reversedMatch.Groups[2].Value;
            var third = reversedMatch.Groups[3].Value;
            // The three groups are put back in reverse order, so captures 2024, 04 and 30 become
            // "30.04.2024" before normalizing.
            return NormalizeDate($"{third}.{second}.{first}");
        }

        // Türkçe açıklamalı tarih formatı: "26 Mart 2026"
        var trDateRegex = new Regex(@"(\d{1,2})\s+(Ocak|Şubat|Mart|Nisan|Mayıs|Haziran|Temmuz|Ağustos|Eylül|Ekim|Kasım|Aralık)\s+(\d{4})", RegexOptions.IgnoreCase);
        var trMatch = trDateRegex.Match(raw);
        if (trMatch.Success)
        {
            var day = int.Parse(trMatch.Groups[1].Value);
            var year = int.Parse(trMatch.Groups[3].Value);
            // The month name is lower-cased with Turkish rules, so "MART" gives "mart" and "MAYIS"
            // gives "mayıs", matching the case labels. Example: "26 Mart 2026" gives day 26, month
            // 3, year 2026.
            var month = trMatch.Groups[2].Value.ToLower(TrCulture) switch
            {
                "ocak" => 1,
                "şubat" => 2,
                "mart" => 3,
                "nisan" => 4,
                "mayıs" => 5,
                "haziran" => 6,
                "temmuz" => 7,
                "ağustos" => 8,
                "eylül" => 9,
                "ekim" => 10,
                "kasım" => 11,
                "aralık" => 12,
                _ => 1
            };
            return $"{day.ToString(StringTable.TwoDigitFormat())}.{month.ToString(StringTable.TwoDigitFormat())}.{year}";
        }

        // No date form matched: runs of whitespace become single spaces and trailing separators
        // are removed.
        raw = Regex.Replace(raw, @"\s{2,}", " ").Trim();
        raw = raw.TrimEnd(';', ':', '-', ',', '.');
        return raw;
    }

    private static string NormalizeDate(string value)
    {
        // Backslashes and full-width backslashes both become dots. Example: "30\04\2024" is split
        // into 30, 04 and 2024.
        value = value.Replace("\\", ".").Replace("＼", ".").Trim();
        var parts = value.Split('.');
        // Reformats only when there are exactly three parts and each parses as an integer.
        // "30.04.2024 11:30" fails because its last part is "2024 11:30", so it is returned as it
        // is.
        if (parts.Length == 3 &&
            int.TryParse(parts[0], out var day) &&
            int.TryParse(parts[1], out var month) &&
            int.TryParse(parts[2], out var year))
        {
            return $"{day.ToString(StringTable.TwoDigitFormat())}.{month.ToString(StringTable.TwoDigitFormat())}.{year.ToString(StringTable.FourDigitFormat())}";
        }

        return value;
    }

    private void ParseAssignmentDate(string text, List<string> lines, CourtRecordData data)
    {
        // Örn: "Atanma Tarihi: 08.11.2024 23:32:18.000"
        var regex = new Regex(@"Atanma\s+Tarihi\s*:\s*(.*?)(?:$|\n|\r)", RegexOptions.IgnoreCase);
        // The lazy capture ends at the first newline or at the end of the text. The time is kept:
        // "Atanma Tarihi: 08.11.2024 23:32:18.000" stores "08.11.2024 23:32:18.000", with
        // backslashes turned into dots but no date reformatting.
        var match = regex.Match(text);
        if (match.Success)
        {
            data.AssignmentDateText = match.Groups[1].Value.Replace("\\", ".").Replace("＼", ".").Trim();
            return;
        }

        // The fallback pattern must capture the date in group 1.
        var fallbackMatch = Regex.Match(text, StringTable.AssignmentDateFallbackPattern(), RegexOptions.IgnoreCase);
        if (fallbackMatch.Success)
        {
            data.AssignmentDateText = fallbackMatch.Groups[1].Value.Replace("\\", ".").Replace("＼", ".").Trim();
        }
    }

    private void ParseAllowedDays(string text, List<string> lines, CourtRecordData data)
    {
        // Örn: "10 (Hafta Sonları Hariç ) gün, (C.Savcılığı)"
        var regex = new Regex(StringTable.AllowedDaysPattern(), RegexOptions.IgnoreCase);
        // Group 1 holds the day count and group 2 the qualifier, which is lower-cased with Turkish
        // rules before the three prefix checks run in order.
        var match = regex.Match(text);
        if (match.Success)
        {
            var days = match.Groups[1].Value;
            var qualifier = match.Groups[2].Value.ToLower(TrCulture);
            // The keys are checked in order, so if one key were a prefix of a later one, the
            // earlier key would win.
            if (qualifier.StartsWith(StringTable.AllowedDaysFirstKey()))
            {
                data.AllowedDaysText = days + StringTable.AllowedDaysFirstSuffix();
                return;
            }
            if (qualifier.StartsWith(StringTable.AllowedDaysSecondKey()))
            {
                data.AllowedDaysText = days + StringTable.AllowedDaysSecondSuffix();
                return;
            }
            if (qualifier.StartsWith(StringTable.AllowedDaysThirdKey()))
            {
                data.AllowedDaysText = days + StringTable.AllowedDaysThirdSuffix();
            }
            // A match whose qualifier fits none of the keys leaves AllowedDaysText untouched; the
            // default below applies only when the pattern does not match at all.
            return;
        }

        // Değer bulunamadıysa standart cevap
        data.AllowedDaysText = "10 (Hafta Sonları Hariç)";
    }

    /// <summary>
    /// Takes the rest of the line after an "UZM." label followed by "ARACI"; the colon is optional
    /// and only the first occurrence in the text is used.
    /// </summary>
    private void ParseExpertName(string text, CourtRecordData data)
    {
        // "Uzm. Aracı" bilgisi - Araştıran İSG Uzmanı / Aracı olarak kaydedilir
        var match = Regex.Match(text, @"UZM\.\s*ARACI\s*:?\s*([^\n\r]+)", RegexOptions.IgnoreCase);
        if (match.Success)
        {
            data.ExpertName = match.Groups[1].Value.Trim();
        }
    }

    /// <summary>
    /// Depends on CrimeDateText, CourtCity, CrimeType and DefendantsText having been filled, which
    /// is why ParseCourtRecord calls it last. Each part is added only when its field is non-blank,
    /// in the fixed order date, city, crime type, defendant sentence.
    /// </summary>
    private void BuildFileRecordInfo(CourtRecordData data)
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(data.CrimeDateText))
            sb.Append($"{data.CrimeDateText}{StringTable.CrimeDateSuffix()}");

        if (!string.IsNullOrWhiteSpace(data.CourtCity))
            sb.Append($"{data.CourtCity}{StringTable.CourtCitySuffix()}");

        if (!string.IsNullOrWhiteSpace(data.CrimeType))
            sb.Append($" {data.CrimeType} ");

        // Without parsed defendants, the sentence names the institution official in place of a
        // list of names.
        if (!string.IsNullOrWhiteSpace(data.DefendantsText))
        {
            sb.Append($"suçunu işlediği iddiasıyla {data.DefendantsText} hakkında açılan davada kurum sorumlusunun göstereceği çalışan nedeni ile adli tahkikat başlatılmıştır.");
        }
        else
        {
            sb.Append(" suçunu işlediği iddiasıyla kurum sorumlusu hakkında açılan davada kurum sorumlusunun göstereceği çalışan nedeni ile adli tahkikat başlatılmıştır.");
        }

        data.IncidentDetailsText = sb.ToString();
    }

    /// <summary>
    /// Ceza Mahkemeleri raporlarındaki isimlerden rol etiketlerini, ek açıklamaları
    /// ve tırnaklı ekleri temizler.
    /// Örn: `Ad Soyad'ın suçunun unsurları` -> `AD SOYAD`
    /// </summary>
    private static string SanitizeName(string raw)
    {
        // Example from the summary: "Ad Soyad'ın suçunun unsurları" loses the "'ın" suffix at
        // index 8 and becomes "AD SOYAD".
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        // Baştaki/sondaki rol etiketleri
        var cleaned = Regex.Replace(raw, @"^(?:Sanık|Müştekinin|Müşteki|Sanığın)\s+", "").Trim();

        // Ayraçlı atmalar vb
        var separators = new[] { ',', '(', ';', '\n', '\r' };
        // The cut happens only when the separator is past the first character; a separator at
        // index 0 leaves the text whole.
        var idx = cleaned.IndexOfAny(separators);
        if (idx > 0)
            cleaned = cleaned[..idx].Trim();

        // Tırnaktan sonraki durum takılarını sil (mesela: `Soyad'ın`)
        var careMatch = Regex.Match(cleaned, @"['‘’′´﴿][a-zçğıöşü]{1,5}\b", RegexOptions.IgnoreCase);
        // Matches an apostrophe-like mark followed by one to five letters and a word boundary,
        // which is how Turkish case suffixes are attached to names. Everything from that mark
        // onward is dropped.
        if (careMatch.Success && careMatch.Index > 0)
        {
            cleaned = cleaned[..careMatch.Index].Trim();
        }

        // Text from the StringTable marker onward is removed, but only when the marker is not at
        // the very start.
        var markerIndex = cleaned.IndexOf(StringTable.NameCutMarker(), StringComparison.OrdinalIgnoreCase);
        if (markerIndex > 0)
        {
            cleaned = cleaned[..markerIndex].Trim();
        }

        // Gereksiz boşluklar
        cleaned = Regex.Replace(cleaned, @"\s{2,}", " ").Trim();

        // Results shorter than three characters and all-digit strings such as "12345" are rejected
        // as names; every other result is upper-cased with Turkish rules.
        if (cleaned.Length < 3 || cleaned.All(char.IsDigit))
            return string.Empty;
        return cleaned.ToUpper(TrCulture);
    }
}
