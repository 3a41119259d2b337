/*
 * Appends timestamped lines to a log file under the user's local application data folder, opening
 * the file only on the first write. WriteLog is gated by a static flag and by a failure latch: any
 * exception while writing sets the latch and closes the writer, so every later call returns at
 * once. OpenLog starts the file over once it has grown past MaxLogSize, otherwise appends to it,
 * and writes a header line before returning the writer.
 */
using App.Strings;

namespace Input;

internal static class Logger
{
    public static readonly bool isLogEnabled = false;

    private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();

    private const long MaxLogSize = 4_194_304; // Kept under 4 MB across restarts.

    private static System.IO.StreamWriter? _writer; private static bool _failed;

    public static void WriteLog(string p)
    {
        // Each line is the milliseconds since the type's stopwatch started, right-aligned in 10
        // characters, then a separator, then the message; the writer is opened here on first use.
        if (!isLogEnabled || _failed) return; try { (_writer ??= OpenLog()).WriteLine($"{Clock.Elapsed.TotalMilliseconds.ToString(StringTable.StringAt123()),10}{StringTable.StringAt223()}{p}"); } catch { _failed = true; CloseLog(); }
    }

    public static void CloseLog()
    {
        // Dispose errors are ignored; clearing _writer lets the next write reopen the file through
        // OpenLog unless _failed is already set.
        try { _writer?.Dispose(); } catch { } _writer = null;
    }

    private static System.IO.StreamWriter OpenLog()
    {
        var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.StringAt170()); System.IO.Directory.CreateDirectory(dir);
        var path = System.IO.Path.Combine(dir, StringTable.StringAt224()); var size = System.IO.File.Exists(path) ? new System.IO.FileInfo(path).Length : 0;
        // Size is checked only when the file is opened, so it can still grow past the limit while
        // open; ReadWrite sharing lets others read it meanwhile, and AutoFlush pushes out each
        // line as it is written.
        var writer = new System.IO.StreamWriter(new System.IO.FileStream(path, size > MaxLogSize ? System.IO.FileMode.Create : System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite)) { AutoFlush = true };
        writer.WriteLine($"{StringTable.StringAt225()}{DateTime.Now.ToString(StringTable.StringAt226())}{StringTable.StringAt227()}"); return writer;
    }
}
