/*
 * Entity Framework Core entity for the sth_gorusme table, one row per imported call. It has the
 * common call columns plus operator, data type, status, PIN number, and start and end gateway and
 * exchange columns. It is indexed on number, date and file name.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using GartaTro.UI.Helpers;
using Microsoft.EntityFrameworkCore;

namespace GartaTro.UI.Models;

/// <summary>
/// sth_gorusme tablosunu temsil eder
/// </summary>
[Table("sth_gorusme")]
[Index(nameof(PhoneNumber))]
[Index(nameof(CallDate))]
[Index(nameof(FileName))]
public class SthCallRecord
{
    /// <summary>
    /// 64-bit key, as in the other record tables.
    /// </summary>
    [Key]
    [Column("id")]
    public long Id { get; set; }

    [Column("dosya_adi")]
    [MaxLength(500)]
    public string? FileName { get; set; }

    /// <summary>
    /// Column is case_id while the property is ProjectId.
    /// </summary>
    [Column("case_id")]
    public int? ProjectId { get; set; }

    [Column("tip")]
    [MaxLength(50)]
    public string? Type { get; set; }

    [Required]
    [Column("numara")]
    [MaxLength(20)]
    public string PhoneNumber { get; set; } = string.Empty;

    [Column("tarih")]
    [MaxLength(50)]
    public string? CallDate { get; set; }

    [Column("sure")]
    [MaxLength(20)]
    public string? Duration { get; set; }

    [Column("operator")]
    [MaxLength(100)]
    public string? Operator { get; set; }

    /// <summary>
    /// Required, and defaults to empty so it is never null before saving.
    /// </summary>
    [Required]
    [Column("diger_numara")]
    [MaxLength(20)]
    public string OtherNumber { get; set; } = string.Empty;

    [Column("diger_isim_soyisim")]
    [MaxLength(200)]
    public string? OtherFullName { get; set; }

    [Column("diger_tc_kimlik_no")]
    [MaxLength(11)]
    public string? OtherIdentityNo { get; set; }

    [Column("data_tip")]
    [MaxLength(100)]
    public string? DataType { get; set; }

    [Column("durum")]
    [MaxLength(100)]
    public string? Status { get; set; }

    [Column("pin_no")]
    [MaxLength(50)]
    public string? PinNo { get; set; }

    /// <summary>
    /// The start and end gateway and exchange columns are free text of up to 200 characters each.
    /// </summary>
    [Column("baslangic_gateway")]
    [MaxLength(200)]
    public string? StartGateway { get; set; }

    [Column("son_gateway")]
    [MaxLength(200)]
    public string? EndGateway { get; set; }

    [Column("baslangic_santral")]
    [MaxLength(200)]
    public string? StartExchange { get; set; }

    [Column("son_santral")]
    [MaxLength(200)]
    public string? EndExchange { get; set; }

    /// <summary>
    /// Excel'deki satır numarası - Düşen verilerin hangi satırdan geldiğini belirlemek için
    /// </summary>
    [Column("excel_satir_no")]
    public int? ExcelRowNumber { get; set; }
}
