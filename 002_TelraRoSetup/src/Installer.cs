using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace TelraRo.Setup
{
    // Everything that touches the disk, kept free of any UI so it can be read
    // on its own.
    public static class Installer
    {
        // Same place Velopack installs to on player computers.
        public static string InstallDir =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TelraRo");

        public static string AppExe => Path.Combine(InstallDir, "current", "TelraRo.App.exe");

        public static bool IsInstalled => File.Exists(AppExe);

        public static bool IsTelraRoOpen()
        {
            return Process.GetProcessesByName("TelraRo.App").Length > 0
                || Process.GetProcessesByName("TelraRo").Length > 0;
        }

        // What is ours is everything the installer puts here. The account,
        // the licence and your saved settings are the rest.
        internal static bool IsUserData(string path)
        {
            // Directories count as saved data unless they are the installer's "current" or
            // "packages". Loose files count unless they are .exe or .dll. Any other new folder or
            // file type is therefore kept.
            string name = Path.GetFileName(path);

            if (Directory.Exists(path))
            {
                return !name.Equals("current", StringComparison.OrdinalIgnoreCase)
                    && !name.Equals("packages", StringComparison.OrdinalIgnoreCase);
            }

            string ext = Path.GetExtension(name);
            return !ext.Equals(".exe", StringComparison.OrdinalIgnoreCase)
                && !ext.Equals(".dll", StringComparison.OrdinalIgnoreCase);
        }

        static void CopyAll(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var f in Directory.GetFiles(from))
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
            foreach (var d in Directory.GetDirectories(from))
                CopyAll(d, Path.Combine(to, Path.GetFileName(d)));
        }

        // Only entries that IsUserData accepts are copied. "backup" is created only
        // when at least one is found, so later Directory.Exists(backup) also means
        // "something was saved".
        internal static void SaveUserData(string installDir, string backup)
        {
            foreach (string entry in Directory.GetFileSystemEntries(installDir).Where(IsUserData))
            {
                string dest = Path.Combine(backup, Path.GetFileName(entry));
                if (Directory.Exists(entry))
                {
                    CopyAll(entry, dest);
                }
                else
                {
                    Directory.CreateDirectory(backup);
                    File.Copy(entry, dest, true);
                }
            }
        }

        // Put the saved files back. Returns false if anything could not be put
        // back, in which case the caller keeps the backup.
        internal static bool Restore(string backup, string target)
        {
            bool allBack = true;

            // Existing files at the destination are never overwritten. Whatever the fresh install
            // put in place wins over the saved copy.
            foreach (string entry in Directory.GetFileSystemEntries(backup))
            {
                string dest = Path.Combine(target, Path.GetFileName(entry));
                try
                {
                    if (Directory.Exists(entry))
                    {
                        Directory.CreateDirectory(dest);
                        if (!Restore(entry, dest)) allBack = false;
                    }
                    else if (!File.Exists(dest))
                    {
                        Directory.CreateDirectory(target);
                        File.Copy(entry, dest, false);
                    }
                }
                catch
                {
                    // One failed entry does not stop the loop. The rest are still attempted.
                    allBack = false;
                }

                // If something is still not in place, say so - do not pretend.
                if (!Directory.Exists(entry) && !File.Exists(dest))
                    allBack = false;
            }

            return allBack;
        }

        public static InstallResult Run(out string savedCopyFolder)
        {
            savedCopyFolder = null;

            string work = Path.Combine(
                Path.GetTempPath(),
                "TelraRo-Setup-" + Guid.NewGuid().ToString("N"));
            string backup = Path.Combine(work, "saved");
            string setupExe = Path.Combine(work, "TelraRo-win-Setup.exe");
            // Read before anything runs, so it reflects the folder as it was, not as the installer
            // leaves it.
            bool hadInstall = Directory.Exists(InstallDir);

            try
            {
                Directory.CreateDirectory(work);

                // 1. Set the saved files aside, out of the installer's way.
                if (hadInstall)
                    SaveUserData(InstallDir, backup);

                // 2. Take the installer that is built into this very file.
                using (var bundled = Assembly
                    .GetExecutingAssembly()
                    .GetManifestResourceStream("VelopackSetup.exe"))
                {
                    if (bundled == null) { TryDelete(work); return InstallResult.CouldNotPrepare; }

                    using (var outFile = File.Create(setupExe))
                        bundled.CopyTo(outFile);
                }
            }
            catch
            {
                // Nothing has touched InstallDir yet, so throwing away the half-made backup along
                // with the work folder loses nothing.
                TryDelete(work);
                return InstallResult.CouldNotPrepare;
            }

            // 3. Run it, silently, and wait for it to finish.
            try
            {
                var psi = new ProcessStartInfo(setupExe, "--silent")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = work,
                };

                using (var p = Process.Start(psi))
                {
                    // Generous, but not forever - a stalled installer must not
                    // leave this window spinning for the rest of the day.
                    if (!p.WaitForExit(15 * 60 * 1000))
                    {
                        try { p.Kill(); } catch { }
                        return AfterFail(backup, work, ref savedCopyFolder,
                            InstallResult.SetupFailed);
                    }

                    // A zero exit code alone is not trusted. The app exe must also exist where
                    // IsInstalled looks for it.
                    if (p.ExitCode != 0 || !IsInstalled)
                        return AfterFail(backup, work, ref savedCopyFolder,
                            InstallResult.SetupFailed);
                }
            }
            catch
            {
                return AfterFail(backup, work, ref savedCopyFolder,
                    InstallResult.SetupFailed);
            }

            // 4. Put the account, the licence and the settings back.
            if (Directory.Exists(backup) && !Restore(backup, InstallDir))
            {
                // The work folder is deliberately not deleted here, because the backup lives
                // inside it and its path goes back to the caller.
                savedCopyFolder = backup;
                return InstallResult.SavedFilesNotRestored;
            }

            TryDelete(work);
            return InstallResult.Ok;
        }

        static InstallResult AfterFail(string backup, string work, ref string savedCopyFolder,
            InstallResult result)
        {
            // Saved files are put back even when setup failed. If that is incomplete, the result
            // reports the lost files instead of the setup failure, so the player is told where the
            // copy is.
            if (Directory.Exists(backup) && !Restore(backup, InstallDir))
            {
                savedCopyFolder = backup;
                return InstallResult.SavedFilesNotRestored;
            }
            TryDelete(work);
            return result;
        }

        static void TryDelete(string dir)
        {
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
        }

        public static void OpenTelraRo()
        {
            try
            {
                // The shell launches the exe from its own folder. Any failure is swallowed, since
                // the result screen is already shown.
                Process.Start(new ProcessStartInfo(AppExe)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(AppExe),
                });
            }
            catch { /* the install itself already succeeded */ }
        }
    }

    public enum InstallResult
    {
        Ok,
        CouldNotPrepare,
        SetupFailed,
        SavedFilesNotRestored,
    }
}
