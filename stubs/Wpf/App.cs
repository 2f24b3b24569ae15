// Test-only stand-in for the members of the WPF application class (src/App.xaml.cs) that
// Services/Update/AppLifecycle.cs calls. A test holds no single-instance lock, so there is none to release.
namespace GartaTro.UI
{
    public partial class App : System.Windows.Application
    {
        public static bool IsShuttingDownForUpdate { get; set; }

        public static void ReleaseSingleInstanceMutex()
        {
        }
    }
}
