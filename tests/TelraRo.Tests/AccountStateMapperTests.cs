using App.Strings;
using TelraRo.App;
using TelraRo.Core.Licensing;
using Xunit;
using static TelraRo.App.AccountStateMapper;

namespace TelraRo.Tests;

// How the licence and the server account become the screen and the account card (RecoverAccess,
// AccountCard, TrialEndedView).
public class AccountStateMapperTests
{
    /// <summary>
    /// The clock is fixed, so day counts and dates in the expectations are stable.
    /// </summary>
    static readonly DateTimeOffset Now = new DateTime(2025, 3, 5, 12, 0, 0, DateTimeKind.Local);
    static readonly DateTimeOffset Ended = Now.AddDays(-2);

    static AccountStatus Server(ServerAccountState state = ServerAccountState.Active, bool disabled = false,
        bool cancelAtEnd = false, DateTimeOffset? start = null, DateTimeOffset? end = null) =>
        new() { State = state, Disabled = disabled, CancelAtPeriodEnd = cancelAtEnd, Email = "server@example.test",
                EndedAt = Ended, CurrentPeriodStart = start, CurrentPeriodEnd = end };

    /// <summary>
    /// Every mapping uses the fixed Now rather than the real clock.
    /// </summary>
    static AccountState Map(LicenseStatus status, string? plan, DateTimeOffset? expires = null,
        AccountStatus? account = null, string reason = "", string email = "") =>
        StateFromPlan(status, reason, plan, expires, Now, email, account);

    [Fact]
    public void Locked_states_come_from_refusals_and_the_server_account_and_show_the_lock_screen_only_when_confirmed()
    {
        var refused = Map(LicenseStatus.Invalid, null, reason: StringTable.StringAt38());
        Assert.Equal((AccountKind.TrialEnded, true), (refused.Kind, refused.TrialRefused));

        // Cancelled, disabled and expired server accounts win over a plan the licence still names.
        Assert.Equal(new AccountState(AccountKind.PlanEnded, "server@example.test", EndedOn: Ended),
            Map(LicenseStatus.Active, StringTable.StringAt42(), Now.AddDays(9), Server(ServerAccountState.Cancelled)));
        Assert.Equal(AccountKind.Disabled, Map(LicenseStatus.Active, null, account: Server(ServerAccountState.Disabled)).Kind);
        Assert.Equal(AccountKind.TrialEnded, Map(LicenseStatus.Active, null, account: Server(ServerAccountState.TrialExpired)).Kind);

        // A lapsed licence locks unless the server account is fully active.
        var lapsed = StringTable.StringAt43();
        Assert.Equal(AccountKind.TrialEnded, Map(LicenseStatus.Invalid, null, reason: lapsed).Kind);
        Assert.Equal(AccountKind.Disabled, Map(LicenseStatus.Invalid, null, reason: lapsed,
            account: Server(ServerAccountState.PaymentFailed, disabled: true)).Kind);
        // A fully active server account clears the lock a lapsed licence would give.
        Assert.Equal(AccountKind.None, Map(LicenseStatus.Invalid, null, reason: lapsed, account: Server()).Kind);

        Assert.True(refused.IsLocked);
        Assert.Equal(AccessScreen.LockScreen, ScreenFor(LicenseStatus.Invalid, true, refused));
        Assert.Equal(AccessScreen.SignIn, ScreenFor(LicenseStatus.Invalid, false, refused));
        // A Licensed status shows the app even when the mapped state is locked. The lock screen
        // needs the second argument true.
        Assert.Equal(AccessScreen.App, ScreenFor(LicenseStatus.Licensed, true, refused));
    }

    [Fact]
    public void Trials_count_calendar_days_and_prefer_the_licence_expiry()
    {
        // The licence expiry wins over the server's period end; the start is five days before it.
        var active = Map(LicenseStatus.Active, StringTable.StringAt41(), Now.AddDays(3), Server(end: Now.AddDays(20)));
        Assert.Equal(new AccountState(AccountKind.Trial, "server@example.test", Now.AddDays(-2), Now.AddDays(3)), active);

        // A server start wins over the derived one: started four days ago leaves the last day.
        var lastDay = Map(LicenseStatus.Active, StringTable.StringAt41(), Now.AddDays(3), Server(start: Now.AddDays(-4)), email: "me@example.test");
        Assert.Equal((AccountKind.TrialLastDay, "me@example.test"), (lastDay.Kind, lastDay.Email));
        Assert.Equal(AccountKind.TrialCancelled, Map(LicenseStatus.Active, StringTable.StringAt41(), null,
            Server(ServerAccountState.PendingCancellation, end: Now.AddHours(2))).Kind);

        // A day ahead gives five days. Thirty days back gives zero rather than a negative count.
        Assert.Equal(5, TrialDaysLeft(Now.AddDays(1), Now));
        Assert.Equal(0, TrialDaysLeft(Now.AddDays(-30), Now));
    }

    [Fact]
    public void Plans_prefer_the_server_period_and_anything_unknown_shows_no_card()
    {
        var end = Now.AddDays(10);
        var monthly = Map(LicenseStatus.Active, StringTable.StringAt42(), Now.AddDays(40), Server(cancelAtEnd: true, end: end));
        // With only a server period end, the start is taken as one month before it. The licence
        // expiry, 40 days out, is ignored in favour of the server's 10.
        Assert.Equal(new AccountState(AccountKind.PaidCancelled, "server@example.test", PeriodStart: end.AddMonths(-1),
            PeriodEnd: end, Cancelled: true), monthly);
        Assert.Equal(AccountKind.Paid, Map(LicenseStatus.Active, StringTable.StringAt42(), end).Kind);
        Assert.Equal(AccountKind.Lifetime, Map(LicenseStatus.Active, StringTable.StringAt40()).Kind);

        // An unlicensed status gives no card even when a plan is named.
        Assert.Equal(AccountState.None, Map(LicenseStatus.Unlicensed, StringTable.StringAt42(), end));
        Assert.Equal(AccountKind.None, Map(LicenseStatus.Active, StringTable.StringAt42()).Kind);
        // A plan name the mapper does not know shows no card.
        Assert.Equal(AccountKind.None, Map(LicenseStatus.Active, "other plan", end).Kind);
        Assert.Equal(BillingAction.Checkout, ActionFor(AccountKind.PlanEnded));
        Assert.Equal(BillingAction.Portal, ActionFor(AccountKind.PlanCancelled));
    }
}
