/*
 * Maps one international voice call row of table uluslararasi_gorusme for EF Core. It uses the
 * same column names and limits as the call-detail table but has no IMEI, base-station or location
 * fields. Indexes serve lookups by line, date and source file.
 */
#nullable disable
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace GartaTro.UI.Models;

/// <summary>
/// Uluslararası Görüşme (yurt dışı ses araması).
/// </summary>
[Table("uluslararasi_gorusme")]
[Index(nameof(PhoneNumber))]
[Index(nameof(CallDate))]
[Index(nameof(FileName))]
public class InternationalCallRecord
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
    /// Kept as text of up to 50 characters, so query comparisons on it are string comparisons.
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

    [Column("diger_isim_soyisim")]
    [MaxLength(200)]
    public string OtherFullName { get; set; }

    [Column("diger_tc_kimlik_no")]
    [MaxLength(11)]
    public string OtherIdentityNo { get; set; }

    [Column("excel_satir_no")]
    public int? ExcelRowNumber { get; set; }
}
