using System.Diagnostics;

namespace Input;

/// <summary>Opens a web page in the user's browser.</summary>
internal static class Browser
{
    /// <summary>False when no browser could be started for the address.</summary>
    public static bool TryOpen(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
