using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GartaTro.UI.ViewModels;

/// <summary>
/// Abone listesi için display item — T.C. kimlik numarası ve fiili kullanıcı desteği ile.
/// </summary>
public class SubscriberDisplayItem : ObservableObject
{
    private string _phoneNumber = string.Empty;
    private string _fullName = string.Empty;
    private string _displayText = string.Empty;
    private bool _isSelected;
    private string _identityNo;
    private string _actualUser;

    public string PhoneNumber
    {
        get => _phoneNumber;
        set => SetProperty(ref _phoneNumber, value);
    }

    /// <summary>Hattın kayıtlı sahibinin adı</summary>
    public string FullName
    {
        get => _fullName;
        set
        {
            if (SetProperty(ref _fullName, value))
            {
                OnPropertyChanged(nameof(IsActualUserDifferent));
                OnPropertyChanged(nameof(ReportStatement));
                OnPropertyChanged(nameof(ActualUserBadgeText));
            }
        }
    }

    /// <summary>Görünen metin (ComboBox/TextBlock'ta gösterilen)</summary>
    public string DisplayText
    {
        get => _displayText;
        set => SetProperty(ref _displayText, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>T.C. Kimlik Numarası</summary>
    public string IdentityNo
    {
        get => _identityNo;
        set
        {
            if (SetProperty(ref _identityNo, value))
            {
                // IdentityNo feeds only ReportStatement, so only that property is re-announced.
                OnPropertyChanged(nameof(ReportStatement));
            }
        }
    }

    /// <summary>Fiili kullanan kişi</summary>
    public string ActualUser
    {
        get => _actualUser;
        set
        {
            if (SetProperty(ref _actualUser, value))
            {
                // These three computed properties read ActualUser, so bindings to them must be
                // told it changed.
                OnPropertyChanged(nameof(IsActualUserDifferent));
                OnPropertyChanged(nameof(ReportStatement));
                OnPropertyChanged(nameof(ActualUserBadgeText));
            }
        }
    }

    /// <summary>Fiili kullanıcı kayıtlı sahibinden farklı mı?</summary>
    public bool IsActualUserDifferent =>
        !string.IsNullOrWhiteSpace(ActualUser) &&
        !string.Equals(ActualUser.Trim(), FullName.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>UI badge metni: "✓ Kullanıcı: ..." veya "⚠️ Fiili Kullanıcı: ..."</summary>
    public string ActualUserBadgeText
    {
        get
        {
            if (string.IsNullOrWhiteSpace(ActualUser))
                return string.Empty;
            if (!IsActualUserDifferent)
                return $"✓ Kullanıcı: {ActualUser.Trim()}";
            // A differing user with no registered owner still gets the check mark, because there
            // is no owner name to contrast with.
            return !string.IsNullOrWhiteSpace(FullName)
                ? $"⚠️ Fiili Kullanıcı: {ActualUser.Trim()} (Kayıtlı: {FullName})"
                : $"✓ Fiili Kullanıcı: {ActualUser.Trim()}";
        }
    }

    /// <summary>
    /// Rapor cümlesi — eşleşen ise: "X adına kayıtlı (numara) numaralı GSM hattı"
    /// Farklı ise: "Fiili Kullanıcı tarafından kullanılan numara numaralı hattın T.C. Kimlik NO Kayıtlı Abone adına kayıtlı olduğu tespit edilmiştir."
    /// </summary>
    public string ReportStatement
    {
        get
        {
            string idPrefix = string.IsNullOrWhiteSpace(IdentityNo)
                ? string.Empty
                : $"{IdentityNo.Trim()} T.C. Kimlik numaralı ";
            // Falls back to the registered owner when no actual user is given, so the short
            // sentence below still names someone.
            string who = !string.IsNullOrWhiteSpace(ActualUser) ? ActualUser.Trim() : FullName.Trim();

            // The ID prefix appears only in this mismatch sentence. For example, with ID "123",
            // user "Ali" and owner "Veli", the text is "Ali tarafından kullanılan … hattın 123
            // T.C. Kimlik numaralı Veli adına kayıtlı …".
            if (IsActualUserDifferent && !string.IsNullOrWhiteSpace(FullName))
                return $"{who} tarafından kullanılan {PhoneNumber} numaralı hattın {idPrefix}{FullName} adına kayıtlı olduğu tespit edilmiştir.";

            return string.IsNullOrWhiteSpace(who)
                ? $"{PhoneNumber} numaralı GSM hattı"
                : $"{who} adına kayıtlı ({PhoneNumber}) numaralı GSM hattı";
        }
    }

    /// <summary>
    /// Lets lists without an item template show DisplayText.
    /// </summary>
    public override string ToString() => DisplayText;
}
