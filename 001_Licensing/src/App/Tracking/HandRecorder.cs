using Licensing;
using Models;
using TelraRo.Core.Model;

namespace App.Tracking;

/// <summary>
/// Turns the posts HandParser gathers before the deal into the hand's blind events. The post flags
/// name the small and big blinds; a post they leave unnamed is named by its size once the hand
/// ends, against the table's blinds.
/// </summary>
internal static class HandRecorder
{
    /// <summary>
    /// At the first deal: notes the start time, adds one post event per seat in the order the seats
    /// first posted (after the antes), and makes the largest live post the bet to call.
    /// </summary>
    public static void Record(HandState hand, string tableId)
    {
        hand.StartTime = DateTime.Now;
        foreach (int seat in hand.BlindOrder)
        {
            BlindPostState post = hand.BlindPosts[seat];
            hand.Events.Add(new BlindPostedEvent(tableId, Units.From(seat), post.Kind,
                Units.From(post.LiveTotal + post.DeadTotal), post.DeadTotal > 0 ? Units.From(post.LiveTotal) : null));
        }
        hand.InitialBet = hand.StreetBets.Values.DefaultIfEmpty().Max();
    }

    /// <summary>
    /// At the hand's end: a post not flagged as a blind becomes a straddle above the big blind, a big
    /// blind above the small blind, a small blind below that, and dead money when none of it was live.
    /// </summary>
    public static void Record(HandState hand, string tableId, long smallBlind, long bigBlind)
    {
        foreach ((int seat, BlindPostState post) in hand.BlindPosts)
        {
            if (post.IsBlind)
                continue;
            BlindKind kind = post.LiveTotal > bigBlind ? BlindKind.Straddle
                : post.LiveTotal > smallBlind ? BlindKind.BigBlind
                : post.LiveTotal > 0 ? BlindKind.SmallBlind
                : BlindKind.Dead;
            int index = hand.Events.FindIndex(item =>
                item is BlindPostedEvent posted && posted.Id == tableId && posted.Seat == Units.From(seat) &&
                posted.Kind != BlindKind.Ante);
            if (index >= 0)
                hand.Events[index] = ((BlindPostedEvent)hand.Events[index]) with { Kind = kind };
        }
    }
}
