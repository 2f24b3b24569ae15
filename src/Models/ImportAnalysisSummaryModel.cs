/*
 * Carries the result of an import analysis for display: a folder-organization flag with its
 * message, per-category file counts, and per-subscriber groups of overlapping files.
 */
using System.Collections.Generic;

namespace GartaTro.UI.Models
{
    public class ImportAnalysisSummaryModel
    {
        public bool HasFolderOrganization { get; set; }
        public string FolderOrganizationMessage { get; set; }

        public List<SubscriberOverlapGroupItem> OverlapSubscribers { get; set; } = new();
        /// <summary>
        /// The list starts empty rather than null, so this reads false on a new instance and turns
        /// true once a group is added.
        /// </summary>
        public bool HasOverlaps => OverlapSubscribers.Count > 0;

        public int ReadyFileCount { get; set; }
        public int MultiSubscriberFileCount { get; set; }
        public int OtherFileCount { get; set; }
    }

    public class SubscriberOverlapGroupItem
    {
        public string SubscriberTitle { get; set; } = string.Empty;
        public List<OverlapFileItem> Files { get; set; } = new();
        /// <summary>
        /// Computed from Files on each read, so it always matches the current list.
        /// </summary>
        public int FileCount => Files.Count;
    }

    public class OverlapFileItem
    {
        public string FileName { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "-" when no range is known.
        /// </summary>
        public string DateRangeDisplay { get; set; } = "-";
    }
}
