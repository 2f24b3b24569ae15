/*
 * Carries one proximity match between this side's activity and a partner base's activity as plain
 * settable values for display. Nothing here computes the distance, the time gap or the summary
 * text.
 */
namespace GartaTro.UI.Models.Analysis
{
    public class GeoProximityMatchInfo
    {
        public int PartnerBaseId { get; set; }
        public string PartnerBaseKey { get; set; } = string.Empty;
        public string PartnerBaseName { get; set; } = string.Empty;
        public string PartnerLocationSummary { get; set; } = string.Empty;
        public double PartnerLatitude { get; set; } = 0.0;
        public double PartnerLongitude { get; set; } = 0.0;
        /// <summary>
        /// DistanceMeters and TimeDiffMinutes are stored exactly as assigned, with no unit
        /// conversion or sign rule applied.
        /// </summary>
        public double DistanceMeters { get; set; } = 0.0;
        public int TimeDiffMinutes { get; set; } = 0;
        public string MySubscriberName { get; set; } = string.Empty;
        public string MySubscriberColor { get; set; } = global::App.Strings.StringTable.DefaultSubscriberColor();
        /// <summary>
        /// Activity dates are held as ready-made strings, so this class does no date formatting.
        /// </summary>
        public string MyActivityDateStr { get; set; } = string.Empty;
        public string PartnerSubscriberName { get; set; } = string.Empty;
        /// <summary>
        /// The partner color default comes from a different table entry than MySubscriberColor.
        /// </summary>
        public string PartnerSubscriberColor { get; set; } = global::App.Strings.StringTable.DefaultPartnerColor();
        public string PartnerActivityDateStr { get; set; } = string.Empty;
        public string MatchSummary { get; set; } = string.Empty;
    }
}
