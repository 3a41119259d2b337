using App.Strings;

namespace TelraRo.App;

/// <summary>
/// What the account looks like to the UI: its lifecycle kind, the signed-in e-mail and the
/// trial/plan dates that the screens render.
/// </summary>
public sealed record AccountState(
    AccountKind Kind,
    string Email = "",
    DateTimeOffset? TrialStart = null,
    DateTimeOffset? TrialEnd = null,
    DateTimeOffset? PeriodStart = null,
    DateTimeOffset? PeriodEnd = null,
    DateTimeOffset? EndedOn = null,
    bool Cancelled = false,
    bool TrialRefused = false)
{
    /// <summary>
    /// Length of the trial; a trial start is also derived from its end with this many days.
    /// </summary>
    public const int TrialDays = 5;

    public const string Price = "$35/month";

    public static readonly AccountState None = new(AccountKind.None, StringTable.StringAt1());

    /// <summary>
    /// Trial ended, plan ended and disabled accounts are locked; the lock screen shows only when
    /// the server has confirmed that state.
    /// </summary>
    public bool IsLocked => Kind is AccountKind.TrialEnded or AccountKind.PlanEnded or AccountKind.Disabled;
}
