/*
 * A setup dialog that checks the Club GG path, the Python path, the required files, the tracker
 * installation and the output folder. It shows each result as an icon and text, and writes the
 * choices to the settings when Done is clicked. Every browse, loss of focus on the output box or
 * recheck click re-runs all checks through RecheckAsync on a worker thread. A run counter drops
 * the results of runs that a newer one has overtaken. The entrance animation plays only on the
 * first run.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using App.Strings;
using Licensing;
using TelraRo.Core.Engine;

namespace TelraRo.App;

/// <summary>
/// Guided first-run setup: finds (or lets the user pick) Club GG, and reports
/// whether the embedded Python and the extension are in place.
/// </summary>
public partial class SetupWindow : Window
{
    private readonly Settings _settings;
    private string? _clubGgPath;
    private string? _trackerFolder;
    /// <summary>
    /// Incremented at the start of each RecheckAsync call. When a run's checks finish, it touches
    /// the UI only if its number still matches.
    /// </summary>
    private int _runId;
    /// <summary>
    /// Set on the first check run so PlayEntrance runs only once per window.
    /// </summary>
    private bool _shown;

    public SetupWindow(Settings settings)
    {
        _settings = settings;
        _clubGgPath = settings.ClubGgPath;
        InitializeComponent();
        OutputBox.Text = settings.OutputDirectory;
        // SourceInitialized fires once the window handle exists, so position and corner rounding
        // are applied before the window is drawn.
        SourceInitialized += (_, _) =>
        {
            CoverOwner();
            // Round the window unless the owning shell is maximized.
            if (Owner is not { WindowState: WindowState.Maximized })
                WindowCorners.Round(this);
        };
        // Fire-and-forget: the returned task is discarded, and overlapping calls are resolved by
        // the run counter.
        Loaded += (_, _) => _ = RecheckAsync();
    }

    /// <summary>
    /// Overlays the shell exactly.
    /// </summary>
    private void CoverOwner()
    {
        if (Owner is not { IsLoaded: true } shell)
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return;
        }
        // PointToScreen returns device pixels, but Left and Top use device-independent units. For
        // example, a shell at pixel 300 on a 1.5 scale display gives Left = 200. ActualWidth and
        // ActualHeight are already in those units.
        var dpi = VisualTreeHelper.GetDpi(shell);
        var origin = shell.PointToScreen(new Point(0, 0));
        Left = origin.X / dpi.DpiScaleX;
        Top = origin.Y / dpi.DpiScaleY;
        Width = shell.ActualWidth;
        Height = shell.ActualHeight;
    }

    private SetupStatusIcon[] AllIcons => [ClubGgIcon, PythonIcon, HookIcon, TrackerIcon, OutputIcon];

    private void PlayEntrance()
    {
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var scale = new ScaleTransform(0.96, 0.96);        // start slightly small
        Card.RenderTransformOrigin = new Point(0.5, 0.5); // scale from the center
        Card.RenderTransform = scale;
        Card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        scale.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(0.96, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease });
        scale.BeginAnimation(ScaleTransform.ScaleYProperty,
            new DoubleAnimation(0.96, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease });
    }

    /// <summary>
    /// Fills the progress line from empty, holds it briefly, then fades it out.
    /// </summary>
    private void PlayProgressLine()
    {
        ((ScaleTransform)ProgressLine.RenderTransform).BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            });
        // Opacity stays at 1 for the 250 ms fill, then fades linearly to 0 by 450 ms, a 200 ms
        // fade.
        ProgressLine.BeginAnimation(OpacityProperty,
            new DoubleAnimationUsingKeyFrames
            {
                KeyFrames =
                {
                    new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)),
                    new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(250))),
                    new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(450))),
                },
            });
    }

    /// <summary>
    /// Runs every check off the UI thread and shows the answers. Each run takes a number; the
    /// answers of a run that a newer one has overtaken are dropped.
    /// </summary>
    private async Task RecheckAsync()
    {
        var run = ++_runId;
        if (!_shown)
        {
            _shown = true;
            PlayEntrance();
        }
        // Icons show checking and the button stays disabled until a run completes. An overtaken
        // run returns before re-enabling it and leaves that to the newest run.
        foreach (var icon in AllIcons) icon.SetChecking();
        RecheckButton.IsEnabled = false;
        // Inputs are copied into locals on the UI thread because the Task.Run lambda must not read
        // UI elements such as OutputBox.
        var clubGg = _clubGgPath;
        var python = _settings.PythonPath;
        var output = OutputBox.Text.Trim();
        var (club, helper, hook, tracker, folder, found) = await Task.Run(() =>
        {
            // One detection feeds the tracker and the folder check, so both tell of the same tracker.
            var location = InstallChecks.DetectInstallation();
            return (InstallChecks.CheckClubGgPath(clubGg), InstallChecks.CheckPythonPath(python), InstallChecks.CheckRequiredFiles(),
                InstallChecks.CheckInstallation(location), InstallChecks.CheckOutputFolder(output, location), location);
        });
        if (run != _runId) return;
        Show(ClubGgIcon, ClubGgText, club);
        Show(PythonIcon, PythonText, helper);
        Show(HookIcon, HookText, hook);
        Show(TrackerIcon, TrackerText, tracker);
        TrackerTitle.Text = tracker.Name;
        Show(OutputIcon, OutputText, folder);
        // The tracker's own import folder is offered as the output, when it has one.
        _trackerFolder = found?.ModFolders.FirstOrDefault();
        // The shortcut button is hidden when no tracker folder was found, and the hint then falls
        // back to an empty string.
        UseTrackerFolder.Visibility = _trackerFolder is null ? Visibility.Collapsed : Visibility.Visible;
        UseTrackerFolder.Content = InstallChecks.DescribeInstallation(found);
        OutputHint.Text = _trackerFolder ?? "";
        RecheckButton.IsEnabled = true;
        PlayProgressLine();
    }

    private static void Show(SetupStatusIcon icon, System.Windows.Controls.TextBlock text, CheckItem item)
    {
        icon.SetState(item.Status);
        // A Tag, when present, is appended after one space: Detail "A" with Tag "B" shows "A B".
        text.Text = item.Tag is null ? item.Detail : item.Detail + " " + item.Tag;
    }

    private void BrowseClubGg_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = StringTable.StringAt237(),
            Filter = StringTable.StringAt238(),
        };
        // ShowDialog returns a nullable bool. Only an explicit true goes on, so cancelling or
        // closing leaves the path and the results unchanged.
        if (dlg.ShowDialog(this) != true) return;
        _clubGgPath = dlg.FileName;
        _ = RecheckAsync();
    }

    private void BrowseOutput_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog
        {
            Title = StringTable.StringAt183(),
            InitialDirectory = OutputBox.Text,
        };
        if (dlg.ShowDialog(this) != true) return;
        OutputBox.Text = dlg.FolderName;
        _ = RecheckAsync();
    }

    private void UseTrackerFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_trackerFolder is null) return;
        OutputBox.Text = _trackerFolder;
        _ = RecheckAsync();
    }

    /// <summary>
    /// Typing in the output box triggers no check until focus leaves the box.
    /// </summary>
    private void OutputBox_LostFocus(object sender, RoutedEventArgs e) => _ = RecheckAsync();

    private void Recheck_Click(object sender, RoutedEventArgs e) => _ = RecheckAsync();

    private void Done_Click(object sender, RoutedEventArgs e)
    {
        // A blank output box keeps the previously saved OutputDirectory. ClubGgPath is written as
        // is, even when it is null.
        if (!string.IsNullOrWhiteSpace(OutputBox.Text))
            _settings.OutputDirectory = OutputBox.Text.Trim();
        _settings.ClubGgPath = _clubGgPath;
        _settings.SetupDone = true;
        _settings.Save();
        // Setting DialogResult closes the dialog and hands true back to the ShowDialog caller,
        // after the settings have been saved.
        DialogResult = true;
    }

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Escape closes the dialog with a false result and saves nothing.
        if (e.Key == System.Windows.Input.Key.Escape) DialogResult = false;
    }
}
