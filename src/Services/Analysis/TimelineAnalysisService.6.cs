using GartaTro.UI.Data;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Services.Storage.Timeline;
using Serilog;

namespace GartaTro.UI.Services.Analysis
{
    public partial class TimelineAnalysisService : ITimelineAnalysisService
    {
    }
}
