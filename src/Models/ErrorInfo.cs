using Newtonsoft.Json;

namespace GartaTro.UI.Models;

/// <summary>
/// Hata ayrıntısı (API yanıtlarındaki "error" nesnesi)
/// </summary>
public class ErrorInfo
{
    [JsonProperty("code")]
    public string? Code { get; set; }

    [JsonProperty("message")]
    public string? Message { get; set; }
}
