using System;
using System.IO;
using System.Threading;
using System.Windows;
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

        var services = new ServiceCollection();
        _services = services.BuildServiceProvider();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        ReleaseSingleInstanceMutex();
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
