using Licensing;
using Localization;

namespace App.Tracking;

/// <summary>Builds absolute service addresses from a configured base address.</summary>
public static class UrlBuilder
{
    /// <summary>
    /// Unknown channel values fall through to the default segment instead of throwing.
    /// </summary>
    public static string GetChannelSegment(UpdateChannel channel)
    {
        return channel switch
        {
            UpdateChannel.Stable => StringTable.GetString399(),
            UpdateChannel.Beta => StringTable.GetString400(),
            UpdateChannel.Alpha => StringTable.GetString401(),
            UpdateChannel.Nightly => StringTable.GetString402(),
            UpdateChannel.Preview => StringTable.GetString403(),
            UpdateChannel.Canary => StringTable.GetString404(),
            UpdateChannel.Development => StringTable.GetString405(),
            UpdateChannel.Testing => StringTable.GetString406(),
            UpdateChannel.Legacy => StringTable.GetString407(),
            _ => StringTable.GetString26(),
        };
    }

    /// <summary>
    /// The absolute address for <paramref name="channel"/> below <paramref name="baseUrl"/>,
    /// or null when the base is empty, not http(s), carries user info or has no host.
    /// </summary>
    public static string? BuildUrl(string? baseUrl, UpdateChannel channel)
    {
        // The suffix is added after trimming slashes so the base ends in exactly one separator
        // before parsing.
        if (string.IsNullOrWhiteSpace(baseUrl)
            || !Uri.TryCreate(baseUrl.Trim().TrimEnd('/') + StringTable.GetString391(), UriKind.Absolute, out Uri? baseUri))
        {
            return null;
        }

        // User info is refused so credentials embedded in a configured address never reach a
        // request.
        if ((baseUri.Scheme != Uri.UriSchemeHttps && baseUri.Scheme != Uri.UriSchemeHttp)
            || !string.IsNullOrEmpty(baseUri.UserInfo)
            || baseUri.Host.Length == 0)
        {
            return null;
        }

        // The segment resolves relative to the base, so it must not start with a slash or it would
        // replace the base path.
        return new Uri(baseUri, GetChannelSegment(channel)).AbsoluteUri;
    }
}
