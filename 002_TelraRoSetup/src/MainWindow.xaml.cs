using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

// The TelraRo setup window.
//
// This is a single exe: the Velopack installer engine it installs is embedded
// inside this exe (bundled at build time). There is nothing to download.
//
// The window never closes while it is working - not by the cross, not by
// Escape.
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
        static bool IsUserData(string path)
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

        // Put the saved files back. Returns false if anything could not be put
        // back, in which case the caller keeps the backup.
        static bool Restore(string backup, string target)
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
                {
                    // Only entries that IsUserData accepts are copied. "backup" is created only
                    // when at least one is found, so later Directory.Exists(backup) also means
                    // "something was saved".
                    foreach (string entry in Directory.GetFileSystemEntries(InstallDir).Where(IsUserData))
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

                // 2. Take the installer that is built into this very file.
                using (var bundled = Assembly
                    .GetExecutingAssembly()
                    .GetManifestResourceStream("VelopackSetup.exe"))
                {
                    if (bundled == null) return InstallResult.CouldNotPrepare;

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

    public partial class MainWindow : Window
    {
        Action _primary;
        Action _secondary;
        bool _busy;

        public MainWindow()
        {
            InitializeComponent();

            Loaded += (s, e) => ShowStart();

            // The X never closes us while we are working.
            Closing += (s, e) => { if (_busy) e.Cancel = true; };

            // The heartbeat pill sweeps forever.
            var sweep = new DoubleAnimation(-140, 440, TimeSpan.FromMilliseconds(1300))
            {
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            };
            PillShift.BeginAnimation(TranslateTransform.XProperty, sweep);

            // Appear without a jolt.
            Opacity = 0;
            Loaded += (s, e) => BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        }

        void FadeClose()
        {
            // Ignored while busy, so Cancel or Escape cannot close mid-install.
            if (_busy) return;
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(140));
            fade.Completed += (s, e) => Close();
            BeginAnimation(OpacityProperty, fade);
        }

        void OnCloseX(object sender, RoutedEventArgs e) => FadeClose();

        void OnKey(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && !_busy)
            {
                e.Handled = true;
                FadeClose();
            }
        }

        void Drag(object sender, MouseButtonEventArgs e)
        {
            // Clicks on buttons are left alone so they do not start a drag. DragMove throws if the
            // button is already released, hence the catch.
            if (e.ButtonState == MouseButtonState.Pressed && !(e.OriginalSource is System.Windows.Controls.Button))
            {
                try { DragMove(); } catch { }
            }
        }

        void OnPrimary(object sender, RoutedEventArgs e) => _primary?.Invoke();
        void OnSecondary(object sender, RoutedEventArgs e) => _secondary?.Invoke();

        void SetScreen(string title, string body, string primary, Action onPrimary,
            string secondary = null, Action onSecondary = null, bool progress = false)
        {
            TitleText.Text = title;
            BodyText.Text = body;
            Track.Visibility = progress ? Visibility.Visible : Visibility.Collapsed;

            // This depends on _busy already holding its new value when a screen is set.
            CloseX.IsEnabled = !_busy;
            Primary.Content = primary;
            Primary.Visibility = primary == null ? Visibility.Collapsed : Visibility.Visible;

            Secondary.Content = secondary;
            Secondary.Visibility = secondary == null ? Visibility.Collapsed : Visibility.Visible;

            _primary = onPrimary;
            _secondary = onSecondary;

            // Primary is the default button. Focusing it lets Enter press it, and hidden buttons
            // are not focused.
            if (primary != null) Primary.Focus();

            Inner.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
        }

        void ShowStart()
        {
            if (Installer.IsInstalled)
            {
                SetScreen(
                    "TelraRo is already installed on this computer.",
                    "You can install it again. Your account and license are kept.",
                    "Reinstall TelraRo", BeginInstall, "Cancel", FadeClose);
                return;
            }

            SetScreen(
                "Welcome to TelraRo",
                "This will install TelraRo on your computer. It only takes a moment.",
                "Install TelraRo", BeginInstall, "Cancel", FadeClose);
        }

        async void BeginInstall()
        {
            // Checked before _busy is set, so the "close it first" screen keeps the window
            // closable.
            if (Installer.IsTelraRoOpen())
            {
                // Never mix an update with a running copy.
                SetScreen(
                    "Please close TelraRo first",
                    "TelraRo is open right now. Close it, then press Try again.",
                    "Try again", BeginInstall, "Cancel", FadeClose);
                return;
            }

            // _busy must be set before SetScreen, which reads it to disable the close button.
            _busy = true;
            SetScreen(
                "Installing TelraRo...",
                "This takes about a minute. Please keep this window open.",
                null, null, null, null, progress: true);

            string savedCopy = null;
            // savedCopy is written on the worker thread through the out parameter and read only
            // after the await has finished.
            InstallResult result = await Task.Run(() => Installer.Run(out savedCopy));

            // Cleared before the result screen, so that screen re-enables the close button and
            // FadeClose works again.
            _busy = false;

            switch (result)
            {
                case InstallResult.Ok:
                    SetScreen(
                        "TelraRo is ready",
                        "TelraRo is installed. You can open it now, and it will also be on your desktop.",
                        "Open TelraRo", () => { Installer.OpenTelraRo(); FadeClose(); },
                        "Close", FadeClose);
                    break;

                case InstallResult.SavedFilesNotRestored:
                    SetScreen(
                        "TelraRo is installed",
                        "One thing did not go as planned: your saved sign-in could not be put back. " +
                        "A safe copy is in this folder:\n" + savedCopy +
                        "\nPlease send it to us before you do anything else.",
                        "Close", FadeClose);
                    break;

                default:
                    SetScreen(
                        "TelraRo could not be installed",
                        "Something went wrong. Your account and license are safe. " +
                        "Please close TelraRo if it is open and try again.",
                        "Try again", BeginInstall, "Close", FadeClose);
                    break;
            }
        }
    }
}
