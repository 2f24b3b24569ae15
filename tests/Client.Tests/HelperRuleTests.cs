using GartaTro.UI.Helpers;
using GartaTro.UI.Services.Excel;
using Xunit;

namespace GartaTro.UI.Tests;

/// <summary>
/// The text rules in Models and Helpers that import, analyses and reports rest on.
/// </summary>
public class HelperRuleTests
{
    [Fact]
    public void PhoneNumbers_KeepTheLastTenDigits_AndSenderNamesStayText()
    {
        Assert.Equal("5321234567", PhoneNumberHelper.NormalizePhoneNumber("+90 532 123 45 67"));
        Assert.Equal("5321234567", PhoneNumberHelper.NormalizePhoneNumber(" 0532-123-45-67 "));
        Assert.Equal("BANKA 44", PhoneNumberHelper.NormalizePhoneNumber("Banka 44"));
        Assert.True(PhoneNumberHelper.IsShortOrServiceNumber("4441234"));
        Assert.False(PhoneNumberHelper.IsShortOrServiceNumber("05321234567"));
        Assert.Contains("5321234567", PhoneNumberHelper.GetPhoneNumberVariations("0532 123 45 67"));
    }

    [Fact]
    public void Mojibake_IsRepaired_AndCleanTextIsReturnedAsIs()
    {
        Assert.Equal("çiçek şişe", TurkishMojibakeHelper.RepairMojibake("Ã§iÃ§ek ÅŸiÅŸe"));
        Assert.Equal("Ağrı", TurkishMojibakeHelper.RepairMojibake("AÄŸrÄ±"));
        const string clean = "Kadıköy";
        Assert.Same(clean, TurkishMojibakeHelper.RepairMojibake(clean));
        Assert.False(TurkishMojibakeHelper.MayContainMojibake(clean));
    }

    [Fact]
    public void ProjectDates_ParseTheRecordLayouts_AndRangesUseWholeDays()
    {
        Assert.True(ProjectDateHelper.TryParseDateTime("05.03.2024 14:20:10", out var tr));
        Assert.Equal(new DateTime(2024, 3, 5, 14, 20, 10), tr);
        Assert.True(ProjectDateHelper.TryParseDateTime("2024-03-05 14:20:10", out var iso));
        Assert.Equal(tr, iso);
        Assert.False(ProjectDateHelper.TryParseDateTime("12345", out _));

        // Only a start date: the range is that one day.
        var day = new DateTime(2024, 3, 5);
        Assert.True(ProjectDateHelper.IsWithinDateRange("05.03.2024 23:59:00", day, null));
        Assert.False(ProjectDateHelper.IsWithinDateRange("06.03.2024 00:00:01", day, null));
        Assert.False(ProjectDateHelper.IsWithinDateRange("05.03.2024 07:00:00", day, day, TimeSpan.FromHours(8), TimeSpan.FromHours(18)));
        Assert.True(ProjectDateHelper.IsWithinDateRange("05.03.2024 07:00:00", day, day, TimeSpan.FromHours(22), TimeSpan.FromHours(8)));
        Assert.False(ProjectDateHelper.IsWithinDateRange("tarih yok", day, null));

        var (min, max) = ProjectDateHelper.GetChronologicalMinMax(new[] { "10.03.2024 10:00:00", "2024-03-01 09:00:00", "xx", null });
        Assert.Equal("2024-03-01 09:00:00", min);
        Assert.Equal("10.03.2024 10:00:00", max);
        Assert.Equal(DateTime.MaxValue, ProjectDateHelper.GetChronologicalKey("xx"));
    }

    [Fact]
    public void ReportFileNames_AreSanitised_AndMadeUnique()
    {
        Assert.Equal("Ankara 3. Ağır Ceza_2025-12.docx", ReportFileNameHelper.GenerateFileName(" Ankara 3. Ağır Ceza ", "2025/12"));
        Assert.Equal("2025-12.pdf", ReportFileNameHelper.GenerateFileName(null, "2025/12", "pdf"));
        Assert.StartsWith("GartaTro_", ReportFileNameHelper.GenerateFileName("  ", null));

        var dir = Path.Combine(Path.GetTempPath(), $"names-{Guid.NewGuid():N}");
        var first = ReportFileNameHelper.GetUniqueFilePath(dir, "rapor.docx");
        File.WriteAllText(first, "x");
        Assert.Equal(Path.Combine(dir, "rapor(1).docx"), ReportFileNameHelper.GetUniqueFilePath(dir, "rapor.docx"));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void BaseStationText_GivesNumberPlaceAndCoordinates()
    {
        var info = BaseStationParser.ParseBaseStationInfo("20252 - CAFERAĞA MAH. MODA CAD. KADIKÖY, İSTANBUL 40.9877, 29.0262");
        Assert.Equal("20252", info.NodeNo);
        Assert.Equal("İSTANBUL", info.City);
        Assert.Equal("KADIKÖY", info.District);
        Assert.Equal(40.9877, info.Lat!.Value, 4);

        // The "opr:" format names its place before the operator.
        info = BaseStationParser.ParseBaseStationInfo("27432 - (MASB_MASB_01) SAMSUN/ATAKUM - (35.192606, 41.757356) - opr:HUAWEI");
        Assert.Equal(("27432", "SAMSUN", "ATAKUM"), (info.NodeNo, info.City, info.District));
        info = BaseStationParser.ParseBaseStationInfo("27432 - SAMSUN ATAKUM Cumhuriyet Mah. 41.3356, 36.2669");
        Assert.Equal(("27432", "SAMSUN", "ATAKUM"), (info.NodeNo, info.City, info.District));

        var (text, lat, lon) = BaseStationParser.ExtractCoordinates("KASTAMONU MERKEZ 41.2711064, 33.7692487");
        Assert.Equal("KASTAMONU MERKEZ", text);
        Assert.Equal(41.2711064, lat!.Value, 6);
        Assert.Equal(33.7692487, lon!.Value, 6);
        // Longitude first, as in the parser's own example: stored the right way round.
        (_, lat, lon) = BaseStationParser.ExtractCoordinates("KADIKÖY 29,0836452884 40,9793652 2416");
        Assert.Equal((40.9793652, 29.0836452884), (lat, lon));

        Assert.True(BaseStationParser.IsCoordinateLike("41.27110"));
        Assert.False(BaseStationParser.IsCoordinateLike("KADIKÖY"));
    }
}
