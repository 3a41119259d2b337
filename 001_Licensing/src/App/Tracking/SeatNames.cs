using Localization;

namespace App.Tracking;

/// <summary>
/// Remembers, per table, the last name the table gave each seat, so that a seat the table has not
/// named again since (after a reattach, say) keeps its player's name instead of the numbered
/// stand-in name.
/// </summary>
internal static class SeatNames
{
    private static readonly Dictionary<(string Table, int Seat), string> Known = new();

    public static void Apply(HandState hand, string tableId, List<SeatShare> shares)
    {
        lock (Known)
        {
            // A seat not dealt into this hand may have changed hands, so its name is forgotten.
            foreach ((string table, int seat) in Known.Keys.ToList())
            {
                if (table == tableId && !hand.Seats.Any(dealt => Units.From(dealt) == seat))
                    Known.Remove((table, seat));
            }

            for (int i = 0; i < shares.Count; i++)
            {
                SeatShare share = shares[i];
                if (share.Name != StringTable.GetString634() + share.Seat)
                    Known[(tableId, share.Seat)] = share.Name;
                else if (Known.TryGetValue((tableId, share.Seat), out string? name))
                    shares[i] = share with { Name = name };
            }
        }
    }
}
