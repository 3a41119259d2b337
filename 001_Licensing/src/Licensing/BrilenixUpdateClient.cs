using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Localization;

namespace Licensing;

/// <summary>
/// Talks to the update server: a file name is posted to obtain its download address, which is
/// then fetched directly. Requests carry a password or, failing that, a payload key.
/// </summary>
public sealed class UpdateClient
{
    private readonly LicenseConfig _cfg;
    private readonly Func<string?> _passProvider;
    private readonly Func<string?>? _payloadKeyProvider;
    private readonly HttpClient _http;

    public UpdateClient(
        LicenseConfig cfg,
        Func<string?> passProvider,
        HttpClient? http = null,
        Func<string?>? payloadKeyProvider = null)
    {
        _cfg = cfg;
        _passProvider = passProvider;
        _payloadKeyProvider = payloadKeyProvider;
        // A caller-supplied client keeps its own timeout; only the fallback gets 30 seconds.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>True when a password or a payload key is available.</summary>
    public bool HasCredentials
    {
        get
        {
            // Resolves the providers on every read, so the answer can change between calls.
            return ResolveAuth() is not null;
        }
    }

    /// <summary>
    /// The download address for the file named by the last segment of <paramref name="url"/>,
    /// or null when the name is invalid, the server has no such file or can't be reached.
    /// </summary>
    public async Task<string?> GetDownloadTokenAsync(string url, CancellationToken cancellationToken = default)
    {
        string? fileName = GetFileNameFromUrl(url);
        if (fileName is null)
        {
            return null;
        }

        (HttpStatusCode? _, string? token) = await PostFileRequestAsync(fileName, cancellationToken).ConfigureAwait(false);
        return token;
    }

    /// <summary>
    /// One request for a file's download address. A 404 is reported as such; any other
    /// failure yields no status at all.
    /// </summary>
    private async Task<(HttpStatusCode? Status, string? Token)> PostFileRequestAsync(string fileName, CancellationToken ct)
    {
        (string Name, string Value)? auth = ResolveAuth();
        if (auth is null)
        {
            return (null, null);
        }

        try
        {
            // Trailing slashes are trimmed from the base so the appended path never yields a
            // doubled slash.
            using var request = new HttpRequestMessage(HttpMethod.Post, _cfg.GetSiteBaseUrl().TrimEnd('/') + StringTable.GetString951());
            request.Content = RequestContent.Create(JsonSerializer.Serialize(new FileNameBody<string>(fileName)), StringTable.GetString890());
            // Exactly one credential header is sent: the password header when a password exists,
            // otherwise the payload key header.
            request.Headers.Add(auth.Value.Name, auth.Value.Value);
            request.Headers.Add(StringTable.GetString891(), _cfg.GetClientIdentity());

            using HttpResponseMessage response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            // 404 is kept distinct so callers can treat a missing file as a definite answer rather
            // than a failure.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return (HttpStatusCode.NotFound, null);
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                return (null, null);
            }

            string json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using JsonDocument document = JsonDocument.Parse(json);
            string? token = document.RootElement.TryGetProperty(StringTable.GetString106(), out JsonElement tokenElement)
                ? tokenElement.GetString()
                : null;
            // A token is accepted only with the expected prefix, compared case-insensitively;
            // anything else is treated like a failed request.
            return token is not null && token.StartsWith(StringTable.GetString952(), StringComparison.OrdinalIgnoreCase)
                ? (HttpStatusCode.OK, token)
                : (null, null);
        }
        catch
        {
            // Network/parse failure: the server is unreachable (no status, unlike 404).
            return (null, null);
        }
    }

    public static string? GetFileNameFromUrl(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? absoluteUri))
        {
            return null;
        }

        string unescaped = Uri.UnescapeDataString(absoluteUri.AbsolutePath.Split('/').LastOrDefault() ?? StringTable.GetString26());
        return IsValidFileName(unescaped) ? unescaped : null;
    }

    /// <summary>
    /// Validation runs after unescaping, so encoded slashes or dots cannot slip past it.
    /// </summary>
    public static bool IsValidFileName(string fileName)
    {
        // Names must be 1 to 200 characters long.
        if (fileName.Length is 0 or > 200)
        {
            return false;
        }

        // Only ASCII letters, digits, '-', '.' and '_' pass, so path separators and spaces are
        // rejected.
        if (!fileName.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'))
        {
            return false;
        }

        // A leading dot is refused, which also rules out "." and "..".
        return !fileName.StartsWith('.') && !fileName.Contains(StringTable.GetString394());
    }

    /// <summary>
    /// Fetches a file's text through its download address. A missing file counts as handled
    /// without content; content longer than <paramref name="maxLength"/> is dropped.
    /// </summary>
    public async Task<(bool, string?)> FetchContentAsync(
        string fileName,
        CancellationToken cancellationToken = default,
        int maxLength = 4096)
    {
        if (!IsValidFileName(fileName))
        {
            return (false, null);
        }

        (HttpStatusCode? status, string? token) = await PostFileRequestAsync(fileName, cancellationToken).ConfigureAwait(false);
        // The first tuple item means "answered": a 404 from either step is a definite no-content
        // result, not a failure.
        if (status == HttpStatusCode.NotFound)
        {
            return (true, null);
        }

        // A null token without a 404 covers no credentials, an unreachable server and a malformed
        // reply.
        if (token is null)
        {
            return (false, null);
        }

        try
        {
            using HttpResponseMessage response = await _http.GetAsync(token, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return (true, null);
            }

            if (!response.IsSuccessStatusCode)
            {
                return (false, null);
            }

            string content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // Oversized content still counts as answered but is dropped; the length is in UTF-16
            // chars, checked only after the whole body is read.
            return (true, content.Length > maxLength ? null : content);
        }
        catch
        {
            return (false, null);
        }
    }

    /// <summary>
    /// The password wins over the payload key; empty strings count as absent.
    /// </summary>
    private (string Name, string Value)? ResolveAuth()
    {
        string? pass = _passProvider();
        if (!string.IsNullOrEmpty(pass))
        {
            return (StringTable.GetString392(), pass);
        }

        string? payloadKey = _payloadKeyProvider?.Invoke();
        return string.IsNullOrEmpty(payloadKey) ? null : (StringTable.GetString393(), payloadKey);
    }
}

/// <summary>
/// The per-user data folders and the move of files from an old location to a new one.
/// </summary>
public static class UpdatePaths
{
    public static string RoamingDataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        StringTable.GetString383());

    public static string LocalDataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        StringTable.GetString383());

    /// <summary>
    /// Copies a file forward when it is missing at the new location, then removes the old copy
    /// once both have the same length. Files of differing length are left in the old location.
    /// </summary>
    public static void MigrateFile(string canonicalPath, string legacyPath)
    {
        try
        {
            if (!File.Exists(legacyPath))
            {
                return;
            }

            if (!File.Exists(canonicalPath))
            {
                // The directory is created first because the copy fails when the target folder is
                // missing.
                Directory.CreateDirectory(Path.GetDirectoryName(canonicalPath)!);
                // Copying to a temporary name and then moving means the new path never holds a
                // half-written file.
                string temporaryPath = canonicalPath + StringTable.GetString87();
                File.Copy(legacyPath, temporaryPath, true);
                File.Move(temporaryPath, canonicalPath, true);
            }

            // Length equality is the only check before deletion; when lengths differ the old file
            // stays, and the next run repeats this comparison.
            if (new FileInfo(canonicalPath).Length == new FileInfo(legacyPath).Length)
            {
                File.Delete(legacyPath);
            }
        }
        catch
        {
            // Best effort.
        }
    }
}
