namespace TelraRo.Core.Setup;

public enum LaunchUpdateResult
{
    Skipped,
    Found,
    NoUpdate,
    CheckTimedOut,
    CheckFailed,
    DownloadFailed,
    DownloadTimedOut,
    ApplyFailed,
    Restarting,
    // A found update is the one the splash holds at the logo for.
    Required = Found,
}

// Where the launch updater finds, downloads and applies an update; the main program hands in its own.
public interface ILaunchUpdateSource
{
    Task<bool> FindAsync();
    Task DownloadAsync(Action<int> onProgress, CancellationToken cancellation);
    void ApplyAndRestart(string[] args);
}

// One check's answer, under the names the install checks and the status icons use.
public enum CheckState
{
    Ok,
    Warn,
    Missing,
    UpToDate = Ok,
    Available = Warn,
}
