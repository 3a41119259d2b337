namespace TelraRo.Core.Licensing;

// One status under the names the client and the windows use: access, no sign-in, refused, offline.
public enum LicenseStatus
{
    SignedOut,
    Valid,
    Denied,
    Offline,
    Active = Valid,
    Licensed = Valid,
    Unauthenticated = SignedOut,
    Unlicensed = SignedOut,
    Unentitled = Denied,
    Invalid = Denied,
}

public enum EmailKind
{
    Confirm,
    Reset,
    SignUpCode = Confirm,
    ResetCode = Reset,
}

// What the site says of this build at launch.
public enum MinimumGate
{
    Allow,
    UpdateRequired,
    Normal = Allow,
    Locked = UpdateRequired,
}

public enum ServerAccountState { Active, PaymentFailed, Cancelled, Disabled, TrialExpired, PendingCancellation }

public enum SignUpOutcome { Failed, NeedsConfirmation, SignedIn }

// The screens the launch gate drives; the main program hands in its own.
public interface ILaunchScreens
{
    bool NeedsSignIn { get; }
    Task<bool> SignInAsync(Func<Task<bool>> mayContinue);
    Task<MinimumGate> CheckRequiredAsync();
    void CloseLeftovers();
    void ShowRequiredUpdate();
    void ShowMain();
    void Quit();
}

// The account as the server reports it.
public sealed record AccountStatus
{
    public ServerAccountState State { get; init; }
    public bool PastDue { get; init; }
    public bool Disabled { get; init; }
    public bool CancelAtPeriodEnd { get; init; }
    public string? Email { get; init; }
    public DateTimeOffset? EndedAt { get; init; }
    public DateTimeOffset? CurrentPeriodStart { get; init; }
    public DateTimeOffset? CurrentPeriodEnd { get; init; }
}
