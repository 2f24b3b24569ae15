/*
 * Groups a list of base station items and a list of trajectory points into one result value.
 */
using System.Collections.Generic;
using GartaTro.UI.Models.Analysis;

namespace GartaTro.UI.Services.Analysis
{
    /// <summary>
    /// Record equality compares the two list references, not the items inside them.
    /// </summary>
    public record GeoAnalysisResult(
        List<GeoBaseStationItem> UniqueBases,
        List<GeoTrajectoryPoint> TrajectoryPoints);
}
