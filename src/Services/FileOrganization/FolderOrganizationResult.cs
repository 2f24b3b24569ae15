/*
 * Collects the counts, file lists and warnings from sorting HTS files into category folders, and
 * turns them into a Turkish summary shown to the user. The counters and lists are public setters
 * with no checks, so whoever fills them must keep them consistent.
 */
using System.Collections.Generic;
using System.Text;

namespace GartaTro.UI.Services.FileOrganization
{
    public class FolderOrganizationResult
    {
        public int IletisiminTespitiCount { get; set; } = 0;
        public int CokluAboneCount { get; set; } = 0;
        public int AboneSorgusuCount { get; set; } = 0;
        public int ImeiVeDigerCount { get; set; } = 0;
        public int PdfCount { get; set; } = 0;
        public int OtherFilesCount { get; set; } = 0;

        public List<string> ReadyToImportFiles { get; set; } = new();
        public List<string> Warnings { get; set; } = new();

        /// <summary>
        /// OtherFilesCount is left out of this check, so a run that moved only, say, 3 CSV/TXT/ZIP
        /// files still reports false.
        /// </summary>
        public bool HasOrganizedAny => (IletisiminTespitiCount > 0 || CokluAboneCount > 0 || AboneSorgusuCount > 0 || ImeiVeDigerCount > 0 || PdfCount > 0);

        /// <summary>
        /// A category line is written only when its count is above zero. With PdfCount = 2 and
        /// every other count at 0, the text is the header, one PDF line and a blank line.
        /// </summary>
        public string GenerateSummaryMessage()
        {
            var sb = new StringBuilder();
            sb.AppendLine("HTS Dosya Düzenleme Sonuçları:");
            if (IletisiminTespitiCount > 0) sb.AppendLine($"  - {IletisiminTespitiCount} adet dosya 'Iletisim_Tespiti' klasörüne taşındı.");
            if (CokluAboneCount > 0) sb.AppendLine($"  - {CokluAboneCount} adet dosya 'Coklu_Abone_Sorgusu' klasörüne taşındı.");
            if (AboneSorgusuCount > 0) sb.AppendLine($"  - {AboneSorgusuCount} adet dosya 'Abone_Sorgusu' klasörüne taşındı.");
            if (ImeiVeDigerCount > 0) sb.AppendLine($"  - {ImeiVeDigerCount} adet dosya 'IMEI_ve_Digerleri' klasörüne taşındı.");
            if (PdfCount > 0) sb.AppendLine($"  - {PdfCount} adet PDF dosyası 'Biten_Sonlandirilmis_HTS' klasörüne taşındı.");
            if (OtherFilesCount > 0) sb.AppendLine($"  - {OtherFilesCount} adet diğer ilgili dosya (CSV/TXT/ZIP) 'OTHER_RELEVANT_FILES' klasörüne taşındı.");
            sb.AppendLine();

            // The list's count picks which text follows. Any ready file ends the message with a
            // yes/no import question; an empty list gives a no-new-files line instead.
            if (ReadyToImportFiles.Count > 0)
            {
                sb.AppendLine($"Organizasyondan sonra 'ReadyToImport' klasöründe toplam {ReadyToImportFiles.Count} adet HTS dosyası hazır.");
                sb.AppendLine("Bu klasördeki dosyalar anlık olarak sistemine aktarılsın mı?");
            }
            else
            {
                sb.AppendLine("İçeri almaya hazır yeni dosya bulunamadı.");
            }

            if (Warnings.Count > 0)
            {
                // The leading "\n" plus AppendLine puts an empty line before the warnings heading.
                sb.AppendLine("\nUyarılar:");
                foreach (var warn in Warnings)
                    sb.AppendLine($"- {warn}");
            }

            return sb.ToString();
        }
    }
}
