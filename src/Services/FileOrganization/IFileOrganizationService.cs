namespace GartaTro.UI.Services.FileOrganization
{
    /// <summary>
    /// Dosya kategorisi tanımlayıcısı
    /// </summary>
    public enum FileCategory
    {
        /// <summary>
        /// İletişimin Tespiti
        /// </summary>
        IletisiminTespiti,
        
        /// <summary>
        /// Çoklu Abone ve IMEI
        /// </summary>
        CokluAboneImei,
        
        /// <summary>
        /// Abone Sorgusu
        /// </summary>
        AboneSorgusu,
        
        /// <summary>
        /// IMEI ve Baz
        /// </summary>
        ImeiVeDigerSorgular,
        
        /// <summary>
        /// PDF Dosyaları
        /// </summary>
        Pdf,
        
        /// <summary>
        /// Diğer Dosyalar
        /// </summary>
        Other
    }

    /// <summary>
    /// Dosya organizasyon servisi arayüzü.
    /// Seçilen dizindeki Excel ve PDF dosyalarını isimlerine göre
    /// ilgili alt klasörlere taşır.
    /// </summary>
    public interface IFileOrganizationService
    {
        /// <summary>
        /// Belirtilen dizindeki dosyaları kategoriye göre sınıflandırır ve klasörleme yapar.
        /// </summary>
        /// <param name="folderPath">Taranıp düzenlenecek dizini yolu</param>
        /// <param name="progress">İlerleme bilgisi şeffaf olarak raporlanır</param>
        /// <param name="cancellationToken">İşlem iptal edebilme token'ı</param>
        /// <returns>Organizasyon kaç dosyanın taşındığı bilgisini içeren sonuç</returns>
        System.Threading.Tasks.Task<FolderOrganizationResult> OrganizeFolderAsync(
            string folderPath,
            System.IProgress<string>? progress = null,
            System.Threading.CancellationToken cancellationToken = default);
    }
}
