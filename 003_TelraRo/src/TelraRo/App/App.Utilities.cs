using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace TelraRo.App;

public partial class App
{
    void OnDispatcherUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking every dispatcher exception as handled keeps the app running instead of letting
        // WPF end the process; the exception is logged first.
        Input.Logger.WriteLog(e.Exception.ToString());
        e.Handled = true;
    }

    void OnTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        e.SetObserved();
    }

    static void BringToFront(MainWindow window)
    {
        try
        {
            // Topmost is set and cleared straight away to pull the window above others without
            // leaving it pinned.
            window.CloseSettings();
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            window.Activate();
            window.Topmost = true;
            window.Topmost = false;
            window.Focus();
        }
        catch
        {
        }
    }
}
