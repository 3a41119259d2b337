/*
 * Turns a license status, its detail reason, its plan and the optional server account into the
 * UI's AccountState, and also picks the screen to show and the billing action. StateFromLicense
 * unpacks a LicenseClient and passes it to StateFromPlan. StateFromPlan tests cases in a fixed
 * order: unlicensed, refused trial, server-reported end states, lapsed license, then plan kind.
 * The server account wins over the license's lapse reason, and it supplies the e-mail and the
 * period start dates.
 */
using App.Strings;
using Licensing;
using TelraRo.Core.Licensing;

namespace TelraRo.App;

/// <summary>
/// Pure mapping from the licensing domain (<see cref="LicenseStatus"/> + the fetched
/// <see cref="AccountStatus"/>) to the UI domain (<see cref="AccountState"/>). No I/O, no
/// clock side effects beyond an explicit <c>now</c> argument.
/// </summary>
/// <remarks>
/// The license reports whether the trial or plan is in effect and the current period end,
/// but carries no start dates; those come from the server account, so the mapper takes it
/// alongside. Where the account is missing one, the start is derived from the end.
/// </remarks>
public static class AccountStateMapper
{
    /// <summary>
    /// An active license always opens the app. The lock screen is shown only when the server
    /// confirmed the account and the state is locked; otherwise the user sees sign-in.
    /// </summary>
    internal static AccessScreen ScreenFor(LicenseStatus status, bool serverConfirmed, AccountState state)
    {
        if (status == LicenseStatus.Active)
            return AccessScreen.App;
        return serverConfirmed && state.IsLocked ? AccessScreen.LockScreen : AccessScreen.SignIn;
    }

    /// <summary>
    /// Entitled means licensed and either paid or still able to begin a trial: eligible, not yet
    /// started and not refused.
    /// </summary>
    internal static bool IsEntitled(bool licensed, bool paid, bool trialEligible, bool trialStarted, bool trialRefused) =>
        licensed && (paid || trialEligible && !trialStarted && !trialRefused);

    /// <summary>
    /// A null account, or an Active account that is past due or disabled, does not count as active.
    /// </summary>
    internal static bool IsActiveServerAccount(AccountStatus? account) =>
        account is not null && account.State == ServerAccountState.Active && !account.PastDue && !account.Disabled;

    /// <summary>
    /// Kinds with no live subscription go to checkout; every other kind goes to the billing portal.
    /// </summary>
    public static BillingAction ActionFor(AccountKind kind) =>
        kind is AccountKind.None or AccountKind.TrialEnded or AccountKind.PlanEnded
            ? BillingAction.Checkout
            : BillingAction.Portal;

    internal static AccountState StateFromLicense(LicenseClient? license, DateTimeOffset now, string email = "")
    {
        if (license is null)
            return AccountState.None;
        var plan = license.Entitlement;
        return StateFromPlan(license.Status, license.GetStatusDetail(), plan?.Name, plan?.ExpiresAt, now, email, license.Account);
    }

    internal static AccountState StateFromPlan(LicenseStatus status, string reason, string? plan,
        DateTimeOffset? expiresAt, DateTimeOffset now, string email = "", AccountStatus? account = null)
    {
        // The e-mail argument is used first, then the account's e-mail, then a table default.
        email = !string.IsNullOrEmpty(email) ? email : account?.Email ?? StringTable.StringAt1();

        if (status == LicenseStatus.Unlicensed)
            return AccountState.None with { Email = email };

        if (status == LicenseStatus.Invalid && reason == StringTable.StringAt38())
            return new AccountState(AccountKind.TrialEnded, email, TrialRefused: true);

        // These server states end the account whatever the license says, so they come before the
        // plan checks.
        switch (account?.State)
        {
            case ServerAccountState.Cancelled:
                return new AccountState(AccountKind.PlanEnded, email, EndedOn: account.EndedAt);
            case ServerAccountState.Disabled:
                return new AccountState(AccountKind.Disabled, email, EndedOn: account.EndedAt);
            case ServerAccountState.TrialExpired:
                return new AccountState(AccountKind.TrialEnded, email, EndedOn: account.EndedAt);
        }

        if (status == LicenseStatus.Invalid && IsLapsedReason(reason))
        {
            // The server still reports the account as active, so a lapsed license does not lock
            // the user out.
            if (IsActiveServerAccount(account))
                return AccountState.None with { Email = email };
            var kind = account?.Disabled == true ? AccountKind.Disabled : AccountKind.TrialEnded;
            return new AccountState(kind, email, EndedOn: account?.EndedAt);
        }

        // Any other invalid reason, or a missing plan, maps to None.
        if (status == LicenseStatus.Invalid || plan == null)
            return AccountState.None with { Email = email };

        var cancelled = account is not null &&
            (account.CancelAtPeriodEnd || account.State == ServerAccountState.PendingCancellation);

        if (plan == StringTable.StringAt39() || plan == StringTable.StringAt40())
            return new AccountState(AccountKind.Lifetime, email);

        if (plan == StringTable.StringAt41())
        {
            // For a trial, the license expiry is preferred over the account's period end. For a
            // plan below, the order is reversed.
            if ((expiresAt ?? account?.CurrentPeriodEnd) is { } trialEnd)
            {
                // With no server start date, the trial is taken to begin TrialDays (5) before its
                // end.
                var trialStart = account?.CurrentPeriodStart ?? trialEnd.AddDays(-AccountState.TrialDays);
                // With one day or less left, the trial is shown as ending; a cancellation picks
                // the cancelled variant.
                var kind = TrialDaysLeft(trialStart, now) <= 1
                    ? cancelled ? AccountKind.TrialEndingCancelled : AccountKind.TrialEndingSoon
                    : AccountKind.TrialActive;
                return new AccountState(kind, email, trialStart, trialEnd, Cancelled: cancelled);
            }
        }
        else if (plan == StringTable.StringAt42())
        {
            if ((account?.CurrentPeriodEnd ?? expiresAt) is { } periodEnd)
            {
                // With no server start date, the billing period is taken to be one calendar month
                // before its end.
                var periodStart = account?.CurrentPeriodStart ?? periodEnd.AddMonths(-1);
                return new AccountState(cancelled ? AccountKind.PlanCancelled : AccountKind.PlanActive, email,
                    PeriodStart: periodStart, PeriodEnd: periodEnd, Cancelled: cancelled);
            }
        }

        return AccountState.None with { Email = email };
    }

    public static int TrialDaysLeft(DateTimeOffset trialStart, DateTimeOffset now)
    {
        // Counts whole local calendar days, so the time of day is ignored. Example: a start on day
        // 1 and now on day 5 gives 4 elapsed, which leaves 1.
        var elapsed = (now.LocalDateTime.Date - trialStart.LocalDateTime.Date).Days;
        // If now is before the start, elapsed is negative and the result is capped at 5. After 5
        // or more days it is 0.
        return Math.Clamp(AccountState.TrialDays - elapsed, 0, AccountState.TrialDays);
    }

    /// <summary>
    /// The prefix is compared ordinally, so case and culture matter.
    /// </summary>
    private static bool IsLapsedReason(string reason) =>
        reason.StartsWith(StringTable.StringAt43(), StringComparison.Ordinal);
}
