namespace GartaTro.UI.Services.Analysis
{
    public partial class SharedImeiAnalysisService : ISharedImeiAnalysisService
    {
    }
}
