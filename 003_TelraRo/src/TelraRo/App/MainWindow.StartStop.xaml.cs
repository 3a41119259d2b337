/*
 * Handles the start/stop button and the in-app update, and defines the key-binding grid rows.
 * StartStop_Click applies the settings, then stops a running engine or, when access is allowed,
 * reuses or builds an engine and runs a capture. RunUpdate runs only while the engine is stopped,
 * and it resets its flags only on failure. KeybindRow derives its key text and spot text from a
 * Keybind unless overrides are set.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using App.Strings;
using Input;
using TelraRo.App.Overlay;
using TelraRo.Core.Engine;

namespace TelraRo.App
{
    public partial class MainWindow : Window
    {
        /// <summary>Applies the settings, then stops a running engine or starts a new one.</summary>
        private async void StartStop_Click(object sender, RoutedEventArgs e)
        {
            // The handler is async void, so a second click can arrive while the first is still
            // awaiting, and _busy makes that click return at once.
            if (_busy) return;
            _busy = true;
            try
            {
                // The settings are applied before the branch, so a start always uses the current
                // values.
                Settings_Changed(sender, e);
                // A null engine counts as not running, which leads to the start branch.
                if (_engine?.IsRunning ?? false)
                {
                    await _engine.StopAsync();
                }
                else if (HasAccess)
                {
                    // The engine is created only on the first start and reused afterward.
                    _engine ??= CreateEngine();
                    _engine.AutoCatch = false;
                    await RunLaunchAsync(_engine.CaptureNowAsync);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLog(StringTable.StringAt184() + ex?.ToString());
                Info(StringTable.StringAt185());
            }
            finally
            {
                // This runs after a stop, a start, an error, or neither branch (when access is
                // denied), so the button always becomes usable again.
                _busy = false;
                Refresh();
            }
        }

        /// <summary>Downloads and applies the pending release while the engine is stopped.</summary>
        private async void RunUpdate()
        {
            // A null engine counts as stopped, so an update can run before the first start.
            if ((_engine?.IsRunning ?? false) || _updating) return;
            _updating = true;
            _updateFailed = false;
            UpdateRestartButton.IsEnabled = false;
            if (!UpdateCoordinator.HasDownloadedUpdate())
                UpdateBarText.Text = StringTable.StringAt470();

            // On success the method returns with _updating still true, so later calls are ignored;
            // only the failure path clears it and sets _updateFailed.
            if (await UpdateCoordinator.DownloadAndApplyAsync(ShowDownloadProgress)) return;

            _updating = false;
            _updateFailed = true;
            Refresh();
        }
    }

    public sealed class KeybindRow : INotifyPropertyChanged
    {
        public Keybind Bind { get; }
        public KeybindRow(Keybind bind) { Bind = bind; }

        // ---- formatted key text ----
        private string? _keyOverride;
        /// <summary>
        /// A non-null override from Refresh takes priority over the text formatted from the
        /// binding.
        /// </summary>
        public string KeyText => _keyOverride ?? (Bind.IsBound
            ? global::Input.KeyText.FormatKey(Bind.Vk, Bind.Mods)
            : StringTable.StringAt193());

        // ---- formatted spot text ----
        private string? _spotOverride;
        public string SpotText => _spotOverride ?? (Bind.HasSpot
            ? StringTable.StringAt195()
            : StringTable.StringAt194());

        public string Name              { get => Bind.Name;
                          set { Bind.Name = value.Trim(); NameChanged?.Invoke(); } }
        public Action? NameChanged { get; set; }

        /// <summary>Force grid to re-read KeyText and SpotText after capture.</summary>
        public void Refresh(string? keyOverride = null, string? spotOverride = null)
        {
            // Calling Refresh() with no arguments clears both overrides, so the text falls back to
            // what the binding produces.
            _keyOverride  = keyOverride;
            _spotOverride = spotOverride;
            // A null property name tells bindings that every property changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}

namespace Input
{
    internal static class KeyText
    {
        /// <summary>Map a WPF mouse button to the code a binding stores.</summary>
        public static int ToVirtualKey(MouseButton b) => b switch
        {
            MouseButton.Middle => Keybind.MouseMiddle,
            MouseButton.XButton1 => Keybind.FromXButton(1),
            MouseButton.XButton2 => Keybind.FromXButton(2),
            _ => Keybind.FromXButton(0),
        };

        /// <summary>
        /// The label comes from the mouse-button name if there is one, otherwise from the WPF Key
        /// name, with the modifier prefix added in front.
        /// </summary>
        public static string FormatKey(int vk, int mods)
        {
            var base_ = Keybind.MouseButtonName(vk) ?? KeyInterop.KeyFromVirtualKey(vk).ToString();
            // Digit keys have WPF names like "D7", and this trims them to "7"; a name with the
            // other table prefix instead loses its first six characters to a replacement.
            if (base_.Length == 2 && base_[0] == 'D' && char.IsDigit(base_[1])) base_ = base_[1..];
            else if (base_.StartsWith(StringTable.StringAt196())) base_ = StringTable.StringAt197() + base_[6..];

            return Keybind.ModsPrefix(mods) + base_;
        }
    }
}
