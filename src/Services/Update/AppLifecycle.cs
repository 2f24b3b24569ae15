/*
 * Ends the running WPF application so that an update can be installed. It first flags App as
 * shutting down for update, then releases the single-instance mutex, and then asks the current
 * Application to shut down with exit code 0.
 */
using System;
using System.Windows;
using Serilog;

namespace GartaTro.UI.Services.Update
{
    /// <summary>
    /// Implementarea IAppLifecycle — shutdown complet al aplicației.
    /// </summary>
    public class AppLifecycle : IAppLifecycle
    {
        public void ReleaseMutex()
        {
            Log.Information("Eliberăm mutex-ul de instanță singulară...");
            App.ReleaseSingleInstanceMutex();
        }

        public void ShutdownForUpdate()
        {
            Log.Information("Shutdown complet pentru instalare update (ZIP portable).");
            App.IsShuttingDownForUpdate = true;

            // Eliberează mutex-ul
            ReleaseMutex();

            // Trimite shutdown event curat
            if (Application.Current != null)
            {
                // Shutdown is only made on the Application's dispatcher thread. A call from any
                // other thread is marshalled there with a blocking Dispatcher.Invoke.
                if (Application.Current.Dispatcher.CheckAccess())
                {
                    Application.Current.Shutdown(0);
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown(0));
                }
            }
            else
            {
                Log.Information("Application.Current is null. Forțăm ieșire (Environment.Exit(0)).");
            }
        }
    }
}
