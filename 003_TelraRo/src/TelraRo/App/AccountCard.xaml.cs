/*
 * Shows one account's subscription status as a card, or hides the whole card for the None, Free,
 * Expired and Revoked kinds. Show is the single entry point: it resets every optional part of the
 * card, then picks a layout by account kind and fills in the texts, buttons and bars. While it
 * builds the bars it collects each filled bar and its target scale in a list. Only when the state
 * differs from the previous one does PlayFills animate those bars from empty. The four button
 * handlers just pass clicks on as public events.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TelraRo.App;

public partial class AccountCard : UserControl
{
    public event EventHandler? SubscribeClicked;
    public event EventHandler? ManageClicked;
    public event EventHandler? ResubscribeClicked;
    public event EventHandler? SignOutClicked;

    /// <summary>
    /// Last state passed to Show; used to decide whether the fill bars should animate.
    /// </summary>
    private AccountState _state = AccountState.None;

    public AccountCard()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Setting the property renders with the current time; call Show directly to render for a given
    /// moment.
    /// </summary>
    public AccountState State { get => _state; set => Show(value); }

    public void Show(AccountState state, DateTimeOffset? now = null)
    {
        // Compares the whole state value with the stored one, not only its Kind.
        bool kindChanged = state != _state;
        _state = state;
        DateTimeOffset when = now ?? DateTimeOffset.Now;

        // Hidden kinds still get their texts filled below, so the card is up to date if a later
        // state shows it.
        Visibility = state.Kind is AccountKind.None or AccountKind.Free or AccountKind.Expired or AccountKind.Revoked
            ? Visibility.Collapsed
            : Visibility.Visible;

        EmailText.Text = state.Email;
        // The avatar is the upper-cased first letter of the email, or blank when the email is
        // empty.
        AvatarText.Text = state.Email.Length > 0 ? char.ToUpperInvariant(state.Email[0]).ToString() : "";

        // Reset everything optional on each call, so buttons, hints or bars left over from an
        // earlier kind never stay visible.
        ExpiryBadge.Visibility = Visibility.Collapsed;
        DayGrid.Visibility = ProgressGrid.Visibility = Visibility.Collapsed;
        SubscribeButton.Visibility = ResubscribeButton.Visibility = ManageButton.Visibility = Visibility.Collapsed;
        ActionHintText.Text = "";
        ActionPanel.Visibility = Visibility.Visible;
        DetailsPanel.Visibility = Visibility.Visible;
        LifetimePanel.Visibility = Visibility.Collapsed;

        var fills = new List<(FrameworkElement bar, double targetScale)>();

        switch (state.Kind)
        {
            // The TrialEnd guard covers all three trial kinds; a trial without an end date falls
            // to default and gets an empty title with no actions.
            case AccountKind.Trial
                or AccountKind.TrialLastDay
                or AccountKind.TrialCancelled when state.TrialEnd is { } end:
            {
                // With no recorded start, the start is taken as TrialDays before the end.
                DateTimeOffset start = state.TrialStart ?? end.AddDays(-AccountState.TrialDays);
                int daysLeft = AccountStateMapper.TrialDaysLeft(start, when);
                // Any value of 1 or less, including zero or negative, counts as the last day.
                bool onLastDay = daysLeft <= 1;
                TitleText.Text = onLastDay ? "Trial ends today" : $"{daysLeft} days left";
                // Goes by the Cancelled flag, not by the TrialCancelled kind, so any trial kind
                // can show the won't-renew text.
                if (state.Cancelled)
                {
                    SubtitleText.Text = $"Trial ends {DateDisplay.Short(end)} · won't renew";
                    SubscribeButton.Visibility = Visibility.Visible;
                    ActionHintText.Text = "Subscribe any time to keep access";
                }
                else if (onLastDay)
                {
                    SubtitleText.Text = $"Subscribe to keep going — ends {DateDisplay.Short(end)}";
                    ManageButton.Visibility = Visibility.Visible;
                }
                else
                {
                    SubtitleText.Text = $"Trial ends {DateDisplay.Short(end)}";
                    SubscribeButton.Visibility = Visibility.Visible;
                    ActionHintText.Text = "Subscribe any time to keep access";
                }
                AddDayBar(start, when, fills);
                break;
            }
            case AccountKind.Paid
                or AccountKind.PaidCancelled when state.PeriodEnd is { } periodEnd:
            {
                // With no recorded start, the period is assumed to be the month before its end.
                DateTimeOffset periodStart = state.PeriodStart ?? periodEnd.AddMonths(-1);
                double total = (periodEnd - periodStart).TotalSeconds;
                double remaining = (periodEnd - when).TotalSeconds;
                // Fraction of the period still left, clamped to 0..1. For example, a 30-day period
                // with 6 days remaining gives 0.2, shown as 20%. A period that is already over, or
                // has zero length, gives 0, and then no fill is drawn.
                double fraction = total > 0 ? Math.Clamp(remaining / total, 0, 1) : 0;
                bool ending = state.Kind == AccountKind.PaidCancelled;
                // The warning colour is used only when the subscription won't renew and two days
                // or less are left.
                bool endingSoon = ending && periodEnd - when <= TimeSpan.FromDays(2);
                if (ending)
                {
                    TitleText.Text = "Active";
                    ExpiryText.Text = $"access until {DateDisplay.Short(periodEnd)}";
                    ExpiryBadge.Visibility = Visibility.Visible;
                    SubtitleText.Text = $"Won't renew — you'll be free again on {DateDisplay.Short(periodEnd)}.";
                    ResubscribeButton.Visibility = Visibility.Visible;
                }
                else
                {
                    TitleText.Text = $"Active · renews {DateDisplay.Long(periodEnd)}";
                    SubtitleText.Text = "Renews automatically every month";
                }
                ManageButton.Visibility = Visibility.Visible;
                int pct = (int)Math.Round(fraction * 100);
                ProgressGrid.Children.Clear();
                ProgressGrid.Children.Add(BuildProgressBar(
                    fraction,
                    endingSoon ? "Ending" : "Accent",
                    $"{DateDisplay.Long(periodStart)} → {DateDisplay.Long(periodEnd)}",
                    ending ? $"{pct}% of period left, ending soon" : $"{pct}% of monthly period remaining.",
                    fills));
                ProgressGrid.Visibility = Visibility.Visible;
                break;
            }
            // Lifetime swaps the action and details panels for the lifetime panel and adds no
            // bars, so nothing animates.
            case AccountKind.Lifetime:
                TitleText.Text = "Lifetime access";
                SubtitleText.Text = "";
                ActionPanel.Visibility = Visibility.Collapsed;
                DetailsPanel.Visibility = Visibility.Collapsed;
                LifetimePanel.Visibility = Visibility.Visible;
                break;
            default:
                TitleText.Text = SubtitleText.Text = "";
                ActionPanel.Visibility = Visibility.Collapsed;
                break;
        }

        // An empty subtitle is collapsed so it takes no space.
        SubtitleText.Visibility = SubtitleText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Bars are rebuilt on every call, but they animate only on a change; otherwise a repeated
        // Show with the same state would replay the animation.
        if (kindChanged) PlayFills(fills);
    }

    // Five trial days, the first day on the right; days from today on are filled.
    private void AddDayBar(DateTimeOffset trialStart, DateTimeOffset now, List<(FrameworkElement, double)> fills)
    {
        DayGrid.Children.Clear();
        DayGrid.Columns = 5;

        // Days are compared as local calendar dates, so the time of day doesn't matter.
        DateTime today = now.LocalDateTime.Date;
        DateTime oldest = trialStart.LocalDateTime.Date;
        for (int i = 0; i < 5; i++)
        {
            // Column i shows trial day 5 - i. If today is the trial's third day, columns 0 to 2
            // (days 5, 4 and 3) are full, column 2 uses the today colour, and columns 3 and 4 are
            // empty.
            int daysBefore = 4 - i;
            DateTime day = oldest.AddDays(daysBefore);
            bool isToday = day == today;
            bool reached = day >= today;
            string tip = $"Day {daysBefore + 1}/5 · {DateDisplay.Long(day)}" + (isToday ? " (today)" : "");
            FrameworkElement bar = BuildProgressBar(reached ? 1 : 0, isToday ? "UpdateBar" : "Accent",
                tip, tip, fills);
            // The 2-pixel gaps go only between bars, not on the outer edges.
            bar.Margin = new Thickness(i == 0 ? 0 : 2, 0, i == 4 ? 0 : 2, 0);
            DayGrid.Children.Add(bar);
        }
        DayGrid.Visibility = Visibility.Visible;
    }

    private FrameworkElement BuildProgressBar(double fraction, string fillResourceKey, string labelText,
        string accessibleName, List<(FrameworkElement, double)> fills)
    {
        // The track is the returned element; its tooltip and automation name belong to the whole
        // bar.
        var track = new Border { Height = 14, CornerRadius = new CornerRadius(7),
            Background = (Brush)FindResource("Surface2"), ToolTip = labelText };
        AutomationProperties.SetName(track, accessibleName);

        var host = new Grid();
        track.Child = host;
        // Clips the track to its rounded shape, so a fill near full width doesn't poke past the
        // corners. The clip is rebuilt whenever the size changes.
        track.SizeChanged += (_, e) => track.Clip = new RectangleGeometry(new Rect(e.NewSize), 7, 7);

        if (fraction > 0)
        {
            // The fill is stretched to full width and then scaled from its left edge, so fraction
            // 0.2 covers the left fifth. PlayFills animates this same ScaleTransform.
            var fill = new Border
            {
                Background = (Brush)FindResource(fillResourceKey),
                RenderTransformOrigin = new Point(0, 0.5),
                RenderTransform = new ScaleTransform(fraction, 1),
            };
            // A white overlay brightens the fill on hover; it isn't hit-testable, so the mouse
            // events still reach the track.
            var hover = new Border { Background = Brushes.White, Opacity = 0, IsHitTestVisible = false };
            host.Children.Add(fill);
            host.Children.Add(hover);
            track.MouseEnter += (_, _) => hover.Opacity = .12;
            track.MouseLeave += (_, _) => hover.Opacity = 0;
            fills.Add((fill, fraction));
        }
        else
        {
            // An empty bar has no fill to brighten, so hovering recolours the track itself.
            track.MouseEnter += (_, _) => track.Background = (Brush)FindResource("Border");
            track.MouseLeave += (_, _) => track.Background = (Brush)FindResource("Surface2");
        }
        return track;
    }

    private static void PlayFills(List<(FrameworkElement bar, double targetScale)> fills)
    {
        // When client-area animation is turned off in the system, the bars keep the final scale
        // they were built with.
        if (!SystemParameters.ClientAreaAnimation) return;
        // Several bars grow for 400 ms each, starting 50 ms apart; a single bar grows for 600 ms.
        bool staggered = fills.Count > 1;
        for (int i = 0; i < fills.Count; i++)
        {
            (FrameworkElement bar, double targetScale) = fills[i];
            if (bar.RenderTransform is not ScaleTransform scale) continue;
            var anim = new DoubleAnimation(0, targetScale, TimeSpan.FromMilliseconds(staggered ? 400 : 600))
            {
                BeginTime = TimeSpan.FromMilliseconds(staggered ? i * 50 : 0),
                EasingFunction = new QuinticEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd
            };
            // Sets the base value to 0, so a staggered bar shows empty rather than full while it
            // waits for its BeginTime.
            scale.ScaleX = 0;
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        }
    }

    /// <summary>
    /// Each handler raises the matching public event with this card as sender; nothing happens if
    /// no one has subscribed.
    /// </summary>
    private void OnSubscribe(object s, RoutedEventArgs e) => SubscribeClicked?.Invoke(this, EventArgs.Empty);
    private void OnManage(object s, RoutedEventArgs e) => ManageClicked?.Invoke(this, EventArgs.Empty);
    private void OnResubscribe(object s, RoutedEventArgs e) => ResubscribeClicked?.Invoke(this, EventArgs.Empty);
    private void OnSignOut(object s, RoutedEventArgs e) => SignOutClicked?.Invoke(this, EventArgs.Empty);
}
