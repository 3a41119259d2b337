/*
 * Sends the license client's requests to the licensing server: it gets a plan link, lists the
 * account's devices and fetches signed license keys. Failures are mostly turned into a result
 * object or null rather than thrown, with a message kept through SetStatusDetail or carried in the
 * result. Requests carry a stored token and the configured API key, and a status of 0 stands for a
 * request that got no response. In FetchLinkAsync the gate is held only while the refresh token
 * and stored token are read, not during the network call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using App.Tracking;
using TelraRo.Core.Licensing;
using Localization;

namespace Licensing;

public partial class LicenseClient
{
    /// <summary>
    /// Returns either a link or a message, never both; when buildLocally is set, the link is built
    /// locally instead of being exchanged with the server.
    /// </summary>
    public async Task<PlanLink> GetPlanLinkAsync(bool buildLocally, string baseUrl)
    {
        try
        {
            // The local path never contacts the server; it only needs a refresh token to exist.
            if (buildLocally)
            {
                if (!HasRefreshToken())
                {
                    return new PlanLink(null, StringTable.Iw());
                }

                string url = UrlBuilder.BuildUrl(baseUrl, UpdateChannel.Stable);
                // UrlBuilder returning null is the only local failure, so a message is attached
                // just in that case.
                return new PlanLink(url, url == null ? StringTable.IX() : null);
            }

            string exchanged = await FetchLinkAsync().ConfigureAwait(false);
            if (exchanged != null)
            {
                return new PlanLink(exchanged, null);
            }

            // FetchLinkAsync records why it failed through SetStatusDetail, so that detail is
            // shown when present, and a generic message otherwise.
            return new PlanLink(null, string.IsNullOrWhiteSpace(GetStatusDetail()) ? StringTable.Ix() : GetStatusDetail());
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, not its message.
            ActivityLog.AppendLog(string.Concat(StringTable.IY(), ex.GetType().Name, StringTable.GetString110()));
            return new PlanLink(null, StringTable.Ix());
        }
    }

    private async Task<string> FetchLinkAsync()
    {
        // The gate covers reading licenseData and the stored token, and finally releases it even
        // on the early return, so a slow POST does not block other holders.
        await gate.WaitAsync().ConfigureAwait(false);
        string token;
        try
        {
            if (licenseData.RefreshToken == null)
            {
                SetStatusDetail(StringTable.Iw());
                return null;
            }

            token = await ReadStoredTokenAsync2().ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }

        if (token == null)
        {
            return null;
        }

        (int status, string body) = await PostRequestAsync(StringTable.Iy(), token, new EmptyBody()).ConfigureAwait(false);
        // A status of 0 means the request produced no HTTP response, which gets its own message,
        // separate from server errors.
        if (status == 0)
        {
            SetStatusDetail(StringTable.GetString315());
            return null;
        }

        if (status == 404)
        {
            SetStatusDetail(StringTable.IZ());
            return null;
        }

        if (status < 200 || status >= 300)
        {
            SetStatusDetail(StringTable.Ix());
            return null;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            string url = document.RootElement.GetProperty(StringTable.GetString106()).GetString();
            // A URL that parses but fails the trusted check is dropped and falls through to the
            // generic message below, the same as a parse failure.
            if (TrustedUrlChecker.IsTrustedUrl(url))
            {
                return url;
            }
        }
        catch (Exception ex)
        {
            ActivityLog.AppendLog(string.Concat(StringTable.Iz(), ex.GetType().Name, StringTable.GetString110()));
        }

        SetStatusDetail(StringTable.Ix());
        return null;
    }

    public async Task<ComputerListing> LoadDevicesAsync()
    {
        ComputerEntry[] empty = Array.Empty<ComputerEntry>();
        // An unconfigured client returns an empty listing at once, without reading a token.
        if (!config.IsConfigured())
        {
            return new ComputerListing(empty, null, StringTable.GetString324());
        }

        string token = await ReadStoredTokenAsync().ConfigureAwait(false);
        if (token == null)
        {
            // Reuses whatever detail the token read recorded, and falls back to the connection
            // message when that detail is empty.
            return new ComputerListing(empty, null, GetStatusDetail().Length > 0 ? GetStatusDetail() : StringTable.GetString315());
        }

        (int status, string body) = await SendDeviceRequestAsync(StringTable.iA(), token).ConfigureAwait(false);
        if (status < 200 || status >= 300)
        {
            // Maps failures to messages, for example 429 to a rate-limit message, 0 (no response)
            // to the connection message, and any other non-2xx, such as 500, to the generic load
            // error.
            string message = status switch
            {
                429 => StringTable.IS(),
                0 => StringTable.GetString315(),
                _ => StringTable.ia()
            };
            return new ComputerListing(empty, null, message);
        }

        var devices = new List<ComputerEntry>();
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            foreach (JsonElement item in document.RootElement.EnumerateArray())
            {
                // GetProperty throws if an entry has no id, and the catch below then discards the
                // whole listing rather than skipping that entry.
                string id = item.GetProperty(StringTable.iB()).GetString() ?? StringTable.GetString26();
                string name = item.TryGetProperty(StringTable.GetString297(), out JsonElement nameElement)
                    ? nameElement.GetString() ?? StringTable.GetString26()
                    : StringTable.GetString26();
                // A timestamp without an offset is read as UTC because of AssumeUniversal; a
                // missing, non-string or unparsable value leaves lastSeen null.
                DateTimeOffset? lastSeen = item.TryGetProperty(StringTable.GetString298(), out JsonElement seenElement)
                    && seenElement.ValueKind == JsonValueKind.String
                    && DateTimeOffset.TryParse(seenElement.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed)
                    ? parsed
                    : null;
                // An empty name is replaced with a placeholder, and the entry whose id equals this
                // client's deviceId is marked as the current device.
                devices.Add(new ComputerEntry(id, name.Length > 0 ? name : StringTable.ib(), lastSeen, id == deviceId));
            }
        }
        catch
        {
            return new ComputerListing(empty, null, StringTable.ia());
        }

        devices.Sort(DelegateCache.Instance.Compare);
        // The remaining-changes count is fetched only after a successful listing and reuses the
        // same token.
        int? retryAfter = await GetRemainingDeviceChangesAsync(token).ConfigureAwait(false);
        return new ComputerListing(devices, retryAfter, StringTable.GetString26());
    }

    public async Task<IReadOnlyDictionary<string, string>?> FetchLicenseKeysAsync()
    {
        SignedLicense session = ActiveToken;
        // Without an unexpired session no request is sent.
        if (session == null || clock() >= session.ExpiresAt)
        {
            return null;
        }

        try
        {
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, config.GetBaseUrl().TrimEnd('/') + StringTable.iC());
            request.Content = RequestContent.Create(StringTable.ic(), StringTable.iD());
            request.Headers.Add(StringTable.dO(), session.Token);
            request.Headers.Add(StringTable.id(), config.GetApiKey());
            using HttpResponseMessage response = await http.SendAsync(request).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // A 401 or 403 starts a refresh without awaiting it, so this call still returns
                // null and a later call can succeed with the new token.
                _ = Task.Run(() => RefreshInBackgroundAsync());
                return null;
            }

            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            using JsonDocument document = JsonDocument.Parse(body);
            var secrets = new Dictionary<string, byte[]>();
            foreach (JsonProperty property in document.RootElement.GetProperty(StringTable.iE()).EnumerateObject())
            {
                // Each secret is base64-decoded, and one bad value throws into the catch, which
                // returns null.
                secrets[property.Name] = Convert.FromBase64String(property.Value.GetString() ?? StringTable.GetString26());
            }

            JsonElement root = document.RootElement;
            DateTimeOffset now = clock();
            // The checks short-circuit in order, so issuedAt is used only after it has parsed. The
            // issue time must lie within RefreshInterval of now in either direction: if
            // RefreshInterval were 300 seconds, an issuedAt 400 seconds in the past or future
            // fails. The key id is optional and passed as null when absent.
            bool verified = root.TryGetProperty(StringTable.ie(), out JsonElement issuedElement)
                && issuedElement.ValueKind == JsonValueKind.Number
                && issuedElement.TryGetInt64(out long issuedAt)
                && root.TryGetProperty(StringTable.dQ(), out JsonElement signatureElement)
                && signatureElement.ValueKind == JsonValueKind.String
                && Math.Abs((now - DateTimeOffset.FromUnixTimeSeconds(issuedAt)).TotalSeconds) <= RefreshInterval.TotalSeconds
                && SignedLicense.Verify(
                    secrets,
                    session.Token,
                    issuedAt,
                    signatureElement.GetString(),
                    publicKeys,
                    root.TryGetProperty(StringTable.GetString259(), out JsonElement keyIdElement) && keyIdElement.ValueKind == JsonValueKind.String ? keyIdElement.GetString() : null);
            if (!verified)
            {
                SetStatusDetail(StringTable.iF());
                return null;
            }

            Dictionary<string, string> values = secrets.ToDictionary<KeyValuePair<string, byte[]>, string, string>(DelegateCache.Instance.KeyOf, DelegateCache.Instance.ValueText);
            // Even a verified response is rejected unless all three required keys are present.
            return values.ContainsKey(StringTable.GetString64()) && values.ContainsKey(StringTable.@if()) && values.ContainsKey(StringTable.iG()) ? values : null;
        }
        catch
        {
            return null;
        }
    }

    private async Task<(int, string)> SendDeviceRequestAsync(string path, string token)
    {
        try
        {
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, config.GetBaseUrl().TrimEnd('/') + StringTable.ig() + path);
            request.Headers.Authorization = new AuthenticationHeaderValue(StringTable.iH(), token);
            request.Headers.Add(StringTable.id(), config.GetApiKey());
            using HttpResponseMessage response = await http.SendAsync(request).ConfigureAwait(false);
            int statusCode = (int)response.StatusCode;
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return (statusCode, body);
        }
        catch
        {
            // Any exception becomes status 0, which callers treat as no response, so network
            // errors never reach them.
            return (0, StringTable.GetString26());
        }
    }
}
