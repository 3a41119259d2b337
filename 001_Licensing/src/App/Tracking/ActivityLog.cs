using Localization;

namespace App.Tracking;

/// <summary>
/// Appends time-stamped lines to a log beside the application, but only while the
/// switch file that enables logging is present.
/// </summary>
public static class ActivityLog
{
    private static readonly object SyncRoot = new object();

    public static bool HasLogFile
    {
        get
        {
            try
            {
                // Any file-system error reads as logging off.
                return File.Exists(Path.Combine(AppContext.BaseDirectory, StringTable.GetString408()));
            }
            catch
            {
                return false;
            }
        }
    }

    public static void AppendLog(string message)
    {
        try
        {
            if (!HasLogFile)
            {
                return;
            }

            // The lock keeps concurrent lines in this process from interleaving.
            lock (SyncRoot)
            {
                string path = Path.Combine(AppContext.BaseDirectory, StringTable.GetString409());
                // Local time is used, not UTC.
                string line = DateTime.Now.ToString(StringTable.GetString410())
                    + StringTable.GetString24()
                    + message
                    + Environment.NewLine;
                File.AppendAllText(path, line);
            }
        }
        catch
        {
            // Logging never interrupts the caller.
        }
    }
}
