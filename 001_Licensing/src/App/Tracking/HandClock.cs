namespace App.Tracking;

/// <summary>When a hand was played, in UTC.</summary>
internal static class HandClock
{
    /// <summary>
    /// The hand's own start on the local clock when it is known, otherwise the time it was reported.
    /// </summary>
    public static DateTime Resolve(DateTime? localTime, DateTime timestamp) =>
        localTime.HasValue ? localTime.Value.ToUniversalTime() : timestamp;
}
