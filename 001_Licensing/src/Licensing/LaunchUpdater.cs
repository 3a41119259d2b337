/*
 * Runs a launch-time update check, and optionally a download and apply, against an
 * ILaunchUpdateSource. Each stage is bounded by a timeout and reports a LaunchUpdateResult instead
 * of throwing. EnsureCheckStarted starts the check once and caches its task. DownloadAndApplyAsync
 * awaits that task and continues only on Found.
 */
using TelraRo.Core.Setup;

namespace Licensing;

public sealed class LaunchUpdater
{
    public static readonly TimeSpan DefaultCheckTimeout = TimeSpan.FromSeconds(3.5);
    public static readonly TimeSpan DefaultDownloadTimeout = TimeSpan.FromSeconds(60);
    private readonly ILaunchUpdateSource _updateSource;
    private readonly TimeSpan _updateCheckTimeout;
    private readonly TimeSpan _updateDownloadTimeout;
    private Task<LaunchUpdateResult>? _updateCheck;
    /// <summary>
    /// Flipped from 0 to 1 by the first DownloadAndApplyAsync call that passes the check, so only
    /// one download ever runs.
    /// </summary>
    private int _updateDownloadStarted;

    public LaunchUpdater(
        ILaunchUpdateSource updateSource,
        TimeSpan? updateCheckTimeout = null,
        TimeSpan? updateDownloadTimeout = null)
    {
        _updateSource = updateSource;
        _updateCheckTimeout = updateCheckTimeout ?? DefaultCheckTimeout;
        _updateDownloadTimeout = updateDownloadTimeout ?? DefaultDownloadTimeout;
    }

    /// <summary>
    /// Example: (true, true, false) gives true; once the check has finished, or if nothing needs
    /// fixing, it gives false.
    /// </summary>
    public static bool CanApply(bool anyNeedsFix, bool updateCheckStarted, bool updateCheckFinished)
        => anyNeedsFix && updateCheckStarted && !updateCheckFinished;

    public static bool ShouldSkip(LaunchUpdateResult result)
        => result is not (LaunchUpdateResult.Found or LaunchUpdateResult.Restarting);

    public void EnsureCheckStarted()
    {
        _updateCheck ??= FindSafelyAsync();
    }

    /// <summary>
    /// Before EnsureCheckStarted is called this yields Skipped, so DownloadAndApplyAsync then
    /// returns Skipped without downloading.
    /// </summary>
    public Task<LaunchUpdateResult> CheckTask
        => _updateCheck ?? Task.FromResult(LaunchUpdateResult.Skipped);

    private async Task<LaunchUpdateResult> FindSafelyAsync()
    {
        try
        {
            var find = _updateSource.FindAsync();
            // Races the search against a delay; with the 3.5 s default, a search still running
            // after 3.5 s counts as timed out.
            var complete = await Task.WhenAny(find, Task.Delay(_updateCheckTimeout)).ConfigureAwait(false);
            if (complete != find)
            {
                // Observes a later fault of the abandoned search so its exception does not go
                // unobserved.
                _ = find.ContinueWith(static t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                return LaunchUpdateResult.CheckTimedOut;
            }
            return await find.ConfigureAwait(false) ? LaunchUpdateResult.Found : LaunchUpdateResult.NoUpdate;
        }
        catch
        {
            return LaunchUpdateResult.CheckFailed;
        }
    }

    public async Task<LaunchUpdateResult> DownloadAndApplyAsync(
        Action<int> onProgress,
        string[] args,
        Action? beforeRestart = null)
    {
        var check = await CheckTask.ConfigureAwait(false);
        if (check != LaunchUpdateResult.Found) return LaunchUpdateResult.Skipped;
        // Exchange returns the previous value, so any caller after the first sees 1 and skips.
        if (Interlocked.Exchange(ref _updateDownloadStarted, 1) == 1) return LaunchUpdateResult.Skipped;

        using var cancellation = new CancellationTokenSource();
        Task download;
        // Progress is clamped before reporting: 150 becomes 100 and -5 becomes 0; the catch
        // handles a synchronous throw from DownloadAsync.
        try { download = _updateSource.DownloadAsync(value => onProgress(Math.Clamp(value, 0, 100)), cancellation.Token); }
        catch { return LaunchUpdateResult.DownloadFailed; }
        if (await Task.WhenAny(download, Task.Delay(_updateDownloadTimeout)).ConfigureAwait(false) != download)
        {
            // Signals the source to stop, then observes any fault the cancelled download raises
            // later.
            cancellation.Cancel();
            _ = download.ContinueWith(static t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            return LaunchUpdateResult.DownloadTimedOut;
        }
        try { await download.ConfigureAwait(false); } catch { return LaunchUpdateResult.DownloadFailed; }

        // beforeRestart runs before applying; an exception from either maps to ApplyFailed.
        try { beforeRestart?.Invoke(); _updateSource.ApplyAndRestart(args); return LaunchUpdateResult.Restarting; }
        catch { return LaunchUpdateResult.ApplyFailed; }
    }
}
