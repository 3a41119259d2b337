/*
 * Manages the licence session's refresh token and the calls that need it: password change, consent
 * queries and the token check at startup. Token reads and writes run under the shared gate, and
 * each accepted token response replaces licenseData.RefreshToken and saves it before the new
 * access token is cached. ReadStoredTokenAsync takes the gate and then hands off to
 * ReadStoredTokenAsync2, which does not take it. The consent calls refresh the access token on
 * every attempt, so a rotated refresh token is saved before each request goes out.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using App.Tracking;
using Localization;

namespace Licensing
{
    public partial class LicenseClient : IDisposable
    {
        private sealed partial class DelegateCache
        {
            /// <summary>
            /// Entries whose IsCurrent is true sort ahead of those where it is false. Within the same
            /// group, LastSeen sorts descending and null values go last, because the arguments are
            /// swapped.
            /// </summary>
            internal int Compare(TelraRo.Core.Licensing.ComputerEntry left, TelraRo.Core.Licensing.ComputerEntry right)
            {
                // Example: both current, left.LastSeen 09:00 and right.LastSeen 10:00, gives
                // Nullable.Compare(10:00, 09:00) = 1, so the newer right entry sorts first.
                if (left.IsCurrent == right.IsCurrent)
                {
                    return Nullable.Compare(right.LastSeen, left.LastSeen);
                }

                if (!left.IsCurrent)
                {
                    return 1;
                }

                return -1;
            }

            internal DateTimeOffset Now()
            {
                return DateTimeOffset.UtcNow;
            }

            internal string KeyOf(System.Collections.Generic.KeyValuePair<string, byte[]> entry)
            {
                return entry.Key;
            }

            internal string ValueText(System.Collections.Generic.KeyValuePair<string, byte[]> entry)
            {
                return System.Text.Encoding.UTF8.GetString(entry.Value);
            }
        }

        /// <summary>
        /// Holds a session and a token so the apply step can run later through Invoke2. Both fields
        /// must be set before Invoke2 is called.
        /// </summary>
        private sealed class RefreshContext
        {
            public LicenseClient Session;

            public string Token;

            public RefreshContext() { }

            internal Task Invoke2()
            {
                return Session.ApplyTokenAsync(Token);
            }
        }

        /// <summary>
        /// The reply is read through GetValueOrDefault, so a null response (not configured, no
        /// refresh token, rejected or failed request) reads as false.
        /// </summary>
        public async Task<bool> AcceptConsentAsync()
        {
            var response = await PostConsentAsync(new FieldPairBody<string, string>(StringTable.GetString860(), StringTable.GetString861())).ConfigureAwait(false);
            return ReadBooleanField(response, StringTable.GetString88()).GetValueOrDefault();
        }

        /// <summary>
        /// Returns null straight away when no refresh token is stored, so no request is sent. The
        /// gate is held across the whole network check, which serializes it with other token
        /// updates.
        /// </summary>
        private async Task<string> ReadStoredTokenAsync()
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (licenseData.RefreshToken == null)
                {
                    return null;
                }

                return await ReadStoredTokenAsync2().ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// The new token is saved under the gate, and the gate is released before the background
        /// refresh runs. The timer is created only on the first call, with a 30 second first delay
        /// and period, and is reused afterwards. The result reflects Status after that refresh, not
        /// the save alone.
        /// </summary>
        public async Task<bool> ApplyTokenAsync(string token)
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                licenseData.RefreshToken = token;
                licenseStore.Save(licenseData);
            }
            finally
            {
                gate.Release();
            }

            await RefreshInBackgroundAsync().ConfigureAwait(false);
            if (refreshTimer == null)
            {
                refreshTimer = new Timer(OnWakeTick, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
            }

            return Status == TelraRo.Core.Licensing.LicenseStatus.Valid;
        }

        /// <summary>
        /// All local checks run before any network call. The strength check comes before the
        /// equality check, so a new password that equals the current one but fails the strength
        /// rule reports the strength message.
        /// </summary>
        public async Task<string> UpdatePasswordAsync(string currentPassword, string newPassword, string confirmPassword)
        {
            if (!config.IsConfigured())
            {
                return StringTable.GetString324();
            }

            if (currentPassword.Length == 0)
            {
                return StringTable.GetString862();
            }

            if (newPassword != confirmPassword)
            {
                return StringTable.GetString863();
            }

            var weakness = ValidatePasswordStrength(newPassword);
            if (weakness != null)
            {
                return weakness;
            }

            if (newPassword == currentPassword)
            {
                return StringTable.GetString864();
            }

            var token = await ReadStoredTokenAsync().ConfigureAwait(false);
            if (token == null)
            {
                // Prefers the detail that the failed token check left behind, and uses the
                // fallback text only when that detail is empty.
                return GetStatusDetail().Length > 0 ? GetStatusDetail() : StringTable.GetString315();
            }

            var account = ParseToken(token);
            if (account == null || account.Email.Length == 0)
            {
                return StringTable.GetString865();
            }

            if (!await AskHasPasswordAsync(token, account).ConfigureAwait(false))
            {
                return StringTable.GetString866();
            }

            // Signs in again with the stored email and the current password to prove the current
            // password and to get a fresh access token. The refresh token from this reply is
            // discarded.
            var (success, statusCode, body) = await CheckLicenseAsync(StringTable.GetString867(), new CredentialsBody<string, string>(account.Email, currentPassword)).ConfigureAwait(false);
            if (statusCode == 0)
            {
                return StringTable.GetString315();
            }

            if (statusCode == 429)
            {
                return StringTable.GetString868();
            }

            if (statusCode >= 500)
            {
                return StringTable.GetString314();
            }

            if (!success)
            {
                // Example: a 401 whose body is not a trial plan returns the fixed
                // rejected-password message, while a 404 goes through DescribeFailure with the
                // sign-in context.
                var rejected = statusCode == 400 || statusCode == 401 || statusCode == 403 || statusCode == 422;
                return rejected && !IsTrialPlan(body) ? StringTable.GetString869() : DescribeFailure(statusCode, body, FailureContext.SignIn);
            }

            if (!TryParseTokenPair(body, out var accessToken, out _))
            {
                return StringTable.GetString314();
            }

            var (updateStatus, updateBody) = await SendRequestAsync(HttpMethod.Put, StringTable.GetString870(), new PasswordBody<string>(newPassword), accessToken).ConfigureAwait(false);
            // This request is sent after the update whatever its status, and its own result is
            // never checked.
            await SendRequestAsync(HttpMethod.Post, StringTable.GetString871(), new EmptyBody(), accessToken).ConfigureAwait(false);
            if (updateStatus >= 200 && updateStatus < 300)
            {
                return StringTable.GetString26();
            }

            return DescribeFailure(updateStatus, updateBody, FailureContext.PasswordChange);
        }

        /// <summary>
        /// Makes at most two attempts, and stops early once no refresh token is left. Status 200
        /// returns the body. Any other status from 1 to 499 except 429 returns null at once. Status
        /// 0, 429 and 500 or above fall through to the next attempt. An attempt whose token refresh
        /// fails is skipped.
        /// </summary>
        private async Task<string> PostConsentAsync(object body)
        {
            if (!config.IsConfigured())
            {
                return null;
            }

            try
            {
                for (var attempt = 0; attempt < 2 && HasRefreshToken(); attempt++)
                {
                    var token = await RefreshAccessTokenAsync().ConfigureAwait(false);
                    if (token == null)
                    {
                        continue;
                    }

                    var (statusCode, text) = await PostRequestAsync(StringTable.GetString872(), token, body).ConfigureAwait(false);
                    if (statusCode == 200)
                    {
                        return text;
                    }

                    if (statusCode > 0 && statusCode < 500 && statusCode != 429)
                    {
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, and the method then returns null like
                // any other failure.
                ActivityLog.AppendLog(string.Concat(StringTable.GetString873(), ex.GetType().Name, StringTable.GetString110()));
            }

            return null;
        }

        public async Task<bool?> NeedsConsentAsync()
        {
            var response = await PostConsentAsync(new FieldBody<string>(StringTable.GetString874())).ConfigureAwait(false);
            // Unlike AcceptConsentAsync, this keeps null so callers can tell "unknown" from "no".
            return ReadBooleanField(response, StringTable.GetString875());
        }

        /// <summary>
        /// Performs the same verify call as ReadStoredTokenAsync2, but a failure here only returns
        /// null and leaves the session status and stored token unchanged.
        /// </summary>
        private async Task<string> RefreshAccessTokenAsync()
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (licenseData.RefreshToken == null)
                {
                    return null;
                }

                var (success, _, body) = await CheckLicenseAsync(StringTable.GetString357(), new VerifyBody<string>(licenseData.RefreshToken)).ConfigureAwait(false);
                if (!success || !TryParseTokenPair(body, out var accessToken, out var refreshToken))
                {
                    return null;
                }

                licenseData.RefreshToken = refreshToken;
                licenseStore.Save(licenseData);
                this.accessToken = accessToken;
                return accessToken;
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// Does not take the gate itself, so it relies on the caller already holding it while it
        /// reads and replaces licenseData.RefreshToken.
        /// </summary>
        private async Task<string> ReadStoredTokenAsync2()
        {
            var (success, statusCode, body) = await CheckLicenseAsync(StringTable.GetString357(), new VerifyBody<string>(licenseData.RefreshToken)).ConfigureAwait(false);
            // A status of 0 means no response arrived, which is treated as no connection and not
            // as a rejection.
            if (statusCode == 0)
            {
                ApplyNoConnection();
                return null;
            }

            if (statusCode >= 500 || statusCode == 429)
            {
                // Rate limiting and server errors leave the stored refresh token in place and only
                // mark the session offline with a message, so a later check can still succeed.
                ApplyOfflineWithMessage(statusCode == 429 ? StringTable.GetString876() : StringTable.GetString314());
                return null;
            }

            if (!success || !TryParseTokenPair(body, out var accessToken, out var refreshToken))
            {
                // Any other failure, or a success whose body lacks a token pair, signs the user
                // out.
                ApplySignedOut(StringTable.GetString291());
                return null;
            }

            // The rotated refresh token is saved before the access token is cached, so the stored
            // token always matches the last accepted response.
            licenseData.RefreshToken = refreshToken;
            licenseStore.Save(licenseData);
            this.accessToken = accessToken;
            var account = ParseToken(accessToken);
            if (account != null)
            {
                var email = account.Email;
                // signInEmail is replaced only by a non-empty email, so a token without one keeps
                // the earlier address.
                if (email != null && email.Length > 0)
                {
                    signInEmail = account.Email;
                }
            }

            return accessToken;
        }
    }
}
