using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using App.Strings;
using TelraRo.App.Overlay;

namespace Input;

/// <summary>Keeps the shell shortcuts of the installed copy in step with its install directory.</summary>
/// <remarks>
/// Only acts when the program runs from the install layout, that is a named app directory
/// below an install root. Shortcuts are read and written through the shell's scripting COM object.
/// </remarks>
internal static class UninstallCleaner
{
    private const int ShcneUpdateItem = 0x0000_2000;
    private const int ShcneAssocChanged = 0x0800_0000;
    private const uint ShcnfIdList = 0x0000;
    private const uint ShcnfPathW = 0x0005;
    private const uint ShcnfFlushNoWait = 0x3000;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int wEventId, uint uFlags, nint dwItem1, nint dwItem2);

    /// <summary>Points shortcuts that start the main program directly at the update stub instead.</summary>
    /// <remarks>
    /// Searches the Start menu programs folder with its subfolders and the top level of the desktop.
    /// A shortcut that fails is logged and skipped; the rest are still handled.
    /// </remarks>
    public static void RemoveShortcutsOfThisApp()
    {
        try
        {
            var appDirectory = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('\\', '/'));
            var installRoot = appDirectory.Parent;
            // Outside the install layout, meaning no parent or an app directory with an unexpected
            // name, the method does nothing, so a copy run from elsewhere never rewrites
            // shortcuts.
            if (installRoot == null || !appDirectory.Name.Equals(StringTable.StringAt240(), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var updateExe = Path.Combine(installRoot.FullName, StringTable.StringAt241());
            // The stub and a second marker file in the root must both exist; otherwise the
            // shortcuts would be pointed at a program that is not there.
            if (!File.Exists(updateExe) || !File.Exists(Path.Combine(installRoot.FullName, StringTable.StringAt242())))
            {
                return;
            }

            var shellType = Type.GetTypeFromProgID(StringTable.StringAt243());
            // Without the scripting COM object, shortcuts cannot be read, so the method returns
            // quietly.
            if (shellType == null)
            {
                return;
            }

            dynamic shell = Activator.CreateInstance(shellType);
            var locations = new List<(string Directory, SearchOption Option)>
            {
                (Environment.GetFolderPath(Environment.SpecialFolder.Programs), SearchOption.AllDirectories),
                (Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), SearchOption.TopDirectoryOnly)
            };

            foreach (var (directory, option) in locations)
            {
                if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                {
                    continue;
                }

                // Only the Start menu is searched recursively; on the desktop only top-level
                // shortcuts are found.
                foreach (var shortcutPath in Directory.EnumerateFiles(directory, StringTable.StringAt244(), option))
                {
                    try
                    {
                        RepointShortcut(shell, shortcutPath, installRoot.FullName, appDirectory.FullName, updateExe);
                    }
                    catch (Exception exception)
                    {
                        // A shortcut that fails is only logged, so one locked or broken file does
                        // not stop the rest.
                        Logger.WriteLog(StringTable.StringAt246() + exception.Message);
                    }
                }
            }
        }
        catch (Exception exception)
        {
            // Any failure in setup is logged and swallowed, so this method never throws to its
            // caller.
            Logger.WriteLog(StringTable.StringAt247() + exception.Message);
        }
    }

    /// <summary>Asks Explorer to refresh every shortcut and program file of this install.</summary>
    /// <remarks>
    /// Notifies the shell about each shortcut in the Start menu, on the desktop and in the pinned
    /// taskbar folder whose target lies in the install root, then about the update stub and the
    /// main program, and finally about a change of file associations.
    /// </remarks>
    public static void CleanUpInstall()
    {
        try
        {
            var appDirectory = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('\\', '/'));
            var installRoot = appDirectory.Parent;
            if (installRoot == null || !appDirectory.Name.Equals(StringTable.StringAt240(), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var shellType = Type.GetTypeFromProgID(StringTable.StringAt243());
            dynamic shell = shellType == null ? null : Activator.CreateInstance(shellType);
            var directories = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.StringAt248())
            };

            foreach (var directory in directories)
            {
                // Without the scripting object, no shortcut target can be read, so every folder is
                // skipped; the stub, the main program and the association change below are still
                // notified.
                if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory) || shell == null)
                {
                    continue;
                }

                foreach (var shortcutPath in Directory.EnumerateFiles(directory, StringTable.StringAt244(), SearchOption.AllDirectories))
                {
                    try
                    {
                        // A missing target becomes StringAt1, so the prefix test below never gets
                        // null.
                        string target = shell.CreateShortcut(shortcutPath).TargetPath ?? StringTable.StringAt1();
                        // The separator appended to the root keeps a sibling folder whose name
                        // only begins with the root name from matching.
                        if (target.StartsWith(installRoot.FullName + StringTable.StringAt251(), StringComparison.OrdinalIgnoreCase))
                        {
                            NotifyItemUpdated(shortcutPath);
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.WriteLog(StringTable.StringAt252() + exception.Message);
                    }
                }
            }

            NotifyItemUpdated(Path.Combine(installRoot.FullName, StringTable.StringAt241()));
            NotifyItemUpdated(Path.Combine(appDirectory.FullName, StringTable.StringAt253()));
            // The association change is sent last, after the per-item updates, with no item
            // pointers, so Explorer refreshes icons and associations as a whole.
            SHChangeNotify(ShcneAssocChanged, ShcnfIdList | ShcnfFlushNoWait, nint.Zero, nint.Zero);
        }
        catch (Exception exception)
        {
            Logger.WriteLog(StringTable.StringAt254() + exception.Message);
        }
    }

    /// <summary>Tells Explorer that an existing file has changed.</summary>
    private static void NotifyItemUpdated(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        // SHChangeNotify with ShcnfPathW expects a pointer to a UTF-16 path, so the string is
        // copied to unmanaged memory, and the finally block frees it even when the call throws.
        var nativePath = Marshal.StringToHGlobalUni(path);
        try
        {
            SHChangeNotify(ShcneUpdateItem, ShcnfPathW | ShcnfFlushNoWait, nativePath, nint.Zero);
        }
        finally
        {
            Marshal.FreeHGlobal(nativePath);
        }
    }

    /// <summary>Recreates a shortcut to the main program as a shortcut to the update stub.</summary>
    /// <remarks>
    /// Shortcuts whose target is outside the app directory or is another file are left untouched.
    /// The old arguments are kept.
    /// </remarks>
    private static void RepointShortcut(dynamic shell, string shortcutPath, string installRoot, string appDirectory, string updateExe)
    {
        var shortcut = shell.CreateShortcut(shortcutPath);
        string target = shortcut.TargetPath ?? StringTable.StringAt1();
        // The separator appended here too keeps a sibling directory that shares the app
        // directory's name prefix from matching.
        if (!target.StartsWith(appDirectory + StringTable.StringAt251(), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!Path.GetFileName(target).Equals(StringTable.StringAt253(), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        string arguments = shortcut.Arguments ?? StringTable.StringAt1();
        string workingDirectory = shortcut.WorkingDirectory ?? StringTable.StringAt1();
        // The old arguments and working directory are read before deleting, because the
        // replacement is built from an empty shortcut at the same path and would otherwise lose
        // them.
        File.Delete(shortcutPath);

        // CreateShortcut on a path that no longer exists yields a blank shortcut; nothing is
        // written to disk until Save.
        var replacement = shell.CreateShortcut(shortcutPath);
        replacement.TargetPath = updateExe;
        replacement.Description = installRoot;
        replacement.Arguments = arguments;
        // A blank working directory, or one starting with the StringAt258 prefix, is replaced by
        // the old target path plus the StringAt259 suffix; any other value is kept unchanged.
        replacement.WorkingDirectory = string.IsNullOrWhiteSpace(workingDirectory) || workingDirectory.StartsWith(StringTable.StringAt258())
            ? target + StringTable.StringAt259()
            : workingDirectory;
        replacement.Save();
    }
}
