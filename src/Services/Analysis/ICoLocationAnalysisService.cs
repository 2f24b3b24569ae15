/*
 * Declares asynchronous co-location analysis of target numbers between two dates, with each
 * overload returning a list of results. Later overloads add progress reporting, a distance
 * tolerance in meters and an optional time-of-day range.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GartaTro.UI.Models.Analysis;

namespace GartaTro.UI.Services.Analysis
{
    public interface ICoLocationAnalysisService
    {
        /// <summary>
        /// Project name and name map default to null, so only the numbers, dates and window are
        /// required.
        /// </summary>
        Task<List<CoLocationResult>> AnalyzeCoLocationsAsync(
            IEnumerable<string> targetNumbers, 
            DateTime startDate, 
            DateTime endDate, 
            int timeWindowMinutes, 
            string projectName = null, 
            Dictionary<string, string> numberToNameMap = null);

        /// <summary>
        /// Takes the same inputs with every argument required, plus a progress sink for percentage,
        /// detail text and log text.
        /// </summary>
        Task<List<CoLocationResult>> AnalyzeCoLocationsAsync(
            IEnumerable<string> targetNumbers, 
            DateTime startDate, 
            DateTime endDate, 
            int timeWindowMinutes, 
            string projectName, 
            Dictionary<string, string> numberToNameMap,
            IProgress<(int percentage, string detail, string log)> progress);

        /// <summary>
        /// Distance tolerance comes before project name, so positional calls differ from the first
        /// two overloads.
        /// </summary>
        Task<List<CoLocationResult>> AnalyzeCoLocationsAsync(
            IEnumerable<string> targetNumbers, 
            DateTime startDate, 
            DateTime endDate, 
            int timeWindowMinutes, 
            int distanceToleranceMeters, 
            string projectName = null, 
            Dictionary<string, string> numberToNameMap = null,
            IProgress<(int percentage, string detail, string log)> progress = null);

        /// <summary>
        /// Has no defaults, and startTime and endTime are nullable TimeSpan values.
        /// </summary>
        Task<List<CoLocationResult>> AnalyzeCoLocationsAsync(
            IEnumerable<string> targetNumbers, 
            DateTime startDate, 
            DateTime endDate, 
            int timeWindowMinutes, 
            int distanceToleranceMeters, 
            string projectName, 
            Dictionary<string, string> numberToNameMap,
            IProgress<(int percentage, string detail, string log)> progress,
            TimeSpan? startTime,
            TimeSpan? endTime);
    }
}
