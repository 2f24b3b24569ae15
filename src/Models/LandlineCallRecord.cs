/*
 * Entity Framework Core entity for the sabit_telefon_gorusme table, one row per imported landline
 * call, indexed on number, date and file name.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using GartaTro.UI.Helpers;
using Microsoft.EntityFrameworkCore;

namespace GartaTro.UI.Models;

/// <summary>
/// sabit_telefon_gorusme tablosunu temsil eder
/// </summary>
[Table("sabit_telefon_gorusme")]
[Index(nameof(PhoneNumber))]
[Index(nameof(CallDate))]
[Index(nameof(FileName))]
public class LandlineCallRecord
{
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

    /// <summary>
    /// Required and limited to 20 characters; it defaults to empty, so a new record never holds
    /// null.
    /// </summary>
    [Required]
    [Column("numara")]
    [MaxLength(20)]
    public string PhoneNumber { get; set; } = string.Empty;

    /// <summary>
    /// Kept as text of up to 50 characters, so it is compared and indexed as a string, not as a
    /// date value.
    /// </summary>
    [Column("tarih")]
    [MaxLength(50)]
    public string? CallDate { get; set; }

    [Column("sure")]
    [MaxLength(20)]
    public string? Duration { get; set; }

    /// <summary>
    /// The other party's number, required like PhoneNumber.
    /// </summary>
    [Required]
    [Column("diger_numara")]
    [MaxLength(20)]
    public string OtherNumber { get; set; } = string.Empty;

    [Column("diger_isim_soyisim")]
    [MaxLength(200)]
    public string? OtherFullName { get; set; }

    /// <summary>
    /// Capped at 11 characters, the length of a Turkish identity number.
    /// </summary>
    [Column("diger_tc_kimlik_no")]
    [MaxLength(11)]
    public string? OtherIdentityNo { get; set; }

    /// <summary>
    /// Excel'deki satır numarası - Düşen verilerin hangi satırdan geldiğini belirlemek için
    /// </summary>
    [Column("excel_satir_no")]
    public int? ExcelRowNumber { get; set; }
}
