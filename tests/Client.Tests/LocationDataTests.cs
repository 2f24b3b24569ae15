using GartaTro.UI.Services.Excel;
using Xunit;

namespace GartaTro.UI.Tests;

/// <summary>
/// The boundary and neighbourhood data files that the map and the importer's location lookups read.
/// </summary>
public class LocationDataTests
{
    [Fact]
    public void Coordinate_ResolvesToItsIlAndIlce_FromTheBoundaryFile()
    {
        Assert.True(TurkishBoundaryService.TryResolveCityAndDistrictFromCoordinate(40.987, 29.027, out var city, out var district));
        Assert.Equal("İSTANBUL", city);
        Assert.Equal("KADIKÖY", district);
        Assert.False(TurkishBoundaryService.TryResolveCityAndDistrictFromCoordinate(48.85, 2.35, out _, out _));
    }

    [Fact]
    public void Mahalle_IsFoundInTheNeighbourhoodFile()
    {
        Assert.True(TurkishLocationCatalog.TryGetMahalle("caferaga", "İSTANBUL", "KADIKÖY", out var mahalle));
        Assert.Equal("Caferağa", mahalle);
        Assert.Equal("Kızılay", TurkishLocationCatalog.FindMahalleInText("KIZILAY MAH. ATATÜRK BLV.", "ANKARA", "ÇANKAYA"));
    }
}
