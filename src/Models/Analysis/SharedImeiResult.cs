/*
 * Describes one device identifier together with the phone numbers seen using it, its usage counts,
 * first and last dates, and device details, and derives display labels from those values. Every
 * value is set by the caller; the computed properties only read the stored ones and join or choose
 * between them.
 */
using GartaTro.UI.Services.Excel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GartaTro.UI.Models.Analysis
{
    public class SharedImeiResult
    {
        public string IMEI { get; set; } = string.Empty;

        public int DistinctNumberCount { get; set; } = 0;

        /// <summary>
        /// Returns DistinctNumberCount unchanged, so each distinct number counts as one subscriber
        /// and the two values can never differ.
        /// </summary>
        public int DistinctSubscriberCount => DistinctNumberCount;

        public int TotalUsageCount { get; set; } = 0;
        public List<string> AssociatedNumbers { get; set; } = new();
        public List<string> RawPhoneNumbers { get; set; } = new();
        public bool IsInterSubscriber { get; set; } = false;

        // DEEP DIVE & TARGET SCOPE METRICS
        public int TargetSubscriberCount { get; set; } = 0; 

        public string Scope { get; set; } = GartaTro.UI.AppStrings.ScopeTarget; // ScopeTarget = "Hedef"

        /// <summary>
        /// IsInterSubscriber alone chooses between the two scope labels; Scope is stored separately
        /// and is not consulted here.
        /// </summary>
        public string ScopeBadge => IsInterSubscriber ? GartaTro.UI.AppStrings.ScopeSharedDevice : GartaTro.UI.AppStrings.ScopeOwnMainLines; // ScopeSharedDevice = "Paylaşılan Cihaz", ScopeOwnMainLines = "Kullanan Ana Hatlar"

        /// <summary>
        /// Rebuilt on every read from AssociatedNumbers in list order; an empty list gives an empty
        /// string.
        /// </summary>
        public string AssociatedNumbersString => string.Join(GartaTro.UI.AppStrings.NumberSeparator, AssociatedNumbers); // NumberSeparator = ", "

        public string ConsumingNumbersDisplay => AssociatedNumbersString;

        public string FirstSeenDate { get; set; } = string.Empty;

        public string LastSeenDate { get; set; } = string.Empty;
        
        public string Manufacturer { get; set; } = string.Empty;
        public string ModelName { get; set; } = string.Empty;
        public string DeviceDescription { get; set; } = GartaTro.UI.AppStrings.UnknownDevice; // UnknownDevice = "Bilinmiyor"
        public string DeviceCategoryDisplay { get; set; } = GartaTro.UI.AppStrings.SmartphoneCategory; // SmartphoneCategory = "Akıllı Telefon"

        public bool IsFeaturePhone { get; set; }
        
        public bool IsCloneAnomaly { get; set; } = false;

        /// <summary>
        /// When the description is empty or still equals the unknown-device default, only the
        /// category is shown; otherwise the category is appended in parentheses. Example:
        /// description "A1" and category "Akıllı Telefon" give "A1 (Akıllı Telefon)".
        /// </summary>
        public string DeviceBadge => string.IsNullOrEmpty(DeviceDescription) || DeviceDescription == GartaTro.UI.AppStrings.UnknownDevice 
                                  ? DeviceCategoryDisplay // UnknownDevice = "Bilinmiyor"
                                  : DeviceDescription + GartaTro.UI.AppStrings.CategorySuffixFormat.Replace("{0}", DeviceCategoryDisplay); // CategorySuffixFormat = " ({0})"
    }
}
