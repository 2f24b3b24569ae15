using System;
using System.IO;
using System.Threading;
using System.Windows;
using GartaTro.UI.Services;
using GartaTro.UI.Services.Activation;
using GartaTro.UI.Services.Analysis;
using GartaTro.UI.Services.ContactAnalysis;
using GartaTro.UI.Services.Excel;
using GartaTro.UI.Services.FileOrganization;
using GartaTro.UI.Services.Security;
using GartaTro.UI.Services.Update;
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

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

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
    }

    protected override void OnExit(ExitEventArgs e)
    {
        ReleaseSingleInstanceMutex();
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
