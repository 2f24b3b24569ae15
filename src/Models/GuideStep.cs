/*
 * One step of a guided tour: its number, title and text, plus an optional tip, target element
 * name, placement and map section.
 */
namespace GartaTro.UI.Models
{
    public class GuideStep
    {
        public int StepNumber { get; set; }
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string ForensicTip { get; set; }
        public string TargetElementName { get; set; }
        public string PreferredPlacement { get; set; }
        public string MapSpotlightSection { get; set; }
    }
}
