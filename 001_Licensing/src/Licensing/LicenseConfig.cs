using Localization;

namespace Licensing;

/// <summary>
/// Where the licence client and the update client send their requests: the account server's base address and
/// key, and the site that hands out update files. The main program builds it from its settings.
/// </summary>
public sealed class LicenseConfig
{
    private readonly string _baseUrl;
    private readonly string _apiKey;
    private readonly string _siteBaseUrl;

    public LicenseConfig(string baseUrl, string apiKey, string siteBaseUrl)
    {
        _baseUrl = baseUrl;
        _apiKey = apiKey;
        _siteBaseUrl = siteBaseUrl;
    }

    /// <summary>True when there is an account server to ask: a base address and a key.</summary>
    public bool IsConfigured() => !string.IsNullOrWhiteSpace(_baseUrl) && !string.IsNullOrWhiteSpace(_apiKey);

    public string GetBaseUrl() => _baseUrl;

    public string GetApiKey() => _apiKey;

    /// <summary>The account pages the browser opens sit under the same prefix as the account requests.</summary>
    public string GetApiBaseUrl() => _baseUrl.TrimEnd('/') + StringTable.iQ();

    public string GetSiteBaseUrl() => _siteBaseUrl;

    /// <summary>The update site knows the program by the same key as the account server.</summary>
    public string GetClientIdentity() => _apiKey;
}
