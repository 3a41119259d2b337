using System.Windows;
using System.Windows.Input;
using Input;

namespace TelraRo.App;

/// <summary>
/// Explains the Windows permission request (a plain UAC prompt) that Continue is about to
/// trigger, so it is expected rather than alarming.
/// </summary>
public partial class AdminNeededDialog : Window
{
    public AdminNeededDialog()
    {
        InitializeComponent();
    }

    private void Window_SourceInitialized(object? sender, EventArgs e)
    {
        WindowAnimations.Enable(this);
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        // Forces the dialog to the front so it is seen before the permission prompt opens.
        ForegroundHelper.ForceForeground(this);
    }

    private void TitleBar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, hence the check.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private void Answer_Click(object sender, RoutedEventArgs e) =>
        DialogResult = true;

    private void CloseButton_Click(object sender, RoutedEventArgs e) =>
        DialogResult = false;

    /// <summary>
    /// Escape and the close button both give false, so only Continue returns true.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            DialogResult = false;
    }
}
