/*
 * Implements the interactive sign-in paths of the licence client: password sign-in, browser
 * sign-in over a loopback redirect, and a browser-confirmed password change. Both browser paths
 * generate a PKCE verifier, start a local HTTP listener, open the authorize URI or hand it to
 * onUri, wait for a callback carrying a code, then exchange that code with the verifier at the
 * token endpoint. The two sign-in methods hold the shared gate while they exchange credentials and
 * save the refresh token through licenseData and licenseStore. They then run a refresh, create
 * refreshTimer if none exists, and report their outcome through SetStatus and Status. The password
 * change instead returns a message string and signs out the session it obtained.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TelraRo.Core.Licensing;
using Localization;

namespace Licensing;

public partial class LicenseClient : IDisposable
{
    /// <summary>
    /// Changes the account password: newPassword and confirmPassword must match and pass the strength check,
    /// the stored session must parse, then the user confirms identity in the browser before the new
    /// password is sent. Returns a user-facing message in every case, never throws for expected
    /// failures.
    /// </summary>
    public async Task<string> SetPasswordInBrowserAsync(string newPassword, string confirmPassword,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default,
        Action<Uri> onUri = null)
    {
        // The checks run before any browser step: configuration, matching inputs, strength, then
        // the stored session, and each failure returns its message at once.
        if (!config.IsConfigured())
            return StringTable.GetString324();
        if (newPassword != confirmPassword)
            return StringTable.PasswordsDoNotMatch();
        var error = ValidatePasswordStrength(newPassword);
        if (error != null) return error;
        var storedToken = await ReadStoredTokenAsync().ConfigureAwait(false);
        if (storedToken == null)
            return GetStatusDetail().Length > 0 ? GetStatusDetail() : StringTable.GetString315();
        var claims = ParseToken(storedToken);
        if (claims is null)
            return StringTable.SessionUnreadable();
        // A true result from AskHasPasswordAsync means the password cannot be changed from this
        // device, so the browser flow is never started.
        if (await AskHasPasswordAsync(storedToken, claims).ConfigureAwait(false))
            return StringTable.PasswordChangeUnavailable();

        // The state value is the PKCE verifier: its challenge goes into the authorize URI and the
        // verifier itself is sent with the code exchange, tying the returned code to this attempt.
        var state = LoopbackFlow.GenerateVerifier();
        HttpListener listener;
        int port;
        try
        {
            (listener, port) = LoopbackFlow.StartListener();
        }
        catch
        {
            // Any exception from starting the listener ends the change with a message; no browser
            // or network step has begun yet.
            return StringTable.LoopbackUnavailable();
        }
        var uri = LoopbackFlow.BuildAuthorizeUrl(config.GetApiBaseUrl() + StringTable.AuthorizePath(), LoopbackFlow.BuildLoopbackUrl(port), LoopbackFlow.ComputeChallenge(state), LoopbackFlow.GenerateVerifier());
        // The wait is started before the URI is launched; when no timeout is given it is limited
        // to two minutes.
        var callback = LoopbackFlow.WaitForCallbackAsync(listener, timeout ?? TimeSpan.FromMinutes(2), cancellationToken);
        var launchFailed = false;
        try
        {
            // A caller-supplied onUri replaces launching the system browser; an exception from
            // either path is caught and only flagged here.
            if (onUri != null)
                onUri(uri);
            else
                UrlLauncher.LaunchUrl(uri.AbsoluteUri);
        }
        catch
        {
            launchFailed = true;
        }
        if (launchFailed)
        {
            // On launch failure the listener is closed, ignoring any close error, and the pending
            // callback is still awaited so it does not outlive the call; its result is discarded.
            try
            {
                listener.Close();
            }
            catch
            {
            }
            await callback.ConfigureAwait(false);
            return StringTable.BrowserLaunchFailed();
        }

        var result = await callback.ConfigureAwait(false);
        // A null result means no callback arrived; the cancellation token decides whether this is
        // reported as cancelled or as timed out.
        if (result is null)
            return cancellationToken.IsCancellationRequested ? StringTable.PasswordChangeCancelled() : StringTable.PasswordChangeTimedOut();
        if (string.IsNullOrEmpty(result.Code))
            return StringTable.MissingAuthorizationCode();

        // The code is sent together with state, the verifier. Status 0 means no HTTP response, 429
        // means rate limiting and 500 or above means a server error, and each is tested before the
        // success flag.
        var (ok, status, body) = await CheckLicenseAsync(StringTable.TokenExchangePath(), new CodeExchangeRequest<string, string>(result.Code, state)).ConfigureAwait(false);
        if (status == 0)
            return StringTable.GetString315();
        if (status == 429)
            return StringTable.TooManyRequests();
        if (status >= 500)
            return StringTable.GetString314();
        // Only the first token of the pair, the session token, is kept. A rejected request and an
        // unparsable body both give the generic exchange failure.
        if (!ok || !TryParseTokenPair(body, out var sessionToken, out _))
            return StringTable.TokenExchangeFailed();

        string message;
        try
        {
            // The browser session must belong to the same account as the stored token, otherwise
            // the new password is not sent.
            if (!IsSameAccount(storedToken, sessionToken))
            {
                message = StringTable.AccountMismatch();
            }
            else
            {
                var (updateStatus, updateBody) = await SendRequestAsync(HttpMethod.Put, StringTable.PasswordPath(), new PasswordBody<string>(newPassword), sessionToken).ConfigureAwait(false);
                // Any 2xx counts as success, for example 204. A 400 goes to DescribeFailure, and
                // if that text contains the policy marker, the policy message replaces it.
                if (updateStatus >= 200 && updateStatus < 300)
                {
                    message = StringTable.GetString26();
                }
                else
                {
                    var failure = DescribeFailure(updateStatus, updateBody, FailureContext.PasswordChange);
                    message = failure.Contains(StringTable.PasswordPolicyMarker()) ? StringTable.PasswordPolicyMessage() : failure;
                }
            }
        }
        finally
        {
            // The finally signs out the browser session on every path, including mismatch, failure
            // and exceptions, and ignores the result; the stored token is left as it was.
            await SendRequestAsync(HttpMethod.Post, StringTable.SignOutPath(), new EmptyBody(), sessionToken).ConfigureAwait(false);
        }
        return message;
    }

    /// <summary>
    /// Signs in with an e-mail address and password, stores the refresh token and starts periodic licence
    /// checks. Returns true only when the status is Valid after the first refresh.
    /// </summary>
    public async Task<bool> ActivateLicenseAsync(string email, string password)
    {
        // A missing configuration is reported as Denied rather than SignedOut.
        if (!config.IsConfigured())
        {
            SetStatus(LicenseStatus.Denied, StringTable.GetString324());
            return false;
        }
        // IsBusy is cleared on every attempt and set again only on a rejected sign-in whose body
        // IsTrialPlan recognises.
        IsBusy = false;
        // The gate serializes the login call and the write of the refresh token; it is released in
        // finally, so it is not held across RefreshInBackgroundAsync.
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var (ok, status, body) = await CheckLicenseAsync(StringTable.LoginPath(), new CredentialsBody<string, string>(email, password)).ConfigureAwait(false);
            // The order of tests decides the status: no response gives Offline, 429 gives
            // SignedOut with a rate-limit message, and 500 or above gives Offline, so a 503 yields
            // Offline with GetString314's text.
            if (!ok && status == 0)
            {
                SetStatus(LicenseStatus.Offline, StringTable.GetString315());
                return false;
            }

            if (status == 429)
            {
                SetStatus(LicenseStatus.SignedOut, StringTable.TooManySignInAttempts());
                return false;
            }
            if (status >= 500)
            {
                SetStatus(LicenseStatus.Offline, StringTable.GetString314());
                return false;
            }

            if (!ok || !TryParseTokenPair(body, out _, out var refreshToken))
            {
                IsBusy = !ok && IsTrialPlan(body);
                // A 2xx whose body lacks a token pair gets GetString314's text; a rejected login
                // gets DescribeFailure's sign-in wording.
                SetStatus(LicenseStatus.SignedOut, ok
                    ? StringTable.GetString314()
                    : DescribeFailure(status, body, FailureContext.SignIn));
                return false;
            }
            // Only the refresh token is persisted; the session token from the login response is
            // dropped.
            licenseData.RefreshToken = refreshToken;
            licenseStore.Save(licenseData);
        }
        finally
        {
            gate.Release();
        }
        // The return value is whether Status is Valid after this refresh, not whether the login
        // call itself succeeded.
        await RefreshInBackgroundAsync().ConfigureAwait(false);
        // The timer is created only once; later sign-ins reuse it. It first fires after 30 seconds
        // and then every 30 seconds.
        if (refreshTimer == null)
            refreshTimer = new Timer(OnRetryTick, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        return Status == LicenseStatus.Valid;
    }

    public async Task<bool> SignInWithBrowserAsync(TimeSpan? timeout = null,
        CancellationToken cancellationToken = default,
        Action<Uri> onUri = null)
    {
        if (!config.IsConfigured())
        {
            SetStatus(LicenseStatus.Denied, StringTable.GetString324());
            return false;
        }

        // These are the same loopback steps as the password change, but failures are reported
        // through SetStatus as SignedOut and the method returns false.
        var state = LoopbackFlow.GenerateVerifier();
        HttpListener listener;
        int port;
        try
        {
            (listener, port) = LoopbackFlow.StartListener();
        }
        catch
        {
            SetStatus(LicenseStatus.SignedOut, StringTable.SignInLoopbackUnavailable());
            return false;
        }
        var uri = LoopbackFlow.BuildAuthorizeUrl(config.GetApiBaseUrl() + StringTable.AuthorizePath(), LoopbackFlow.BuildLoopbackUrl(port), LoopbackFlow.ComputeChallenge(state), LoopbackFlow.GenerateVerifier());
        var callback = LoopbackFlow.WaitForCallbackAsync(listener, timeout ?? TimeSpan.FromMinutes(2), cancellationToken);
        var launchFailed = false;
        try
        {
            if (onUri != null)
                onUri(uri);
            else
                UrlLauncher.LaunchUrl(uri.AbsoluteUri);
        }
        catch
        {
            launchFailed = true;
        }
        if (launchFailed)
        {
            try
            {
                listener.Close();
            }
            catch
            {
            }
            await callback.ConfigureAwait(false);
            SetStatus(LicenseStatus.SignedOut, StringTable.BrowserLaunchFailed());
            return false;
        }

        var result = await callback.ConfigureAwait(false);
        if (result is null)
        {
            SetStatus(LicenseStatus.SignedOut, cancellationToken.IsCancellationRequested ? StringTable.SignInCancelled() : StringTable.SignInTimedOut());
            return false;
        }
        if (string.IsNullOrEmpty(result.Code))
        {
            SetStatus(LicenseStatus.SignedOut, StringTable.SignInMissingCode());
            return false;
        }

        // Unlike the password change, the code exchange here runs under the gate. Its response is
        // classified like the password login, except that any rejection gives the single
        // SignInFailed message.
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var (ok, status, body) = await CheckLicenseAsync(StringTable.TokenExchangePath(), new CodeExchangeRequest<string, string>(result.Code, state)).ConfigureAwait(false);
            if (!ok && status == 0)
            {
                SetStatus(LicenseStatus.Offline, StringTable.GetString315());
                return false;
            }

            if (status == 429)
            {
                SetStatus(LicenseStatus.SignedOut, StringTable.TooManySignInAttempts());
                return false;
            }
            if (status >= 500)
            {
                SetStatus(LicenseStatus.Offline, StringTable.GetString314());
                return false;
            }

            if (!ok || !TryParseTokenPair(body, out _, out var refreshToken))
            {
                SetStatus(LicenseStatus.SignedOut, StringTable.SignInFailed());
                return false;
            }
            licenseData.RefreshToken = refreshToken;
            licenseStore.Save(licenseData);
        }
        finally
        {
            gate.Release();
        }
        await RefreshInBackgroundAsync().ConfigureAwait(false);
        if (refreshTimer == null)
            refreshTimer = new Timer(OnIdleTick, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        return Status == LicenseStatus.Valid;
    }
}
