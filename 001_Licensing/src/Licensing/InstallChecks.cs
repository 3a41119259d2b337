/*
 * Builds a Windows setup report by running separate checks and turning each result into a
 * CheckItem with a state of Ok, Warn or Missing. The checks cover the helper paths, the bundled
 * files, the detected tracker install and the output folder. Tracker detection reads the registry
 * uninstall lists, probes common install roots, looks for running processes and scans mod folders.
 * The DetectionTargets record passes those lookups in, so FindInstallation can run against
 * supplied fakes. Output folder checks create the folder and then write and delete a probe file,
 * making two attempts before reporting failure.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using TelraRo.Core.Engine;
using TelraRo.Core.Setup;
using Microsoft.Win32;

namespace Licensing;

/// <summary>
/// Marked Windows-only because detection reads the registry through Microsoft.Win32 and uses
/// Windows special folders.
/// </summary>
[SupportedOSPlatform("windows")]
public static class InstallChecks
{
    /// <summary>
    /// Process-wide flag set through SetEnabled and read by CheckRequiredFiles, where it removes
    /// one entry from the required file list.
    /// </summary>
    private static bool enabled;

    /// <summary>
    /// Tells the player to reinstall the app, for when some of its bundled files are gone.
    /// </summary>
    private const string MissingFilesMessage = "Some TelraRo files are missing. Download and reinstall TelraRo to fix this.";

    /// <summary>
    /// Tells the player why the save folder failed, and points them at another folder.
    /// </summary>
    private const string FolderNotWritableMessage = "TelraRo could not save files to this folder. Pick another folder, or check that antivirus or Controlled Folder Access is not blocking TelraRo.";

    public static EnvironmentReport BuildReport(
        Settings settings,
        string outputOverride = null)
    {
        // The tracker is detected once and the same result feeds both the output folder check and
        // the installation check. The output check receives it but does not read it.
        EngineLocation tracker = DetectInstallation();
        // A non-null override replaces the folder from settings for this report only.
        CheckItem output = CheckOutputFolder(outputOverride ?? settings.OutputDirectory, tracker);
        return new EnvironmentReport(
            CheckClubGgPath(settings.ClubGgPath),
            CheckPythonPath(settings.PythonPath),
            CheckRequiredFiles(),
            CheckInstallation(tracker),
            output,
            tracker);
    }

    public static CheckItem CheckClubGgPath(string configured)
    {
        // A null path means no launcher executable was found, whether or not a path was
        // configured.
        string path = App.Tracking.ClubGgLauncher.FindExecutablePath(configured);
        if (path != null)
        {
            return new CheckItem(Localization.StringTable.GetString52(), CheckState.Ok, Localization.StringTable.GetString53(),
                path);
        }
        return new CheckItem(Localization.StringTable.GetString52(), CheckState.Missing,
            Localization.StringTable.GetString54(), null);
    }

    public static CheckItem CheckPythonPath(string configured)
    {
        // A null helper means no working helper was found, so the path comparison below is
        // skipped.
        string helper = TelraRo.Feed.PythonEventFeed.FindWorkingHelper(configured);
        if (helper == null)
        {
            return new CheckItem(Localization.StringTable.GetString55(), CheckState.Missing,
                Localization.StringTable.GetString56(), null);
        }
        // The bundled helper lives under the application base directory. GetString57 is both this
        // subfolder name and the value compared against helper below.
        string bundled = Path.Combine(AppContext.BaseDirectory,
            Localization.StringTable.GetString57(), Localization.StringTable.GetString58());
        // The comparison ignores case, so a configured path differing from the bundled one only in
        // letter case still counts as the bundled helper and gets message 61.
        if (!string.Equals(helper, bundled, StringComparison.OrdinalIgnoreCase))
        {
            return new CheckItem(Localization.StringTable.GetString55(), CheckState.Ok,
                Localization.StringTable.GetString59(),
                helper == Localization.StringTable.GetString57() ? Localization.StringTable.GetString60() : helper);
        }
        return new CheckItem(Localization.StringTable.GetString55(), CheckState.Ok,
            Localization.StringTable.GetString61(), helper);
    }

    public static bool GetEnabled()
    {
        return enabled;
    }

    public static void SetEnabled(bool value)
    {
        enabled = value;
    }

    public static CheckItem CheckRequiredFiles()
    {
        string folder = Path.Combine(AppContext.BaseDirectory, Localization.StringTable.GetString62());
        // With the flag on, two names are required. With it off, GetString64 is required as well,
        // so three names are checked.
        string[] required = GetEnabled()
            ? new[] { Localization.StringTable.GetString63(), Localization.StringTable.GetString65() }
            : new[] { Localization.StringTable.GetString63(), Localization.StringTable.GetString64(), Localization.StringTable.GetString65() };
        // A name counts as present if it exists as given, or if it ends with the GetString757
        // suffix and a copy with GetString782 appended exists. Any absent name makes the whole
        // check Missing.
        if (required.Where(
            name => !System.IO.File.Exists(Path.Combine(folder, name))
                  && !(name.EndsWith(Localization.StringTable.GetString757()) && System.IO.File.Exists(
                      Path.Combine(folder, name + Localization.StringTable.GetString782())))).ToList()
            .Count != 0)
        {
            return new CheckItem(Localization.StringTable.GetString66(), CheckState.Missing,
                Localization.StringTable.GetString56(), null);
        }
        return new CheckItem(Localization.StringTable.GetString66(), CheckState.Ok,
            Localization.StringTable.GetString67(), null);
    }

    public static EngineLocation DetectInstallation()
    {
        // Uses the real registry, file system and process lookups built by CreateDetectionTargets.
        return FindInstallation(CreateDetectionTargets());
    }

    public static EngineLocation FindInstallation(DetectionTargets targets)
    {
        // The uninstall entries are read once into a list, so every known tracker is matched
        // against the same snapshot.
        List<(string DisplayName, string InstallLocation)> entries =
            targets.UninstallEntries().ToList();
        // Trackers are tried in KnownTrackers order, and the first one with any sign of presence
        // is returned, so earlier entries win when several are installed.
        foreach ((string displayKey, string[] installNames, string[] processNames, string[] modFolders) in KnownTrackers)
        {
            string installPath = null;
            bool found = false;
            foreach ((string displayName, string installLocation) in entries)
            {
                // Matching is a case-insensitive prefix test on the display name, so a longer
                // display name that starts with the install name still matches.
                if (!installNames.Any(prefix =>
                        displayName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                // A matching uninstall entry marks the tracker found even when its install folder
                // is blank or does not exist.
                found = true;
                string trimmed = installLocation?.Trim().Trim('"');
                // An unusable folder falls back to GetString26. The loop stops at the first match
                // whose resulting path is non-empty, otherwise later entries are still tried.
                installPath = !string.IsNullOrEmpty(trimmed)
                    && targets.FolderExists(trimmed) ? trimmed : Localization.StringTable.GetString26();
                if (installPath.Length > 0)
                {
                    break;
                }
            }
            // When the registry gives no usable folder, the common install roots are probed in
            // order, and the first root holding the tracker wins.
            if (string.IsNullOrEmpty(installPath))
            {
                foreach (string root in targets.CommonRoots)
                {
                    foreach (string name in installNames)
                    {
                        string candidate = Path.Combine(root, name);
                        if (targets.FolderExists(candidate))
                        {
                            installPath = candidate;
                            found = true;
                            break;
                        }
                    }
                    if (!string.IsNullOrEmpty(installPath))
                    {
                        break;
                    }
                }
            }
            // A running process makes the tracker found, and this flag is also reported as
            // IsRunning.
            bool running = processNames.Any(targets.ProcessRunning);
            // An existing mod root under any of the tracker's mod folder names also counts as
            // presence, even with no install folder. InstallPath can therefore be null in the
            // result.
            found |= running || modFolders.Any(
                name => targets.ModRoots(name).Any(targets.FolderExists));
            if (found)
            {
                // FindModFolders scans the real special folders directly rather than going through
                // targets.ModRoots, so supplied fakes do not affect the returned mod folder list.
                return new EngineLocation(displayKey, installPath, running, FindModFolders(modFolders));
            }
        }
        // Null means none of the known trackers showed any sign of presence.
        return null;
    }

    private static DetectionTargets CreateDetectionTargets()
    {
        return new DetectionTargets(
            UninstallEntries: () => ReadUninstallEntries(),
            FolderExists: System.IO.Directory.Exists,
            ProcessRunning: name =>
            {
                // Only the count of processes is needed, so each Process handle is disposed right
                // away.
                Process[] processes = Process.GetProcessesByName(name);
                foreach (Process process in processes)
                {
                    process.Dispose();
                }
                // True when at least one process with that name exists.
                return processes.Length != 0;
            },
            CommonRoots: new[]
            {
                Environment.GetFolderPath(
                    Environment.SpecialFolder.ProgramFiles),
                Environment.GetFolderPath(
                    Environment.SpecialFolder.ProgramFilesX86),
                Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData),
                    Localization.StringTable.GetString68())
            }.Where(r => !string.IsNullOrEmpty(r)).Distinct(
                    StringComparer.OrdinalIgnoreCase).ToList(),
            ModRoots: GetModRoots);
    }

    /// <summary>
    /// Collects display name and install location pairs from the uninstall key in both registry
    /// views of the machine and user hives. The same program can therefore appear more than once.
    /// </summary>
    private static IEnumerable<(string DisplayName, string InstallLocation)>
        ReadUninstallEntries()
    {
        (RegistryHive, RegistryView)[] views =
        {
            (RegistryHive.LocalMachine, RegistryView.Registry32),
            (RegistryHive.LocalMachine, RegistryView.Registry64),
            (RegistryHive.CurrentUser, RegistryView.Registry32),
            (RegistryHive.CurrentUser, RegistryView.Registry64)
        };
        // Entries from all four views are gathered in view order, so FindInstallation sees machine
        // entries before user entries.
        List<(string, string)> entries = new();
        foreach ((RegistryHive hive, RegistryView view) in views)
        {
            // Each view gets its own try block, so one unreadable view does not stop the remaining
            // ones.
            try
            {
                using RegistryKey baseKey =
                    RegistryKey.OpenBaseKey(hive, view);
                using RegistryKey uninstallKey = baseKey.OpenSubKey(Localization.StringTable.GetString69());
                // A missing uninstall key yields no subkeys instead of a null dereference.
                foreach (string subKeyName in uninstallKey?.GetSubKeyNames() ??
                                      Array.Empty<string>())
                {
                    using RegistryKey entryKey = uninstallKey.OpenSubKey(subKeyName);
                    // Subkeys without a string display name are skipped. The install location may
                    // still be null in the entries that are kept.
                    if (entryKey?.GetValue(Localization.StringTable.GetString70()) is not string displayName)
                    {
                        continue;
                    }
                    entries.Add((displayName,
                        entryKey.GetValue(Localization.StringTable.GetString71()) as string));
                }
            }
            catch
            {
                // a registry hive can be unreadable
            }
        }
        return entries;
    }

    public static CheckItem CheckInstallation(EngineLocation tracker)
    {
        // The three outcomes are no tracker (Missing), installed but not running (Warn) and
        // running (Ok).
        if (tracker == null)
        {
            return new CheckItem(Localization.StringTable.GetString72(), CheckState.Missing,
                Localization.StringTable.GetString73(), null);
        }
        if (!tracker.IsRunning)
        {
            return new CheckItem(Localization.StringTable.GetString72(),
                CheckState.Warn,
                tracker.DisplayName + Localization.StringTable.GetString74(), tracker.InstallPath);
        }
        return new CheckItem(Localization.StringTable.GetString72(), CheckState.Ok,
            tracker.DisplayName + Localization.StringTable.GetString75(), tracker.InstallPath);
    }

    /// <summary>
    /// Returns null when nothing was detected; otherwise the display name is wrapped between two
    /// table strings.
    /// </summary>
    public static string DescribeInstallation(EngineLocation location)
    {
        if (location == null)
        {
            return null;
        }
        return Localization.StringTable.GetString76() + location.DisplayName + Localization.StringTable.GetString77();
    }

    /// <summary>
    /// Checks run in this order: blank path, folder creation, write probe, discouraged location.
    /// The first failing step decides the result.
    /// </summary>
    public static CheckItem CheckOutputFolder(string folder,
        EngineLocation tracker = null)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return new CheckItem(Localization.StringTable.GetString78(),
                CheckState.Missing,
                Localization.StringTable.GetString79(), null);
        }
        try
        {
            // Creating the folder first means a new path is accepted without the user making it.
            // As a side effect, the folder exists after the check.
            Directory.CreateDirectory(folder);
        }
        catch
        {
            return new CheckItem(Localization.StringTable.GetString78(),
                CheckState.Missing,
                Localization.StringTable.GetString80(), folder);
        }
        // A second probe attempt is made before reporting Missing, so a single transient write
        // failure does not fail the check.
        if (!CanWriteProbeFile(folder) && !CanWriteProbeFile(folder))
        {
            return new CheckItem(Localization.StringTable.GetString78(),
                CheckState.Missing,
                Localization.StringTable.GetString81(), folder);
        }
        // A writable folder can still get Warn when its path contains the discouraged text.
        if (IsDiscouragedFolder(folder))
        {
            return new CheckItem(Localization.StringTable.GetString78(),
                CheckState.Warn,
                Localization.StringTable.GetString82(), folder);
        }
        return new CheckItem(Localization.StringTable.GetString78(), CheckState.Ok,
            Localization.StringTable.GetString83(), folder);
    }

    public static IReadOnlyList<string> GetCandidateFolders()
    {
        // Each of four user folders gets the same two sub-segments appended. Unavailable folders
        // come back blank and are dropped, and paths equal apart from case are merged.
        List<string> folders = new Environment.SpecialFolder[]
        {
            Environment.SpecialFolder.MyDocuments,
            Environment.SpecialFolder.UserProfile,
            Environment.SpecialFolder.DesktopDirectory,
            Environment.SpecialFolder.LocalApplicationData
        }.Select(Environment.GetFolderPath)
            .Where(r => !string.IsNullOrWhiteSpace(r)).Select(
                r => Path.Combine(r, Localization.StringTable.GetString383(),
                    Localization.StringTable.GetString556()))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Non-discouraged candidates come first, with discouraged ones moved to the end, and the
        // original order is kept within each group.
        return folders.Where(f => !IsDiscouragedFolder(f)).Concat(folders.Where(IsDiscouragedFolder)).ToList();
    }

    private static bool IsDiscouragedFolder(string folder)
    {
        return folder.Contains(Localization.StringTable.GetString84(),
            StringComparison.OrdinalIgnoreCase);
    }

    public static (string Path, bool FellBack) ResolveOutputFolder(string saved,
        IEnumerable<string> candidates)
    {
        // For example, a saved value of " D:\Out " that is writable returns ("D:\Out", false). If
        // it is not writable and the first writable candidate is C, the result is (C, true).
        bool hasSaved = !string.IsNullOrWhiteSpace(saved);
        if (hasSaved && IsWritableFolder(saved.Trim()))
        {
            return (saved.Trim(), false);
        }
        // Candidates are tried in the given order and the first writable one is chosen.
        foreach (string candidate in candidates)
        {
            if (IsWritableFolder(candidate))
            {
                // FellBack is true only when a saved value existed and had to be replaced. With no
                // saved value it stays false.
                return (candidate, hasSaved);
            }
        }
        // No writable folder at all gives a null path with FellBack false.
        return (null, false);
    }

    public static bool IsWritableFolder(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
        }
        catch
        {
            return false;
        }
        // Like CheckOutputFolder, one retry is made before the folder is judged unwritable.
        if (!CanWriteProbeFile(folder))
        {
            return CanWriteProbeFile(folder);
        }
        return true;
    }

    private static bool CanWriteProbeFile(string folder)
    {
        // A new GUID in each file name keeps repeated or concurrent probes from colliding with
        // each other or with existing files.
        string probe = Path.Combine(folder,
            Localization.StringTable.GetString85() + Guid.NewGuid().ToString(
                Localization.StringTable.GetString86()) +
            Localization.StringTable.GetString87());
        try
        {
            System.IO.File.WriteAllText(probe, Localization.StringTable.GetString88());
        }
        catch
        {
            // A failed write may have left a partial file, so removal is attempted before
            // returning false.
            try
            {
                System.IO.File.Delete(probe);
            }
            catch
            {
                // the probe may not have been created
            }
            return false;
        }
        try
        {
            // The probe counts as a success once written, even if deleting it afterwards fails.
            System.IO.File.Delete(probe);
        }
        catch
        {
            // a leftover empty probe file is harmless
        }
        return true;
    }


    /// <summary>
    /// Yields the name under Documents, Local AppData and Roaming AppData, in that order, lazily
    /// each time it is enumerated.
    /// </summary>
    private static IEnumerable<string> GetModRoots(string name)
    {
        yield return Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.MyDocuments), name);
        yield return Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            name);
        yield return Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), name);
    }

    private static IReadOnlyList<string> FindModFolders(string[] names)
    {
        List<string> found = new();
        // Only roots that currently exist are scanned. The order follows the mod folder names
        // first, then the three roots.
        IEnumerable<string> roots = names.SelectMany(GetModRoots)
            .Where(Directory.Exists);
        foreach (string root in roots)
        {
            try
            {
                // Both the direct children and the grandchildren of each root are checked, two
                // levels deep and no more.
                foreach (string child in
                         Directory.GetDirectories(root))
                {
                    if (IsKnownFileName(child))
                    {
                        found.Add(child);
                    }
                    foreach (string grandChild in Directory
                                 .GetDirectories(child))
                    {
                        if (IsKnownFileName(grandChild))
                        {
                            found.Add(grandChild);
                        }
                    }
                }
            }
            catch
            {
                // a missing or read protected folder is skipped
            }
        }
        return found;
    }

    /// <summary>
    /// One row per tracker: display key, install name prefixes, process names and mod folder names.
    /// The row order sets detection priority.
    /// </summary>
    private static readonly
        (string DisplayKey, string[] InstallNames, string[] ProcessNames,
        string[] ModFolders)[] KnownTrackers =
    {
        (Localization.StringTable.GetString89(), new[] { Localization.StringTable.GetString89() },
            new[] { Localization.StringTable.GetString90() }, new[]
            {
                Localization.StringTable.GetString89()
            }),
        (Localization.StringTable.GetString91(), new[] { Localization.StringTable.GetString91() },
            new[] { Localization.StringTable.GetString92() }, new[]
            {
                Localization.StringTable.GetString93(), Localization.StringTable.GetString91()
            }),
        (Localization.StringTable.GetString94(), new[] { Localization.StringTable.GetString94() },
            new[] { Localization.StringTable.GetString94() }, new[]
            {
                Localization.StringTable.GetString94()
            })
    };

    private static readonly string[] KnownFileNames =
    {
        Localization.StringTable.GetString95(), Localization.StringTable.GetString96(), Localization.StringTable.GetString97(), Localization.StringTable.GetString98(),
        Localization.StringTable.GetString99(), Localization.StringTable.GetString100(), Localization.StringTable.GetString101()
    };

    /// <summary>
    /// Only the last path segment is lowercased, then compared exactly, so only list entries
    /// written in lowercase can ever match.
    /// </summary>
    internal static bool IsKnownFileName(string path)
    {
        return KnownFileNames.Contains(Path.GetFileName(path).ToLowerInvariant());
    }

    /// <summary>
    /// Bundles the lookups FindInstallation depends on, so callers can pass in their own registry,
    /// folder, process and mod root sources.
    /// </summary>
    public sealed record DetectionTargets(
        Func<IEnumerable<(string DisplayName, string InstallLocation)>> UninstallEntries,
        Func<string, bool> FolderExists,
        Func<string, bool> ProcessRunning,
        IReadOnlyList<string> CommonRoots,
        Func<string, IEnumerable<string>> ModRoots);
}
