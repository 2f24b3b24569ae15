using GartaTro.UI.Models.Analysis;
using Serilog;

namespace GartaTro.UI.Services.Analysis
{
    public partial class TimelineAnalysisService : ITimelineAnalysisService
    {
    }
}
