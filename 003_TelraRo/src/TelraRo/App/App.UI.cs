/*
 * Brings the right window forward when another start signals, follows licence changes, and cleans
 * up on exit. RecoverAccess runs after each licence poll and once after the launch splash closes.
 * It ends the lock-out, shows the lock screen, or opens a modal sign-in that shuts the app down if
 * cancelled. OnExit arms a four-second forced exit before its cleanup steps.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Input;
using TelraRo.Core.Licensing;

namespace TelraRo.App;

public partial class App
{
    void RaiseMainWindow()
    {
        try
        {
            // Only visible windows count; the main window is restored even when a dialog gets the
            // focus.
            var windows = Windows.OfType<Window>().Where(w => w.IsVisible).ToList();
            var main = windows.OfType<MainWindow>().FirstOrDefault();
            if (main is not null)
                RestoreIfMinimized(main);

            // The last visible sign-in, update, confirm or setup window wins over the main window,
            // so the dialog awaiting the user is raised.
            var target = windows.LastOrDefault(w => w is SignInWindow or UpdateDialog
                or ConfirmCloseDialog or SetupWindow) ?? main;
            if (target is null)
                return;

            RestoreIfMinimized(target);
            ForegroundHelper.ForceForeground(target);
        }
        catch
        {
        }
    }

    [DllImport("user32.dll")]
    static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    async void RecoverAccess()
    {
        // Nothing happens while a prompt is already running or before the launch splash has
        // closed.
        if (_license is null || _prompting || !_mainReady)
            return;

        // The account views follow every licence change, also one that keeps access.
        (MainWindow as MainWindow)?.ShowAccount();

        if (_license.Status == LicenseStatus.Licensed)
        {
            if (_lockedOut)
            {
                ExitLockOut();
                (MainWindow as MainWindow)?.StartAutoCatch();
            }
            return;
        }

        // This is set before the first await, so RecoverAccess calls queued meanwhile return at
        // the guard.
        _prompting = true;
        try
        {
            if (MainWindow is MainWindow current)
                await current.StopCatchingAsync();

            var main = MainWindow as MainWindow;
            // The licence may have recovered while catching stopped, so Licensed is checked again
            // after the await.
            if (_license.Status == LicenseStatus.Licensed)
            {
                ExitLockOut();
                main?.StartAutoCatch();
                return;
            }

            var state = AccountStateMapper.StateFromLicense(_license, DateTimeOffset.Now, _license.LastSignInEmail() ?? "");
            // The lock screen needs a main window and the mapper's LockScreen choice; every other
            // case goes to sign-in.
            if (main is not null
                && AccountStateMapper.ScreenFor(_license.Status, _license.HasStoredLicense, state) == AccessScreen.LockScreen)
            {
                EnterLockOut(main);
                return;
            }

            ExitLockOut();
            var signIn = new SignInWindow(_license, _license.GetStatusDetail()) { HandOffToSplash = true };
            if (main is not null)
            {
                main.CloseSettings();
                signIn.CenterOn(main);
                main.Hide();
            }

            // Cancelling or closing sign-in ends the app.
            if (signIn.ShowDialog() != true)
            {
                Shutdown();
                return;
            }

            if (main is null)
                return;

            main.StartAutoCatch();
            var splash = signIn.Splash;
            main.Show();
            if (splash is null)
            {
                main.Activate();
                return;
            }

            // When the splash closes, the main window it played over is brought to the front.
            splash.Closed += (_, _) => BringToFront(main);
            splash.PlayOver(main);
        }
        finally
        {
            _prompting = false;
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // This background thread forces exit after 4 seconds if cleanup hangs; being a background
        // thread, it does not itself keep the process alive.
        var sigKeepalive = new Thread(() =>
        {
            Thread.Sleep(4000);
            Environment.Exit(0);
        }) { IsBackground = true };
        sigKeepalive.Start();

        // Errors while stopping are swallowed, so the cleanup steps below still run.
        try
        {
            if (MainWindow is MainWindow main)
                main.StopCatchingBlocking();
        }
        catch
        {
        }
        WinEventHooks.Uninstall();
        UpdateCoordinator.ApplyUpdatesOnExit();
        InstanceGuard.Release();
        _single?.Dispose();
        base.OnExit(e);
    }
}
