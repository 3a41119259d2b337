using System.Windows;
using System.Windows.Input;
using App.Strings;
using Input;

namespace TelraRo.App;

/// <summary>
/// The startup update prompt: a small modal that says what's available and asks permission before installing,
/// then shows the download progress; a failed update re-enables the buttons.
/// </summary>
public partial class UpdateDialog : Window
{
    // The host's update worker. The Action<int> is invoked (on a worker thread) with 0..100 download progress;
    // the task resolves to true once the install kicked off.
    private readonly Func<Action<int>, Task<bool>> _work;

    // Set while an update runs: a second confirm, Escape and the secondary button do nothing until it fails.
    private bool _confirming;
    private readonly bool _offerDownloadPage;

    // When set, a failed update also offers the download page.
    public bool OfferDownloadPage
    {
        get => _offerDownloadPage;
        init => _offerDownloadPage = value;
    }

    /// <summary>
    /// Only reachable after a failed update, since the button starts collapsed and is shown only
    /// when OfferDownloadPage is set.
    /// </summary>
    private void DownloadButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryStart()) BodyText.Text = StringTable.StringAt309();
    }

    /// <summary>Opens the download page for a manual install; false when no browser could open it.</summary>
    internal static bool TryStart() => Browser.TryOpen(SupabaseConfig.UpdateHost);

    private void DragBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so the state is checked first.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    public UpdateDialog(string title, string body, string primary, string secondary, Func<Action<int>, Task<bool>> work)
    {
        InitializeComponent();
        _work = work;
        Title = title;
        TitleText.Text = title;
        BodyText.Text = body;
        PrimaryButton.Content = primary;
        CloseButton.Content = secondary;
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        // Without an owner nothing brings the prompt up, so force it to the foreground.
        if (Owner == null)
            ForegroundHelper.ForceForeground(this);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Escape is ignored while an update runs, so the dialog cannot be closed mid-install.
        if (e.Key == Key.Escape && !_confirming) DialogResult = false;
    }

    private void Secondary_Click(object sender, RoutedEventArgs e) { if (!_confirming) DialogResult = false; }

    private async void Primary_Click(object sender, RoutedEventArgs e)
    {
        // Guards against a second click arriving before the buttons are disabled.
        if (_confirming) return;
        _confirming = true;

        DownloadButton.Visibility = Visibility.Collapsed;
        PrimaryButton.IsEnabled = CloseButton.IsEnabled = false;
        ProgressBar.Value = 0;
        ProgressBar.Visibility = Visibility.Visible;
        BodyText.Text = StringTable.StringAt518();

        bool success;
        try
        {
            // Progress arrives on a worker thread, so each value is marshalled to the UI thread;
            // BeginInvoke does not block the worker.
            success = await _work(p => Dispatcher.BeginInvoke(() => ProgressBar.Value = p));
        }
        catch
        {
            // Any exception from the worker is treated like a false result, so the dialog falls
            // through to the retry state.
            success = false;
        }

        if (success)
        {
            DialogResult = true;
            return;
        }

        // Cleared before re-enabling the buttons so Escape, Close and a retry work again.
        _confirming = false;
        ProgressBar.Visibility = Visibility.Collapsed;
        BodyText.Text = StringTable.StringAt519();
        PrimaryButton.Content = StringTable.StringAt520();
        if (OfferDownloadPage)
        {
            // Overrides the generic failure text set just above when the download page is offered.
            BodyText.Text = StringTable.StringAt521();
            DownloadButton.Visibility = Visibility.Visible;
        }
        PrimaryButton.IsEnabled = CloseButton.IsEnabled = true;
    }
}
