using System.Diagnostics;

namespace TelraRo.Core.Licensing;

// Opens an address in the user's browser.
public static class UrlLauncher
{
    public static void LaunchUrl(string url)
    {
        using Process? process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
