/*
 * While locked out, a one-minute timer and the main window's Activated event both call
 * OnPlanCheck, which refreshes the licence at most once every 10 seconds. ExitLockOut stops the
 * timer and unhooks the event. The _lockedOut flag makes both entering and exiting run only once
 * per change.
 */
using System;
using System.Windows.Threading;
using App.Strings;
using Input;
using TelraRo.App.Overlay;

namespace TelraRo.App;

public partial class App
{
    /// <summary>True while the main window shows the lock screen.</summary>
    internal bool LockedOut => _lockedOut;

    void EnterLockOut(MainWindow main)
    {
        if (_lockedOut)
            return;

        _lockedOut = true;
        // Starting the clock now means an activation right after entering lock-out is throttled.
        _planCheckedAt = DateTime.UtcNow;
        _planCheck = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _planCheck.Tick += OnPlanCheck;
        _planCheck.Start();
        main.Activated += OnPlanCheck;
        main.ShowAccount();
        if (!main.IsVisible)
            main.Show();
        BringToFront(main);
    }

    void ExitLockOut()
    {
        if (!_lockedOut)
            return;

        _lockedOut = false;
        _planCheck?.Stop();
        _planCheck = null;
        if (MainWindow is MainWindow main)
        {
            main.Activated -= OnPlanCheck;
            main.ShowAccount();
        }
    }

    async void OnPlanCheck(object? sender, EventArgs e)
    {
        // Example: an activation 4 seconds after the last refresh returns here without refreshing.
        if (_license is null || DateTime.UtcNow - _planCheckedAt < TimeSpan.FromSeconds(10))
            return;

        // The timestamp moves before the await, so timer ticks and activations during the refresh
        // are throttled too.
        _planCheckedAt = DateTime.UtcNow;
        try
        {
            await _license.RefreshInBackgroundAsync();
        }
        catch (Exception ex)
        {
            // As an async void handler, a throw here would have nowhere to go, so refresh failures
            // are only logged.
            Logger.WriteLog(StringTable.StringAt410() + ex.Message);
        }
    }
}
