// Test-only stand-in for the few WPF members that the app's non-UI code touches. WPF's runtime does
// not exist on Linux; in a test there is no running application, so Application.Current is null and
// the code takes its "no UI thread" path.
namespace System.Windows
{
    public class Application
    {
        public static Application? Current => null;

        public System.Windows.Threading.Dispatcher Dispatcher { get; } = new();

        public void Shutdown(int exitCode = 0)
        {
        }
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        public bool CheckAccess() => true;

        public void Invoke(Action action) => action();

        public T Invoke<T>(Func<T> func) => func();
    }
}

namespace System.Windows.Controls
{
}
