/*
 * Maps base station rows of the baz_istasyonlari table for Entity Framework Core, with indexes on
 * project, base number, operator, city, district and usage count for filtering and sorting. Every
 * column name is given explicitly, so properties can be renamed without changing the schema.
 * BaseStationUsageInfo is a separate plain carrier for aggregated usage results.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace GartaTro.UI.Models;

/// <summary>
/// Baz istasyonu veritabanı modeli
/// </summary>
[Table("baz_istasyonlari")]
[Index(nameof(ProjectId))]
[Index(nameof(BaseNumber))]
[Index(nameof(Operator))]
[Index(nameof(City))]
[Index(nameof(District))]
[Index(nameof(UsageCount))]
public class BaseStation
{
    [Key]
    [Column("id")]
    public int Id { get; set; }
    
    [Column("dosya_id")]
    public int ProjectId { get; set; }
    
    /// <summary>
    /// Required and capped at 100 characters; BaseNo is a separate optional column with the same
    /// cap.
    /// </summary>
    [Required]
    [Column("baz_numara")]
    [MaxLength(100)]
    public string BaseNumber { get; set; } = string.Empty;
    
    [Column("baz_no")]
    [MaxLength(100)]
    public string? BaseNo { get; set; }
    
    [Column("operator")]
    [MaxLength(100)]
    public string? Operator { get; set; }
    
    [Column("adres")]
    [MaxLength(1000)]
    public string? Address { get; set; }
    
    [Column("baz_il")]
    [MaxLength(100)]
    public string? City { get; set; }
    
    [Column("baz_ilce")]
    [MaxLength(100)]
    public string? District { get; set; }
    
    /// <summary>
    /// Unlike the other text columns, RawData has no length limit.
    /// </summary>
    [Column("ham_veri")]
    public string? RawData { get; set; }
    
    [Column("latitude")]
    public double? Latitude { get; set; }
    
    [Column("longitude")]
    public double? Longitude { get; set; }
    
    /// <summary>
    /// Geocoding time is stored as text of at most 50 characters, not as a date column.
    /// </summary>
    [Column("geocoded_at")]
    [MaxLength(50)]
    public string? GeocodedAt { get; set; }
    
    [Column("kullanim_sayisi")]
    public int UsageCount { get; set; } = 1; // Minimum 1 (kayıt varsa kullanılıyordur)
    
    /// <summary>
    /// Both timestamps default to local time when the object is constructed, not when it is saved.
    /// </summary>
    [Column("olusturma_tarihi")]
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    
    [Column("guncelleme_tarihi")]
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    
    /// <summary>
    /// Nullable despite its default, so a row can still carry no radius.
    /// </summary>
    [Column("kapsama_yaricapi")]
    public double? CoverageRadius { get; set; } = 500; // 500 metre yaricap, kullanici tarafindan degistirilebilir
}

/// <summary>
/// Baz istasyonu kullanım bilgisi (Transaction sonuçları için)
/// </summary>
public class BaseStationUsageInfo
{
    /// <summary>
    /// This class has no table or key attributes; it carries the same station fields plus a count
    /// and first and last usage held as strings.
    /// </summary>
    public string BaseNumber { get; set; } = string.Empty;
    public string? Operator { get; set; }
    public string? City { get; set; }
    public string? District { get; set; }
    public string? Address { get; set; }
    public int UsageCount { get; set; }
    public string? FirstUsageDate { get; set; }
    public string? LastUsageDate { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
}
