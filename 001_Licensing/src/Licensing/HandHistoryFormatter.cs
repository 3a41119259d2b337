/*
 * Turns one tracked GameRound into a text hand history built from StringTable fragments.
 * FormatHand writes a header line with the hand id, game, blinds and start time, then one line per
 * seat. It then walks the hand's action records in order, writing blinds, player actions, street
 * deals, uncalled bets and showdown lines. When there are several boards and a showdown, the
 * showdown lines are held back and written board by board after the walk. A summary with pot,
 * rake, boards and each seat's outcome comes last. Its local functions share the StringBuilder,
 * the winnings map and two write-once flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using App.Tracking;
using TelraRo.Core.Model;
using Localization;
using Models;
using BlindPost = Models.BlindRecord;
using Hand = App.Tracking.GameRound;
using PlayerAction = Models.ActionRecord;
using Seat = App.Tracking.HandSeat;
using StreetDeal = Models.StreetRecord;
using UncalledBet = Models.UncalledBetRecord;

namespace Licensing;

public static class HandHistoryFormatter
{
    private static readonly CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Resolved once when the type is first used and shared by every call.
    /// </summary>
    private static readonly TimeZoneInfo TargetTz = TargetWindowsTimeZone();

    private static TimeZoneInfo TargetWindowsTimeZone()
    {
        // The bare catch turns any lookup failure, such as an unknown zone id, into UTC, so
        // timestamps are then printed unshifted.
        try { return TimeZoneInfo.FindSystemTimeZoneById(StringTable.GetString122()); }
        catch { return TimeZoneInfo.Utc; }
    }


    /// <summary>
    /// When includeWinnings is false the winnings map is empty, so AppendWinnings writes nothing,
    /// every WinRecord prints its own line and the summary adds no collected markers.
    /// </summary>
    public static string FormatHand(Hand hand, bool includeWinnings = false)
    {
        var output = new StringBuilder(1024);
        // Keeps only the last CollectedRecord per seat, so a seat that collected several times reports
        // just its final amount.
        var winnings = includeWinnings
            ? hand.Actions().OfType<CollectedRecord>()
               .GroupBy(c => c.SeatNumber())
               .ToDictionary(g => g.Key, g => g.Last().Amount)
            : new Dictionary<int, decimal>();

        // SpecifyKind only relabels HandStartedAt as UTC without shifting it, so the stored value
        // is always treated as UTC whatever its Kind was.
        var estTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(hand.HandStartedAt, DateTimeKind.Utc), TargetTz);

        string timeStr = estTime.ToString(StringTable.GetString123(), Inv) + StringTable.GetString124();
        // The run-it-twice fragment goes into the game string for every type except Holdem.
        string runItTwice = hand.UsedRunItTwice() ? StringTable.GetString125() : StringTable.GetString26();
        string gameTypeStr = hand.GameType switch { GameType.Holdem => StringTable.GetString126(),
                                                    GameType.Omaha4 => StringTable.GetString127() + runItTwice + StringTable.GetString128(),
                                                    GameType.Omaha5 => StringTable.GetString129() + runItTwice + StringTable.GetString128(),
                                                    _               => StringTable.GetString130() + runItTwice + StringTable.GetString128() };

        output.Append($"{StringTable.GetString131()}{hand.PokerSiteHandId}{StringTable.GetString132()}{gameTypeStr}{StringTable.GetString133()}{FormatAmount(hand.SmallBlind)}{StringTable.GetString134()}{FormatAmount(hand.BigBlind)}{StringTable.GetString135()}{timeStr}{StringTable.GetString136()}");
        output.Append($"{StringTable.GetString137()}{TableNameFormatter.Format(hand.TableName)}{StringTable.GetString138()}{hand.MaxSeats}{StringTable.GetString139()}{hand.ButtonSeatNumber}{StringTable.GetString140()}");

        foreach (var seat in hand.Seats) {
            output.Append($"{StringTable.GetString141()}{seat.SeatNumber}{StringTable.GetString112()}{seat.PlayerName}{StringTable.GetString142()}{FormatCurrency(seat.StartingStack)}{StringTable.GetString143()}");
        }

        // With more than one board, showdown output is split per board and the summary lists each
        // board separately.
        bool hasMultipleRounds = hand.Boards().Count > 1;
        // Holds the streets that were also dealt on a board above index 0. For example, if the
        // flop was dealt once and the turn and river were run twice, Turn and River are in the
        // set, so both boards' turn and river lines get a board prefix and the flop line stays
        // plain.
        HashSet<Street> laterBoardStreets = hand.Actions().OfType<StreetDeal>().Where(d => d.BoardIndex() > 0).Select(d => d.Street()).ToHashSet();

        // These flags make WriteHoleCards and WriteSummaryHeader write their headers at most once
        // per hand.
        bool headerWritten = false; bool summaryWritten = false;
        foreach (RecordBase record in hand.Actions())
        {
            // The hole-cards header goes just before the first record that is not a blind post, so
            // antes and blinds print above it.
            if (!(record is BlindPost)) WriteHoleCards();

            switch (record)
            {
                case BlindPost b:
                    // For a straddle, GetStraddleAmount is printed when it is positive and the
                    // post's Amount otherwise.
                    output.Append(b.Kind switch
                    {
                        BlindKind.Ante => GetSeatName(b.SeatNumber()) + StringTable.GetString144() + FormatCurrency(b.Amount()),
                        BlindKind.SmallBlind => GetSeatName(b.SeatNumber()) + StringTable.GetString145() + FormatCurrency(b.Amount()),
                        BlindKind.Dead => GetSeatName(b.SeatNumber()) + StringTable.GetString146() + FormatCurrency(b.Amount()),
                        BlindKind.Straddle => GetSeatName(b.SeatNumber()) + StringTable.GetString147() + FormatCurrency(b.GetStraddleAmount() > 0 ? b.GetStraddleAmount() : b.Amount()),
                        _                  => GetSeatName(b.SeatNumber()) + StringTable.GetString148() + FormatCurrency(b.Amount())
                    });
                    output.Append(b.IsAllIn() ? StringTable.GetString149() : StringTable.GetString136());
                    break;

                case PlayerAction act:
                    output.Append($"{GetSeatName(act.SeatNumber())}{StringTable.GetString112()}");
                    // Every action type other than Fold, Check, Call and Bet falls to the default
                    // arm and prints as a raise, using RaiseBy and then RaiseTo.
                    switch (act.Action())
                    {
                        case ActionType.Fold:
                            output.Append(StringTable.GetString150());
                            break;
                        case ActionType.Check:
                            output.Append(StringTable.GetString151());
                            break;
                        case ActionType.Call:
                            output.Append(StringTable.GetString152() + FormatCurrency(act.Amount));
                            break;
                        case ActionType.Bet:
                            output.Append(StringTable.GetString153() + FormatCurrency(act.Amount));
                            break;
                        default:
                            output.Append(StringTable.GetString154() + FormatCurrency(act.RaiseBy) + StringTable.GetString155() + FormatCurrency(act.RaiseTo()));
                            break;
                    }
                    output.Append(act.IsAllIn() ? StringTable.GetString149() : StringTable.GetString136());
                    break;

                case StreetDeal dc:
                    switch (dc.Street())
                    {
                        case Street.Flop:
                            output.Append($"{StringTable.GetString156()}{WithBoardName(dc, StringTable.GetString157())}{StringTable.GetString158()}{string.Join(' ', dc.Cards())}{StringTable.GetString159()}");
                            break;
                        case Street.Turn:
                            // Needs at least four cards: the first three are joined as the old
                            // board and index 3 is printed on its own as the new card.
                            output.Append($"{StringTable.GetString156()}{WithBoardName(dc, StringTable.GetString160())}{StringTable.GetString158()}{string.Join(' ', dc.Cards().Take(3))}{StringTable.GetString161()}{dc.Cards()[3]}{StringTable.GetString159()}");
                            break;
                        default:
                            // River, and any street not named above, needs five cards: four as the
                            // old board and index 4 as the new card.
                            output.Append($"{StringTable.GetString156()}{WithBoardName(dc, StringTable.GetString162())}{StringTable.GetString158()}{string.Join(' ', dc.Cards().Take(4))}{StringTable.GetString161()}{dc.Cards()[4]}{StringTable.GetString159()}");
                            break;
                    }
                    break;

                // Collected records write no line in the walk, because their amounts already feed
                // the winnings map.
                case CollectedRecord:
                    break;

                case UncalledBet uncalled:
                    output.Append($"{StringTable.GetString163()}{FormatCurrency(uncalled.Amount)}{StringTable.GetString164()}{GetSeatName(uncalled.SeatNumber())}{StringTable.GetString136()}");
                    break;

                // This case has to come before the typed cases below, since the switch takes the
                // first match. With several boards and a showdown, these records are skipped here
                // and written per board after the loop.
                case ShownCardsRecord or MuckedCardsRecord or WinRecord when hasMultipleRounds && hand.WentToShowdown:
                    break;

                case ShownCardsRecord sd:
                {
                    // The summary header is opened by the first shown or mucked line reached in
                    // the walk.
                    WriteSummaryHeader();
                    // In this single-board path, the description already stored on the seat is
                    // used rather than a fresh ranking.
                    string? handDescription = hand.GetSeat(sd.SeatNumber()).HandDescription;
                    output.Append($"{GetSeatName(sd.SeatNumber())}{StringTable.GetString165()}{string.Join(' ', sd.Cards())}{StringTable.GetString166()}{(handDescription != null ? StringTable.GetString142() + handDescription + StringTable.GetString110() : StringTable.GetString26())}{StringTable.GetString136()}");
                    break;
                }

                case MuckedCardsRecord mucked:
                    WriteSummaryHeader();
                    output.Append($"{GetSeatName(mucked.SeatNumber())}{StringTable.GetString167()}");
                    break;

                case WinRecord line:
                    // Seats that have a CollectedRecord entry are left out here because
                    // AppendWinnings reports them.
                    if (!winnings.ContainsKey(line.Seat))
                        output.Append($"{GetSeatName(line.Seat)}{StringTable.GetString168()}{FormatCurrency(line.Amount)}{StringTable.GetString169()}");
                    break;
            }
        }

        // Covers hands whose records are all blind posts, or that have none, so the hole-cards
        // header still appears.
        WriteHoleCards();
        // This condition and the one below are exact opposites, so AppendWinnings runs once: here
        // in the single-board or no-showdown case, or after the per-board lines otherwise.
        if (!hasMultipleRounds || !hand.WentToShowdown)
            AppendWinnings();

        if (hasMultipleRounds && hand.WentToShowdown)
        {
            for (int index = 0; index < hand.Boards().Count; index++)
            {
                output.Append($"{StringTable.GetString156()}{BoardName(index)}{StringTable.GetString170()}");
                foreach (var sd in hand.Actions().OfType<ShownCardsRecord>())
                {
                    // A board with fewer than three cards cannot be ranked, so the shown line then
                    // has no hand description.
                    string? boardHand = hand.Boards()[index].Count >= 3
                        ? HandRanker.FormatHandSummary(hand.GameType, hand.UsedRunItTwice(), sd.Cards(), hand.Boards()[index])
                        : null;
                    output.Append($"{GetSeatName(sd.SeatNumber())}{StringTable.GetString165()}{string.Join(' ', sd.Cards())}{StringTable.GetString166()}{(boardHand != null ? StringTable.GetString142() + boardHand + StringTable.GetString110() : StringTable.GetString26())}{StringTable.GetString136()}");
                }
                // Mucked lines are printed once, under the first board, not repeated per board.
                if (index == 0)
                {
                    foreach (var mucked in hand.Actions().OfType<MuckedCardsRecord>())
                        output.Append($"{GetSeatName(mucked.SeatNumber())}{StringTable.GetString167()}");
                }
                // Win records are grouped by board through Board, matching each line to the
                // board index.
                foreach (var line in hand.Actions().OfType<WinRecord>().Where(o => o.Board == index && !winnings.ContainsKey(o.Seat)))
                {
                    output.Append($"{GetSeatName(line.Seat)}{StringTable.GetString168()}{FormatCurrency(line.Amount)}{StringTable.GetString169()}");
                }
            }
            AppendWinnings();
        }

        output.Append(StringTable.GetString171());
        // Pot and rake are printed through FormatCurrency.
        output.Append($"{StringTable.GetString172()}{FormatCurrency(hand.TotalPot)}{StringTable.GetString173()}{FormatCurrency(hand.Rake)}{StringTable.GetString136()}");

        if (hasMultipleRounds)
        {
            // Exactly two boards get a fixed fragment. Any other count is written as a number,
            // e.g. 3 boards produce GetString174, then 3, then GetString175.
            output.Append(hand.Boards().Count != 2
                ? $"{StringTable.GetString174()}{hand.Boards().Count}{StringTable.GetString175()}"
                : StringTable.GetString176());
            for (int i = 0; i < hand.Boards().Count; i++)
            {
                // Boards with no cards are left out of the summary.
                if (hand.Boards()[i].Count > 0)
                    output.Append($"{BoardName(i)}{StringTable.GetString177()}{string.Join(' ', hand.Boards()[i])}{StringTable.GetString159()}");
            }
        }
        else if (hand.BoardFull().Count > 0)
        {
            // With at most one board, the summary uses the full board, and only when it holds any
            // cards.
            output.Append($"{StringTable.GetString178()}{string.Join(' ', hand.BoardFull())}{StringTable.GetString159()}");
        }

        foreach (var seat in hand.Seats) {
            // Button, small blind and big blind tags can stack on one seat, joined by spaces after
            // a separator.
            var tags = new List<string>();
            if (seat.IsButton) tags.Add(StringTable.GetString179());
            if (seat.IsSmallBlind) tags.Add(StringTable.GetString180());
            if (seat.IsBigBlind) tags.Add(StringTable.GetString181());

            output.Append($"{StringTable.GetString141()}{seat.SeatNumber}{StringTable.GetString112()}{seat.PlayerName}{(tags.Count > 0 ? StringTable.GetString24() + string.Join(' ', tags) : StringTable.GetString26())}{StringTable.GetString24()}");
            switch (seat.Outcome)
            {
                case SeatOutcome.Folded:
                    // A fold after preflop names its street. A preflop fold gets an extra fragment
                    // when the seat put no money in the pot.
                    output.Append(seat.FoldStreet() != Street.Preflop
                        ? $"{StringTable.GetString182()}{seat.FoldStreet()}"
                        : StringTable.GetString183() + (seat.PutMoneyInPot() ? StringTable.GetString26() : StringTable.GetString184()));
                    break;
                case SeatOutcome.Collected:
                    output.Append($"{StringTable.GetString185()}{FormatCurrency(seat.Winnings)}{StringTable.GetString110()}");
                    break;
                case SeatOutcome.ShowedWon:
                    output.Append($"{StringTable.GetString186()}{string.Join(' ', seat.HoleCards)}{StringTable.GetString187()}{FormatCurrency(seat.Winnings)}{StringTable.GetString110()}{FormatDescription(FormatSeatHand(seat))}");
                    // A seat that won at showdown and also has a collected amount gets an extra
                    // marker.
                    if (winnings.ContainsKey(seat.SeatNumber))
                        output.Append(StringTable.GetString188());
                    break;
                case SeatOutcome.ShowedLost:
                    output.Append($"{StringTable.GetString186()}{string.Join(' ', seat.HoleCards)}{StringTable.GetString189()}{FormatDescription(FormatSeatHand(seat))}");
                    if (winnings.ContainsKey(seat.SeatNumber))
                        output.Append(StringTable.GetString190());
                    break;
                default:
                    // Any other outcome shows the hole cards when known, or a fixed fragment when
                    // they are null.
                    output.Append(seat.HoleCards != null
                        ? StringTable.GetString192() + string.Join(' ', seat.HoleCards) + StringTable.GetString166()
                        : StringTable.GetString191());
                    break;
            }
            output.Append('\n');
        }

        return output.ToString();

        string GetSeatName(int seatNumber) => hand.GetSeat(seatNumber).PlayerName;

        // Writes one line per entry in winnings, that is, each seat's last collected amount, and
        // nothing when includeWinnings is false.
        void AppendWinnings()
        {
            foreach (var (seatNumber, amount) in winnings)
            {
                output.Append($"{GetSeatName(seatNumber)}{StringTable.GetString785()}{FormatCurrency(amount)}{StringTable.GetString786()}");
            }
        }

        string WithBoardName(StreetDeal deal, string name)
        {
            // Board names are added only for streets dealt on more than one board.
            if (!laterBoardStreets.Contains(deal.Street()))
                return name;
            return BoardName(deal.BoardIndex()) + StringTable.GetString24() + name;
        }

        void WriteHoleCards()
        {
            if (headerWritten) return;
            headerWritten = true;
            output.Append(StringTable.GetString787());
            // When there is no hero seat, or the hero's cards are null, only the header fragment
            // is written.
            int? heroSeat = hand.HeroSeatNumber();
            if (heroSeat.HasValue)
            {
                int seatNumber = heroSeat.GetValueOrDefault();
                var heroCards = hand.GetSeat(seatNumber).HoleCards;
                if (heroCards != null)
                    output.Append($"{StringTable.GetString788()}{hand.GetSeat(seatNumber).PlayerName}{StringTable.GetString789()}{string.Join(' ', heroCards)}{StringTable.GetString159()}");
            }
        }

        void WriteSummaryHeader()
        {
            if (summaryWritten) return;
            summaryWritten = true;
            output.Append(StringTable.GetString790());
        }

        // Ranks the seat's hole cards against one board when there are several boards. Otherwise
        // it returns the seat's stored description.
        string? FormatSeatHand(Seat seat)
        {
            if (!hasMultipleRounds || seat.HoleCards == null)
                return seat.HandDescription;
            // Uses the lowest board index among this seat's win records, or board 0 when it has
            // none.
            int board = hand.Actions().OfType<WinRecord>()
                .Where(o => ReferenceEquals(hand.GetSeat(o.Seat), seat))
                .Select(o => o.Board)
                .DefaultIfEmpty(0)
                .Min();
            // A board with fewer than three cards yields null, which FormatDescription turns into
            // its fallback fragment.
            if (hand.Boards()[board].Count < 3)
                return null;
            return HandRanker.FormatHandSummary(hand.GameType, hand.UsedRunItTwice(), seat.HoleCards, hand.Boards()[board]);
        }
    }

    /// <summary>
    /// Indexes 0 and 1 get their own names, and every higher index shares a single name.
    /// </summary>
    private static string BoardName(int index) => index switch { 0 => StringTable.GetString193(), 1 => StringTable.GetString194(), _ => StringTable.GetString195() };

    /// <summary>
    /// The amount is formatted with the invariant culture. When the result ends with the
    /// GetString197 suffix, its last three characters are cut off.
    /// </summary>
    public static string FormatAmount(decimal amount)
    {
        string s = amount.ToString(StringTable.GetString196(), Inv);
        return s.EndsWith(StringTable.GetString197()) ? s[..(s.Length - 3)] : s;
    }

    /// <summary>
    /// FormatCurrency is FormatAmount with a fixed prefix in front.
    /// </summary>
    internal static string FormatCurrency(decimal amount) => StringTable.GetString198() + FormatAmount(amount);

    /// <summary>
    /// A null description becomes the fallback fragment. Any other description gets a leading
    /// separator.
    /// </summary>
    internal static string FormatDescription(string? description) =>
        description is null ? StringTable.GetString26() : StringTable.GetString199() + description;
}
