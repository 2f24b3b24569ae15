/*
 * Entity Framework Core entity for the mesaj_bilgileri table, one row per imported message, laid
 * out like the call records plus message size and content type. Besides number, date and file
 * name, it also indexes the other party's number, so lookups from either side of a message can use
 * an index.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using GartaTro.UI.Helpers;
using Microsoft.EntityFrameworkCore;

namespace GartaTro.UI.Models;

/// <summary>
/// mesaj_bilgileri tablosunu temsil eder
/// ⚡ PERFORMANS: BulkConfigService için indexler eklendi
/// </summary>
[Table("mesaj_bilgileri")]
[Index(nameof(PhoneNumber))]
[Index(nameof(OtherNumber))]
[Index(nameof(MessageDate))]
[Index(nameof(FileName))]
public class MessageRecord
{
    [Key]
    [Column("id")]
    public long Id { get; set; }

    [Column("dosya_adi")]
    [MaxLength(500)]
    public string? FileName { get; set; }

    /// <summary>
    /// Column is case_id while the property is ProjectId; nullable, so a row can exist without a
    /// linked project.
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

    /// <summary>
    /// Date kept as text, as in the other record tables.
    /// </summary>
    [Column("tarih")]
    [MaxLength(50)]
    public string? MessageDate { get; set; }

    [Column("sure")]
    [MaxLength(20)]
    public string? Duration { get; set; }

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

    /// <summary>
    /// Nullable, so it stays empty when the source gives no size.
    /// </summary>
    [Column("mesaj_boyutu")]
    public int? MessageSize { get; set; }

    [Column("mesaj_icerik_tipi")]
    [MaxLength(100)]
    public string? MessageContentType { get; set; }

    /// <summary>
    /// Excel'deki satır numarası - Düşen verilerin hangi satırdan geldiğini belirlemek için
    /// </summary>
    [Column("excel_satir_no")]
    public int? ExcelRowNumber { get; set; }
}
