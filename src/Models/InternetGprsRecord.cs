/*
 * Maps one internet access row of table internet_gprs for EF Core. A row holds the line, the
 * access time and duration, the IMEI, the source IP, upload and download sizes, and the serving
 * base station with its coordinates. Indexes serve lookups by line, access date, IMEI and source
 * file. Unlike the call tables, there is no other-party number.
 */
#nullable disable
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace GartaTro.UI.Models;

/// <summary>
/// İnternet Erişimi (GPRS).
/// </summary>
[Table("internet_gprs")]
[Index(nameof(PhoneNumber))]
[Index(nameof(AccessDate))]
[Index(nameof(IMEI))]
[Index(nameof(FileName))]
public class InternetGprsRecord
{
    [Key]
    [Column("id")]
    public long Id { get; set; }

    [Column("dosya_adi")]
    [MaxLength(500)]
    public string FileName { get; set; }

    [Column("case_id")]
    public int? ProjectId { get; set; }

    [Required]
    [Column("numara")]
    [MaxLength(20)]
    public string PhoneNumber { get; set; } = string.Empty;

    [Column("tip")]
    [MaxLength(50)]
    public string Type { get; set; }

    /// <summary>
    /// Maps to the same tarih column name as the call tables and is likewise stored as text, so
    /// comparisons on it are string comparisons.
    /// </summary>
    [Column("tarih")]
    [MaxLength(50)]
    public string AccessDate { get; set; }

    [Column("sure")]
    [MaxLength(20)]
    public string Duration { get; set; }

    [Column("imei")]
    [MaxLength(20)]
    public string IMEI { get; set; }

    [Column("kaynak_ip")]
    [MaxLength(50)]
    public string SourceIP { get; set; }

    /// <summary>
    /// UploadSize and DownloadSize are nullable longs, so a missing size stays null rather than
    /// zero, and values beyond int range still fit.
    /// </summary>
    [Column("gonderme_boyutu")]
    public long? UploadSize { get; set; }

    [Column("indirme_boyutu")]
    public long? DownloadSize { get; set; }

    [Column("baz_numara")]
    [MaxLength(500)]
    public string BaseNumber { get; set; }

    [Column("baz_no")]
    [MaxLength(100)]
    public string BaseNo { get; set; }

    [Column("baz_il")]
    [MaxLength(100)]
    public string BaseCity { get; set; }

    [Column("baz_ilce")]
    [MaxLength(100)]
    public string BaseDistrict { get; set; }

    [Column("baz_adresi")]
    [MaxLength(1000)]
    public string BaseAddress { get; set; }

    /// <summary>
    /// Only Latitude and Longitude are kept here. There is no GeocodedAt or coverage radius as on
    /// the call-detail row.
    /// </summary>
    [Column("latitude")]
    public double? Latitude { get; set; }

    [Column("longitude")]
    public double? Longitude { get; set; }

    [Column("excel_satir_no")]
    public int? ExcelRowNumber { get; set; }
}
