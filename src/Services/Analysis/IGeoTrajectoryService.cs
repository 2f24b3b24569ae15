using GartaTro.UI.Models.Analysis;

namespace GartaTro.UI.Services.Analysis
{
    /// <summary>
    /// Coğrafi yörünge ve GPS verisi analiz servisi (ISP — rota sorgulama sözleşmesi)
    /// </summary>
    public interface IGeoTrajectoryService
    {
        /// <summary>
        /// Callers through this interface compile these default values into the call site, so an
        /// implementation's own defaults never apply, and changing a default needs callers rebuilt.
        /// The defaults are a 60-minute time tolerance and a 500-metre distance tolerance.
        /// </summary>
        System.Threading.Tasks.Task<GeoAnalysisResult> GetGeoAnalysisAsync(System.Collections.Generic.IEnumerable<string> targetNumbers, System.DateTime startDate, System.DateTime endDate,
            int timeToleranceMinutes = 60, int distanceToleranceMeters = 500, string communicationFilter = "Tümü", bool onlyCoLocations = false, string? projectName = null,
            System.Collections.Generic.Dictionary<string, string>? numberToNameMap = null, System.IProgress<(int Progress, string Message, string DetailedDescription)>? progress = null);

        /// <summary>
        /// None of these parameters are optional, so a call that omits startTime and endTime always
        /// binds to the overload above.
        /// </summary>
        System.Threading.Tasks.Task<GeoAnalysisResult> GetGeoAnalysisAsync(System.Collections.Generic.IEnumerable<string> targetNumbers, System.DateTime startDate, System.DateTime endDate,
            int timeToleranceMinutes, int distanceToleranceMeters, string communicationFilter, bool onlyCoLocations, string? projectName, System.Collections.Generic.Dictionary<string, string>? numberToNameMap,
            System.IProgress<(int Progress, string Message, string DetailedDescription)>? progress, System.TimeSpan? startTime, System.TimeSpan? endTime);

        /// <summary>
        /// Trajectory points take no distance tolerance; only the time tolerance and the
        /// communication filter narrow them.
        /// </summary>
        System.Threading.Tasks.Task<System.Collections.Generic.List<GeoTrajectoryPoint>> GetTrajectoryPointsAsync(System.Collections.Generic.IEnumerable<string> targetNumbers, System.DateTime startDate, System.DateTime endDate,
            int timeToleranceMinutes = 60, string communicationFilter = "Tümü", bool onlyCoLocations = false, string? projectName = null, System.Collections.Generic.Dictionary<string, string>? numberToNameMap = null,
            System.IProgress<(int Progress, string Message, string DetailedDescription)>? progress = null);

        System.Threading.Tasks.Task<System.Collections.Generic.List<GeoTrajectoryPoint>> GetTrajectoryPointsAsync(System.Collections.Generic.IEnumerable<string> targetNumbers, System.DateTime startDate, System.DateTime endDate,
            int timeToleranceMinutes, string communicationFilter, bool onlyCoLocations, string? projectName, System.Collections.Generic.Dictionary<string, string>? numberToNameMap,
            System.IProgress<(int Progress, string Message, string DetailedDescription)>? progress, System.TimeSpan? startTime, System.TimeSpan? endTime);

        /// <summary>
        /// Synchronous, because it only reshapes results that are already loaded; with no
        /// subscriberColors it takes no colour map.
        /// </summary>
        GeoAnalysisResult ConvertCoLocationResultsToGeoAnalysis(System.Collections.Generic.IEnumerable<CoLocationResult> coLocResults, System.Collections.Generic.Dictionary<string, string>? subscriberColors = null);
    }
}
