using CommunityToolkit.Mvvm.ComponentModel;
using GartaTro.UI.Helpers;

namespace GartaTro.UI.ViewModels
{
    /// <summary>
    /// Seçilebilir abone listesi öğesi:
    /// checkbox + GSM ve kimlik bilgisi tutan ViewModel sınıfı.
    /// </summary>
    public class SubscriberSelectableItem : ObservableObject
    {
        private bool _isSelected;
        private string? _birthDate;

        // Ham verilerden çekilen primitif Getter ve Setter'lar
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
        public string? BirthDate
        {
            // The getter formats again on every read, so the value set here goes through
            // FormatBirthDate twice.
            get => DateHelper.FormatBirthDate(_birthDate);
            set
            {
                // BirthSummary depends on BirthDate, so it is raised only when the formatted value
                // actually changes.
                if (SetProperty(ref _birthDate, DateHelper.FormatBirthDate(value)))
                {
                    OnPropertyChanged(nameof(BirthSummary));
                }
            }
        }
        /// <summary>
        /// BirthPlace raises no change notification, so BirthSummary is not refreshed if it changes
        /// after binding.
        /// </summary>
        public string? BirthPlace { get; set; }
        public string? City { get; set; }

        /// <summary>
        /// Default card colour, used until a colour is set.
        /// </summary>
        private string _color = "#2563EB";
        public string Color
        {
            get => _color;
            set => SetProperty(ref _color, value);
        }


        /// <summary>
        /// Doğum tarihi ve doğum yerinin birleştirilmiş özeti.
        /// </summary>
        public string BirthSummary => string.IsNullOrWhiteSpace(BirthDate) || string.IsNullOrWhiteSpace(BirthPlace)
            ? (string.IsNullOrWhiteSpace(BirthDate) ? (BirthPlace ?? "") : BirthDate)
            : $"{BirthDate} / {BirthPlace}";

        public string PhoneNumber { get; set; } = string.Empty;

        /// <summary>
        /// Rapor filtreleme kısmında kart üzerinde okunabilen Ad Soyad kısayolu
        /// </summary>
        public string FullName { get; set; } = string.Empty;
    }
}
