using System;
using System.IO;

namespace GartaTro.UI.Helpers;

/// <summary>
/// Adli rapor dosya adi olusturucu yardimci sinif.
/// 
/// Format: {MahkemeAdi}_{DosyaNo}.{Uzanti}
/// Ornek: "Ankara 3. Ağır Ceza Mahkemesi_2025-SORU-1234.docx"
/// 
/// Yasaklı karakterler Windows'ta dosya adında kullanılamaz:
/// \ / : * ? " < > |  -> - ile degistirilir.
/// </summary>
public static class ReportFileNameHelper
{
    /// <summary>
    /// Dosya adini uygun formatta olusturur.
    /// </summary>
    /// <param name="courtName">Mahkeme adi (bos olabilir)</param>
    /// <param name="caseNo">Dosya/Es No (bos olabilir)</param>
    /// <param name="extension">Uzanti (noktali, varsayilan .docx)</param>
    /// <returns>Gecerli dosya adi</returns>
    public static string GenerateFileName(string? courtName, string? caseNo, string extension = ".docx")
    {
        // Whitespace-only input counts as missing, so the name never begins with a stray
        // separator.
        var cleanCourt = !string.IsNullOrWhiteSpace(courtName) ? courtName!.Trim() : string.Empty;
        var cleanCaseNo = !string.IsNullOrWhiteSpace(caseNo) ? caseNo!.Trim() : string.Empty;

        string baseName;
        // Example: court "Ankara" and case "2025/12" become "Ankara_2025-12" after the
        // invalid-character pass.
        if (!string.IsNullOrEmpty(cleanCourt) && !string.IsNullOrEmpty(cleanCaseNo))
            baseName = $"{cleanCourt}_{cleanCaseNo}";
        else if (!string.IsNullOrEmpty(cleanCourt))
            baseName = cleanCourt;
        else if (!string.IsNullOrEmpty(cleanCaseNo))
            baseName = cleanCaseNo;
        else
            baseName = $"GartaTro_{DateTime.Now:yyyyMMdd_HHmmss}";

        // Windows'ta yasakli karakterleri temizle
        foreach (char c in Path.GetInvalidFileNameChars())
            baseName = baseName.Replace(c, '-');

        // Ekstra temizlik: art arda tire / alt cizgi
        while (baseName.Contains("__"))
            baseName = baseName.Replace("__", "_");
        // Repeated replacement collapses runs of any length; "a---b" becomes "a-b".
        while (baseName.Contains("--"))
            baseName = baseName.Replace("--", "-");

        // Bas ve sondaki tire/nokta/bosluk temizle
        baseName = baseName.Trim(' ', '-', '.');

        // Eger sonuc bos kaldiysa tarih ile default
        if (string.IsNullOrWhiteSpace(baseName))
            baseName = $"GartaTro_{DateTime.Now:yyyyMMdd_HHmmss}";

        // Uzanti noktali olmali
        if (!extension.StartsWith('.'))
            extension = "." + extension;

        // Only the base name is sanitised; the extension is appended unchanged apart from the
        // leading dot.
        return baseName + extension;
    }

    /// <summary>
    /// Benzersiz dosya adi: cakisma varsa sonuna (1), (2) ekler.
    /// Ornek: "Ankara_2025-SORU-1.docx" varsa
    /// "Ankara_2025-SORU-1(1).docx" dondurur.
    /// </summary>
    public static string GetUniqueFilePath(string outputDirectory, string fileName)
    {
        // Creating the directory here lets callers pass a directory that does not exist yet.
        if (!Directory.Exists(outputDirectory))
            Directory.CreateDirectory(outputDirectory);

        var fullPath = Path.Combine(outputDirectory, fileName);

        if (!File.Exists(fullPath))
            return fullPath;

        var dir = Path.GetDirectoryName(fullPath) ?? outputDirectory;
        var nameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);

        int counter = 1;
        // Each candidate is checked in turn: "x.docx" exists, so try "x(1).docx", then
        // "x(2).docx", until a free name is found. The file is not created here, so the returned
        // path is free only at the moment of the check.
        while (File.Exists(fullPath))
        {
            fileName = $"{nameWithoutExt}({counter}){ext}";
            fullPath = Path.Combine(dir, fileName);
            counter++;
        }

        return fullPath;
    }
}
