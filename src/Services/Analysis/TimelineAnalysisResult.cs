/*
 * Carries a list of timeline records, the total number of records found and a flag saying whether
 * more exist than were returned.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using GartaTro.UI.Models;
using GartaTro.UI.Models.Analysis;

namespace GartaTro.UI.Services.Analysis
{
    public class TimelineAnalysisResult
    {
        public List<TimelineRecord> Records { get; set; } = new();
        public int TotalRecordsFound { get; set; }
        public bool HasMoreRecords { get; set; }
    }
}
