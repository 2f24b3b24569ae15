using App.Strings;

namespace GartaTro.UI.Models.Analysis
{
    // Dijital Materyal tablosu için Analysis
    public class DigitalMaterialItem
    {
        // Analiz kaynağı
        public string TableCategory { get; set; } = StringTable.ndu();
        // Dosya adı (ör; DRV_040_20260127_180000.vmdk)
        public string FileName { get; set; } = string.Empty;
        // Değiştirilme tarihi (ör; 27.01.2026 18:00:00)
        public string ModifiedDate { get; set; } = string.Empty;
        // Dosya türü (ör; VMDK Dosyası)
        public string FileType { get; set; } = string.Empty;
        // Dosya boyutu (ör; 2 GB)
        public string FileSize { get; set; } = string.Empty;
    }
}
