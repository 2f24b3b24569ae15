/*
 * Maps one call-detail row of table gsm_gorusme for EF Core. Each property binds to a column
 * through its attribute, and MaxLength and Required set the column size and nullability. Single
 * and composite indexes serve lookups by line, other party, date, IMEI, base number and source
 * file.
 */
#nullable disable
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

// Only the [Required] columns are NOT NULL; the importer leaves missing cells null.
#nullable disable

namespace GartaTro.UI.Models;

/// <summary>
/// The composite indexes (PhoneNumber, CallDate) and (Type, CallDate) serve queries that filter on
/// the first column and then narrow or sort by date.
/// </summary>
[Table("gsm_gorusme")]
[Index(nameof(PhoneNumber))]
[Index(nameof(OtherNumber))]
[Index(nameof(CallDate))]
[Index(nameof(IMEI))]
[Index(nameof(BaseNumber))]
[Index(nameof(FileName))]
[Index(nameof(PhoneNumber), nameof(CallDate))]
[Index(nameof(Type), nameof(CallDate))]
public class CdrRecord
{
    /// <summary>
    /// A long key under EF Core convention is generated by the database on insert, so new rows
    /// leave Id at 0.
    /// </summary>
    [Key]
    [Column("id")]
    public long Id { get; set; }

    [Column("dosya_adi")]
    [MaxLength(500)]
    public string FileName { get; set; }

    /// <summary>
    /// Nullable, so a row may belong to no project.
    /// </summary>
    [Column("case_id")]
    public int? ProjectId { get; set; }

    /// <summary>Abone hattı</summary>
    [Required]
    [Column("numara")]
    [MaxLength(20)]
    public string PhoneNumber { get; set; } = string.Empty;

    [Column("tip")]
    [MaxLength(50)]
    public string Type { get; set; }

    /// <summary>
    /// Kept as text of up to 50 characters, so any comparison or ordering on it in a query is a
    /// string comparison.
    /// </summary>
    [Column("tarih")]
    [MaxLength(50)]
    public string CallDate { get; set; }

    [Column("sure")]
    [MaxLength(20)]
    public string Duration { get; set; }

    /// <summary>
    /// Required and defaulting to empty, so a row with no counterpart number still fits the NOT
    /// NULL column.
    /// </summary>
    [Required]
    [Column("diger_numara")]
    [MaxLength(20)]
    public string OtherNumber { get; set; } = string.Empty;

    /// <summary>Gelen Arama = arayan kişi adı, Giden Arama = aranan kişi adı</summary>
    [Column("diger_isim_soyisim")]
    [MaxLength(200)]
    public string OtherFullName { get; set; }

    /// <summary>Gelen Arama = arayan TC, Giden Arama = aranan TC</summary>
    [Column("diger_tc_kimlik_no")]
    [MaxLength(11)]
    public string OtherIdentityNo { get; set; }

    [Column("imei")]
    [MaxLength(20)]
    public string IMEI { get; set; }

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

    [Column("excel_satir_no")]
    public int? ExcelRowNumber { get; set; }

    /// <summary>
    /// Latitude, Longitude and CoverageRadius are nullable and stay null until a value is stored.
    /// </summary>
    [Column("latitude")]
    public double? Latitude { get; set; }

    [Column("longitude")]
    public double? Longitude { get; set; }

    /// <summary>
    /// Stored as text, not as a date type.
    /// </summary>
    [Column("geocoded_at")]
    [MaxLength(50)]
    public string GeocodedAt { get; set; }

    [Column("kapsama_yaricapi")]
    public double? CoverageRadius { get; set; }
}
