using System.Net.NetworkInformation;

namespace Input;

/// <summary>
/// Whether this computer has a network connection, as the sign-in steps that need one ask it. The
/// answer is read again when asked to refresh, otherwise the last one is kept.
/// </summary>
internal static class Connection
{
    private static bool? _online;
    private static bool _wasOnline;

    public static bool IsOnline(bool refresh)
    {
        if (refresh || _online is null)
        {
            _online = NetworkInterface.GetIsNetworkAvailable();
            _wasOnline |= _online.Value;
        }
        return _online.Value;
    }

    /// <summary>True once a connection has been seen in this run, even if it has dropped since.</summary>
    public static bool WasOnline(bool refresh) => IsOnline(refresh) || _wasOnline;
}
