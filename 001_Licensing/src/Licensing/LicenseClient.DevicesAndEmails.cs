/*
 * Handles device removal, the remaining device-change count, verification and password-reset
 * emails, and email-token confirmation for the license client. Most calls go through
 * SendRequestAsync, which serializes the body to JSON, adds the API key and an optional bearer
 * token, and turns any exception into status 0. The public methods check configuration or
 * authorization first, validate and throttle email addresses, then map status codes to StringTable
 * messages or to SetStatus. RemoveDeviceAndRefreshAsync holds the shared gate only while it reads
 * the stored token.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using TelraRo.Core.Licensing;

namespace Licensing
{
    public partial class LicenseClient : IDisposable
    {
        private async Task<int?> GetRemainingDeviceChangesAsync(string token)
        {
            // The cutoff is 30 days before clock(), in UTC and invariant culture, and is appended
            // to the request path.
            string cutoff = clock().AddDays(-30.0).UtcDateTime.ToString(Localization.StringTable.il(), CultureInfo.InvariantCulture);
            (int status, string body) = await SendDeviceRequestAsync(Localization.StringTable.iM() + cutoff, token).ConfigureAwait(continueOnCapturedContext: false);
            // Any non-2xx status yields null, meaning the count is unknown rather than zero.
            if (status < 200 || status >= 300)
            {
                return null;
            }
            try
            {
                using JsonDocument jsonDocument = JsonDocument.Parse(body);
                // Each array element uses up the single allowance, and Math.Max keeps the result
                // from going negative: an empty array gives 1, and one or more elements give 0. A
                // root that is not an array gives null.
                return jsonDocument.RootElement.ValueKind != JsonValueKind.Array ? null : Math.Max(0, 1 - jsonDocument.RootElement.GetArrayLength());
            }
            catch
            {
                // A malformed body is treated the same as a failed request.
                return null;
            }
        }

        public async Task<string> RemoveDeviceAsync(string id)
        {
            if (!config.IsConfigured())
            {
                return Localization.StringTable.GetString324();
            }
            // The device this client runs on is refused before any token is read or request is
            // sent.
            if (id == deviceId)
            {
                return Localization.StringTable.im();
            }
            string token = await ReadStoredTokenAsync().ConfigureAwait(continueOnCapturedContext: false);
            if (token == null)
            {
                // An existing status detail is preferred over the generic message.
                return ((GetStatusDetail().Length > 0) ? GetStatusDetail() : Localization.StringTable.GetString315());
            }
            (int status, string body) = await PostRequestAsync(Localization.StringTable.iN(), token, new DeviceIdBody<string>(id)).ConfigureAwait(continueOnCapturedContext: false);
            if (status >= 200 && status < 300)
            {
                return Localization.StringTable.GetString26();
            }
            // A 403 is only given its specific message when the body contains the marker string.
            // Any other 403 falls through to the generic message at the end.
            if (status == 403 && body.Contains(Localization.StringTable.@in(), StringComparison.Ordinal))
            {
                return Localization.StringTable.iO();
            }
            if (status == 429)
            {
                return Localization.StringTable.IS();
            }
            // Status 0 gets the same message as the missing-token fallback above. In
            // SendRequestAsync this status stands for a transport exception.
            if (status == 0)
            {
                return Localization.StringTable.GetString315();
            }
            if (status == 401)
            {
                return Localization.StringTable.Iq();
            }
            return Localization.StringTable.GetString314();
        }

        public async Task RemoveDeviceAndRefreshAsync(string id)
        {
            // The gate covers only the token read. The finally block releases it even if the read
            // throws, and the network call below runs outside the gate.
            await gate.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
            string token;
            try
            {
                token = await ReadStoredTokenAsync2().ConfigureAwait(continueOnCapturedContext: false);
            }
            finally
            {
                gate.Release();
            }
            if (token == null)
            {
                return;
            }
            (int status, string body) = await PostRequestAsync(Localization.StringTable.iN(), token, new DeviceIdBody<string>(id)).ConfigureAwait(continueOnCapturedContext: false);
            if (status == 403 && body.Contains(Localization.StringTable.@in(), StringComparison.Ordinal))
            {
                // Both denial cases set a Denied status and skip the refresh.
                SetStatus(TelraRo.Core.Licensing.LicenseStatus.Denied, Localization.StringTable.iO());
                return;
            }
            if (status == 429)
            {
                SetStatus(TelraRo.Core.Licensing.LicenseStatus.Denied, Localization.StringTable.IS());
                return;
            }
            // Success and every other failure status both end in a background refresh.
            await RefreshInBackgroundAsync().ConfigureAwait(continueOnCapturedContext: false);
        }

        public async Task<bool> ResendVerificationAsync(string email)
        {
            if (!EnsureAuthorized())
            {
                return false;
            }
            // Trimming comes before validation and throttling, so padded and unpadded forms of an
            // address share one throttle key.
            email = email.Trim();
            if (!IsValidEmail(email))
            {
                SetStatusMessage(Localization.StringTable.io());
                return false;
            }
            // A throttled address returns false without sending a request or setting a new message
            // here.
            if (IsThrottled(TelraRo.Core.Licensing.EmailKind.Confirm, email))
            {
                return false;
            }
            (int status, string body) = await SendRequestAsync(HttpMethod.Post, Localization.StringTable.iP(), new FormBody<string, string>(Localization.StringTable.GetString322(), email)).ConfigureAwait(continueOnCapturedContext: false);
            if (status >= 200 && status < 300)
            {
                // Attempts are recorded only on success or 429. Other failures leave the throttle
                // unchanged, so the user can retry.
                Throttle.RecordAttempt(TelraRo.Core.Licensing.EmailKind.Confirm, email);
                SetStatusMessage(Localization.StringTable.ip());
                return true;
            }
            if (status == 429)
            {
                Throttle.RecordAttempt(TelraRo.Core.Licensing.EmailKind.Confirm, email);
            }
            SetStatusMessage(DescribeFailure(status, body, FailureContext.Email));
            return false;
        }

        private async Task ConfirmEmailTokenAsync(string token)
        {
            try
            {
                // Only the access token from the parsed pair is used. A failed check or an
                // unparsable body ends the method quietly.
                var (ok, _, body) = await CheckLicenseAsync(Localization.StringTable.GetString357(), new VerifyBody<string>(token)).ConfigureAwait(continueOnCapturedContext: false);
                if (!ok || !TryParseTokenPair(body, out string accessToken, out string _))
                {
                    return;
                }
                try
                {
                    // The follow-up POST is sent with the access token as bearer. Its result and
                    // any exception are ignored, so callers never learn whether confirmation
                    // finished.
                    await SendRequestAsync(HttpMethod.Post, Localization.StringTable.It(), new EmptyBody(), accessToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        public async Task<bool> SendPasswordResetAsync(string email)
        {
            if (!EnsureAuthorized())
            {
                return false;
            }
            email = email.Trim();
            if (!IsValidEmail(email))
            {
                SetStatusMessage(Localization.StringTable.iq());
                return false;
            }
            if (IsThrottled(TelraRo.Core.Licensing.EmailKind.Reset, email))
            {
                return false;
            }
            (int status, string body) = await SendRequestAsync(HttpMethod.Post, Localization.StringTable.iR(), new EmailBody<string>(email)).ConfigureAwait(continueOnCapturedContext: false);
            if (status >= 200 && status < 300)
            {
                Throttle.RecordAttempt(TelraRo.Core.Licensing.EmailKind.Reset, email);
                SetStatusMessage(Localization.StringTable.ir());
                return true;
            }
            if (status == 429)
            {
                Throttle.RecordAttempt(TelraRo.Core.Licensing.EmailKind.Reset, email);
            }
            SetStatusMessage(DescribeFailure(status, body, FailureContext.Email));
            return false;
        }

        private async Task<(int status, string body)> SendRequestAsync(HttpMethod method, string path, object body, string bearer = null)
        {
            try
            {
                // The base URL loses any trailing '/' before the fixed prefix and the path are
                // appended.
                HttpRequestMessage request = new HttpRequestMessage(method, config.GetBaseUrl().TrimEnd('/') + Localization.StringTable.iQ() + path)
                {
                    Content = RequestContent.Create(JsonSerializer.Serialize(body), Localization.StringTable.iD())
                };
                try
                {
                    // The API key header is added to every request, whether or not a bearer token
                    // is present.
                    request.Headers.Add(Localization.StringTable.id(), config.GetApiKey());
                    if (bearer != null)
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue(Localization.StringTable.iH(), bearer);
                    }
                    using HttpResponseMessage response = await http.SendAsync(request).ConfigureAwait(continueOnCapturedContext: false);
                    // The status is read before the body, and both are returned even for error
                    // statuses.
                    int status = (int)response.StatusCode;
                    string content = await response.Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext: false);
                    return (status, content);
                }
                finally
                {
                    // The request is disposed in finally, while the response is disposed by its
                    // using declaration.
                    request.Dispose();
                }
            }
            catch
            {
                // Any exception, from building the request through reading the body, becomes
                // status 0, which callers treat as a connectivity failure.
                return (0, Localization.StringTable.GetString26());
            }
        }
    }
}
