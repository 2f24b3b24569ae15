namespace GartaTro.UI.Models;

/// <summary>
/// Words of the co-location match-type labels (CoLocationAnalysisService.AccumulatorResult.cs).
/// </summary>
public static class ModelConstants
{
    public const string CLOCK = "Saat";
    public const string GEO_TARGET = "Bölge";
}
