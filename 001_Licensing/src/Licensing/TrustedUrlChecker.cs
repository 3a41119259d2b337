using System;
using Localization;

namespace Licensing;

/// <summary>Decides whether a URL points at one of the few hosts the app is willing to open.</summary>
internal static class TrustedUrlChecker
{
    private static readonly string[] TrustedHosts = [StringTable.GetString247(), StringTable.GetString248(), StringTable.GetString249()];

    /// <summary>True only for an absolute HTTPS URL without user info whose host is one of the trusted hosts.</summary>
    public static bool IsTrustedUrl(string url)
    {
        // The clauses short-circuit, so parsedUri is read only after TryCreate succeeds. A URL
        // with user info is refused even when its host matches, and the host match ignores case.
        return !string.IsNullOrEmpty(url)
            && Uri.TryCreate(url, UriKind.Absolute, out Uri? parsedUri)
            && parsedUri.Scheme == Uri.UriSchemeHttps
            && string.IsNullOrEmpty(parsedUri.UserInfo)
            && Array.Exists(TrustedHosts, host => string.Equals(parsedUri.Host, host, StringComparison.OrdinalIgnoreCase));
    }
}
