/*
 * Code-behind for a card that shows two counts kept at zero or above and passes its two button
 * clicks to subscribers as events with no data.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using App.Strings;

namespace TelraRo.App;

public partial class WinBackCard : UserControl
{
    private long handsSaved;
    private int tablesTracked;

    public WinBackCard()
    {
        InitializeComponent();
    }

    public event EventHandler? KeepClicked;

    public event EventHandler? NotNowClicked;

    public long HandsSaved
    {
        get => handsSaved;
        set
        {
            // A negative value is clamped, so -3 is stored and shown as 0. The label uses a format
            // string from StringTable with the current culture.
            handsSaved = Math.Max(0, value);
            handsSavedText.Text = handsSaved.ToString(StringTable.StringAt385(), CultureInfo.CurrentCulture);
        }
    }

    public int TablesTracked
    {
        get => tablesTracked;
        set
        {
            tablesTracked = Math.Max(0, value);
            tablesTrackedText.Text = tablesTracked.ToString(StringTable.StringAt385(), CultureInfo.CurrentCulture);
        }
    }

    private void OnKeepClick(object sender, RoutedEventArgs e)
    {
        // With no subscribers the null-conditional invoke makes the click a no-op.
        KeepClicked?.Invoke(this, EventArgs.Empty);
    }

    private void OnNotNowClick(object sender, RoutedEventArgs e)
    {
        NotNowClicked?.Invoke(this, EventArgs.Empty);
    }
}
