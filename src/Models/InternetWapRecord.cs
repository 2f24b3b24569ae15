using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using GartaTro.UI.Helpers;
using Microsoft.EntityFrameworkCore;

namespace GartaTro.UI.Models;

/// <summary>
/// internet_wap tablosunu temsil eder
/// ⚡ PERFORMANS: BulkConfigService için indexler eklendi
/// </summary>
[Table("internet_wap")]
[Index(nameof(PhoneNumber))]
[Index(nameof(AccessDate))]
[Index(nameof(FileName))]
public class InternetWapRecord
{
    /// <summary>
    /// Row identity for the table; the type is long because one imported sheet can add very many
    /// session rows.
    /// </summary>
    [Key]
    [Column("id")]
    public long Id { get; set; }

    [Column("dosya_adi")]
    [MaxLength(500)]
    public string? FileName { get; set; }

    [Column("case_id")]
    public int? ProjectId { get; set; }

    [Column("tip")]
    [MaxLength(50)]
    public string? Type { get; set; }

    [Required]
    [Column("numara")]
    [MaxLength(20)]
    public string PhoneNumber { get; set; } = string.Empty;

    /// <summary>
    /// Kept as text exactly as read from the sheet, so date filtering and sorting on this column
    /// follow string order, not calendar order.
    /// </summary>
    [Column("tarih")]
    [MaxLength(50)]
    public string? AccessDate { get; set; }

    [Column("sure")]
    [MaxLength(20)]
    public string? Duration { get; set; }

    [Column("imei")]
    [MaxLength(20)]
    public string? IMEI { get; set; }

    [Column("kaynak_ip")]
    [MaxLength(50)]
    public string? SourceIP { get; set; }

    [Column("hedef_ip")]
    [MaxLength(50)]
    public string? TargetIP { get; set; }

    [Column("erisilen_sayfa")]
    [MaxLength(1000)]
    public string? AccessedPage { get; set; }

    /// <summary>
    /// Byte counts are nullable long so a blank cell stays distinct from zero and large transfers
    /// do not overflow.
    /// </summary>
    [Column("gonderme_boyutu")]
    public long? UploadSize { get; set; }

    [Column("indirme_boyutu")]
    public long? DownloadSize { get; set; }

    /// <summary>
    /// Holds the raw base station text at up to 500 characters; the detailed query splits it into
    /// BaseNo, BaseCity, BaseDistrict and BaseAddress below.
    /// </summary>
    [Column("baz_numara")]
    [MaxLength(500)]
    public string? BaseNumber { get; set; }

    /// <summary>Detaylı sorgu: Baz No</summary>
    [Column("baz_no")]
    [MaxLength(100)]
    public string? BaseNo { get; set; }

    /// <summary>Detaylı sorgu: Baz İl</summary>
    [Column("baz_il")]
    [MaxLength(100)]
    public string? BaseCity { get; set; }

    /// <summary>Detaylı sorgu: Baz İlçe</summary>
    [Column("baz_ilce")]
    [MaxLength(100)]
    public string? BaseDistrict { get; set; }

    /// <summary>Detaylı sorgu: Baz Adresi</summary>
    [Column("baz_adresi")]
    [MaxLength(1000)]
    public string? BaseAddress { get; set; }

    /// <summary>🗺️ Baz işlemi için enlem koordinatı</summary>
    [Column("latitude")]
    public double? Latitude { get; set; }

    /// <summary>🗺️ Baz işlemi için boylam koordinatı</summary>
    [Column("longitude")]
    public double? Longitude { get; set; }

    /// <summary>
    /// Excel'deki satır numarası - Düşen verilerin hangi satırdan geldiğini belirlemek için
    /// </summary>
    [Column("excel_satir_no")]
    public int? ExcelRowNumber { get; set; }
}
