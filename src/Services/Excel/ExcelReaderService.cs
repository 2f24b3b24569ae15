/*
 * Loads Excel workbooks into memory with ExcelDataReader, then finds, reads and mines the tables
 * and header metadata of the primary sheet. ReadWorkbookAsync copies every sheet into
 * ExcelWorkbookData as one object array per row, repairing text cells on the way; the synchronous
 * methods then work only on that in-memory copy. ScanWorkbookSections locates section title rows
 * and their header rows, and ReadTableSection turns one section into row dictionaries keyed by
 * normalized header. ExtractFileMetadata reads the key-value rows above the subscriber block and
 * the name inside it. The async wrappers each read the file again before delegating.
 */
using ClosedXML.Excel;
using ExcelDataReader;
using Serilog;
using GartaTro.UI.Helpers;
using System.Data;
using System.IO;

namespace GartaTro.UI.Services.Excel;

/// <summary>
/// Excel dosyalarını okuyan servis
/// ExcelDataReader ile Excel dosyalarını okur
/// </summary>
public class ExcelReaderService
{
    /// <summary>
    /// Runs before first use and registers the code-pages encoding provider, which ExcelDataReader
    /// needs to decode legacy single-byte encodings in older workbook formats.
    /// </summary>
    static ExcelReaderService()
    {
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Tüm Excel sayfalarını ve hücre değerlerini tek seferde belleğe yükler (Asenkron).
    /// Birden fazla veri odaklı analizden önce çağrılmalıdır.
    /// </summary>
    public async Task<ExcelWorkbookData> ReadWorkbookAsync(string filePath, CancellationToken cancellationToken = default, int? maxRowsPerSheet = null)
    {
        Log.Information("📖 Excel dosyası tek geçişte okunuyor: {FilePath}", filePath);

        var workbook = new ExcelWorkbookData { FilePath = filePath };

        // Parsing runs on a thread-pool thread, and a cancelled token aborts the whole read with
        // OperationCanceledException.
        await Task.Run(() =>
        {
            // FileShare.ReadWrite lets the file be opened while another process still has it open
            // for writing.
            using var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = ExcelReaderFactory.CreateReader(stream);

            int sheetIndex = 0;
            // The reader starts on the first sheet, so the do/while reads that sheet before
            // NextResult moves on to each following one.
            do
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A sheet without a name gets a one-based name; for example, index 0 becomes
                // Sayfa1.
                var sheetName = reader.Name ?? $"Sayfa{sheetIndex + 1}";
                var sheetData = new ExcelSheetData { Name = sheetName, Index = sheetIndex };

                int rowIndex = 0;

                while (reader.Read())
                {
                    // Her 256 satırda bir iptal kontrolü — iş parçacığı iptalini geciktirmesi önlenir
                    if ((rowIndex & 255) == 0)
                        cancellationToken.ThrowIfCancellationRequested();

                    // Each row array is sized by that row's own FieldCount, so rows can differ in
                    // length and later code must bound-check cell indexes.
                    int fieldCount = reader.FieldCount;
                    var cellValues = new object?[fieldCount];
                    for (int i = 0; i < fieldCount; i++)
                    {
                        var rawValue = reader.GetValue(i);
                        // Only string cells go through mojibake repair; all other values are
                        // stored as read.
                        if (rawValue is string str)
                        {
                            rawValue = TurkishMojibakeHelper.RepairMojibake(str);
                        }
                        cellValues[i] = rawValue;
                    }
                    sheetData.Rows.Add(cellValues);

                    // Satır sınırına ulaşıldığında okumayı kes
                    rowIndex++;
                    // The limit counts rows per sheet. With maxRowsPerSheet 85, rows 0 to 84 are
                    // kept, and reading then continues with the next sheet rather than stopping.
                    if (maxRowsPerSheet.HasValue && rowIndex >= maxRowsPerSheet.Value)
                        break;
                }

                workbook.Sheets.Add(sheetData);
                Log.Debug("📄 Sayfa okundu: '{SheetName}' ({RowCount} satır)", sheetName, sheetData.RowCount);
                sheetIndex++;
            }
            while (reader.NextResult());
        }, cancellationToken).ConfigureAwait(false);

        Log.Information("✅ Excel dosyası belleğe yüklendi: {SheetCount} sayfa, {TotalRows} toplam satır",
            workbook.Sheets.Count, workbook.Sheets.Sum(s => s.RowCount));

        return workbook;
    }

    /// <summary>
    /// Dosyayı taramak ve içindeki tablo bölümlerini bulmak için (senkron bellek tarama).
    /// </summary>
    public List<ExcelTableSection> ScanWorkbookSections(ExcelWorkbookData workbook, CancellationToken cancellationToken = default)
    {
        var sections = new List<ExcelTableSection>();
        // Only the primary sheet is scanned, and a missing sheet is treated like an empty one.
        var rows = workbook.PrimarySheet?.Rows ?? new List<object?[]>();

        if (rows.Count == 0)
        {
            Log.Warning("Çalışma kitabında satır bulunamadı: {File}", workbook.FileName);
            return sections;
        }

        Log.Debug("Tablo bölümleri bellekte taranıyor ({RowCount} satır)...", rows.Count);

        var titleRowAndType = new List<(int RowIndex, string Title, string TableType)>();

        // First pass: records every row the analyzer recognises as a section title, together with
        // its zero-based index.
        for (int r = 0; r < rows.Count; r++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var rowObjects = rows[r];
            var titleType = ExcelStructureAnalyzer.DetectSectionTitleFromRow(rowObjects);

            if (titleType != null)
            {
                // The title text comes from the first non-null cell; if there is none, the
                // detected type name is used instead.
                var firstCellTitle = rowObjects.FirstOrDefault(c => c != null)?.ToString()?.Trim() ?? titleType;
                titleRowAndType.Add((r, firstCellTitle, titleType));
                Log.Information("📌 Bölüm başlığı bulundu: '{Title}' → {Type} @ Satır {Row}",
                    firstCellTitle, titleType, r + 1);
            }
        }

        Log.Information("Toplam {Count} bölüm başlığı tespit edildi", titleRowAndType.Count);

        // ─── Bölümlerin Header Satırlarını Bellekte Analiz Et ───
        for (int t = 0; t < titleRowAndType.Count; t++)
        {
            var (titleRow, title, tableType) = titleRowAndType[t];

            // Each section runs from its title row up to, but not including, the next title row,
            // or to the end of the sheet for the last one. For example, titles at 3 and 40 give
            // the first section rows 3 to 39.
            int nextTitleRow = (t + 1 < titleRowAndType.Count)
                ? titleRowAndType[t + 1].RowIndex
                : rows.Count;

            int? headerRowIndex = null;
            string[]? headers = null;

            // The first header-like row in the section whose headers map to any table type is
            // taken. The section keeps the type from its title row, not the one detected here.
            for (int r = titleRow + 1; r < nextTitleRow && r < rows.Count; r++)
            {
                var rowObjects = rows[r];

                if (ExcelStructureAnalyzer.LooksLikeHeader(rowObjects))
                {
                    headers = rowObjects.Select(c => c?.ToString()?.Trim() ?? string.Empty).ToArray();
                    var detectedType = ExcelStructureAnalyzer.DetectTableType(headers, tableType);

                    if (detectedType == tableType || detectedType != null)
                    {
                        headerRowIndex = r;
                        Log.Debug("✅ Header bulundu @ Satır {Row}: {Headers}",
                            r + 1, string.Join(", ", headers.Take(5)));
                        break;
                    }
                }
            }

            // A section with no qualifying header row is dropped with a warning, and later titles
            // still produce their own sections.
            if (headerRowIndex.HasValue && headers != null)
            {
                var section = new ExcelTableSection
                {
                    TableType = tableType,
                    HeaderRow = headerRowIndex.Value,
                    StartRow = titleRow,
                    EndRow = nextTitleRow,
                    Headers = headers
                };

                sections.Add(section);
                Log.Information("✅ Tablo bölümü oluşturuldu: {Type} (Satır {Start}-{End}, Header: {Header})",
                    tableType, titleRow + 1, nextTitleRow, headerRowIndex.Value + 1);
            }
            else
            {
                Log.Warning("⚠️ Bölüm '{Title}' için header satırı bulunamadı (Satır {Start}-{End})",
                    title, titleRow + 1, nextTitleRow);
            }
        }

        // Bölüm başlığı bulunamadıysa dosya geneli header taraması
        if (sections.Count == 0)
        {
            // Fallback when no titled section was built: the first header-like row within the
            // first 100 rows that maps to a type becomes a single section reaching to the end of
            // the sheet.
            Log.Information("Bölüm başlığı bulunamadı, doğrudan tablo başlığı aranıyor...");
            for (int r = 0; r < Math.Min(rows.Count, 100); r++)
            {
                var rowObjects = rows[r];
                if (ExcelStructureAnalyzer.LooksLikeHeader(rowObjects))
                {
                    var headers = rowObjects.Select(c => c?.ToString()?.Trim() ?? string.Empty).ToArray();
                    var detectedType = ExcelStructureAnalyzer.DetectTableType(headers, null);
                    if (detectedType != null)
                    {
                        sections.Add(new ExcelTableSection
                        {
                            TableType = detectedType,
                            HeaderRow = r,
                            StartRow = r,
                            EndRow = rows.Count,
                            Headers = headers
                        });
                        Log.Information("✅ Doğrudan başlık ile tablo oluşturuldu: {Type} @ Satır {Row}",
                            detectedType, r + 1);
                        break;
                    }
                }
            }
        }

        return sections;
    }

    /// <summary>
    /// Tablo bölümünü bellekteki çalışma kitabından okur ve Dictionary listesi döndürür.
    /// </summary>
    public List<Dictionary<string, object?>> ReadTableSection(ExcelWorkbookData workbook, ExcelTableSection section, CancellationToken cancellationToken = default)
    {
        var rows = workbook.PrimarySheet?.Rows ?? new List<object?[]>();
        // Data rows start below the header and stop before EndRow, clamped to the rows actually
        // loaded; this matters when the workbook was read with a row limit.
        int dataStartRow = section.HeaderRow + 1;
        int dataEndRow = Math.Min(section.EndRow, rows.Count);

        // Math.Max keeps the capacity at zero when the header sits at or beyond the end of the
        // data.
        var records = new List<Dictionary<string, object?>>(Math.Max(0, dataEndRow - dataStartRow));

        int headerCount = section.Headers.Length;
        var normalizedHeaders = new string?[headerCount];
        int validHeaderCount = 0;

        // Blank headers leave a null slot, so their columns are skipped. Headers that normalize to
        // the same text share one key, and the right-most column wins.
        for (int h = 0; h < headerCount; h++)
        {
            var header = section.Headers[h];
            if (!string.IsNullOrWhiteSpace(header))
            {
                normalizedHeaders[h] = ExcelStructureAnalyzer.NormalizeHeader(header);
                validHeaderCount++;
            }
        }

        for (int r = dataStartRow; r < dataEndRow; r++)
        {
            // The check uses the absolute row index, so it fires on rows 0, 256, 512 and so on
            // that fall inside the section.
            if ((r & 255) == 0) // Her 256 satırda bir iptal kontrolü
                cancellationToken.ThrowIfCancellationRequested();

            var rowObjects = rows[r];
            // Cells beyond the header count are ignored, and a short row simply has no keys for
            // its missing columns.
            int limit = Math.Min(rowObjects.Length, headerCount);
            // The extra slot leaves room for the _ExcelRowNumber key added below.
            var record = new Dictionary<string, object?>(validHeaderCount + 1);

            bool hasData = false;
            for (int c = 0; c < limit; c++)
            {
                var normalized = normalizedHeaders[c];
                if (normalized != null)
                {
                    var val = rowObjects[c];
                    record[normalized] = val;
                    
                    // A row counts as data once any cell has non-blank text. Text containing the
                    // not-found marker counts only if its normalized, space-free form is non-empty
                    // and contains neither marker spelling.
                    if (!hasData && val != null)
                    {
                        var strVal = val.ToString();
                        if (!string.IsNullOrWhiteSpace(strVal))
                        {
                            // "KAYIT BULUNAMADI" gibi hata/boş kayıt metinlerini kontrol et
                            if (strVal.IndexOf("BULUNAMADI", StringComparison.OrdinalIgnoreCase) < 0 &&
                                strVal.IndexOf("BULUNAMAD", StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                hasData = true;
                            }
                            else
                            {
                                var normVal = ExcelStructureAnalyzer.NormalizeHeader(strVal).Replace(" ", "");
                                if (!string.IsNullOrEmpty(normVal) && 
                                    !normVal.Contains("KAYITBULUNAMADI") && 
                                    !normVal.Contains("BULUNAMADI"))
                                {
                                    hasData = true;
                                }
                            }
                        }
                    }
                }
            }

            // Tamamen boş veya sadece "KAYIT BULUNAMADI" içeren satırları atlıyoruz
            if (hasData)
            {
                // Satır no anahtarını kaydediyoruz
                record["_ExcelRowNumber"] = r + 1;
                // The row number is stored one-based; for example, index 9 is stored as 10.
                records.Add(record);
            }
        }

        Log.Debug("Tablo bölümü bellekte okundu: {TableType}, {Count} kayıt", section.TableType, records.Count);
        return records;
    }

    /// <summary>
    /// Excel dosyasından meta veri (Provider, IMSI, Abone Bilgileri) çıkarır.
    /// </summary>
    public Dictionary<string, string> ExtractFileMetadata(ExcelWorkbookData workbook, CancellationToken cancellationToken = default)
    {
        var rows = workbook.PrimarySheet?.Rows ?? new List<object?[]>();

        // 1) Klasik anahtar-değer çiftlerini ExcelStructureAnalyzer üzerinden bul
        var rowsAboveSubscriberTable = new List<object?[]>();
        int aboneRowIndex = -1;
        // Searches at most the first 120 rows for the subscriber block title in the first cell.
        // Rows above the title feed the key-value extraction, and if no title is found, all
        // scanned rows do.
        for (int i = 0; i < Math.Min(rows.Count, 120); i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var row = rows[i];
            var firstCell = ExcelStructureAnalyzer.NormalizeHeader(row.FirstOrDefault()?.ToString()?.Trim() ?? "");
            if (firstCell == "ABONE BILGILERI" || firstCell.StartsWith("ABONE BILGILERI"))
            {
                aboneRowIndex = i;
                break;
            }
            rowsAboveSubscriberTable.Add(row);
        }

        var metadata = ExcelStructureAnalyzer.ExtractFileMetadata(rowsAboveSubscriberTable);

        // 2) Eğer Abone Bilgileri tablosu varsa, AD/SOYAD değerlerini Lightweight şekilde direkt bellekten oku
        if (aboneRowIndex >= 0 && rows.Count > aboneRowIndex + 2)
        {
            // The block is read as one header row directly below the title and one data row below
            // that; both must exist, otherwise this step is skipped.
            try
            {
                var headerRow = rows[aboneRowIndex + 1];
                var dataRow = rows[aboneRowIndex + 2];

                int adIdx = -1, soyadIdx = -1, numIdx = -1;
                // When several columns match the same role, the right-most one is used.
                for (int i = 0; i < headerRow.Length; i++)
                {
                    var h = ExcelStructureAnalyzer.NormalizeHeader(headerRow[i]?.ToString() ?? "");
                    if (h == "AD" || h == "ISIM") adIdx = i;
                    else if (h == "SOYAD" || h == "SOYISIM") soyadIdx = i;
                    else if (h == "NUMARA" || h == "TELEFON") numIdx = i;
                }

                // Indexes are checked against the data row's length because that row can be
                // shorter than the header row.
                var ad = adIdx >= 0 && adIdx < dataRow.Length ? (dataRow[adIdx]?.ToString()?.Trim() ?? "") : "";
                var soyad = soyadIdx >= 0 && soyadIdx < dataRow.Length ? (dataRow[soyadIdx]?.ToString()?.Trim() ?? "") : "";
                var num = numIdx >= 0 && numIdx < dataRow.Length ? (dataRow[numIdx]?.ToString()?.Trim() ?? "") : "";

                if (!string.IsNullOrWhiteSpace(ad) || !string.IsNullOrWhiteSpace(soyad))
                {
                    // Either part alone is enough, and Trim drops the joining space; for example,
                    // a surname alone yields just the surname.
                    metadata["abone_ad_soyad"] = (ad + " " + soyad).Trim();
                }
                // A number found by the key-value extraction takes precedence; this value only
                // fills the gap, with its spaces removed.
                if (!metadata.ContainsKey("sorgulanan_no") && !string.IsNullOrWhiteSpace(num))
                {
                    metadata["sorgulanan_no"] = num.Replace(" ", "").Trim();
                }
            }
            catch (Exception ex)
            {
                // A failure here loses only the name and number; the key-value metadata gathered
                // above is still returned.
                Log.Debug(ex, "Abone bilgileri hızlı meta veri çıkarma sırasında atlandı");
            }
        }

        return metadata;
    }

    // ─── Dosya yolu ile çalışan Async Wrapperlar ───

    /// <summary>
    /// Çalışma kitabı okuyarak bölüm taraması yapar.
    /// </summary>
    public async Task<List<ExcelTableSection>> ScanExcelFileAsync(string filePath, CancellationToken cancellationToken = default)
    {
        // Each wrapper parses the whole file again. When sections will also be read, calling
        // ReadWorkbookAsync once and then the synchronous methods avoids parsing twice.
        var workbook = await ReadWorkbookAsync(filePath, cancellationToken);
        return ScanWorkbookSections(workbook, cancellationToken);
    }

    /// <summary>
    /// Çalışma kitabı okuyarak belirli bir tabloyu okur.
    /// </summary>
    public async Task<List<Dictionary<string, object?>>> ReadTableSectionAsync(string filePath, ExcelTableSection section, CancellationToken cancellationToken = default)
    {
        var workbook = await ReadWorkbookAsync(filePath, cancellationToken);
        return ReadTableSection(workbook, section, cancellationToken);
    }

    /// <summary>
    /// Meta verileri hızlı ve lightweight olarak oku.
    /// </summary>
    public async Task<Dictionary<string, string>> ExtractFileMetadataAsync(string filePath, CancellationToken cancellationToken = default)
    {
        // Hızlı okuma yaparken sadece ilk 85 satırı belleğe yüklüyoruz
        var workbook = await ReadWorkbookAsync(filePath, cancellationToken, maxRowsPerSheet: 85).ConfigureAwait(false);
        // Because of the 85-row limit, the 120-row search in ExtractFileMetadata sees at most the
        // first 85 rows.
        return ExtractFileMetadata(workbook, cancellationToken);
    }
}
