/*
 * A WPF setup window that steps through screens (start, close-the-app prompt, installing, result)
 * by rewriting one shared title, body, progress track and pair of buttons through SetScreen. Each
 * screen also swaps the actions behind the two buttons, so OnPrimary and OnSecondary always run
 * whatever the current screen assigned. BeginInstall runs Installer.Run on a background thread
 * while _busy holds the window open, then chooses the final screen from the returned
 * InstallResult.
 */
using System;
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
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set by every SetScreen call; a null action makes the matching button click do nothing.
        /// </summary>
        Action _primary;
        Action _secondary;
        /// <summary>
        /// True only while Installer.Run is in progress; the Closing handler, FadeClose, Escape and
        /// the close button's enabled state all read it.
        /// </summary>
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
            // Opacity starts at 0 so the first frame is invisible; this handler fades it to 1 over
            // 180 ms.
            Loaded += (s, e) => BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        }

        void FadeClose()
        {
            // While busy nothing happens; otherwise Close runs after the 140 ms fade, and the
            // Closing handler lets it through because _busy is false.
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
            // Presses that start on a Button are skipped so they stay clicks; any exception from
            // DragMove is discarded.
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

            // Because _busy is set before the installing screen is shown, that screen disables the
            // cross; the result screens re-enable it.
            CloseX.IsEnabled = !_busy;
            Primary.Content = primary;
            // A null label hides the button; the installing screen passes null for both, leaving
            // only the text and the progress track.
            Primary.Visibility = primary == null ? Visibility.Collapsed : Visibility.Visible;

            Secondary.Content = secondary;
            Secondary.Visibility = secondary == null ? Visibility.Collapsed : Visibility.Visible;

            _primary = onPrimary;
            _secondary = onSecondary;

            if (primary != null) Primary.Focus();

            // Every screen change fades the inner content in from 0 over 220 ms.
            Inner.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
        }

        void ShowStart()
        {
            // Both the reinstall and welcome screens lead to BeginInstall; only the wording
            // differs.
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
            // Checked before _busy is set, so this screen can still be cancelled; Try again calls
            // BeginInstall again and repeats the check.
            if (Installer.IsTelraRoOpen())
            {
                // Never mix an update with a running copy.
                SetScreen(
                    "Please close TelraRo first",
                    "TelraRo is open right now. Close it, then press Try again.",
                    "Try again", BeginInstall, "Cancel", FadeClose);
                return;
            }

            _busy = true;
            SetScreen(
                "Installing TelraRo...",
                "This takes about a minute. Please keep this window open.",
                null, null, null, null, progress: true);

            string savedCopy = null;
            // Running on a thread-pool thread keeps the UI and pill animation live; the await
            // resumes on the UI thread, so the SetScreen calls below touch controls from that
            // thread.
            InstallResult result = await Task.Run(() => Installer.Run(out savedCopy));

            // Cleared before the result screens so their Close and Cancel buttons and the cross
            // can close the window.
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

                // The install finished but saved files were not put back; savedCopy, filled by
                // Installer.Run, is shown so the user can find the folder.
                case InstallResult.SavedFilesNotRestored:
                    SetScreen(
                        "TelraRo is installed",
                        "One thing did not go as planned: your saved sign-in could not be put back. " +
                        "A safe copy is in this folder:\n" + savedCopy +
                        "\nPlease send it to us before you do anything else.",
                        "Close", FadeClose);
                    break;

                // Any other InstallResult value lands here and offers a retry.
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
