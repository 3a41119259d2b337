/*
 * Queries a license server over HTTP: whether the signed-in account has a password, and an
 * exchange of the stored token for a fresh validation. The three private senders each POST to the
 * configured base URL plus a fixed segment and path, attach the API key header, and catch every
 * exception, returning status 0 and a fixed string instead of throwing. HasPasswordAsync reads and
 * parses the stored token before asking the server, falling back to the token's own claim.
 * ExchangeTokenAsync holds the gate semaphore for its whole run, so exchanges never overlap, and
 * passes the reply to ApplyValidationResponse.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using TelraRo.Core.Licensing;
using Localization;

namespace Licensing;

public partial class LicenseClient : IDisposable
{
    /// <summary>
    /// Collapses the three-state result of HasPasswordAsync to a plain bool: an unconfigured
    /// client, a missing or unparseable token, or no verdict all report false.
    /// </summary>
    public async Task<bool> HasPasswordOrFalseAsync()
    {
        if (!config.IsConfigured())
            return false;

        bool? result = await HasPasswordAsync().ConfigureAwait(false);
        return result.GetValueOrDefault();
    }

    /// <summary>
    /// Returns null when there is no verdict to give: the client is not configured, no stored token
    /// could be read, or its claims could not be parsed. Otherwise it returns the server's answer,
    /// or the token's claim when the server gives none.
    /// </summary>
    public async Task<bool?> HasPasswordAsync()
    {
        if (!config.IsConfigured())
            return null;

        string? token = await ReadStoredTokenAsync().ConfigureAwait(false);
        if (token == null)
            return null;

        TokenClaims? claims = ParseToken(token);
        if (claims is null)
            return null;

        return await AskHasPasswordAsync(token, claims).ConfigureAwait(false);
    }

    private async Task<bool> AskHasPasswordAsync(string token, TokenClaims claims)
    {
        // Sends a fixed body rather than a serialized payload, and passes the token in the
        // Authorization header.
        var (statusCode, body) = await PostFixedBodyAsync(StringTable.GetString483(), token).ConfigureAwait(false);
        bool? result = ParseBooleanReply(statusCode, body);
        // When the response gives no verdict, including a transport failure reported as status 0,
        // the token's PasswordSignIn flag decides the result instead.
        return result ?? claims.PasswordSignIn;
    }

    /// <summary>
    /// Unlike the other two senders, this one sends no Authorization header and also returns the
    /// success flag. Network errors and a malformed URL both come back as (false, 0, fixed string),
    /// so callers must treat status 0 as "no response".
    /// </summary>
    private async Task<(bool, int, string)> CheckLicenseAsync(string path, object payload)
    {
        try
        {
            // Trimming a trailing slash keeps a base URL ending in "/" from producing a double
            // slash before the segment.
            using var request = new HttpRequestMessage(HttpMethod.Post, config.GetBaseUrl().TrimEnd('/') + StringTable.GetString484() + path);
            request.Content = RequestContent.Create(JsonSerializer.Serialize<object>(payload), StringTable.GetString474());
            request.Headers.Add(StringTable.GetString475(), config.GetApiKey());

            using var response = await http.SendAsync(request).ConfigureAwait(false);
            bool isSuccess = response.IsSuccessStatusCode;
            int statusCode = (int)response.StatusCode;
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return (isSuccess, statusCode, body);
        }
        catch
        {
            return (false, 0, StringTable.GetString26());
        }
    }

    /// <summary>
    /// Serializes the payload as the body and sends the token as Authorization. A failed send is
    /// reported as status 0 rather than thrown.
    /// </summary>
    private async Task<(int, string)> PostRequestAsync(string path, string token, object payload)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, config.GetBaseUrl().TrimEnd('/') + StringTable.GetString485() + path);
            request.Content = RequestContent.Create(JsonSerializer.Serialize<object>(payload), StringTable.GetString474());
            request.Headers.Authorization = new AuthenticationHeaderValue(StringTable.GetString482(), token);
            request.Headers.Add(StringTable.GetString475(), config.GetApiKey());

            using var response = await http.SendAsync(request).ConfigureAwait(false);
            int statusCode = (int)response.StatusCode;
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return (statusCode, body);
        }
        catch
        {
            return (0, StringTable.GetString26());
        }
    }

    private async Task<(int, string)> PostFixedBodyAsync(string path, string token)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, config.GetBaseUrl().TrimEnd('/') + StringTable.GetString486() + path);
            request.Content = RequestContent.Create(StringTable.GetString473(), StringTable.GetString474());
            request.Headers.Authorization = new AuthenticationHeaderValue(StringTable.GetString482(), token);
            request.Headers.Add(StringTable.GetString475(), config.GetApiKey());

            using var response = await http.SendAsync(request).ConfigureAwait(false);
            int statusCode = (int)response.StatusCode;
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return (statusCode, body);
        }
        catch
        {
            return (0, StringTable.GetString26());
        }
    }

    public async Task ExchangeTokenAsync()
    {
        // The release sits in finally, so early returns and exceptions never leave the gate held.
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Cleared before any check, so even the early returns below leave the device list
            // marked for reload.
            hasLoadedDevices = false;
            if (licenseData.RefreshToken == null)
            {
                // Without a refresh token the client is marked signed out and no request is sent.
                SetStatus(LicenseStatus.SignedOut, StringTable.GetString26());
                return;
            }

            string? token = await ReadStoredTokenAsync2().ConfigureAwait(false);
            // If no token can be read, the method returns without changing the status.
            if (token == null)
                return;

            var payload = new Dictionary<string, object>
            {
                [StringTable.GetString470()] = deviceId,
                [StringTable.GetString487()] = deviceId2,
                [StringTable.GetString488()] = AppVersion,
                [StringTable.GetString489()] = licenseData.SessionId
            };

            var (statusCode, body) = await PostRequestAsync(StringTable.GetString490(), token, payload).ConfigureAwait(false);
            // A failed send also reaches this call, as status 0 with the fixed string.
            ApplyValidationResponse(statusCode, body);
        }
        finally
        {
            gate.Release();
        }
    }
}
