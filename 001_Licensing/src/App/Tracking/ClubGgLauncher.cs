namespace App.Tracking;

// Where the poker client's program is.
public static class ClubGgLauncher
{
    /// <summary>The configured program when that file exists, else null.</summary>
    public static string? FindExecutablePath(string? configured)
    {
        string? path = configured?.Trim().Trim('"');
        return !string.IsNullOrEmpty(path) && File.Exists(path) ? path : null;
    }
}
