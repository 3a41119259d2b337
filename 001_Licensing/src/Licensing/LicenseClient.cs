/*
 * Turns the server's license-validation replies into the client's status, flags, account,
 * entitlement, device list and persisted license data, with offline and signed-out paths falling
 * back on the stored license. Every status change goes through SetStatus, and entitlement changes
 * go through SetCurrentLicense. Both raise stateChanged only when something actually differs.
 * Static helpers read error bodies into a code and a lowercased message, which DescribeFailure
 * maps to user-facing text by fixed precedence. Timer callbacks all route back into
 * CheckLicenseState, and email actions are gated by a lazily created attempt limiter.
 */
using System.Text.Json;
using App.Tracking;
using TelraRo.Core.Licensing;
using Localization;

namespace Licensing;

public partial class LicenseClient : IDisposable
{
    private void ApplyValidationResponse(int status, string body)
    {
        // The four flags are reset only for 200 and 403, so for any other status they keep their
        // previous values.
        if (status == 200 || status == 403)
        {
            isRevoked = isDeviceRemovalFlag = isActive = updateRequired = false;
        }

        if (status == 200 || status == 403)
        {
            lastMessage = null;
            // Account is read for both 200 and 403 bodies, before either branch can return early.
            Account = ReadAccount(body);
        }

        if (status == 200)
        {
            using var doc = JsonDocument.Parse(body);
            string pass = doc.RootElement.GetProperty(StringTable.GetString288()).GetString() ?? StringTable.GetString26();

            SignedLicense? license = SignedLicense.Parse(pass, publicKeys);
            // A pass that fails to parse against publicKeys, or whose Name is not this deviceId,
            // denies the license without saving anything.
            if ((license is null) || (license.Name != deviceId))
            {
                SetStatus(LicenseStatus.Denied, StringTable.GetString289());
                return;
            }

            // The TTL is in seconds, defaulting to 6 hours (21600), and is clamped to between 5
            // minutes and 24 hours. For example, 60 becomes 300 and 100000 becomes 86400. A
            // non-numeric ttl value makes GetInt32 throw.
            int ttl = doc.RootElement.TryGetProperty(StringTable.GetString290(), out var ttlEl)
                ? ttlEl.GetInt32()
                : 6 * 60 * 60;
            nextRefreshAt = clock().AddSeconds(Math.Clamp(ttl, 5 * 60, 24 * 60 * 60));

            licenseData.Pass = pass;
            licenseData.SessionId = license.Email;
            // Math.Max keeps LastSeenUnix from moving backwards if an older issue time arrives.
            licenseData.LastSeenUnix = Math.Max(licenseData.LastSeenUnix, license.IssuedAt.ToUnixTimeSeconds());
            licenseStore.Save(licenseData);
            // A successful validation clears any device list left over from an earlier 403.
            SetDevices([]);
            SetCurrentLicense(EntitlementInfo.Parse(body));

            // This runs only after licenseData has been updated and saved, and its result alone
            // decides between Valid and Denied.
            if (ValidateStoredLicense())
            {
                SetStatus(LicenseStatus.Valid, StringTable.GetString26());
                return;
            }

            SetStatus(LicenseStatus.Denied, GetStatusDetail());
            return;
        }
        else if (status == 0)
        {
            ApplyNoConnection();
            return;
        }
        else if (status == 401)
        {
            ApplySignedOut(StringTable.GetString291());
            return;
        }
        else if (status == 403)
        {
            string code = StringTable.GetString26();
            string message = StringTable.GetString26();
            string? statusHint = null;
            List<DeviceInfo> devices = [];

            // Parse failures leave the defaults in place. A device entry without one of the two
            // required properties makes GetProperty throw, so devices read before it are kept and
            // the rest are dropped.
            try
            {
                using var doc = JsonDocument.Parse(body);

                code = doc.RootElement.TryGetProperty(StringTable.GetString292(), out var codeEl)
                    ? codeEl.GetString() ?? StringTable.GetString26()
                    : StringTable.GetString26();

                if (doc.RootElement.TryGetProperty(StringTable.GetString328(), out var messageEl) &&
                    messageEl.ValueKind == JsonValueKind.String)
                {
                    message = messageEl.GetString() ?? message;
                }

                if (code == StringTable.GetString293() &&
                    doc.RootElement.TryGetProperty(StringTable.GetString294(), out var statusEl) &&
                    statusEl.ValueKind == JsonValueKind.String)
                {
                    statusHint = statusEl.GetString();
                }

                if (doc.RootElement.TryGetProperty(StringTable.GetString295(), out var devicesEl) &&
                    (devicesEl.ValueKind == JsonValueKind.Array))
                {
                    foreach (JsonElement item in devicesEl.EnumerateArray())
                    {
                        devices.Add(new DeviceInfo(
                            item.GetProperty(StringTable.GetString296()).GetString() ?? StringTable.GetString26(),
                            item.GetProperty(StringTable.GetString297()).GetString() ?? StringTable.GetString26(),
                            item.TryGetProperty(StringTable.GetString298(), out var platformEl)
                                ? platformEl.GetString() ?? StringTable.GetString26()
                                : StringTable.GetString26()));
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, not the body.
                ActivityLog.AppendLog(string.Concat(StringTable.GetString299(), ex.GetType().Name, StringTable.GetString110()));
            }

            bool requestPending = code == StringTable.GetString300() || code == StringTable.GetString301();
            // The entitlement from the body is kept only for the two pending-request codes; any
            // other 403 code clears it.
            SetCurrentLicense(requestPending ? EntitlementInfo.Parse(body) : null);

            // The pass and session are dropped and saved before the flags change, so a 403 never
            // leaves a usable stored pass behind.
            licenseData.Pass = null;
            ActiveToken = null;
            licenseData.SessionId = null;
            licenseStore.Save(licenseData);
            SetDevices(devices);
            hasLoadedDevices = true;

            isActive = code == StringTable.GetString300() || code == StringTable.GetString301();
            isDeviceRemovalFlag = code == StringTable.GetString301();
            isRevoked = code == StringTable.GetString293();
            updateRequired = code == StringTable.GetString305();
            // statusHint is non-null only for the one code whose body carries a string status
            // field, so lastMessage is cleared for every other 403.
            lastMessage = statusHint;

            // One code carries the server's own message, which follows its reason.
            string reason =
                code == StringTable.GetString300() ? StringTable.GetString306() :
                code == StringTable.GetString302() ? string.Concat(StringTable.GetString307(), message) :
                code == StringTable.GetString303() ? StringTable.GetString308() :
                code == StringTable.GetString304() ? StringTable.GetString309() :
                code == StringTable.GetString301() ? StringTable.GetString310() :
                code == StringTable.GetString293() ? StringTable.GetString311() :
                code == StringTable.GetString305() ? StringTable.GetString312() :
                StringTable.GetString313();
            // The first matching code wins, and unknown codes fall through to the final default
            // reason.
            SetStatus(LicenseStatus.Denied, reason);
            return;
        }

        // Any status not handled above, such as 404 or 500, is treated like an outage: the stored
        // license can still make the status Valid.
        ApplyOfflineWithMessage(StringTable.GetString314());
    }

    private void ApplyOfflineWithMessage(string message)
    {
        // A failed contact schedules the next check one minute out, instead of using the server
        // TTL.
        nextRefreshAt = clock().AddMinutes(1);
        if (ValidateStoredLicense())
        {
            SetStatus(LicenseStatus.Valid, StringTable.GetString26());
            return;
        }

        SetStatus(LicenseStatus.Offline, message);
    }

    private void ApplyNoConnection()
    {
        nextRefreshAt = clock().AddMinutes(1);
        if (ValidateStoredLicense())
        {
            SetStatus(LicenseStatus.Valid, StringTable.GetString26());
            return;
        }

        // The current detail is kept when there is one, so an earlier specific reason is not
        // overwritten by the generic no-connection text.
        SetStatus(LicenseStatus.Offline, string.IsNullOrEmpty(GetStatusDetail()) ? StringTable.GetString315() : GetStatusDetail());
    }

    private void ApplySignedOut(string reason)
    {
        // The session and entitlement data are cleared, but SessionId and LastSeenUnix are left
        // alone. HasStoredLicense can therefore stay true after sign-out when LastSeenUnix is
        // positive.
        licenseData.RefreshToken = null;
        licenseData.Pass = null;
        ActiveToken = null;
        SetLastError(StringTable.GetString26());
        Entitlement = null;
        Account = null;
        lastMessage = null;
        licenseStore.Save(licenseData);
        SetStatus(LicenseStatus.SignedOut, reason);
    }

    private void SetCurrentLicense(EntitlementInfo? entitlement)
    {
        // When == reports the new entitlement equal to the current one, nothing is set and no
        // event fires.
        if (entitlement == Entitlement)
        {
            return;
        }

        Entitlement = entitlement;
        if (!string.IsNullOrEmpty(entitlement?.Message))
        {
            // The null-forgiving access holds because a non-empty Message implies entitlement is
            // not null.
            SetLastError(entitlement.Message);
        }

        stateChanged?.Invoke();
    }

    private void SetStatus(LicenseStatus status, string detail)
    {
        // The change check reads the old values before they are overwritten. The assignment
        // happens even when nothing changed, but the event fires only on a real difference.
        bool changed = status != Status || detail != GetStatusDetail();
        Status = status;
        SetStatusDetail(detail);
        if (changed)
        {
            stateChanged?.Invoke();
        }
    }

    public void Dispose()
    {
        // refreshTimer may never have been created, so it is null-checked, unlike http and gate.
        refreshTimer?.Dispose();
        http.Dispose();
        gate.Dispose();
    }

    public bool HasStoredLicense => licenseData.RefreshToken is not null || licenseData.LastSeenUnix > 0;

    /// <summary>
    /// The limiter is created on first use and shares this client's clock, so cooldowns follow the
    /// same time source as refresh scheduling.
    /// </summary>
    public EmailAttemptLimiter Throttle => rateLimiter ??= new EmailAttemptLimiter(clock);

    private bool IsThrottled(EmailKind kind, string email)
    {
        TimeSpan remaining = Throttle.GetRemainingCooldown(kind, email);
        // A zero or negative remaining cooldown means the action may proceed. Otherwise the status
        // keeps its value and only the detail shows the wait.
        if (remaining <= TimeSpan.Zero)
        {
            return false;
        }

        SetStatusMessage(StringTable.GetString316() + EmailAttemptLimiter.FormatDuration(remaining) + StringTable.GetString317());
        return true;
    }

    private static bool IsBlockedEmail(string body)
    {
        (string code, string message) = ParseErrorFields(body);
        bool codeMatches = code == StringTable.GetString318() || code == StringTable.GetString319();
        // The message is already lowercased by ParseErrorFields, so these substring checks match
        // regardless of the server's casing.
        return codeMatches || message.Contains(StringTable.GetString320()) || message.Contains(StringTable.GetString321());
    }

    public bool IsBusy
    {
        get => busy;
        private set => busy = value;
    }

    public Task<bool> ActivateAsync(string email, string code)
    {
        // Activation reuses the password-change path with a null password.
        return ChangePasswordAsync(email, code, StringTable.GetString322(), null);
    }

    public Task<bool> ResetPasswordAsync(string email, string code, string newPassword)
    {
        // Passwords under 8 characters are rejected locally and no request is sent. The result is
        // an already-completed false task.
        if (newPassword.Length < 8)
        {
            SetStatusMessage(PasswordTooShortMessage);
            return Task.FromResult(false);
        }

        return ChangePasswordAsync(email, code, StringTable.GetString323(), newPassword);
    }

    private bool EnsureAuthorized()
    {
        if (config.IsConfigured())
        {
            return true;
        }

        SetStatus(LicenseStatus.Denied, StringTable.GetString324());
        return false;
    }

    private void SetStatusMessage(string message)
    {
        // The status stays as it is, so stateChanged fires only if the detail text differs.
        SetStatus(Status, message);
    }

    public static bool IsValidEmail(string email)
    {
        int at = email.IndexOf('@');
        if (at > 0 && at == email.LastIndexOf('@') && email.IndexOf('.', at) > at + 1 && !email.EndsWith('.'))
        {
            if (!email.Any(char.IsWhiteSpace))
            {
                // 254 characters is the upper bound on total address length.
                return email.Length <= 254;
            }
        }

        return false;
    }

    private static bool IsTrialPlan(string body)
    {
        (string code, string message) = ParseErrorFields(body);
        // This matches the same condition as the first case in DescribeFailure.
        return code == StringTable.GetString325() || message.Contains(StringTable.GetString326());
    }

    private static (string Code, string Message) ParseErrorFields(string body)
    {
        string code = StringTable.GetString26();
        string message = StringTable.GetString26();

        try
        {
            using var doc = JsonDocument.Parse(body);
            JsonElement root = doc.RootElement;

            // The first key is used even if its value is not a string, in which case GetString
            // throws and the catch leaves the defaults. The second key is consulted only when its
            // value is a string.
            code = (root.TryGetProperty(StringTable.GetString327(), out var codeEl) ? codeEl.GetString() : null)
                ?? (root.TryGetProperty(StringTable.GetString292(), out var errorEl) && errorEl.ValueKind == JsonValueKind.String
                    ? errorEl.GetString()
                    : null)
                ?? StringTable.GetString26();

            // The three message keys are tried in order, and the first one with a non-null string
            // value wins.
            message = (root.TryGetProperty(StringTable.GetString328(), out var firstEl) ? firstEl.GetString() : null)
                ?? (root.TryGetProperty(StringTable.GetString329(), out var secondEl) ? secondEl.GetString() : null)
                ?? (root.TryGetProperty(StringTable.GetString330(), out var thirdEl) ? thirdEl.GetString() : null)
                ?? StringTable.GetString26();
        }
        catch (Exception ex)
        {
            ActivityLog.AppendLog(StringTable.GetString331() + ex.GetType().Name + StringTable.GetString110());
        }

        // Only the message is lowercased; the code is compared case-sensitively by callers.
        return (code, message.ToLowerInvariant());
    }

    internal static string DescribeFailure(int status, string body, FailureContext context)
    {
        // Status 0 means no response was received, so the body is not parsed.
        if (status == 0)
        {
            return StringTable.GetString315();
        }

        (string code, string message) = ParseErrorFields(body);

        if (code == StringTable.GetString325() || message.Contains(StringTable.GetString326()))
        {
            return StringTable.GetString332();
        }

        if (code == StringTable.GetString333() || message.Contains(StringTable.GetString334()))
        {
            return StringTable.GetString335();
        }

        if (code == StringTable.GetString336() || message.Contains(StringTable.GetString337()) || message.Contains(StringTable.GetString338()))
        {
            return PasswordTooShortMessage + StringTable.GetString339();
        }

        if (code == StringTable.GetString340() || code == StringTable.GetString341() || code == StringTable.GetString342())
        {
            return StringTable.GetString343();
        }

        // Precedence matters here. In the Verification context, 400, 401, 403, 404 or 422 counts
        // as an invalid code even when the error code is unknown, but only if none of the earlier
        // checks matched. The same 422 under SignIn falls through to the SignIn default.
        bool invalidCode = code == StringTable.GetString344() || code == StringTable.GetString345();
        if (!invalidCode)
        {
            invalidCode = context == FailureContext.Verification &&
                (status == 400 || status == 401 || status == 403 || status == 404 || status == 422);
        }

        if (invalidCode)
        {
            return StringTable.GetString346();
        }

        if (code == StringTable.GetString347() || code == StringTable.GetString348())
        {
            return StringTable.GetString349();
        }

        // The code prefix or status 429 gives the rate-limit text, and this is checked before the
        // 5xx test.
        if (code.StartsWith(StringTable.GetString350()) || status == 429)
        {
            return StringTable.GetString351();
        }

        if (status >= 500)
        {
            return StringTable.GetString314();
        }

        // The last resort depends only on the context, and any unlisted context gets the generic
        // text.
        return context switch
        {
            FailureContext.SignIn => StringTable.GetString352(),
            FailureContext.SignUp => StringTable.GetString353(),
            FailureContext.PasswordChange => StringTable.GetString354(),
            _ => StringTable.GetString355(),
        };
    }

    private static bool TryParseTokenPair(string json, out string accessToken, out string refreshToken)
    {
        // When parsing fails partway, accessToken may already be set while the method still
        // returns false. Callers should use the values only on true.
        accessToken = refreshToken = StringTable.GetString26();
        try
        {
            using var doc = JsonDocument.Parse(json);
            accessToken = doc.RootElement.GetProperty(StringTable.GetString356()).GetString() ?? StringTable.GetString26();
            refreshToken = doc.RootElement.GetProperty(StringTable.GetString357()).GetString() ?? StringTable.GetString26();
            // Both tokens must be present and non-empty for the pair to count as parsed.
            return accessToken.Length > 0 && refreshToken.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// All four timer callbacks ignore their state argument and run the same check, so the timers
    /// differ only in when they fire.
    /// </summary>
    private void OnRefreshTick(object? state) => CheckLicenseState();

    private void OnRetryTick(object? state) => CheckLicenseState();

    private void OnIdleTick(object? state) => CheckLicenseState();

    private void OnWakeTick(object? state) => CheckLicenseState();

    public readonly record struct PlanLink(string? Link, string? Message);

    /// <summary>
    /// Token defaults to "" when not supplied.
    /// </summary>
    private sealed record TokenClaims(string Email, bool PasswordSignIn, string Token = "");
}
