using System.Windows;
using System.Windows.Controls;
using App.Strings;

namespace TelraRo.App;

/// <summary>
/// Dialog content shown when the trial is over, a plan has ended or a card payment failed, together with the
/// running stats (hands saved, tables tracked). The host wires the buttons and shows it.
/// </summary>
public partial class TrialEndedView : UserControl
{
    /// <summary>Primary button for every reason except a card failure.</summary>
    public event EventHandler? KeepClicked;

    /// <summary>Primary button of the card-failed flow.</summary>
    public event EventHandler? UpdateCardClicked;

    /// <summary>The sign-out button.</summary>
    public event EventHandler? SignOutClicked;

    /// <summary>
    /// Copy is applied once at construction so the default reason (Trial, no date) shows before any
    /// property is set.
    /// </summary>
    public TrialEndedView()
    {
        InitializeComponent();
        ApplyCopy();
    }

    /// <summary>Which flow this is. Setting it re-renders the copy.</summary>
    public TrialEndedReason Reason
    {
        get => _reason;
        set { _reason = value; ApplyCopy(); }
    }
    private TrialEndedReason _reason;

    /// <summary>The date to show. Null ⇒ the copy without a date is used.</summary>
    public DateTimeOffset? EndedOn
    {
        get => _endedOn;
        set { _endedOn = value; ApplyCopy(); }
    }
    private DateTimeOffset? _endedOn;

    /// <summary>Running stat: hands saved.</summary>
    public long HandsSaved
    {
        get => _handsSaved;
        // Negative values are clamped to 0 so the stat never shows below zero.
        set { _handsSaved = Math.Max(0, value); HandsSavedText.Text = _handsSaved.ToString(StringTable.StringAt385(), System.Globalization.CultureInfo.CurrentCulture); }
    }
    private long _handsSaved;

    /// <summary>Running stat: tables tracked.</summary>
    public int TablesTracked
    {
        get => _tablesTracked;
        // Same clamp as HandsSaved: a negative count is shown as 0.
        set { _tablesTracked = Math.Max(0, value); TablesTrackedText.Text = _tablesTracked.ToString(StringTable.StringAt385(), System.Globalization.CultureInfo.CurrentCulture); }
    }
    private int _tablesTracked;

    /// <summary>Configure from the account state: a card failure and an ended plan map directly; anything else
    /// shows the refused-trial copy when the trial was refused, else the trial copy.</summary>
    public void Show(AccountState state)
    {
        // Writes the fields directly and calls ApplyCopy once, instead of going through Reason and
        // EndedOn, which would render twice.
        _reason = state.Kind switch
        {
            AccountKind.CardFailed => TrialEndedReason.CardFailed,
            AccountKind.PlanEnded => TrialEndedReason.PlanEnded,
            _ => state.TrialRefused ? TrialEndedReason.TrialRefused : TrialEndedReason.Trial,
        };
        _endedOn = state.EndedOn;
        ApplyCopy();
    }

    /// <summary>Shows a message below the body text; null/empty hides it.</summary>
    public void ShowMessage(string? text)
    {
        // The text box is never set to null; null is replaced before visibility is decided from
        // the caller's original text.
        MessageText.Text = text ?? StringTable.StringAt1();
        MessageText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ApplyCopy()
    {
        // Reads the property, so a null EndedOn selects the dateless copy in every dated branch
        // below.
        var date = EndedOn is { } d ? DateDisplay.Long(d) : null;
        var datePart = StringTable.StringAt6();

        switch (_reason)
        {
            case TrialEndedReason.CardFailed:
                TitleText.Text = StringTable.StringAt386();
                // The card-failed copy keeps the same leading string whether or not a date is
                // known; only the tail differs.
                DetailText.Text = date is null
                    ? StringTable.StringAt387() + datePart + StringTable.StringAt388()
                    : $"{StringTable.StringAt387()}{datePart}{StringTable.StringAt389()}{date}{StringTable.StringAt390()}";
                ActionButton.Content = StringTable.StringAt308();
                break;

            case TrialEndedReason.PlanEnded:
                TitleText.Text = StringTable.StringAt391();
                DetailText.Text = date is null
                    ? StringTable.StringAt392() + datePart + StringTable.StringAt393()
                    : $"{StringTable.StringAt394()}{date}{StringTable.StringAt395()}{datePart}{StringTable.StringAt393()}";
                ActionButton.Content = StringTable.StringAt396();
                break;

            case TrialEndedReason.TrialRefused:
                TitleText.Text = StringTable.StringAt397();
                // The refused-trial copy ignores the date entirely, so EndedOn has no effect for
                // this reason.
                DetailText.Text = StringTable.StringAt38();
                ActionButton.Content = StringTable.StringAt307();
                break;

            // Covers Trial and any other reason value; it shares the title and button text with
            // PlanEnded.
            default:
                TitleText.Text = StringTable.StringAt391();
                DetailText.Text = date is null
                    ? StringTable.StringAt398() + datePart + StringTable.StringAt393()
                    : $"{StringTable.StringAt399()}{date}{StringTable.StringAt395()}{datePart}{StringTable.StringAt393()}";
                ActionButton.Content = StringTable.StringAt396();
                break;
        }
    }

    private void BtnKeep_Click(object sender, RoutedEventArgs e)
    {
        // One button serves both flows; which event fires depends on the reason at click time, so
        // changing Reason later reroutes it.
        if (_reason == TrialEndedReason.CardFailed) UpdateCardClicked?.Invoke(this, EventArgs.Empty);
        else KeepClicked?.Invoke(this, EventArgs.Empty);
    }

    private void SignOutLink_Click(object sender, RoutedEventArgs e) => SignOutClicked?.Invoke(this, EventArgs.Empty);
}
