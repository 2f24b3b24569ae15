/*
 * Implements a WPF date-range filter control whose state lives in dependency properties: an enable
 * flag, optional start and end dates, HH:mm start and end time strings, and optional min/max
 * bounds. Property-changed callbacks clamp dates into the bounds, rebuild the read-only summary
 * text and raise FilterChanged. Date and time edits raise it only while the filter is enabled, but
 * toggling the flag always raises it. The popup's Apply and Clear handlers close the popup and
 * raise FilterChanged unconditionally. Consumers call IsFilterValid, then read the combined
 * date-and-time values from GetStartDateTime and GetEndDateTime, which return null whenever the
 * filter is off.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace GartaTro.UI.Controls
{
    /// <summary>
    /// Pazaryerlerinde (Trendyol, Hepsiburada vb.) görüntülediğimiz premium ve modern DateRangeFilter kontrolü
    /// </summary>
    public partial class DateRangeFilter : System.Windows.Controls.UserControl
    {
        public DateRangeFilter()
        {
            // Loads the XAML part of the control, which creates the FilterPopup element that the
            // button handlers close, so it must run before either handler can fire.
            InitializeComponent();
        }

        /// <summary>
        /// Defaults to false so a new control starts closed, matching the default
        /// FilterSummaryText; BindsTwoWayByDefault pushes user toggles back to the bound source
        /// without an explicit Mode.
        /// </summary>
        public static readonly DependencyProperty IsFilterEnabledProperty =
            DependencyProperty.Register(nameof(IsFilterEnabled), typeof(bool), typeof(DateRangeFilter),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsFilterEnabledChanged));

        /// <summary>
        /// StartDate and EndDate share OnDateChanged, which may write a clamped value back, so a
        /// two-way bound source can see its value replaced by MinDate or MaxDate.
        /// </summary>
        public static readonly DependencyProperty StartDateProperty =
            DependencyProperty.Register(nameof(StartDate), typeof(DateTime?), typeof(DateRangeFilter),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnDateChanged));

        public static readonly DependencyProperty EndDateProperty =
            DependencyProperty.Register(nameof(EndDate), typeof(DateTime?), typeof(DateRangeFilter),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnDateChanged));

        /// <summary>
        /// MinDate and MaxDate use plain PropertyMetadata and so bind one-way by default; a change
        /// to either re-checks the current dates in OnMinMaxDateChanged.
        /// </summary>
        public static readonly DependencyProperty MinDateProperty =
            DependencyProperty.Register(nameof(MinDate), typeof(DateTime?), typeof(DateRangeFilter),
                new PropertyMetadata(null, OnMinMaxDateChanged));

        public static readonly DependencyProperty MaxDateProperty =
            DependencyProperty.Register(nameof(MaxDate), typeof(DateTime?), typeof(DateRangeFilter),
                new PropertyMetadata(null, OnMinMaxDateChanged));

        /// <summary>
        /// Only StartDate is compared with MinDate and only EndDate with MaxDate. For example,
        /// raising MinDate past the current StartDate moves StartDate up to MinDate, and that
        /// assignment itself runs OnDateChanged. The summary is rebuilt at the end even when
        /// nothing moved.
        /// </summary>
        private static void OnMinMaxDateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DateRangeFilter filter)
            {
                // Sınırları güncelledikten sonra (DatePicker'ların min/max badge değerleri) mevcut seçili tarihlerin geçerliliğini doğrula
                if (filter.MinDate.HasValue && filter.StartDate.HasValue)
                {
                    if (filter.StartDate.Value < filter.MinDate.Value)
                        filter.StartDate = filter.MinDate.Value;
                }
                if (filter.MaxDate.HasValue && filter.EndDate.HasValue)
                {
                    if (filter.EndDate.Value > filter.MaxDate.Value)
                        filter.EndDate = filter.MaxDate.Value;
                }
                filter.UpdateSummary();
            }
        }

        /// <summary>
        /// The defaults "00:00" and "23:59" make a date-only range cover whole days;
        /// ClearButton_Click and Reset restore exactly these values.
        /// </summary>
        public static readonly DependencyProperty StartTimeTextProperty =
            DependencyProperty.Register(nameof(StartTimeText), typeof(string), typeof(DateRangeFilter),
                new FrameworkPropertyMetadata("00:00", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTimeChanged));

        public static readonly DependencyProperty EndTimeTextProperty =
            DependencyProperty.Register(nameof(EndTimeText), typeof(string), typeof(DateRangeFilter),
                new FrameworkPropertyMetadata("23:59", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTimeChanged));

        /// <summary>
        /// This default must stay equal to the disabled-branch text in UpdateSummary, or the first
        /// rebuild would change the text without any state change.
        /// </summary>
        public static readonly DependencyProperty FilterSummaryTextProperty =
            DependencyProperty.Register(nameof(FilterSummaryText), typeof(string), typeof(DateRangeFilter),
                new PropertyMetadata("📅 Tarih Filtresi: Kapalı"));

        /// <summary>
        /// Filtreleme aktif mi?
        /// </summary>
        public bool IsFilterEnabled
        {
            get => (bool)GetValue(IsFilterEnabledProperty);
            set => SetValue(IsFilterEnabledProperty, value);
        }

        /// <summary>
        /// Seçili başlangıç tarihi
        /// </summary>
        public DateTime? StartDate
        {
            get => (DateTime?)GetValue(StartDateProperty);
            set => SetValue(StartDateProperty, value);
        }

        /// <summary>
        /// Seçili bitiş tarihi
        /// </summary>
        public DateTime? EndDate
        {
            get => (DateTime?)GetValue(EndDateProperty);
            set => SetValue(EndDateProperty, value);
        }

        /// <summary>
        /// DatePicker'larda seçilebilecek minimum tarih
        /// </summary>
        public DateTime? MinDate
        {
            get => (DateTime?)GetValue(MinDateProperty);
            set => SetValue(MinDateProperty, value);
        }

        /// <summary>
        /// DatePicker'larda seçilebilecek maksimum tarih
        /// </summary>
        public DateTime? MaxDate
        {
            get => (DateTime?)GetValue(MaxDateProperty);
            set => SetValue(MaxDateProperty, value);
        }

        /// <summary>
        /// Seçili başlangıç saati string türü (HH:mm)
        /// </summary>
        public string StartTimeText
        {
            get => (string)GetValue(StartTimeTextProperty);
            set => SetValue(StartTimeTextProperty, value);
        }

        /// <summary>
        /// Seçili bitiş saati string türü (HH:mm)
        /// </summary>
        public string EndTimeText
        {
            get => (string)GetValue(EndTimeTextProperty);
            set => SetValue(EndTimeTextProperty, value);
        }

        /// <summary>
        /// Geniş filtre toolbar ekranında gösterilen kısa özet metni
        /// </summary>
        public string FilterSummaryText
        {
            get => (string)GetValue(FilterSummaryTextProperty);
            // The setter is private, so only UpdateSummary writes this value and bindings can only
            // read it.
            private set => SetValue(FilterSummaryTextProperty, value);
        }

        /// <summary>
        /// Filtrelerde herhangi bir değişiklik olduğunda fırlatılan event
        /// </summary>
        public event EventHandler? FilterChanged;

        /// <summary>
        /// Chooses the text by which dates are set; times are never shown. With only StartDate set
        /// the "from" form is used, with only EndDate the "until" form, and with neither the
        /// generic active text.
        /// </summary>
        private void UpdateSummary()
        {
            if (!IsFilterEnabled)
            {
                FilterSummaryText = "📅 Tarih Filtresi: Kapalı";
                return;
            }

            if (StartDate.HasValue && EndDate.HasValue)
            {
                FilterSummaryText = $"🟢 {StartDate.Value:dd.MM.yyyy} - {EndDate.Value:dd.MM.yyyy}";
            }
            else if (StartDate.HasValue)
            {
                FilterSummaryText = $"🟢 {StartDate.Value:dd.MM.yyyy}'den İtibaren";
            }
            else if (EndDate.HasValue)
            {
                FilterSummaryText = $"🟢 {EndDate.Value:dd.MM.yyyy}'ye Kadar";
            }
            else
            {
                FilterSummaryText = "🟢 Tarih Filtresi: Aktif";
            }
        }

        /// <summary>
        /// Raises FilterChanged on every toggle, on or off, unlike the date and time callbacks, so
        /// listeners also learn when the filter is switched off.
        /// </summary>
        private static void OnIsFilterEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DateRangeFilter filter)
            {
                filter.UpdateSummary();
                filter.FilterChanged?.Invoke(filter, EventArgs.Empty);
            }
        }

        /// <summary>
        /// When a clamp is needed, assigning the clamped value re-enters this callback, and the
        /// early return leaves the summary and the event to that nested call, so this pass does not
        /// raise a second event. If both dates are out of range, each nested pass clamps one of
        /// them in turn.
        /// </summary>
        private static void OnDateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DateRangeFilter filter)
            {
                // Tarih seçilirken minimum ve maksimum kısıtlamalarını koru (Premium Seçim Kısıtlaması)
                if (filter.MinDate.HasValue && filter.StartDate.HasValue)
                {
                    if (filter.StartDate.Value < filter.MinDate.Value)
                    {
                        filter.StartDate = filter.MinDate.Value;
                        return; // Atama zincirini baştan başlat
                    }
                }

                if (filter.MaxDate.HasValue && filter.EndDate.HasValue)
                {
                    if (filter.EndDate.Value > filter.MaxDate.Value)
                    {
                        filter.EndDate = filter.MaxDate.Value;
                        return; // Atama zincirini baştan başlat
                    }
                }

                filter.UpdateSummary();
                if (filter.IsFilterEnabled)
                {
                    filter.FilterChanged?.Invoke(filter, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// No parsing happens here; malformed time text is stored as is and only rejected later by
        /// IsFilterValid.
        /// </summary>
        private static void OnTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DateRangeFilter filter)
            {
                filter.UpdateSummary();
                if (filter.IsFilterEnabled)
                {
                    filter.FilterChanged?.Invoke(filter, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// ApplyButton_Click.
        /// </summary>
        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // Popup'ı kapat
            FilterPopup.IsOpen = false;
            // Raises FilterChanged even when the filter is disabled or nothing changed, so Apply
            // always prompts listeners to re-read the filter.
            UpdateSummary();
            FilterChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// ClearButton_Click.
        /// </summary>
        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // Each assignment runs its own callback. Disabling first means the later date and time
            // resets raise no events of their own, while the final Invoke still raises one
            // regardless.
            IsFilterEnabled = false;
            StartDate = null;
            EndDate = null;
            StartTimeText = "00:00";
            EndTimeText = "23:59";
            FilterPopup.IsOpen = false;
            UpdateSummary();
            FilterChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Seçili filtrelerin geçerli olup olmadığını kontrol eder (Başlangıç > Bitiş veya hatalı saat formatı vs.)
        /// </summary>
        public bool IsFilterValid()
        {
            // A disabled filter is always valid because the getters then return null.
            if (!IsFilterEnabled) return true;

            // Both time strings are checked first, even when no date is set.
            if (!IsTimeFormatValid(StartTimeText) || !IsTimeFormatValid(EndTimeText))
            {
                return false;
            }

            // Start and end are compared only when both dates are present, including their times.
            // For example, the same date with "18:00" and "09:00" gives false.
            if (StartDate.HasValue && EndDate.HasValue)
            {
                DateTime start = GetDateTimeWithTime(StartDate.Value, StartTimeText);
                DateTime end = GetDateTimeWithTime(EndDate.Value, EndTimeText);
                return start <= end;
            }

            return true;
        }

        /// <summary>
        /// Tüm filtreleri sıfırlar
        /// </summary>
        public void Reset()
        {
            // Unlike ClearButton_Click, this neither closes the popup nor calls UpdateSummary
            // directly. If the filter was enabled, clearing the flag runs
            // OnIsFilterEnabledChanged, which rebuilds the summary and raises FilterChanged;
            // otherwise OnDateChanged or OnTimeChanged rebuilds the summary only when a value
            // actually changes.
            IsFilterEnabled = false;
            StartDate = null;
            EndDate = null;
            StartTimeText = "00:00";
            EndTimeText = "23:59";
        }

        /// <summary>
        /// Requires exactly one colon, with both sides parsing as integers in range. For example,
        /// "9:5" passes, while "24:00", "12:60" and "12:30:00" fail.
        /// </summary>
        private bool IsTimeFormatValid(string timeText)
        {
            if (string.IsNullOrWhiteSpace(timeText)) return false;
            string[] parts = timeText.Split(':');
            if (parts.Length != 2) return false;
            if (!int.TryParse(parts[0], out int h) || !int.TryParse(parts[1], out int m)) return false;
            return h >= 0 && h <= 23 && m >= 0 && m <= 59;
        }

        /// <summary>
        /// With invalid time text the date is returned unchanged, keeping whatever time of day it
        /// already had. Otherwise only the calendar day is kept, and the time is set to the minute
        /// with zero seconds, so "09:30" gives 09:30:00 on that day.
        /// </summary>
        private DateTime GetDateTimeWithTime(DateTime date, string timeText)
        {
            if (!IsTimeFormatValid(timeText)) return date;
            string[] parts = timeText.Split(':');
            int h = int.Parse(parts[0]);
            int m = int.Parse(parts[1]);
            return new DateTime(date.Year, date.Month, date.Day, h, m, 0);
        }

        /// <summary>
        /// SQL Sorguları için kullanılacak bileşik tam format Başlangıç Tarihi (Tarih + Saat)
        /// </summary>
        public DateTime? GetStartDateTime()
        {
            // Null means no lower bound, both when the filter is off and when no start date is
            // chosen.
            if (IsFilterEnabled && StartDate.HasValue)
            {
                return GetDateTimeWithTime(StartDate.Value, StartTimeText);
            }
            return null;
        }

        /// <summary>
        /// SQL Sorguları için kullanılacak bileşik tam format Bitiş Tarihi (Tarih + Saat)
        /// </summary>
        public DateTime? GetEndDateTime()
        {
            // Null means no upper bound; with the default "23:59" the end date's own evening is
            // included up to 23:59:00.
            if (IsFilterEnabled && EndDate.HasValue)
            {
                return GetDateTimeWithTime(EndDate.Value, EndTimeText);
            }
            return null;
        }
    }
}
