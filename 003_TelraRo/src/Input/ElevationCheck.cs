using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Text;
using App.Strings;
using TelraRo.App;

namespace Input;

/// Administrator detection and relaunching the app with elevation.
internal static class ElevationCheck
{
    internal static bool AdminMessageShown;

    public static bool IsRunningAsAdmin()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    // Returns true when there is nothing to do here (already elevated, not interactive, or no
    // executable path); false once an elevated copy was started or the user gave up on elevation.
    public static bool TryRelaunchAsAdmin()
    {
        // Returns true so the caller continues normally in this process.
        if (IsRunningAsAdmin() || !Environment.UserInteractive) return true;    // already elevated (or headless - nothing to do)
        string? exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return true;

        var args = new StringBuilder();
        foreach (string arg in Environment.GetCommandLineArgs().Skip(1))
        {
            if (args.Length > 0) args.Append(' ');
            // Each argument is re-quoted so arguments with spaces survive the relaunch.
            args.Append('"').Append(arg.Replace(StringTable.StringAt57(), StringTable.StringAt58())).Append('"');
        }

        // Retries while the dialog returns true; a cancelled prompt (1223) and other failures both
        // ask again.
        do
        {
            try
            {
                var psi = new ProcessStartInfo(exe, args.ToString())
                {
                    UseShellExecute = true,
                    Verb = StringTable.StringAt59(),
                    WorkingDirectory = Environment.CurrentDirectory
                };
                Process.Start(psi)?.Dispose();
                // False tells the caller an elevated copy is starting.
                return false;
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // The elevation prompt was cancelled: ask the user whether to try again.
            }
            catch (Exception)
            {
                // Elevation failed: ask the user whether to try again.
            }
        } while (ShowAdminMessage());

        return false;
    }

    private static bool ShowAdminMessage()
    {
        // Set before showing, so it stays true even if the dialog throws.
        AdminMessageShown = true;
        try { return new AdminNeededDialog().ShowDialog() == true; }
        catch { return false; }
    }
}
