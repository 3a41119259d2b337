/*
 * Public enums for screen choices, account states, billing actions, touchpad gesture phases and
 * trial-end reasons, some with alias names sharing a value.
 */
namespace TelraRo.App
{
    public enum AccessScreen
    {
        App,
        LockScreen,
        SignIn
    }

    public enum AccountKind
    {
        /// <summary>
        /// None is zero, so an unset AccountKind field reads as None.
        /// </summary>
        None,
        Trial,
        TrialLastDay,
        TrialCancelled,
        Paid,
        PaidCancelled,
        Lifetime,
        TrialEnded,
        CardFailed,
        PlanEnded,
        Disabled,
        Free,
        Expired,
        Revoked,
        // The names AccountStateMapper gives the same kinds.
        TrialActive = Trial,
        TrialEndingSoon = TrialLastDay,
        TrialEndingCancelled = TrialCancelled,
        PlanActive = Paid,
        PlanCancelled = PaidCancelled
    }

    public enum BillingAction
    {
        Portal,
        Checkout
    }

    public enum TouchpadPhase
    {
        Begin,
        Scroll,
        FlingBegin,
        Fling,
        End
    }

    public enum TrialEndedReason
    {
        TrialEnded,
        CardFailed,
        PlanEnded,
        TrialRefused,
        /// <summary>
        /// Trial shares TrialEnded's value, so the two compare equal and cannot both be case labels
        /// in one switch.
        /// </summary>
        Trial = TrialEnded
    }
}
