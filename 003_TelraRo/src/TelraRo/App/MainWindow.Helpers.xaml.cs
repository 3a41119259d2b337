using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using TelraRo.Core.Engine;
using Velopack;
using WpfColor = System.Windows.Media.Color;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using ToolTip = System.Windows.Controls.ToolTip;

namespace TelraRo.App;

public partial class MainWindow : Window
{
    private static readonly string[] Swatches =
    {
        "#ED1557", "#0A0A0A", "#7B4FE0", "#8B1FA9", "#E63946",
        "#6E4538", "#FAEBD7", "#22C55E",
    };
    private static readonly Brush SwatchBorder = Frozen(new SolidColorBrush(WpfColor.FromRgb(0x3F, 0x3F, 0x46)));
    /// <summary>
    /// While keybinds are paused an empty list is shown instead of the stored ones, which stay in
    /// settings unchanged.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<TelraRo.Core.Engine.Keybind> VisibleKeybinds() =>
        _settings.KeybindsPaused ? System.Array.Empty<TelraRo.Core.Engine.Keybind>() : _settings.Keybinds;
    private void SetOutlineColor(string hex) => _settings.OutlineColor = hex;
    private void SetOutlineColor2(string hex) => _settings.OutlineColor2 = hex;

    // One caption plus value pair of the stats breakdown, on its own line.
    private void AppendStatRun(string label, decimal v, ref Paragraph p)
    {
        // A break goes before every pair except the first, so the paragraph never starts with a
        // blank line.
        if (p.Inlines.Count > 0) p.Inlines.Add(new LineBreak());
        p.Inlines.Add(new Run(label + ": ") {Foreground = (Brush)FindResource("AppForeground")});
        // The value's colour comes from its sign through the sparkline brush, matching the profit
        // chart.
        p.Inlines.Add(new Run(Overlay.CurrencyFormat.Format(v)) {Foreground = Sparkline.BrushForValue(v)});
    }

    /// <summary>
    /// Tables are hidden by key, so a table stays hidden when its object is replaced by one with
    /// the same key.
    /// </summary>
    private bool IsTableVisible(Overlay.EngineTable t) => !_hiddenTables.Contains(t.Key());

    /// <summary>Scrolls the log list to its last entry.</summary>
    private void ScrollLogToEnd()
    {
        // The log is a ListBox whose template's first visual child is its ScrollViewer; before the
        // template is applied there are no children, so this does nothing rather than throwing.
        if (LogList.Items.Count > 0 && VisualTreeHelper.GetChildrenCount(LogList) > 0 &&
            VisualTreeHelper.GetChild(LogList, 0) is System.Windows.Controls.ScrollViewer sv)
        {
            // Items just added may not be measured yet, so without a layout pass ScrollToEnd would
            // stop short of the newest entry.
            sv.UpdateLayout();
            sv.ScrollToEnd();
        }
    }

    private void ShowDownloadProgress(int percent)
    {
        // BeginInvoke queues the refresh on the UI thread, so this may be called from a background
        // thread; the lambda captures the count for the queued call.
        Dispatcher.BeginInvoke(new Action(() => UpdateBarText.Text = $"Downloading the update… {percent}%"));
    }

    private void OnWindowStateChanged(object? sender, EventArgs e)
    {
        var max = WindowState == WindowState.Maximized;
        // Pad by the frame overhang while maximized so the layout stays inside the screen.
        Padding = max ? new Thickness(8) : new Thickness(0);
        MaximizeButton.Content = max ? "\uE923" : "\uE922"; // ChromeRestore / ChromeMaximize
    }
    private void SetRunningLineBrush(Brush br) => RunningLine.Background = br;
    private Task DisposeEngineAsync() => _engine.DisposeAsync().AsTask();
    /// <summary>One associated computer; the <paramref name="IsThisPc"/> row is this machine.</summary>
    public sealed partial record ComputerRow(string Id, string Name, string Detail, bool IsThisPc)
    {
        /// <summary>Only other computers can be removed.</summary>
        public bool CanRemove => !IsThisPc;
    }
}
