/*
 * Shows the launch splash and hands over to the main window. ShowMain starts the update check,
 * then reuses a handed-off splash or the early logo splash, or makes a new one. Once the splash
 * has entered, it queues the main window's creation at idle priority. The early splash from
 * ShowLogoSplash lives in _earlySplash, and TakeEarlySplash clears that field as it hands the
 * splash on, so the splash is reused or dismissed only once. A launch update, when there is one,
 * can hold the splash at the logo and runs there after catching has stopped on the UI thread.
 */
using System.Windows;
using System.Windows.Threading;
using Input;
using TelraRo.Core.Setup;

namespace TelraRo.App;

public partial class App
{
    void ShowMain(SplashWindow? handOff = null)
    {
        BeginLaunchUpdate();
        // The caller's splash comes first; TakeEarlySplash only runs without one and clears the
        // early field as it returns it.
        var splash = handOff ?? TakeEarlySplash() ?? new SplashWindow();
        // With a handOff the early splash was never taken, so one may still be open and is
        // dismissed here.
        if (handOff is not null)
            DismissEarlySplash();
        if (!splash.IsVisible)
            splash.Show();

        var update = _launchUpdate;
        if (update is not null)
        {
            // Holds while the check is pending or reports Required; a completed check with any
            // other result lets the splash go on.
            splash.MayHold = () => !update.CheckTask.IsCompleted
                || update.CheckTask.Result == LaunchUpdateResult.Required;
            splash.AtLogo = panel => WindowEffects.RunLaunchUpdateAtLogo(update, panel, StopCatchingOnUi);
        }
        splash.AfterEntered(() => Dispatcher.BeginInvoke(ShowMainWindow, DispatcherPriority.ApplicationIdle));

        // Dispatcher.Invoke waits until StopCatching has run on the UI thread, so the update at
        // the logo starts only after catching has stopped.
        void StopCatchingOnUi() => Dispatcher.Invoke(StopCatching);

        void StopCatching()
        {
            // Any exception from stopping is swallowed, so the update at the logo still proceeds.
            try
            {
                (MainWindow as MainWindow)?.StopCatchingBlocking();
            }
            catch
            {
            }
        }

        void ShowMainWindow()
        {
            var main = new MainWindow();
            MainWindow = main;
            splash.PlaceUnder(main);
            // _mainReady turns true only here, after the splash closes, so RecoverAccess does
            // nothing while the splash is still over the window.
            splash.Closed += (_, _) =>
            {
                BringToFront(main);
                _mainReady = true;
                Dispatcher.BeginInvoke(RecoverAccess);
                // The window is open and any launch update is over: auto-catch starts as the setting says.
                main.StartAutoCatch();
            };
            splash.PlayOver(main);
            main.Show();
            BringToFront(main);
            ShutdownMode = ShutdownMode.OnMainWindowClose;
        }
    }

    Licensing.LaunchUpdater? _launchUpdate;

    /// <summary>
    /// Starts the launch update check once; later calls keep the first. Outside an installed build,
    /// or with no update credentials, there is no launch update.
    /// </summary>
    void BeginLaunchUpdate()
    {
        if (_launchUpdateAsked)
            return;
        _launchUpdateAsked = true;
        // Without a source _launchUpdate stays null, and ShowMain then sets no hold or logo
        // handler.
        if (UpdateCoordinator.CreateLaunchUpdateSource(StoredPass) is not { } source)
            return;
        _launchUpdate = new Licensing.LaunchUpdater(source);
        _launchUpdate.EnsureCheckStarted();
    }

    void ShowLogoSplash()
    {
        try
        {
            var splash = new SplashWindow();
            // _logoAt is set only on a restart that passed all four bounds; otherwise the splash
            // keeps its default placement.
            if (_logoAt is { } at)
            {
                splash.WindowStartupLocation = WindowStartupLocation.Manual;
                splash.Left = at.Left;
                splash.Top = at.Top;
                splash.Width = at.Width;
                splash.Height = at.Height;
            }
            splash.JumpToLogo();
            splash.Closed += (_, _) =>
            {
                // This clears the field only if it still holds this splash, so closing a splash
                // that was already taken leaves the field alone.
                if (_earlySplash == splash)
                    _earlySplash = null;
            };
            _earlySplash = splash;
            splash.Show();
        }
        catch
        {
            // After a failure there is no early splash, and ShowMain falls back to a new
            // SplashWindow.
            _earlySplash = null;
        }
    }

    SplashWindow? TakeEarlySplash()
    {
        var splash = _earlySplash;
        _earlySplash = null;
        return splash;
    }

    void DismissEarlySplash()
    {
        TakeEarlySplash()?.Dismiss();
    }
}
