/*
 * Keeps the window's settings controls, the per-table HUD popup and the catching engine in step
 * with the shared `_settings` object, saving it after each change. Checkbox handlers copy control
 * states into settings and then re-run `ApplyTurnAlertVisibility`, `ApplyEffectiveOn` and
 * `Refresh`. The HUD popup loads a row's configs from settings when opened and detaches them when
 * closed. `StartAutoCatch` restarts the timer and lazily creates the engine; the two stop methods
 * tear down the timer, popups, hooks, titles and engine. A logo click plays a one-shot gradient
 * sweep.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using Microsoft.Win32;
using TelraRo.Core.Engine;
using TelraRo.App.Overlay;
using Input;
using App.Strings;

namespace TelraRo.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Works out the wanted state (alert enabled and not collapsed) and compares it with what
        /// is on screen. Only when they differ does it snap or animate. `_turnAnim` acts as a
        /// generation counter, so a hide that finishes after a newer call cannot collapse a group
        /// that was meant to stay open.
        /// </summary>
        private void ApplyTurnAlertVisibility(bool animate = false)
        {
            var enabled = TurnAlertCheck.IsChecked == true;
            TurnAlertExpand.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            // The expander's caption follows the collapsed flag even when nothing else changes.
            TurnAlertExpand.Content = _settings.TurnAlertCollapsed
                ? StringTable.StringAt91()
                : StringTable.StringAt92();
            var open = enabled && !_settings.TurnAlertCollapsed;
            // A group still fading out counts as hidden, so opening it again runs the open.
            var visible = TurnAlertGroup.Visibility == Visibility.Visible && !_turnHiding;
            // Returning here keeps repeated calls, such as each settings change, from restarting
            // running animations.
            if (open == visible) return;

            var token = ++_turnAnim;
            // `_turnHiding` is true only while an animated hide is under way.
            _turnHiding = !open && animate;
            // Passing null removes any running animation, so the local values set below take
            // effect instead of the animated ones.
            TurnAlertScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            TurnAlertGroup.BeginAnimation(OpacityProperty, null);
            TurnAlertArrow.BeginAnimation(OpacityProperty, null);
            if (!animate)
            {
                TurnAlertGroup.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
                TurnAlertScale.ScaleY = 1;
                TurnAlertGroup.Opacity = 1;
                TurnAlertArrow.Opacity = 1;
                return;
            }

            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var duration = TimeSpan.FromMilliseconds(open ? 240 : 200);
            if (open)
            {
                // Starting from zero makes the group grow and fade in from nothing.
                TurnAlertScale.ScaleY = 0;
                TurnAlertGroup.Opacity = 0;
                TurnAlertArrow.Opacity = 0;
                TurnAlertGroup.Visibility = Visibility.Visible;
                TurnAlertScale.BeginAnimation(ScaleTransform.ScaleYProperty,
                    new DoubleAnimation(0, 1, duration) { EasingFunction = ease });
                TurnAlertGroup.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(0, 1, duration));
                // The arrow starts 90 ms late and runs 260 ms, ending at 350 ms, after the group's
                // 240 ms opening.
                TurnAlertArrow.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260))
                    { BeginTime = TimeSpan.FromMilliseconds(90) });
            }
            else
            {
                var hide = new DoubleAnimation(1, 0, duration);
                hide.Completed += (_, _) =>
                {
                    // A newer call has taken over, so this hide leaves the group alone. Otherwise
                    // it collapses the group and restores full scale and opacity, so a later
                    // instant show appears whole.
                    if (_turnAnim != token) return;
                    TurnAlertGroup.Visibility = Visibility.Collapsed;
                    TurnAlertScale.ScaleY = 1;
                    TurnAlertGroup.Opacity = 1;
                    TurnAlertArrow.Opacity = 1;
                };

                TurnAlertScale.BeginAnimation(ScaleTransform.ScaleYProperty,
                    new DoubleAnimation(1, 0, duration) { EasingFunction = ease });
                TurnAlertGroup.BeginAnimation(OpacityProperty, hide);
            }
        }

        private void TurnAlertArrow_Click(object sender, RoutedEventArgs e)
        {
            // The toggled flag is saved before the view is updated, so it persists even if the
            // animation is interrupted.
            _settings.TurnAlertCollapsed = !_settings.TurnAlertCollapsed;
            _settings.Save();
            ApplyTurnAlertVisibility(true);
        }

        private void HudExpand_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag names the panel to toggle.
            if (sender is not FrameworkElement { Tag: string name }) return;
            var panel = (StackPanel)FindName(name);
            SetExpanded(panel, panel.Visibility != Visibility.Visible);
        }

        private void HudGear_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement { DataContext: TableRow row }) return;
            // The flag swallows exactly one click and is then cleared.
            if (_gearPressClosed)
            {
                _gearPressClosed = false;
                return;
            }
            // Clicking the gear of the row already shown closes the popup. A different row's gear
            // closes it and reopens it for that row.
            if (RngPopup.IsOpen && _hudRow?.Key == row.Key)
            {
                RngPopup.IsOpen = false;
                return;
            }
            if (RngPopup.IsOpen) RngPopup.IsOpen = false;
            _hudRow = row;
            // The editors work on the row's own settings entries until `RngPopup_Closed` detaches
            // them.
            PotSize.Config = _settings.PotOddsFor(row.Name);
            SprSize.Config = _settings.SprFor(row.Name);
            RngEdit.Config = _settings.RngFor(row.Name);
            RngEdit.ResetTo = () => _settings.RngDefaults;
            RngPopupTitle.Text = row.Name + StringTable.StringAt179();
            // Every opening starts with all detail sections collapsed.
            foreach (var panel in new[] { PotDetails, SprDetails, RngDetails })
                SetExpanded(panel, false);
            ShowHud();
            // Anchors the popup to the gear that was clicked.
            RngPopup.PlacementTarget = (UIElement)sender;
            RngPopup.IsOpen = true;
        }

        private void ShowHud()
        {
            // Does nothing when no row is open, for example after the popup has closed.
            if (_hudRow is not { } row) return;
            PotSwitch.IsChecked = row.PotOddsOn;
            SprSwitch.IsChecked = row.SprOn;
            RngSwitch.IsChecked = row.RngOn;
        }

        private void ApplyEffectiveOn(TableRow row)
        {
            // Each feature asks settings by its key and the table name, so defaults and per-table
            // choices combine there.
            row.PotOddsOn = _settings.EffectiveOn(StringTable.StringAt129(), row.Name);
            row.SprOn = _settings.EffectiveOn(StringTable.StringAt130(), row.Name);
            row.RngOn = _settings.EffectiveOn(StringTable.StringAt128(), row.Name);
        }

        private void Hud_Committed()
        {
            _settings.Save();
        }

        /// <summary>
        /// Saves any pending edits, then drops the row and the configs so nothing edits settings
        /// while the popup is closed.
        /// </summary>
        private void RngPopup_Closed(object? sender, EventArgs e)
        {
            _settings.Save();
            PotSize.Config = null;
            SprSize.Config = null;
            RngEdit.Config = null;
            _hudRow = null;
        }

        private void Defaults_Committed()
        {
            _settings.Save();
        }

        private void Settings_Changed(object sender, RoutedEventArgs e)
        {
            // A blank box keeps the previous directory; otherwise the text is trimmed.
            _settings.OutputDirectory = string.IsNullOrWhiteSpace(OutputBox.Text) ? _settings.OutputDirectory : OutputBox.Text.Trim();
            _settings.RecordBigOmahaAsPlo4 = BigOmahaCheck.IsChecked == true;
            _settings.ShowSessionProfit = ShowProfitCheck.IsChecked == true;
            // Checked here before the flag is overwritten: switching the alert back on clears
            // collapsed, so it reopens expanded.
            if (TurnAlertCheck.IsChecked == true && !_settings.TurnAlertEnabled)
                _settings.TurnAlertCollapsed = false;
            _settings.TurnAlertEnabled = TurnAlertCheck.IsChecked == true;
            _settings.TurnAlertToFront = TurnFrontCheck.IsChecked == true;
            ApplyTurnAlertVisibility(true);
            _settings.AutoUpdate = AutoUpdateCheck.IsChecked == true;
            _settings.PotOddsDefaultOn = PotOddsDefaultCheck.IsChecked == true;
            _settings.SprDefaultOn = SprDefaultCheck.IsChecked == true;
            _settings.RngDefaultOn = RngDefaultCheck.IsChecked == true;
            // Rows without a name are skipped, since effective state is looked up by name.
            foreach (var row in _rows)
                if (!string.IsNullOrWhiteSpace(row.Name)) ApplyEffectiveOn(row);
            _settings.Save();
            Refresh();
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog { Title = StringTable.StringAt183(), InitialDirectory = OutputBox.Text };
            if (dialog.ShowDialog(this) == true)
            {
                OutputBox.Text = dialog.FolderName;
                // Reuses the settings handler so the new folder is stored and saved.
                Settings_Changed(OutputBox, e);
            }
        }

        /// <summary>
        /// True only when the running application is `App` and its license status is Valid; a null
        /// license counts as no access.
        /// </summary>
        private static bool HasAccess => System.Windows.Application.Current is App a && a.License?.Status == TelraRo.Core.Licensing.LicenseStatus.Valid;

        public void StartAutoCatch()
        {
            // The launch and every return of access come here: the window's timer runs again.
            _timer.Start();
            // The timer restarts whatever happens. The engine starts only when auto-catch is on,
            // the engine is not already running, the window is not busy and access is granted.
            if (!_settings.AutoCatch || _engine?.IsRunning == true || _busy || !HasAccess) return;
            // The engine is created on first use and reused afterwards.
            try { (_engine ??= CreateEngine()).Start(); }
            catch (Exception ex)
            {
                Logger.WriteLog(StringTable.StringAt184() + ex);
                Info(StringTable.StringAt185());
            }
            Refresh();
        }

        public async Task StopCatchingAsync()
        {
            // Each group sits in its own try, so a failure in one step still lets titles be
            // restored and the engine be disposed.
            try { _timer.Stop(); CloseAllRng(); _keys?.Dispose(); _outline?.Dispose(); } catch { }
            try { WindowTitleRewriter.RestoreAllTitles(); } catch { }
            try { if (_engine is not null) await _engine.DisposeAsync(); } catch { }
        }

        internal void StopCatchingBlocking()
        {
            try { _timer.Stop(); CloseAllRng(); _keys?.Dispose(); _outline?.Dispose(); } catch { }
            try { WindowTitleRewriter.RestoreAllTitles(); } catch { }
            try
            {
                if (_engine is not null)
                    Task.Run(() => _engine.DisposeAsync().AsTask()).Wait(5000);
            }
            catch { }
        }

        private void AutoCatch_Click(object sender, RoutedEventArgs e)
        {
            _settings.AutoCatch = AutoCatchCheck.IsChecked == true;
            _settings.Save();
            // Enabling starts catching at once rather than waiting for the next launch.
            if (_settings.AutoCatch) StartAutoCatch();
            Refresh();
        }

        private void Logo_Click(object sender, MouseButtonEventArgs e)
        {
            // Clicks during a sweep are ignored; only the last stop's completion clears the flag.
            if (_logoShining) return;
            _logoShining = true;
            var total = TimeSpan.FromMilliseconds(1040);

            var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
            // All three stops move two units over the same 1040 ms with the same easing. They keep
            // their 0.5 spacing, so the bright band crosses the logo at a fixed width.
            AnimateGradientStop(ShineA, -1, 1, false);
            AnimateGradientStop(ShineB, -0.5, 1.5, false);
            AnimateGradientStop(ShineC, 0, 2, true);

            void AnimateGradientStop(GradientStop stop, double from, double to, bool last)
            {
                var sweep = new DoubleAnimation(from, to, total) { EasingFunction = ease };
                if (last) sweep.Completed += OnShineEnded;
                stop.BeginAnimation(GradientStop.OffsetProperty, sweep);
            }

            void OnShineEnded(object? s, EventArgs args) => _logoShining = false;
        }
    }
}
