using System.Text.Json;
using Localization;

namespace App.Tracking;

/// <summary>
/// Picks one seat's value out of a summary result. The result answers the summary request with the
/// same key, and lists its seats the way the request does: entries with a seat and an amount.
/// </summary>
internal static class JsonIdSelector
{
    /// <summary>
    /// 0 when the result answers another request, when the request did not name the seat, or when
    /// the result has no amount for it.
    /// </summary>
    public static long ResolveValue(HashSet<int>? seats, long key, JsonElement json, int seat)
    {
        if (seat < 0 || seats != null && !seats.Contains(seat))
            return 0;
        if (json.TryGetProperty(StringTable.GetString586(), out JsonElement keyElement) &&
            (!keyElement.TryGetInt64(out long answered) || answered != key))
            return 0;
        if (!json.TryGetProperty(StringTable.GetString979(), out JsonElement list) || list.ValueKind != JsonValueKind.Array)
            return 0;

        foreach (JsonElement item in list.EnumerateArray())
        {
            if (item.TryGetProperty(StringTable.GetString637(), out JsonElement seatElement) &&
                seatElement.TryGetInt32(out int itemSeat) && itemSeat == seat &&
                item.TryGetProperty(StringTable.GetString638(), out JsonElement amount) && amount.TryGetInt64(out long value))
                return value;
        }
        return 0;
    }
}
