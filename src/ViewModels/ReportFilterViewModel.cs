/*
 * Records pairing a display label with a minute or meter tolerance.
 */
namespace GartaTro.UI.ViewModels
{
    public record TimeToleranceOption(string Label, int Minutes);
    public record DistanceToleranceOption(string Label, int Meters);
}
