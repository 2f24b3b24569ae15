using System.Linq;

namespace GartaTro.UI.Helpers
{
    /// <summary>
    /// Gerçek bir cihaza ait olabilecek IMEI'leri ayırır: 14–16 rakam, tamamı aynı rakam olmayan
    /// ve "000" ile başlamayan değerler.
    /// </summary>
    public static class ImeiValidationHelper
    {
        public static bool IsValidPhysicalImei(string? imei)
        {
            if (string.IsNullOrWhiteSpace(imei)) return false;
            var text = imei.Trim();
            if (text.Length < 14 || text.Length > 16 || !text.All(char.IsDigit)) return false;
            if (text.StartsWith("000")) return false;
            return text.Distinct().Count() > 1;
        }
    }
}
