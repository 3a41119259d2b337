using TelraRo.Core.Licensing;

namespace Input;

/// <summary>Opens a web page in the user's browser, for the windows that report a failure.</summary>
internal static class Browser
{
    /// <summary>False when no browser could be started for the address.</summary>
    public static bool TryOpen(string url)
    {
        try
        {
            UrlLauncher.LaunchUrl(url);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
