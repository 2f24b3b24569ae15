using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using GartaTro.UI.Helpers;

namespace GartaTro.UI.Models;

/// <summary>
/// dosya_bilgileri tablosunu temsil eder
/// Excel'de "Dosya Listesi" olarak geçiyor
/// </summary>
[Table("dosya_bilgileri")]
public class Project
{
    /// <summary>
    /// Other tables point here through ProjectId, mapped to their case_id or dosya_id column.
    /// </summary>
    [Key]
    [Column("id")]
    public int Id { get; set; }

    /// <summary>
    /// Dosya Adı - Excel'deki her satır bir dosyayı temsil eder
    /// </summary>
    [Column("dosya_adi")]
    [MaxLength(500)]
    public string? FileName { get; set; }

    /// <summary>
    /// Proje Adı - Kullanıcının atadığı proje adı (opsiyonel)
    /// </summary>
    [Column("proje_adi")]
    [MaxLength(200)]
    public string? ProjectName { get; set; }

    /// <summary>
    /// Free text from the file's header information, stored up to 500 characters.
    /// </summary>
    [Column("baslik")]
    [MaxLength(500)]
    public string? Title { get; set; }

    [Column("talep_eden_makam")]
    [MaxLength(500)]
    public string? RequestingAuthority { get; set; }

    [Column("sorgulanan_no")]
    [MaxLength(20)]
    public string? QueriedNumber { get; set; }

    /// <summary>
    /// Up to 500 characters because several numbers can be stored together in one field.
    /// </summary>
    [Column("diger_no")]
    [MaxLength(500)]
    public string? OtherNumbers { get; set; }

    [Column("sorgu_baslangic_tarihi")]
    [MaxLength(50)]
    public string? QueryStartDate { get; set; }

    [Column("sorgu_bitis_tarihi")]
    [MaxLength(50)]
    public string? QueryEndDate { get; set; }

    /// <summary>
    /// No MaxLength, so findings text is stored without a set length limit.
    /// </summary>
    [Column("tespit")]
    public string? Findings { get; set; }

    /// <summary>
    /// A null value is shown as "HTS Verisi" through FileType, so null means the default file kind.
    /// </summary>
    [Column("baz_dosya_tipi")]
    [MaxLength(50)]
    public string? BaseFileType { get; set; }

    /// <summary>
    /// Dosya Yolu - Sorgu Sonuçları klasöründeki Excel dosyasının tam yolu
    /// Düşen verilerin hangi dosyadan geldiğini göstermek için
    /// </summary>
    [Column("dosya_yolu")]
    [MaxLength(1000)]
    public string? FilePath { get; set; }

    /// <summary>
    /// Kayıt zamanı - aynı adlı projelerden en yenisini bulmak için
    /// </summary>
    [Column("olusturma_tarihi")]
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Aboneler için kayıt tablolarında bulunan ilk ve son kayıt zamanı
    /// </summary>
    [Column("ilk_kayit_tarihi")]
    public DateTime? FirstRecordDate { get; set; }

    [Column("son_kayit_tarihi")]
    public DateTime? LastRecordDate { get; set; }

    /// <summary>
    /// Sorgulanan numaranın sahibi türü (SubscriberLookupService.ProjectOwnerKindValue)
    /// </summary>
    [Column("sahip_turu")]
    [MaxLength(50)]
    public string? OwnerKind { get; set; }

    [Column("proje_grup_anahtari")]
    [MaxLength(300)]
    public string? ProjectGroupKey { get; set; }

    /// <summary>
    /// Sorgulanan numaranın abone adı
    /// </summary>
    [Column("sorgulanan_no_adi")]
    [MaxLength(200)]
    public string? QueriedNumberName { get; set; }

    /// <summary>
    /// Dosya Tipi - Listede göstermek için (HTS Verisi, WhatsApp, CellID, vb.)
    /// BaseFileType yoksa "HTS Verisi"
    /// </summary>
    [NotMapped]
    public string FileType => BaseFileType ?? "HTS Verisi";

    /// <summary>
    /// Yükleme Tarihi - QueryStartDate'den, yoksa QueryEndDate'den alınır
    /// Excel'deki "Yükleme Tarihi" sütunu ile uyumlu
    /// </summary>
    [NotMapped]
    public string ImportDate => !string.IsNullOrEmpty(QueryStartDate)
        ? QueryStartDate
        : (!string.IsNullOrEmpty(QueryEndDate) ? QueryEndDate : "-");
}
