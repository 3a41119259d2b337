using System.Text.Json;
using System.Text.Json.Serialization;
using TelraRo.Core.Licensing;
using Localization;

namespace Licensing;

// The request a failure belongs to, which picks the message DescribeFailure falls back to.
internal enum FailureContext { SignIn, SignUp, PasswordChange, Verification, Email }

/// <summary>
/// The account and licence client: sign-in, the session's token rotation, the licence check that registers this
/// computer and brings back a pass bound to it, the account's computers, e-mailed codes and passwords.
/// </summary>
public partial class LicenseClient
{
    /// <summary>How far the issue time of signed secrets may lie from the local clock.</summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(5);

    private static readonly JsonSerializerOptions AccountJson = new() { Converters = { new JsonStringEnumConverter() } };

    private readonly LicenseConfig config;
    private readonly HttpClient http;
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly Func<DateTimeOffset> clock = static () => DateTimeOffset.UtcNow;
    private readonly LicenseStore licenseStore;
    private readonly LicenseData licenseData;
    private readonly IReadOnlyList<LicenseKey> publicKeys;
    private readonly string deviceId = MachineFingerprint.ComputeMachineHash();
    private readonly string deviceId2 = MachineFingerprint.GetMachineName();
    private readonly string AppVersion;
    private Timer? refreshTimer;
    private EmailAttemptLimiter? rateLimiter;
    private bool busy;
    private bool isActive;
    private bool isDeviceRemovalFlag;
    private bool isRevoked;
    private bool updateRequired;
    private bool hasLoadedDevices;
    private string? lastMessage;
    private string? signInEmail;
    private string? accessToken;
    private string statusDetail = StringTable.GetString26();
    private DateTimeOffset nextRefreshAt;
    private Action? stateChanged;
    private SignedLicense? ActiveToken;

    /// <summary>
    /// A client for this computer. The record comes from the user's data folder unless a store is handed in; passes
    /// are checked against the built-in keyring.
    /// </summary>
    public LicenseClient(LicenseConfig config, string appVersion, LicenseStore? store = null, HttpClient? http = null)
    {
        this.config = config;
        AppVersion = appVersion;
        licenseStore = store ?? new LicenseStore();
        licenseData = licenseStore.Load();
        publicKeys = LicenseKey.ParseList(null);
        this.http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    public LicenseStatus Status { get; private set; }

    public string GetStatusDetail() => statusDetail;

    private void SetStatusDetail(string detail) => statusDetail = detail;

    /// <summary>The plan the last licence reply granted, if any.</summary>
    public EntitlementInfo? Entitlement { get; private set; }

    /// <summary>The account as the last licence reply reported it.</summary>
    public AccountStatus? Account { get; private set; }

    /// <summary>The account's computers, as the last refused licence check listed them.</summary>
    public IReadOnlyList<DeviceInfo> Devices { get; private set; } = [];

    /// <summary>Licensed, or refused only while a request for this computer is pending on an active plan.</summary>
    public bool Entitled => Status == LicenseStatus.Valid || isActive;

    /// <summary>The licence check refused this build and asked for a newer one.</summary>
    public bool HasUpdate => updateRequired;

    public bool HasRefreshToken() => licenseData.RefreshToken is not null;

    /// <summary>The stored record: the pass, and the account it was issued to.</summary>
    public LicenseData Record() => licenseData;

    /// <summary>The latest access token of the session, for requests the update client makes on its behalf.</summary>
    public string? AccessToken() => accessToken;

    /// <summary>The e-mail address of the signed-in account, as its access token names it.</summary>
    public string? LastSignInEmail() => signInEmail;

    private void SetLastError(string message) => statusDetail = message;

    private void SetDevices(List<DeviceInfo> devices) => Devices = devices;

    /// <summary>Re-checks the licence every 30 seconds once its time to live has run out, and reports each change.</summary>
    public void StartPolling(Action onChange)
    {
        stateChanged = onChange;
        refreshTimer ??= new Timer(OnRefreshTick, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    private void CheckLicenseState()
    {
        // A check still running is not doubled.
        if (clock() >= nextRefreshAt && gate.CurrentCount > 0)
        {
            _ = RefreshInBackgroundAsync();
        }
    }

    /// <summary>
    /// The licence check. A reply that cannot be read counts as a server fault, so nothing escapes to the timers.
    /// </summary>
    public async Task RefreshInBackgroundAsync()
    {
        try
        {
            await ExchangeTokenAsync().ConfigureAwait(false);
        }
        catch
        {
            ApplyOfflineWithMessage(StringTable.GetString314());
        }
    }

    /// <summary>
    /// The stored pass grants access while it is signed by a trusted key, issued to this computer and not expired;
    /// it then becomes the active token. A pass that fails leaves its reason as the status detail.
    /// </summary>
    private bool ValidateStoredLicense()
    {
        SignedLicense? license = licenseData.Pass is null ? null : SignedLicense.Parse(licenseData.Pass, publicKeys);
        if (license is null || license.Name != deviceId || clock() >= license.ExpiresAt)
        {
            if (licenseData.Pass is not null)
            {
                SetStatusDetail(StringTable.GetString289());
            }

            ActiveToken = null;
            return false;
        }

        ActiveToken = license;
        return true;
    }

    /// <summary>
    /// Creates the account. A server that confirms at once answers with a session; otherwise a code goes out by
    /// e-mail. An address that is already registered signs in with the password given.
    /// </summary>
    public async Task<SignUpOutcome> BeginSignUpAsync(string email, string password)
    {
        if (!EnsureAuthorized())
        {
            return SignUpOutcome.Failed;
        }

        email = email.Trim();
        string? weakness = IsValidEmail(email) ? ValidatePasswordStrength(password) : StringTable.io();
        if (weakness != null)
        {
            SetStatusMessage(weakness);
            return SignUpOutcome.Failed;
        }

        (int status, string body) = await SendRequestAsync(HttpMethod.Post, StringTable.GetString322(), new CredentialsBody<string, string>(email, password)).ConfigureAwait(false);
        if (status >= 200 && status < 300)
        {
            if (TryParseTokenPair(body, out _, out string refreshToken))
            {
                return await ApplyTokenAsync(refreshToken).ConfigureAwait(false) ? SignUpOutcome.SignedIn : SignUpOutcome.Failed;
            }

            Throttle.RecordAttempt(EmailKind.Confirm, email);
            SetStatusMessage(StringTable.ip());
            return SignUpOutcome.NeedsConfirmation;
        }

        if (status != 0 && IsBlockedEmail(body))
        {
            // An unconfirmed account goes on to its code.
            if (await ActivateLicenseAsync(email, password).ConfigureAwait(false))
            {
                return SignUpOutcome.SignedIn;
            }

            return IsBusy ? SignUpOutcome.NeedsConfirmation : SignUpOutcome.Failed;
        }

        SetStatusMessage(DescribeFailure(status, body, FailureContext.SignUp));
        return SignUpOutcome.Failed;
    }

    /// <summary>
    /// Checks an e-mailed code of the given kind; with a new password, sets it with the session the code opens.
    /// The session is then kept like a sign-in's: true when the licence check grants access.
    /// </summary>
    private async Task<bool> ChangePasswordAsync(string email, string code, string type, string? newPassword)
    {
        if (!EnsureAuthorized())
        {
            return false;
        }

        var (ok, status, body) = await CheckLicenseAsync(type, new CodeBody<string, string>(email.Trim(), code.Trim())).ConfigureAwait(false);
        if (!ok || !TryParseTokenPair(body, out string sessionToken, out string refreshToken))
        {
            SetStatusMessage(DescribeFailure(status, body, FailureContext.Verification));
            return false;
        }

        if (newPassword != null)
        {
            var (updateStatus, updateBody) = await SendRequestAsync(HttpMethod.Put, StringTable.PasswordPath(), new PasswordBody<string>(newPassword), sessionToken).ConfigureAwait(false);
            if (updateStatus < 200 || updateStatus >= 300)
            {
                SetStatusMessage(DescribeFailure(updateStatus, updateBody, FailureContext.PasswordChange));
                return false;
            }
        }

        return await ApplyTokenAsync(refreshToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Leaving the consent step declines it for this account: the session is dropped, so the sign-in that follows
    /// starts without it.
    /// </summary>
    public void ClearAgreement() => ApplySignedOut(StringTable.GetString26());

    /// <summary>
    /// The access token is header.payload.signature; the payload names the account's e-mail, and a token from a
    /// password sign-in carries the password grant's claim. Its signature is the server's to check.
    /// </summary>
    private static TokenClaims? ParseToken(string token)
    {
        try
        {
            string[] parts = token.Split('.');
            if (parts.Length != 3)
            {
                return null;
            }

            using JsonDocument payload = JsonDocument.Parse(SignedLicense.DecodeBase64Url(parts[1]));
            JsonElement root = payload.RootElement;
            return root.TryGetProperty(StringTable.GetString262(), out JsonElement email) && email.ValueKind == JsonValueKind.String
                ? new TokenClaims(email.GetString()!, root.TryGetProperty(StringTable.GetString867(), out _), token)
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static bool IsSameAccount(string first, string second)
    {
        TokenClaims? a = ParseToken(first);
        TokenClaims? b = ParseToken(second);
        return a != null && b != null && string.Equals(a.Email, b.Email, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Only a 200 answers; its body is a bare JSON true or false. Anything else gives no verdict.</summary>
    private static bool? ParseBooleanReply(int status, string body)
    {
        if (status != 200)
        {
            return null;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => null,
            };
        }
        catch
        {
            return null;
        }
    }

    private static bool? ReadBooleanField(string? json, string field)
    {
        if (json == null)
        {
            return null;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty(field, out JsonElement value)
                ? value.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null }
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static AccountStatus? ReadAccount(string body)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty(nameof(Account), out JsonElement account) && account.ValueKind == JsonValueKind.Object
                ? account.Deserialize<AccountStatus>(AccountJson)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>A new password needs at least 8 characters, as the sign-in window asks.</summary>
    private static string? ValidatePasswordStrength(string password) => password.Length < 8 ? PasswordTooShortMessage : null;

    private static string PasswordTooShortMessage => StringTable.PasswordPolicyMessage();

    /// <summary>How many more computers may be removed from the account within 30 days.</summary>
    public static string FormatComputerLimit(int remaining) =>
        remaining == 1 ? "You can remove 1 more computer in the next 30 days." : $"You can remove {remaining} more computers in the next 30 days.";

    public static string PasswordButtonText(bool hasPassword) => hasPassword ? "Change password" : "Set password";

    private sealed partial class DelegateCache
    {
        internal static readonly DelegateCache Instance = new();
    }
}
