/*
 * Entity Framework Core entity for the abone_bilgileri table, one row per subscriber with
 * identity, address and subscription details. It indexes phone number, identity number, project id
 * and file name. The birth date passes through DateHelper.FormatBirthDate both when it is set and
 * when it is read, so values from any source come back in the same format.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using GartaTro.UI.Helpers;
using Microsoft.EntityFrameworkCore;

namespace GartaTro.UI.Models;

/// <summary>
/// abone_bilgileri tablosunu temsil eder
/// </summary>
[Table("abone_bilgileri")]
[Index(nameof(PhoneNumber))]
[Index(nameof(IdentityNo))]
[Index(nameof(ProjectId))]
[Index(nameof(FileName))]
public class Subscriber
{
    /// <summary>
    /// 32-bit int key, unlike the long keys of the call and message tables.
    /// </summary>
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("dosya_adi")]
    [MaxLength(500)]
    public string? FileName { get; set; }

    /// <summary>
    /// Property ProjectId maps to dosya_id here, not to case_id as in the record tables.
    /// </summary>
    [Column("dosya_id")]
    public int? ProjectId { get; set; }

    [Column("durum")]
    [MaxLength(100)]
    public string? Status { get; set; }

    /// <summary>
    /// Nullable, unlike the required PhoneNumber of the call records, though it still defaults to
    /// empty.
    /// </summary>
    [Column("numara")]
    [MaxLength(20)]
    public string? PhoneNumber { get; set; } = string.Empty;

    [Column("ad")]
    [MaxLength(100)]
    public string? Name { get; set; }

    [Column("soyad")]
    [MaxLength(100)]
    public string? Surname { get; set; }

    [Column("adres")]
    [MaxLength(1000)]
    public string? Address { get; set; }

    /// <summary>
    /// Backing field that receives the value after the setter has formatted it.
    /// </summary>
    private string? _birthDate;
    [Column("dogum_tarihi")]
    [MaxLength(50)]
    public string? BirthDate
    {
        // Formatted on read as well as on write, so a value that reached the field without going
        // through the setter is still returned formatted.
        get => DateHelper.FormatBirthDate(_birthDate);
        set => _birthDate = DateHelper.FormatBirthDate(value);
    }

    [Column("dogum_yeri")]
    [MaxLength(200)]
    public string? BirthPlace { get; set; }

    [Column("ilce")]
    [MaxLength(100)]
    public string? District { get; set; }

    [Column("il")]
    [MaxLength(100)]
    public string? City { get; set; }

    /// <summary>
    /// Indexed, so lookups by identity number can use an index.
    /// </summary>
    [Column("tc_kimlik_no")]
    [MaxLength(11)]
    public string? IdentityNo { get; set; }

    [Column("anne_adi")]
    [MaxLength(150)]
    public string? MotherName { get; set; }

    [Column("baba_adi")]
    [MaxLength(150)]
    public string? FatherName { get; set; }

    [Column("abone_sorgu_araligi")]
    [MaxLength(200)]
    public string? QueryDateRange { get; set; }

    /// <summary>
    /// Subscription start and end dates are text of up to 50 characters, not date values.
    /// </summary>
    [Column("abone_baslangic")]
    [MaxLength(50)]
    public string? SubscriptionStartDate { get; set; }

    [Column("abone_bitis")]
    [MaxLength(50)]
    public string? SubscriptionEndDate { get; set; }

    [Column("operator")]
    [MaxLength(50)]
    public string? Operator { get; set; }

    /// <summary>
    /// Excel'deki satır numarası - Düşen verilerin hangi satırdan geldiğini belirlemek için
    /// </summary>
    [Column("excel_satir_no")]
    public int? ExcelRowNumber { get; set; }

    /// <summary>📍 Baz işlemi koordinatı - Enlem (Latitude)</summary>
    [Column("latitude")]
    public double? Latitude { get; set; }

    /// <summary>📍 Baz işlemi koordinatı - Boylam (Longitude)</summary>
    [Column("longitude")]
    public double? Longitude { get; set; }
}
