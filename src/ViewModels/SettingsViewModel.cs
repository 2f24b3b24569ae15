/*
 * Mirrors two display toggles from an AppSettings object that is read once in the constructor, and
 * writes them back only when SaveSettings runs, which then raises SettingsSaved for listeners.
 * ResetToDefaults changes only the bound properties, so the defaults are not persisted until the
 * user saves. The constructor also starts loading projects on the injected
 * ProjectManagementViewModel without awaiting it. ClearDatabaseAsync asks for two confirmations
 * before calling DatabaseSecurityService.ResetDatabaseAndRestart.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GartaTro.UI.Models;
using GartaTro.UI.Services;
using GartaTro.UI.Services.Security;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace GartaTro.UI.ViewModels;

/// <summary>
/// Ayarlar ViewModel - Files sekmesi proje yönetimi + Ayarlar sekmesi
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    private readonly SettingsService _settingsService;
    /// <summary>
    /// The same instance is read in the constructor and then changed and passed back in
    /// SaveSettings, so toggle edits reach it only on save.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly IDbContextFactory<HtsDbContext> _contextFactory;
    
    // 🗂️ Proje Yönetimi ViewModel'i (Files sekmesi için)
    public ProjectManagementViewModel ProjectManager { get; }
    
    [ObservableProperty]
    private int _selectedTabIndex;
    
    [ObservableProperty]
    private bool _showSubscribersWithoutContacts;
    
    [ObservableProperty]
    private bool _hideIncompleteRecords;
    
    [ObservableProperty]
    private string _statusMessage = "Hazır";
    
    [ObservableProperty]
    private bool _isClearingDatabase;

    public event EventHandler? SettingsSaved;

    public SettingsViewModel(
        SettingsService settingsService,
        IDbContextFactory<HtsDbContext> contextFactory,
        ProjectManagementViewModel projectManager)
    {
        _settingsService = settingsService;
        _contextFactory = contextFactory;
        ProjectManager = projectManager;
        
        // Settings are read once here, so changes made elsewhere after construction are not
        // reflected in this view model.
        _settings = _settingsService.GetSettings();
        
        // Mevcut ayarları yükle
        ShowSubscribersWithoutContacts = _settings.ShowSubscribersWithoutContacts;
        HideIncompleteRecords = _settings.HideIncompleteRecords;
        
        // Projeleri yükle
        _ = ProjectManager.LoadProjectsAsync();
        
        Log.Debug("SettingsViewModel (Sistem & Proje Yönetim Merkezi) oluşturuldu");
    }

    [RelayCommand]
    private void SaveSettings()
    {
        try
        {
            // The current UI values are copied into the shared settings object first, so that
            // SaveSettings persists what the user sees.
            _settings.ShowSubscribersWithoutContacts = ShowSubscribersWithoutContacts;
            _settings.HideIncompleteRecords = HideIncompleteRecords;
            
            _settingsService.SaveSettings(_settings);
            
            StatusMessage = "✅ Ayarlar başarıyla kaydedildi!";
            Log.Information("Ayarlar kaydedildi: ShowSubscribersWithoutContacts={Value1}, HideIncompleteRecords={Value2}", 
                ShowSubscribersWithoutContacts, HideIncompleteRecords);
            
            // This is raised only after a successful save; if the save throws, listeners are not
            // notified and only the error status is shown.
            SettingsSaved?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            StatusMessage = $"❌ Hata: {ex.Message}";
            Log.Error(ex, "Ayarlar kaydedilirken hata oluştu");
        }
    }

    [RelayCommand]
    private void ResetToDefaults()
    {
        // The defaults are true and false; they stay unsaved until SaveSettings runs.
        ShowSubscribersWithoutContacts = true;
        HideIncompleteRecords = false;
        
        StatusMessage = "Varsayılan ayarlar yüklendi";
        Log.Information("Ayarlar varsayılana döndürüldü");
    }

    [RelayCommand]
    private async Task ClearDatabaseAsync()
    {
        // İlk onay kutusu
        var result = MessageBox.Show(
            "DİKKAT: Veritabanındaki TÜM projeler, abone kayıtları, GSM aramaları, SMS ve internet verileri kalıcı olarak silinecektir!\n\n" +
            "Veritabanı dosyası tamamen silinecek ve uygulama temiz bir veritabanı ile otomatik olarak yeniden başlatılacaktır.\n\n" +
            "Devam etmek istiyor musunuz?",
            "Tüm Verileri Sıfırlama (1/2)",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Any answer other than Yes, including closing the box, cancels the reset with nothing
        // changed.
        if (result != MessageBoxResult.Yes)
            return;

        // İkinci onay kutusu
        var secondResult = MessageBox.Show(
            "GERÇEKTEN EMİN MİSİNİZ?\n\n" +
            "Bu işlem geri alınamaz. Veritabanı dosyası silinerek program yeniden başlatılacaktır.",
            "Son Onay - Veritabanını Sıfırla ve Yeniden Başlat (2/2)",
            MessageBoxButton.YesNo,
            MessageBoxImage.Error);

        if (secondResult != MessageBoxResult.Yes)
            return;

        // The flag and the status text are set before the short delay below, which yields so the
        // UI can show them before the reset call runs.
        IsClearingDatabase = true;
        StatusMessage = "⏳ Veritabanı sıfırlanıyor ve uygulama yeniden başlatılıyor...";

        try
        {
            // UI thread'in mesajı görmesi ve işlemi başlatması için çok kısa bir bekleme
            await Task.Delay(100);
            
            // Veritabanı dosyasını sil ve uygulamayı yeniden başlat
            DatabaseSecurityService.ResetDatabaseAndRestart();
        }
        catch (Exception ex)
        {
            StatusMessage = $"❌ Sıfırlama hatası: {ex.Message}";
            Log.Error(ex, "Veritabanı sıfırlanırken hata oluştu");
            
            MessageBox.Show(
                "Veritabanı sıfırlanırken bir hata oluştu:\n" + ex.Message,
                "Hata",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Only the failure path clears the flag; after a call that returns normally it stays
            // true.
            IsClearingDatabase = false;
        }
    }
}
