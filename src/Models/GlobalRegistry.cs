using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace GartaTro.UI.Models;

/// <summary>
/// Projelerden bağımsız, normalize numara başına bilinen kişi kaydı (abone zenginleştirme havuzu)
/// </summary>
[Table("genel_kayit")]
public class GlobalRegistry
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Required]
    [Column("numara")]
    [MaxLength(20)]
    public string PhoneNumber { get; set; } = string.Empty;

    [Column("ad")]
    [MaxLength(100)]
    public string? Name { get; set; }

    [Column("soyad")]
    [MaxLength(100)]
    public string? Surname { get; set; }

    [Column("tc_kimlik_no")]
    [MaxLength(20)]
    public string? IdentityNo { get; set; }
}
