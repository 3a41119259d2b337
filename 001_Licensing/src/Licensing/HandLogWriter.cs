/*
 * Appends a finished hand's text to a per-hand log file inside the directory the injected delegate
 * returns, and writes report files into a sibling folder that is then pruned to MaxFileCount
 * files. The delegate is called again on every write, so the target directory can change between
 * calls. The same hand always gets the same file name, so repeated writes for it land in one file,
 * opened for append with retries.
 */
using System.IO;
using System.Text;
using App.Tracking;
using Localization;
using Hand = App.Tracking.GameRound;

namespace Licensing;

/// <summary>
/// Writes a completed hand to its own log file under the session directory supplied by
/// <see cref="Func{T}"/>, and writes report files into a folder beside that directory.
/// </summary>
public sealed class HandLogWriter
{
    public HandLogWriter(Func<string> sessionDirectoryNameProvider)
    {
        _sessionDirectoryNameProvider = sessionDirectoryNameProvider;
    }

    /// <summary>
    /// GetBytes on this encoding returns no BOM, so the preamble is added by hand only while the
    /// file is still empty and appends never put a BOM mid-file.
    /// </summary>
    private static readonly UTF8Encoding Utf8WithBom = new(encoderShouldEmitUTF8Identifier: true);

    private readonly Func<string> _sessionDirectoryNameProvider;

    public const int MaxFileCount = 500;

    public string WriteLogEntry(Hand hand, string handLogText)
    {
        var directory = _sessionDirectoryNameProvider();
        Directory.CreateDirectory(directory);

        var name = BuildFileName(hand);
        var fullPath = Path.Combine(directory, name);

        // Trailing newlines are trimmed before one fixed terminator is added, so entries are
        // separated the same way however the text ended.
        var payload = Utf8WithBom.GetBytes(handLogText.TrimEnd('\n') + StringTable.GetString108());

        // Up to five attempts: each IOException or UnauthorizedAccessException waits 40, 80, 120,
        // 160, then 200 ms, the last wait coming just before the final throw, while other
        // exceptions are not retried.
        Exception? last = null;
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                using var stream = new FileStream(
                    fullPath,
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete);

                // The length is read before writing so a failed write can be rolled back to it.
                var length = stream.Length;
                var bytes = length == 0 ? Utf8WithBom.GetPreamble().Concat(payload).ToArray() : payload;

                try
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(flushToDisk: true);
                }
                catch
                {
                    try
                    {
                        // Truncating to the earlier length removes partial bytes, so a retry does
                        // not leave half an entry ahead of the full one.
                        stream.SetLength(length);
                    }
                    catch (Exception exception)
                    {
                        ActivityLog.AppendLog(StringTable.GetString109() + exception.GetType().Name +
                            StringTable.GetString110());
                    }

                    throw;
                }

                return fullPath;
            }
            catch (IOException exception)
            {
                // Shared file contention
                last = exception;
                Thread.Sleep(40 * (attempt + 1));
            }
            catch (UnauthorizedAccessException exception)
            {
                last = exception;
                Thread.Sleep(40 * (attempt + 1));
            }
        }

        // Reached only when all five attempts failed; the last exception becomes the inner
        // exception.
        throw new IOException(StringTable.GetString111() + fullPath + StringTable.GetString112() + last?.Message, last);
    }

    /// <summary>
    /// Built from the local start time, tournament id, game label, hand id and table name; the
    /// extension is added after sanitizing, so it is never changed.
    /// </summary>
    public static string BuildFileName(Hand hand)
    {
        var dt = hand.StartTime.ToLocalTime().ToString(StringTable.GetString113());
        var safe = HandHistoryFormatter.FormatDescription(hand.HandId) + StringTable.GetString23() +
            HandHistoryFormatter.FormatDescription(hand.TableName);
        var separator = StringTable.GetString24();
        // Slashes become hyphens here rather than the underscores SanitizeFileName would use.
        var gameLabel = GameTypeExtensions.GetGameLabel(hand.GameType, hand.IsHiLo).Replace('/', '-');
        return SanitizeFileName(
                $"{StringTable.GetString114()}{dt}{separator}{hand.TournamentId}{separator}{gameLabel}{separator}{safe}") +
            StringTable.GetString115();
    }

    private static string SanitizeFileName(string value)
    {
        if (value.IndexOfAny(InvalidFileNameChars) < 0)
        {
            return value;
        }

        foreach (var ch in InvalidFileNameChars)
        {
            value = value.Replace(ch, '_');
        }

        return value;
    }

    /// <summary>
    /// The invalid set comes from the platform, so Windows rejects more characters than other
    /// systems.
    /// </summary>
    private static readonly char[] InvalidFileNameChars = Path.GetInvalidFileNameChars();

    /// <summary>Writes the reason line, a separator and the given lines into a timestamped report file beside the session directory.</summary>
    public string WriteReport(string sessionNamePrefix, string handExportReason,
        IEnumerable<string> bodies)
    {
        // Trimming trailing separators makes GetDirectoryName return the parent and GetFileName
        // the folder name, so reports go to a sibling folder; with no parent, the folder is made
        // inside the session path.
        var sessionsRoot = _sessionDirectoryNameProvider().TrimEnd('\\', '/');
        var exportsRoot = Path.Combine(Path.GetDirectoryName(sessionsRoot) ?? sessionsRoot,
            Path.GetFileName(sessionsRoot) + StringTable.GetString116());
        Directory.CreateDirectory(exportsRoot);

        var path = Path.Combine(exportsRoot, SanitizeFileName(
            DateTime.Now.ToString(StringTable.GetString117()) + StringTable.GetString118() + sessionNamePrefix) +
            StringTable.GetString115());

        File.WriteAllLines(path, new[]
            {
                StringTable.GetString119() + handExportReason,
                StringTable.GetString26(),
            }.Concat(bodies),
            Encoding.UTF8);
        // Pruning runs after writing, so the new report counts toward the kept files.
        PruneOldFiles(exportsRoot, MaxFileCount);
        return path;
    }

    /// <summary>
    /// Keeps the first keepCount matching files in descending name order and deletes the rest,
    /// logging and skipping each failed delete; a keepCount of zero or less deletes every match.
    /// </summary>
    public static void PruneOldFiles(string storageDirectory, int keepCount)
    {
        try
        {
            foreach (var file in new DirectoryInfo(storageDirectory)
                         .GetFiles(StringTable.GetString120())
                         .OrderByDescending(static entry => entry.Name)
                         .Skip(keepCount))
            {
                try
                {
                    file.Delete();
                }
                catch (Exception exception)
                {
                    ActivityLog.AppendLog(StringTable.GetString121() + exception.GetType().Name +
                        StringTable.GetString110());
                }
            }
        }
        catch
        {
            // Best-effort pruning; enumeration failure must not stop report writes.
        }
    }
}
