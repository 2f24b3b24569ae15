using System;
using System.IO;
using System.Threading;
using System.Windows;
using GartaTro.UI.Helpers;
using GartaTro.UI.Services;
using GartaTro.UI.Services.Activation;
using GartaTro.UI.Services.Analysis;
using GartaTro.UI.Services.ContactAnalysis;
using GartaTro.UI.Services.Excel;
using GartaTro.UI.Services.FileOrganization;
using GartaTro.UI.Services.Security;
using GartaTro.UI.Services.Export;
using GartaTro.UI.Services.Update;
using GartaTro.UI.ViewModels;
using GartaTro.UI.Views;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace GartaTro.UI;

/// <summary>
/// Uygulamanın başlangıcı: günlük, tek örnek kilidi ve servis kapsayıcısı.
/// </summary>
public partial class App : Application
{
    private const string SingleInstanceMutexName = "GartaTro.UI.SingleInstance";
    private static Mutex? _singleInstanceMutex;
    private static IServiceProvider? _services;

    /// <summary>Güncelleme kurulumu için kapanırken true olur; ana pencere kapanış onayını atlar.</summary>
    public static bool IsShuttingDownForUpdate { get; set; }

    /// <summary>Kayıtlı değilse null döner.</summary>
    public static T? GetService<T>() where T : class => _services?.GetService<T>();

    public static void ReleaseSingleInstanceMutex()
    {
        try
        {
            _singleInstanceMutex?.ReleaseMutex();
        }
        catch (ApplicationException)
        {
            // Kilit bu iş parçacığına ait değilse bırakılamaz.
        }
        _singleInstanceMutex?.Dispose();
        _singleInstanceMutex = null;
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Etkinleştirme penceresi kapanınca uygulama kendiliğinden kapanmasın.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GartaTro", "Logs");
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(logDir, "app-.log"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14)
            .CreateLogger();

        // Veritabanı sıfırlama ve güncelleme yeniden başlatması eski örnek kapanırken yeni örneği açar:
        // kilit kısa bir süre beklenir.
        _singleInstanceMutex = new Mutex(false, SingleInstanceMutexName);
        bool acquired;
        try
        {
            acquired = _singleInstanceMutex.WaitOne(TimeSpan.FromSeconds(10));
        }
        catch (AbandonedMutexException)
        {
            acquired = true;
        }
        if (!acquired)
        {
            Log.Warning("Uygulama zaten çalışıyor; ikinci örnek kapatılıyor");
            Shutdown();
            return;
        }

        var dbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GartaTro", "kardinal.db");
        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);
        DatabaseSecurityService.Initialize();
        DatabaseSecurityService.EnsureDatabaseEncrypted(dbPath);
        var connectionString = DatabaseSecurityService.BuildConnectionString(dbPath);

        var services = new ServiceCollection();
        ConfigureServices(services, connectionString);
        _services = services.BuildServiceProvider();

        using (var db = _services.GetRequiredService<IDbContextFactory<HtsDbContext>>().CreateDbContext())
        {
            db.Database.EnsureCreated();
            DatabaseSchemaUpdater.EnsureSchemaUpToDate(db);
        }

        if (!await PassLicenceGateAsync())
        {
            Shutdown();
            return;
        }

        var mainWindow = _services.GetRequiredService<MainWindow>();
        MainWindow = mainWindow;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        mainWindow.Show();
        // İki telefon numarasıyla başlatıldıysa karşılıklı temas analizi bu numaralarla ana pencerenin ardından açılır.
        if (e.Args.Length == 2)
        {
            var contactAnalysisWindow = _services.GetRequiredService<ContactAnalysisWindow>();
            contactAnalysisWindow.SetCurrentProject(((MainViewModel)mainWindow.DataContext).CurrentProjectName);
            contactAnalysisWindow.SetPhoneNumbers(e.Args[0], e.Args[1]);
            contactAnalysisWindow.WindowState = WindowState.Maximized;
            contactAnalysisWindow.Show();
        }
        ShortcutHelper.EnsureDesktopShortcut();

        _ = CheckForUpdatesAsync();
    }

    /// <summary>
    /// Kayıtlı lisans ve çevrimiçi kontrol; geçersizse etkinleştirme penceresi açılır ve yalnız
    /// etkinleştirme başarılı olursa devam edilir.
    /// </summary>
    private static async Task<bool> PassLicenceGateAsync()
    {
        try
        {
            var (isValid, message) = await _services!.GetRequiredService<ActivationManager>().CheckActivationAsync();
            if (isValid)
            {
                if (!string.IsNullOrWhiteSpace(message)) Log.Information("Lisans: {Message}", message);
                return true;
            }

            Log.Warning("Lisans geçersiz: {Message}", message);
            MessageBox.Show(message, "Lisans", MessageBoxButton.OK, MessageBoxImage.Warning);
            return _services.GetRequiredService<ActivationWindow>().ShowDialog() == true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Lisans kontrolü yapılamadı");
            MessageBox.Show("Lisans kontrolü yapılamadı: " + ex.Message, "Lisans", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    private async Task CheckForUpdatesAsync()
    {
        if (!ApiConfiguration.CheckUpdatesOnStartup) return;
        try
        {
            var updateManager = _services!.GetRequiredService<IUpdateManager>();
            var response = await updateManager.CheckForUpdatesAsync();
            if (response.Data?.UpdateAvailable == true && response.Data.LatestVersion != null)
            {
                new UpdateDialog(response.Data.LatestVersion, updateManager) { Owner = MainWindow }.ShowDialog();
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Güncelleme kontrolü yapılamadı");
        }
    }

    private static void ConfigureServices(IServiceCollection services, string connectionString)
    {
        services.AddDbContextFactory<HtsDbContext>(o => o.UseSqlite(connectionString).AddInterceptors(new SqlitePragmaConnectionInterceptor()));
        services.AddTransient(sp => sp.GetRequiredService<IDbContextFactory<HtsDbContext>>().CreateDbContext());

        services.AddSingleton<SettingsService>();
        services.AddSingleton<ApiClient>();
        services.AddSingleton<ActivationManager>();
        services.AddSingleton<IUpdateProcessHandoff, UpdateProcessHandoff>();
        services.AddSingleton<IAppLifecycle, AppLifecycle>();
        services.AddSingleton<IUpdateManager>(sp => new UpdateManager(sp.GetRequiredService<IUpdateProcessHandoff>(), sp.GetRequiredService<IAppLifecycle>()));

        services.AddSingleton<ExcelReaderService>();
        services.AddTransient<ExcelImportService>(sp => new ExcelImportService(sp.GetRequiredService<IDbContextFactory<HtsDbContext>>(), sp.GetRequiredService<ExcelReaderService>()));
        services.AddTransient<IFileOrganizationService, FileOrganizationService>();

        services.AddTransient<ContactRecordMatcherService>();
        services.AddTransient<ContactRecordQueryService>();
        services.AddTransient<SubscriberLookupService>();
        services.AddTransient<MutualContactAnalysisService>();
        services.AddTransient<Services.Graph.ContactAnalysisService>();

        services.AddSingleton<IImeiTacLookupService, ImeiTacLookupService>();
        services.AddTransient<ICoLocationAnalysisService, CoLocationAnalysisService>();
        services.AddTransient<INetworkContactAnalysisService, NetworkContactAnalysisService>();
        services.AddTransient<ISharedImeiAnalysisService, SharedImeiAnalysisService>();
        services.AddTransient<TimelineAnalysisService>();
        services.AddTransient<ITimelineAnalysisService>(sp => sp.GetRequiredService<TimelineAnalysisService>());
        services.AddTransient<IGeoTrajectoryService, GeoTrajectoryService>();
        services.AddTransient<ISubscriberRouteAnalysisService, SubscriberRouteAnalysisService>();
        services.AddTransient<CollectiveAnalysisService>();
        services.AddTransient<CourtRecordParserService>();
        services.AddTransient<ExcelExportService>();
        services.AddTransient<WordExportService>();
        services.AddTransient<ReportTemplateService>();

        services.AddTransient<MainViewModel>();
        services.AddTransient<ActivationViewModel>();
        services.AddTransient<ImportViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<ProjectManagementViewModel>();
        services.AddTransient<SubscriberQueryViewModel>();
        services.AddTransient<ExportViewModel>();
        services.AddTransient<ContactAnalysisViewModel>();
        services.AddTransient<SharedImeiViewModel>();
        services.AddTransient<NetworkContactViewModel>();
        services.AddTransient<CoLocationViewModel>();
        services.AddTransient<GeoMapViewModel>();
        services.AddTransient<SubscriberQuickToolViewModel>();
        services.AddTransient<ImeiTimelineViewModel>();

        services.AddTransient<MainWindow>();
        services.AddTransient<ActivationWindow>();
        services.AddTransient<ImportWindow>();
        services.AddTransient<SettingsWindow>();
        services.AddTransient<SubscriberQueryWindow>();
        services.AddTransient<ExportWindow>();
        services.AddTransient<SubscriberQuickToolWindow>();
        services.AddTransient<ContactAnalysisWindow>();
        services.AddTransient<SharedImeiWindow>();
        services.AddTransient<NetworkContactWindow>();
        services.AddTransient<CoLocationWindow>();
        services.AddTransient<GeoMapWindow>();
        services.AddTransient<ImeiTimelineWindow>();
        services.AddTransient<ProjectManagementWindow>();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        ReleaseSingleInstanceMutex();
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
