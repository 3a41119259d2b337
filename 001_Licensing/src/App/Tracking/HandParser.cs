/*
 * Keeps per-table state across a stream of typed JSON messages and turns it into model events.
 * ProcessMessage sends each message type to a handler, which updates seat profiles, blind
 * settings, hero-seat tracking and the current HandState. After every message it appends a pot
 * snapshot and a turn-change event, but only when these differ from the ones last sent. A hand is
 * created by a start message and collects its button, antes, blinds and id while not yet started.
 * It becomes Started on the first deal, then gathers actions, boards, returns and showdowns until
 * an end message completes it into hand, win and rake events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TelraRo.Core.Model;
using Licensing;
using Localization;
using Models;

namespace App.Tracking;

/// <summary>
/// Turns one table's message stream into hand events: seats, blinds,
/// actions, board cards, showdowns, pot splits and the hero's own result.
/// </summary>
public sealed class HandParser
{
    /// <summary>
    /// Bit flags tested against the flags field of action, blind and showdown entries. Each is a
    /// distinct power of two, so one field can carry several of them and each is checked with a
    /// bitwise AND.
    /// </summary>
    private const int ActionCheck = 64;
    private const int ActionBet = 128;
    private const int ActionCall = 256;
    private const int ActionRaise = 512;
    private const int ActionFold = 1024;
    private const int ActionAllIn = 2048;
    private const int ActionAllInAlt = 4096;
    private const int ActionShowCards = 8192;
    private const int ActionSitOut = 16384;
    private const int ActionPostExtra = 8388608;
    /// <summary>
    /// Caps how many distinct unrecognised message types a started hand keeps for the abort
    /// message. The check runs before the add, so the set holds at most this many entries however
    /// many new types arrive.
    /// </summary>
    private const int MaxUnknownMessages = 8;

    private readonly string _tableId;
    private readonly Action<string>? _warn;
    /// <summary>
    /// Scratch list that TryBuildSnapshot clears and fills on every call. EmitSnapshot compares it
    /// with the last snapshot's caps before it copies the values into a new array.
    /// </summary>
    private readonly List<long> _callCaps = new();
    /// <summary>
    /// Seat number mapped to the last known name and stack, kept across hands. New hands seed
    /// KnownStacks from it, CompleteHand writes end stacks back, and stack updates use it to detect
    /// top-ups.
    /// </summary>
    private readonly Dictionary<int, SeatProfile> _seats = new();
    /// <summary>
    /// Event list reused by ProcessMessage. It is copied to an array and cleared before returning,
    /// so callers never receive this list itself.
    /// </summary>
    private readonly List<EntityBase> _buffer = new();
    /// <summary>
    /// Last snapshot sent, or null after a "no snapshot" event was sent. EmitSnapshot uses it to
    /// suppress repeats.
    /// </summary>
    private HandSnapshot? _lastSnapshot;
    /// <summary>
    /// Set when a seat hint names the hero's seat. It is cleared by turn-ending message types, by a
    /// hero action, and by EmitTurn when there is no live hero.
    /// </summary>
    private bool _turnPending;
    /// <summary>
    /// Last value sent in a TurnEvent, so a new one is emitted only on a change.
    /// </summary>
    private bool _lastTurnState;
    /// <summary>
    /// Hole cards that arrived with no seat attached. OnSeatHint copies them to the hero seat once
    /// one is chosen.
    /// </summary>
    private List<Card>? _pendingHoleCards;
    private bool _heroSeatConfirmed;
    /// <summary>
    /// Key and seat set captured by OnSummaryRequest and consumed by the next OnSummaryResult. The
    /// key stays set after use and the seats are cleared.
    /// </summary>
    private long _pendingSummaryKey;
    private HashSet<int>? _pendingSummarySeats;
    /// <summary>
    /// The hand being tracked, or null between hands. Every handler that touches it reads it into a
    /// local first, because completing or aborting a hand sets this field to null.
    /// </summary>
    private HandState? _hand;
    /// <summary>
    /// Latest hand id. It is copied into each new HandState, and into an unstarted one when the id
    /// arrives after the start.
    /// </summary>
    private string? _handId;
    private GameType _gameType;
    private bool _isVariant;
    private long _smallBlind;
    private long _bigBlind;
    private long _ante;
    private bool _blindsKnown;
    /// <summary>
    /// Hero seat for the current hand, with -1 meaning unknown. ResetHero clears it at every hand
    /// boundary.
    /// </summary>
    private int _heroSeat = -1;
    /// <summary>
    /// A seat, different from the current hero, that a seat hint named once. A second hint for the
    /// same seat is needed before the hero moves to it.
    /// </summary>
    private int _candidateSeat = -1;
    /// <summary>
    /// Hero seat of the latest hand. ResetHero leaves it alone, so results, summaries and the next
    /// deal can still use it after the hero is cleared.
    /// </summary>
    private int _lastHeroSeat = -1;
    private string _tableTitle = StringTable.GetString587();
    /// <summary>
    /// Seat count reported by the table. TableSize uses it, together with the highest seat seen, to
    /// size the table.
    /// </summary>
    private int _maxSeats = 9;
    /// <summary>
    /// False after ApplyGameCode met an unknown or restricted game. While false, ProcessMessage
    /// ignores every message type except the two table-setup types that can turn it back on.
    /// </summary>
    private bool _supported = true;

    /// <summary>
    /// tableId is stamped on every event this parser emits. warn is an optional sink for
    /// diagnostics; when it is null, problems only show up as ErrorEvents or as missing output.
    /// </summary>
    public HandParser(string tableId, Action<string>? warn = null)
    {
        _tableId = tableId;
        _warn = warn;
    }

    public string TableTitle => _tableTitle;

    /// <summary>
    /// Handles one message and returns its events in order: handler events first, then any snapshot
    /// and turn event. An exception from a handler is caught and warned, and it marks the current
    /// hand Broken, so a bad field stops snapshots for that hand without ending the stream. When
    /// nothing was produced it returns an empty array instead of an empty list.
    /// </summary>
    public IReadOnlyList<EntityBase> ProcessMessage(string type, JsonElement json)
    {
        // While unsupported, only the two table-setup types get through, because they are the only
        // handlers that call ApplyGameCode and can set _supported again.
        if (!_supported && type != StringTable.GetString593() && type != StringTable.GetString594())
            return Array.Empty<EntityBase>();

        List<EntityBase> events = _buffer;
        events.Clear();

        // Any of these types means a pending turn prompt is stale. Clearing the flag before the
        // handler runs lets EmitTurn report the end of the turn within this same call.
        bool endsTurn = type == StringTable.GetString595() || type == StringTable.GetString596() ||
                        type == StringTable.GetString597() || type == StringTable.GetString601() ||
                        type == StringTable.GetString602() || type == StringTable.GetString598() ||
                        type == StringTable.GetString599() || type == StringTable.GetString600() ||
                        type == StringTable.GetString603();
        if (endsTurn)
            _turnPending = false;

        try
        {
            if (type == StringTable.GetString593())
                OnTableInfo(json, events);
            else if (type == StringTable.GetString594())
                OnTableInit(json, events);
            else if (type == StringTable.GetString604())
                OnBlindLevel(json);
            else if (type == StringTable.GetString607())
            {
                // A full seat list restarts the table view. A started hand is aborted as an error
                // first, because OnSeatList drops _hand without reporting it.
                AbortHand(events, StringTable.GetString622(), true);
                OnSeatList(json);
            }
            else if (type == StringTable.GetString605())
                OnSeatJoin(json);
            else if (type == StringTable.GetString610())
                OnStackUpdate(json);
            else if (type == StringTable.GetString608())
                OnHandId(json);
            else if (type == StringTable.GetString611())
                OnHandStart(json, events);
            else if (type == StringTable.GetString612())
                OnButton(json);
            else if (type == StringTable.GetString613())
                OnAntes(json);
            else if (type == StringTable.GetString615())
                OnBlind(json);
            else if (type == StringTable.GetString616())
                OnDeal(json);
            else if (type == StringTable.GetString596())
                OnBoard(json);
            else if (type == StringTable.GetString609())
                OnHoleCards(json);
            else if (type == StringTable.GetString614())
                OnSeatCardsList(json);
            else if (type == StringTable.GetString617())
                OnSeatHint(json);
            else if (type == StringTable.GetString595())
                OnAction(json);
            else if (type == StringTable.GetString618())
                OnReturn(json);
            else if (type == StringTable.GetString597())
                OnShowdown(json);
            else if (type == StringTable.GetString619() || type == StringTable.GetString598())
                OnShowCards(json);
            else if (type == StringTable.GetString606())
                OnHandEnd(json, events);
            else if (type == StringTable.GetString600())
                OnReportEnd(json, events);
            else if (type == StringTable.GetString599())
            {
                // Only raises the flag. CompleteHand treats HasCollected as a reason to leave the
                // simple stack-delta payout and use PayoutCalculator.
                if (_hand != null)
                    _hand.HasCollected = true;
            }
            else if (type == StringTable.GetString601())
            {
                // Each item of the array goes to AddCollected, which adds at most one
                // CollectedEvent per seat for the hand.
                if (_hand != null && json.TryGetProperty(StringTable.GetString623(), out JsonElement collected) &&
                    collected.ValueKind == JsonValueKind.Array)
                {
                    _hand.HasCollected = true;
                    foreach (JsonElement item in collected.EnumerateArray())
                        AddCollected(_hand, item);
                }
            }
            else if (type == StringTable.GetString602())
            {
                // Used only when the flag property is JSON true and the entry is an object, which
                // keeps this form from marking the hand collected on partial data.
                if (_hand != null &&
                    json.TryGetProperty(StringTable.GetString624(), out JsonElement hasCollected) &&
                    hasCollected.ValueKind == JsonValueKind.True &&
                    json.TryGetProperty(StringTable.GetString625(), out JsonElement collectedEntry) &&
                    collectedEntry.ValueKind == JsonValueKind.Object)
                {
                    _hand.HasCollected = true;
                    AddCollected(_hand, collectedEntry);
                }
            }
            else if (type == StringTable.GetString620())
                OnSummaryRequest(json);
            else if (type == StringTable.GetString621())
                OnSummaryResult(json, events);
            else if (type == StringTable.GetString603())
            {
                if (_hand != null && json.TryGetProperty(StringTable.GetString626(), out JsonElement allCollected) &&
                    allCollected.ValueKind == JsonValueKind.True)
                    _hand.HasCollected = true;
            }
            else
            {
                // An unrecognised type is noted only inside a started hand, so that an aborted
                // hand's message can list what the parser did not understand.
                HandState? current = _hand;
                if (current != null && current.Started)
                {
                    current.UnknownMessages ??= new HashSet<string>();
                    if (current.UnknownMessages.Count < MaxUnknownMessages)
                        current.UnknownMessages.Add(type);
                }
            }

            // Written after the handler runs, so when the handler completed or aborted the hand
            // (and cleared _hand) nothing is written.
            if (_hand != null)
                _hand.LastMessage = type;
        }
        catch (Exception ex)
        {
            // The warning carries the title, the message type and the exception text. The hand is
            // then Broken, so TryBuildSnapshot returns false and CompleteHand reports an error
            // instead of results.
            _warn?.Invoke($"{_tableTitle}{StringTable.GetString627()}{type}{StringTable.GetString112()}{ex.Message}");
            if (_hand != null)
                _hand.Broken = true;
        }

        // Runs after failures too. If a snapshot was sent earlier and the hand is now broken or
        // gone, EmitSnapshot sends a null snapshot once.
        EmitSnapshot(events);
        EmitTurn(events);
        if (events.Count == 0)
            return Array.Empty<EntityBase>();

        // A copy lets the shared buffer be cleared and reused on the next call.
        EntityBase[] result = events.ToArray();
        events.Clear();
        return result;
    }

    /// <summary>
    /// Called when the table stream ends. A started hand is aborted with asError false, which only
    /// warns and adds nothing to the list, and the hero state is reset afterwards.
    /// </summary>
    public IReadOnlyList<EntityBase> Finish()
    {
        var events = new List<EntityBase>();
        try
        {
            AbortHand(events, StringTable.GetString646(), false);
        }
        catch (Exception ex)
        {
            _warn?.Invoke(_tableTitle + StringTable.GetString647() + ex.Message);
        }
        ResetHero();
        return events;
    }

    /// <summary>
    /// Maps a card id from 0 to 51: id % 13 indexes a 13-character rank string and id / 13 indexes
    /// a suit string. For example, id 27 gives rank index 1 and suit index 2. Any other id returns
    /// null, so callers can reject a whole card list.
    /// </summary>
    public static Card? ToCard(int id)
    {
        if (id < 0 || id >= 52)
            return null;
        return new Card(StringTable.GetString592()[id % 13], StringTable.GetString206()[id / 13]);
    }

    /// <summary>
    /// Yields a (seat, flag) pair for each array item that has an integer seat and skips items
    /// without one. The flag is true only for JSON true. A missing or non-array list yields
    /// nothing.
    /// </summary>
    internal static IEnumerable<(int Seat, bool Flag)> EnumerateSeatFlags(JsonElement json)
    {
        if (!json.TryGetProperty(StringTable.GetString979(), out JsonElement list) ||
            list.ValueKind != JsonValueKind.Array)
            yield break;

        foreach (JsonElement item in list.EnumerateArray())
        {
            if (!item.TryGetProperty(StringTable.GetString637(), out JsonElement seatElement) ||
                !seatElement.TryGetInt32(out int seat))
                continue;
            bool flag = item.TryGetProperty(StringTable.GetString980(), out JsonElement flagElement) &&
                        flagElement.ValueKind == JsonValueKind.True;
            yield return (seat, flag);
        }
    }

    /// <summary>
    /// Sends a SnapshotEvent only when pot, toCall or caps changed since the last one. When no
    /// snapshot can be built and one was sent before, it sends a null snapshot once; after that,
    /// _lastSnapshot is null and it stays silent until a snapshot can be built again.
    /// </summary>
    private void EmitSnapshot(List<EntityBase> events)
    {
        HandSnapshot? snapshot = null;
        if (TryBuildSnapshot(out long pot, out long toCall, _callCaps))
        {
            HandSnapshot? last = _lastSnapshot;
            // The comparison is done after converting to decimal units, the same form that is
            // stored in HandSnapshot.
            if (last is not null && last.Pot == Units.From(pot) && last.ToCall == Units.From(toCall) &&
                SameAmounts(last.Caps, _callCaps))
                return;

            var caps = new decimal[_callCaps.Count];
            for (int i = 0; i < caps.Length; i++)
                caps[i] = Units.From(_callCaps[i]);
            snapshot = new HandSnapshot(Units.From(pot), Units.From(toCall), caps);
        }
        else if (_lastSnapshot is null)
        {
            return;
        }

        _lastSnapshot = snapshot;
        events.Add(new SnapshotEvent(_tableId, snapshot));
    }

    /// <summary>
    /// Element-by-element equality of stored decimal amounts against raw chip counts, converted the
    /// same way. Lists of different length are never equal.
    /// </summary>
    private static bool SameAmounts(IReadOnlyList<decimal> amounts, List<long> chips)
    {
        if (amounts.Count != chips.Count)
            return false;
        for (int i = 0; i < chips.Count; i++)
        {
            if (amounts[i] != Units.From(chips[i]))
                return false;
        }
        return true;
    }

    /// <summary>
    /// The turn is on only when a hint is pending, the hand has started and the hero seat has not
    /// folded. The event fires only when that value changes, so repeated messages during one turn
    /// produce a single TurnEvent.
    /// </summary>
    private void EmitTurn(List<EntityBase> events)
    {
        bool turn = _turnPending && _hand is { Started: true } hand && !hand.Folded.Contains(_heroSeat);
        if (!turn)
            _turnPending = false;
        if (turn == _lastTurnState)
            return;
        _lastTurnState = turn;
        events.Add(new TurnEvent(_tableId, turn));
    }

    /// <summary>
    /// Uses hero mode when the hero has a known stack and has not folded, otherwise observer mode.
    /// In hero mode each live opponent adds min(hero remaining, opponent remaining), with
    /// duplicates dropped, then the list is sorted. For example, hero 500 against opponents with
    /// 300 and 800 gives caps [300, 500].
    /// </summary>
    private bool TryBuildSnapshot(out long pot, out long toCall, List<long> caps)
    {
        pot = toCall = 0;
        caps.Clear();
        HandState? hand = _hand;
        if (hand == null || !hand.Started || hand.Broken)
            return false;

        // A hero seat with neither a start stack nor a known stack can't be measured, so the
        // snapshot falls back to observer mode.
        bool heroActive = _heroSeat >= 0 && !hand.Folded.Contains(_heroSeat) &&
                          (hand.StartStacks.ContainsKey(_heroSeat) || hand.KnownStacks.ContainsKey(_heroSeat));
        if (!heroActive)
            return TryBuildObserverSnapshot(hand, out pot, out toCall, caps);

        long heroStack = RemainingStack(hand, _heroSeat);
        foreach (int seat in hand.Seats)
        {
            if (seat == _heroSeat || hand.Folded.Contains(seat))
                continue;
            long cap = Math.Min(heroStack, RemainingStack(hand, seat));
            if (!caps.Contains(cap))
                caps.Add(cap);
        }
        // With no live opponent there is nothing to contest, so no snapshot.
        if (caps.Count == 0)
            return false;

        caps.Sort();
        pot = Math.Max(0, TotalCommitted(hand));
        // Highest street bet minus the hero's street bet, floored at zero and capped by the hero's
        // remaining stack. For example, max 200, hero already in for 50 and 100 left gives 100.
        toCall = Math.Min(Math.Max(0, MaxStreetBet(hand) - hand.StreetBets.GetValueOrDefault(_heroSeat)), heroStack);
        return true;
    }

    /// <summary>
    /// Uses the start stack when recorded, otherwise the pre-hand known stack, otherwise 0. It then
    /// subtracts committed chips and floors the result at zero.
    /// </summary>
    private static long RemainingStack(HandState hand, int seat)
    {
        long stack = hand.StartStacks.TryGetValue(seat, out long start)
            ? start
            : hand.KnownStacks.GetValueOrDefault(seat);
        return Math.Max(0, stack - hand.Committed.GetValueOrDefault(seat));
    }

    private static long TotalCommitted(HandState hand)
    {
        long total = 0;
        foreach (long amount in hand.Committed.Values)
            total += amount;
        return total;
    }

    /// <summary>
    /// Returns 0 when no street bets exist. Otherwise it returns the largest value in StreetBets.
    /// </summary>
    private static long MaxStreetBet(HandState hand)
    {
        if (hand.StreetBets.Count == 0)
            return 0;
        long max = long.MinValue;
        foreach (long amount in hand.StreetBets.Values)
            max = Math.Max(max, amount);
        return max;
    }

    /// <summary>
    /// Used when there is no active hero. It needs at least two live seats. The cap is the
    /// second-lowest remaining stack, for example stacks 100, 300 and 50 give 100. toCall is what
    /// the seat with chips left and the smallest street bet still owes, capped by that seat's
    /// remaining stack.
    /// </summary>
    private static bool TryBuildObserverSnapshot(HandState hand, out long pot, out long toCall, List<long> caps)
    {
        pot = toCall = 0;
        int active = 0;
        int cheapestSeat = -1;
        long cheapestBet = 0;
        long lowest = long.MaxValue;
        long secondLowest = long.MaxValue;
        foreach (int seat in hand.Seats)
        {
            if (hand.Folded.Contains(seat))
                continue;
            active++;
            long stack = RemainingStack(hand, seat);
            // Tracks the two smallest stacks in one pass. A new minimum pushes the old minimum
            // into second place.
            if (stack < lowest)
            {
                secondLowest = lowest;
                lowest = stack;
            }
            else if (stack < secondLowest)
            {
                secondLowest = stack;
            }
            // Seats with nothing left are all-in and owe nothing more, so only seats with chips
            // can be picked as the cheapest bettor. On a tie, the first such seat in hand.Seats is
            // kept.
            if (stack > 0)
            {
                long bet = hand.StreetBets.GetValueOrDefault(seat);
                if (cheapestSeat < 0 || bet < cheapestBet)
                {
                    cheapestSeat = seat;
                    cheapestBet = bet;
                }
            }
        }
        if (active < 2)
            return false;

        toCall = cheapestSeat < 0
            ? 0
            : Math.Min(Math.Max(0, MaxStreetBet(hand) - cheapestBet), RemainingStack(hand, cheapestSeat));
        pot = Math.Max(0, TotalCommitted(hand));
        caps.Add(secondLowest);
        return true;
    }

    /// <summary>
    /// Uses seat hints to settle which seat is the hero's. Until the hero has cards or is
    /// confirmed, a hint for a seat in the hand can move the hero, but a seat different from the
    /// current hero must be hinted twice in a row. A hint naming the current hero confirms it and
    /// marks a turn as pending.
    /// </summary>
    private void OnSeatHint(JsonElement json)
    {
        HandState? hand = _hand;
        if (hand == null || !hand.Started)
            return;
        if (!json.TryGetProperty(StringTable.GetString579(), out JsonElement seatElement))
            return;

        int seat = seatElement.GetInt32();
        bool heroHasCards = _heroSeat >= 0 && hand.HoleCards.ContainsKey(_heroSeat);
        if (!heroHasCards && !_heroSeatConfirmed && hand.Seats.Contains(seat))
        {
            // The first hint for a new seat is only parked as the candidate. The hero moves only
            // when the same seat is hinted again.
            if (_heroSeat >= 0 && seat != _heroSeat && _candidateSeat != seat)
            {
                _candidateSeat = seat;
                return;
            }
            _candidateSeat = -1;
            bool changed = seat != _heroSeat;
            _heroSeat = seat;
            _lastHeroSeat = seat;
            // Cards received earlier without a seat are attached here, unless this seat already
            // has cards for the hand.
            List<Card>? cards = _pendingHoleCards != null && !hand.HoleCards.ContainsKey(seat)
                ? _pendingHoleCards
                : null;
            if (cards != null)
                hand.HoleCards[seat] = cards;
            if (cards != null)
                AnnounceHoleCards(hand, seat, cards);
            else if (changed)
                hand.Events.Add(new SeatCardsEvent(_tableId, Units.From(seat), Array.Empty<Card>()));
        }
        else if (!heroHasCards && !_heroSeatConfirmed)
        {
            return;
        }

        // Reached either after adopting the seat or when the hero is already settled. Only a hint
        // for the hero's own seat starts a turn.
        if (seat == _heroSeat)
        {
            _turnPending = true;
            _heroSeatConfirmed = true;
            _candidateSeat = -1;
        }
    }

    /// <summary>
    /// Clears per-hand hero state. _lastHeroSeat and _candidateSeat are left as they are;
    /// OnTableInit resets those separately.
    /// </summary>
    private void ResetHero()
    {
        _pendingHoleCards = null;
        _heroSeat = -1;
        _heroSeatConfirmed = false;
        _turnPending = false;
    }

    /// <summary>
    /// Keeps the cards only when every id is valid and the count matches the game's hole-card
    /// count. They wait in _pendingHoleCards until a seat hint assigns them.
    /// </summary>
    private void OnHoleCards(JsonElement json)
    {
        if (!json.TryGetProperty(StringTable.GetString580(), out JsonElement holder) ||
            !holder.TryGetProperty(StringTable.GetString581(), out JsonElement cardsElement))
            return;
        List<Card>? cards = ParseCards(cardsElement, GameTypeExtensions.HoleCardCount(_gameType));
        if (cards != null)
            _pendingHoleCards = cards;
    }

    /// <summary>
    /// Always stores the cards. The SeatCardsEvent is added only the first time a seat is announced
    /// in the hand, so later calls update cards without repeating the event.
    /// </summary>
    private void AnnounceHoleCards(HandState hand, int seat, List<Card> cards)
    {
        hand.HoleCards[seat] = cards;
        if (hand.AnnouncedSeats.Add(seat))
            hand.Events.Add(new SeatCardsEvent(_tableId, Units.From(seat), cards));
    }

    /// <summary>
    /// Reads a list of seat and card entries, applied only when its enabled flag is JSON true. An
    /// entry's flag counts as true unless it is explicitly false, and entries that repeat a card
    /// are dropped. The hero entry is found with IsHeroEntry. If none matches and fallback is
    /// allowed, a list with exactly one flagged entry is used. The chosen seat must be in the hand
    /// and not yet announced.
    /// </summary>
    private void OnSeatCardsList(JsonElement json)
    {
        HandState? hand = _hand;
        if (hand == null || !hand.Started)
            return;
        if (!json.TryGetProperty(StringTable.GetString582(), out JsonElement enabled) ||
            enabled.ValueKind != JsonValueKind.True)
            return;
        if (!json.TryGetProperty(StringTable.GetString583(), out JsonElement list) ||
            list.ValueKind != JsonValueKind.Array)
            return;

        bool noFallback = json.TryGetProperty(StringTable.GetString584(), out JsonElement noFallbackElement) &&
                          noFallbackElement.ValueKind == JsonValueKind.True;
        var entries = new List<(int Seat, List<Card> Cards, bool Flag)>();
        foreach (JsonElement item in list.EnumerateArray())
        {
            if (!item.TryGetProperty(StringTable.GetString579(), out JsonElement seatElement) ||
                !item.TryGetProperty(StringTable.GetString581(), out JsonElement cardsElement))
                continue;
            bool flag = !item.TryGetProperty(StringTable.GetString585(), out JsonElement flagElement) ||
                        flagElement.ValueKind != JsonValueKind.False;
            List<Card>? cards = ParseCards(cardsElement, GameTypeExtensions.HoleCardCount(_gameType));
            if (cards != null && cards.Distinct().Count() == cards.Count)
                entries.Add((seatElement.GetInt32(), cards, flag));
        }

        int index = entries.FindIndex(IsHeroEntry);
        if (index < 0 && !noFallback)
        {
            // Fallback requires the whole list to be that single flagged entry. A list of one
            // unflagged entry, or several entries, picks nothing.
            if (entries.Count(entry => entry.Flag) == 1 && entries.Count == 1)
                index = entries.FindIndex(entry => entry.Flag);
        }
        if (index < 0)
            return;

        (int seat, List<Card> heroCards, _) = entries[index];
        if (!hand.Seats.Contains(seat) || hand.AnnouncedSeats.Contains(seat))
            return;

        _heroSeat = seat;
        _heroSeatConfirmed = true;
        _candidateSeat = -1;
        _lastHeroSeat = seat;
        AnnounceHoleCards(hand, seat, heroCards);
    }

    /// <summary>
    /// Matches the current hero seat. An unflagged entry is accepted only when the hero seat is
    /// already confirmed.
    /// </summary>
    private bool IsHeroEntry((int Seat, List<Card> Cards, bool Flag) entry)
    {
        return entry.Seat == _heroSeat && (entry.Flag || _heroSeatConfirmed);
    }

    /// <summary>
    /// The key becomes 0 when it is missing or not an int64. The seat set holds every seat that
    /// EnumerateSeatFlags yields from this message.
    /// </summary>
    private void OnSummaryRequest(JsonElement json)
    {
        _pendingSummaryKey = json.TryGetProperty(StringTable.GetString586(), out JsonElement keyElement) &&
                             keyElement.TryGetInt64(out long key)
            ? key
            : 0;
        _pendingSummarySeats = EnumerateSeatFlags(json).Select(entry => entry.Seat).ToHashSet();
    }

    /// <summary>
    /// Resolves the amount through JsonIdSelector using the pending seats and key. It uses the
    /// current hero seat, or the previous hand's hero seat after a reset. A zero amount emits
    /// nothing, and with no hero seat at all the summary carries seat 0.
    /// </summary>
    private void OnSummaryResult(JsonElement json, List<EntityBase> events)
    {
        int seat = _heroSeat >= 0 ? _heroSeat : _lastHeroSeat;
        long amount = JsonIdSelector.ResolveValue(_pendingSummarySeats, _pendingSummaryKey, json, seat);
        _pendingSummarySeats = null;
        if (amount != 0)
            events.Add(new HandSummary(_tableId, Units.From(amount), _handId, seat >= 0 ? Units.From(seat) : 0));
    }

    /// <summary>
    /// Maps numeric game codes to game types. Several codes share a type, and codes not listed
    /// return null, which makes the table unsupported.
    /// </summary>
    private static GameType? GameTypeFromCode(int code)
    {
        switch (code)
        {
            case 101:
                return GameType.Holdem;
            case 102:
            case 106:
                return GameType.Omaha4;
            case 103:
            case 107:
                return GameType.Omaha5;
            case 105:
            case 108:
                return GameType.Omaha6;
            default:
                return null;
        }
    }

    /// <summary>
    /// Codes 106 to 108 are the variant forms of the Omaha types they map to.
    /// </summary>
    private static bool IsVariantCode(int code) => code >= 106 && code <= 108;

    /// <summary>
    /// An unknown code leaves the previous game type and variant flag in place, but still makes the
    /// table unsupported. The warning fires only on a change from supported to unsupported, so
    /// repeated messages don't repeat it. A restricted table gives the fixed reason even when its
    /// code is also unknown.
    /// </summary>
    private bool ApplyGameCode(int code, bool restricted)
    {
        GameType? type = GameTypeFromCode(code);
        if (type.HasValue)
        {
            _gameType = type.Value;
            _isVariant = IsVariantCode(code);
        }

        bool supported = type.HasValue && !restricted;
        if (!supported && _supported && _warn != null)
        {
            string reason = !restricted
                ? $"{StringTable.GetString589()}{code}"
                : StringTable.GetString590();
            _warn(_tableTitle + StringTable.GetString588() + reason + StringTable.GetString591());
        }
        _supported = supported;
        return supported;
    }

    /// <summary>
    /// Returns null when the element isn't an array, when any id is outside 0 to 51, or when the
    /// count differs from the expected count. A non-numeric item throws, and ProcessMessage catches
    /// that as a handler failure.
    /// </summary>
    private static List<Card>? ParseCards(JsonElement json, int count)
    {
        if (json.ValueKind != JsonValueKind.Array)
            return null;

        var cards = new List<Card>();
        foreach (JsonElement item in json.EnumerateArray())
        {
            Card? card = ToCard(item.GetInt32());
            if (!card.HasValue)
                return null;
            cards.Add(card.Value);
        }
        return cards.Count == count ? cards : null;
    }

    /// <summary>
    /// Takes the hand before CompleteHand clears _hand, because the hero result needs its start
    /// stacks and top-ups. ResetHero runs last, so the hero seat is still available while the
    /// result is built.
    /// </summary>
    private void OnHandEnd(JsonElement json, List<EntityBase> events)
    {
        HandState? hand = _hand;
        CompleteHand(json, events);

        var ends = new Dictionary<int, long>();
        foreach (JsonElement entry in json.GetProperty(StringTable.GetString628()).EnumerateArray())
            ends[entry.GetProperty(StringTable.GetString579()).GetInt32()] =
                entry.GetProperty(StringTable.GetString629()).GetInt64();

        HandResult? result = BuildHeroResult(hand, ends, json);
        if (result is not null)
            events.Add(result);
        ResetHero();
    }

    /// <summary>
    /// Board groups built by Reporting go through OnBoard first, so the hand has its boards before
    /// the rebuilt report is completed as an ordinary hand end.
    /// </summary>
    private void OnReportEnd(JsonElement json, List<EntityBase> events)
    {
        foreach (JsonElement group in Reporting.BuildGroupSummaries(json))
            OnBoard(group);
        OnHandEnd(Reporting.BuildReport(json), events);
    }

    /// <summary>
    /// Closes the hand: it writes end stacks into seat profiles, then turns stack changes into
    /// per-seat wins and rake. When collections, a listed winner, several boards or an oversized
    /// win make simple deltas unreliable, it defers to PayoutCalculator. It emits the hand header,
    /// the buffered hand events, wins and a pot total, or a single error and stops.
    /// </summary>
    private void CompleteHand(JsonElement json, List<EntityBase> events)
    {
        HandState? hand = _hand;
        // _hand is cleared first, so every early return below still leaves no hand open.
        _hand = null;

        var ends = new Dictionary<int, long>();
        // End stacks are written to _seats even for hands that never started, so the next hand's
        // KnownStacks are current.
        foreach (JsonElement entry in json.GetProperty(StringTable.GetString628()).EnumerateArray())
        {
            int seat = entry.GetProperty(StringTable.GetString579()).GetInt32();
            long stack = entry.GetProperty(StringTable.GetString629()).GetInt64();
            ends[seat] = stack;
            if (_seats.TryGetValue(seat, out SeatProfile? profile))
                profile.Stack = stack;
            else
                _seats[seat] = new SeatProfile { Stack = stack };
        }

        // An unstarted hand produces only a warning. FailReason, when present, is the one set by
        // OnDeal's checks for blinds or button.
        if (hand == null || !hand.Started)
        {
            if (_warn == null)
                return;
            string? reason = hand?.FailReason;
            _warn(reason != null
                ? string.Concat(_tableTitle, StringTable.GetString631(), reason)
                : string.Concat(_tableTitle, StringTable.GetString630()));
            return;
        }
        if (hand.Broken)
        {
            ReportError(events, StringTable.GetString632());
            return;
        }

        // Refunds any uncalled bet on the final street before committed totals are used.
        ReturnUncalled(hand);
        bool forced = hand.HasCollected || PayoutCalculator.HasAnyWinner(json);
        foreach (int seat in hand.Seats)
        {
            if (!ends.ContainsKey(seat))
                hand.Folded.Add(seat);
        }

        long committedTotal = 0;
        long wonTotal = 0;
        var wins = new List<(int Seat, int Board, long Amount)>();
        var shares = new List<SeatShare>();
        foreach (int seat in hand.Seats)
        {
            // A seat with no recorded start and no positive known stack can't be settled. The
            // whole hand is reported as an error and no HandCompletedEvent is sent.
            if (!hand.StartStacks.TryGetValue(seat, out long start))
            {
                if (!hand.KnownStacks.TryGetValue(seat, out start) || start <= 0)
                {
                    ReportError(events, $"{StringTable.GetString633()}{Units.From(seat)}");
                    return;
                }
            }

            long committed = hand.Committed.GetValueOrDefault(seat);
            // won is end minus (start - committed), and a seat with no end entry gets 0. For
            // example, start 1000, committed 200 and end 1300 give won 500.
            long won = (ends.TryGetValue(seat, out long end) ? end : start - committed) - (start - committed);
            committedTotal += committed;
            wonTotal += won;
            if (won > 0)
                wins.Add((seat, 0, won));

            string name = _seats.TryGetValue(seat, out SeatProfile? profile) && profile.Name.Length > 0
                ? profile.Name
                : $"{StringTable.GetString634()}{Units.From(seat)}";
            shares.Add(new SeatShare(Units.From(seat), name, Units.From(start)));
        }

        // Chips put in but not paid back. For example, 600 committed in total and 570 won gives
        // 30, floored at zero.
        long rake = Math.Max(committedTotal - wonTotal, 0);
        bool multiBoard = hand.Boards.Count > 1;
        // True when a seat's stack gain exceeds the entry total PayoutCalculator reads for it from
        // the message.
        bool overPot = wins.Any(win => win.Amount > PayoutCalculator.GetEntryTotal(json, win.Seat));
        Dictionary<int, long>? allocation = forced
            ? null
            : PayoutCalculator.BuildAllocation(json, wins, committedTotal, overPot);
        // The non-short-circuit | evaluates all three flags. When none is true, the wins and rake
        // from stack deltas above stand as they are.
        if (forced | multiBoard | overPot)
        {
            // With an allocation on a single board, the allocation replaces the delta wins and the
            // rake is whatever it leaves unpaid.
            if (allocation != null && !multiBoard)
            {
                wins = allocation.Select(pair => (pair.Key, 0, pair.Value)).ToList();
                rake = committedTotal - allocation.Values.Sum();
            }
            else
            {
                // Otherwise the rake starts as the capped penalty, and the payout is split per
                // board by PayoutCalculator using client nets.
                rake = PayoutCalculator.GetCappedPenalty(json, committedTotal);
                if (PayoutCalculator.TrySplitPayout(hand, rake, PayoutCalculator.ParseClientNets(json), _gameType,
                        _isVariant, out wins, out long splitRake, out string error))
                {
                    rake = splitRake;
                }
                else if (allocation != null)
                {
                    // The split failed but an allocation exists, so wins start empty and
                    // SpreadWinnings fills them from the allocation below.
                    wins = new List<(int Seat, int Board, long Amount)>();
                }
                else
                {
                    ReportError(events, string.Concat(
                        multiBoard ? StringTable.GetString636() : StringTable.GetString635(), error));
                    return;
                }

                if (allocation != null)
                {
                    // Distributes the allocation over the board wins, and the rake is recomputed
                    // from the allocation.
                    wins = PayoutCalculator.SpreadWinnings(wins, allocation);
                    rake = committedTotal - allocation.Values.Sum();
                }
            }
        }

        // Names are applied to the shares before the header event, which goes out ahead of the
        // hand's own buffered events.
        SeatNames.Apply(hand, _tableId, shares);
        events.Add(new HandCompletedEvent(_tableId, hand.HandId, hand.StartTime, _tableTitle, _gameType,
            Units.From(_smallBlind), Units.From(_bigBlind), Units.From(_ante), TableSize(shares),
            Units.From(hand.Button), shares, _isVariant));
        HandRecorder.Record(hand, _tableId, _smallBlind, _bigBlind);

        // Hero cards that were known but never announced are inserted at the front, so they come
        // before every action in the output.
        if (_heroSeat >= 0 && _heroSeatConfirmed && hand.Seats.Contains(_heroSeat) &&
            hand.HoleCards.TryGetValue(_heroSeat, out List<Card>? heroCards) &&
            !hand.AnnouncedSeats.Contains(_heroSeat))
        {
            hand.AnnouncedSeats.Add(_heroSeat);
            hand.Events.Insert(0, new SeatCardsEvent(_tableId, Units.From(_heroSeat), heroCards));
        }

        // With more than two boards, deal events past board 1 are dropped, and wins on those
        // boards are moved onto board 0 or 1 and merged per seat and board.
        if (hand.Boards.Count > 2)
        {
            hand.Events.RemoveAll(item => item is DealEvent deal && deal.Board > 1);
            int mainBoard = PickMainBoard(wins);
            wins = wins
                .Select(win => (win.Seat, Board: win.Board > 1 ? mainBoard : win.Board, win.Amount))
                .GroupBy(win => (win.Seat, win.Board))
                .Select(group => (group.Key.Seat, group.Key.Board, group.Sum(win => win.Amount)))
                .ToList();
        }

        // Output order is the hand's buffered events, then wins sorted by board and seat, then the
        // pot total.
        events.AddRange(hand.Events);
        foreach ((int seat, int board, long amount) in wins.OrderBy(win => win.Board).ThenBy(win => win.Seat))
            events.Add(new WinEvent(_tableId, Units.From(seat), Units.From(amount), board));
        events.Add(new PotTotalEvent(_tableId, Units.From(rake)));
    }

    /// <summary>
    /// Chooses board 0 or 1 to absorb wins from higher boards. An exact match of winner sets
    /// decides it, board 1 checked first. Otherwise the board sharing fewer winners with the extra
    /// boards is chosen, and ties go to board 1. For example, extra winners {3}, board 0 winners
    /// {3,5} and board 1 winners {4} give overlaps 1 and 0, so board 0.
    /// </summary>
    private static int PickMainBoard(List<(int Seat, int Board, long Amount)> wins)
    {
        HashSet<int> extraWinners = wins
            .Where(win => win.Board > 1 && win.Amount > 0)
            .Select(win => win.Seat)
            .ToHashSet();
        HashSet<int> first = SeatsOnBoard(0, wins);
        HashSet<int> second = SeatsOnBoard(1, wins);
        if (extraWinners.SetEquals(second))
            return 1;
        if (extraWinners.SetEquals(first))
            return 0;
        return first.Intersect(extraWinners).Count() <= second.Intersect(extraWinners).Count() ? 1 : 0;
    }

    private static HashSet<int> SeatsOnBoard(int board, List<(int Seat, int Board, long Amount)> wins)
    {
        return wins
            .Where(win => win.Board == board && win.Amount > 0)
            .Select(win => win.Seat)
            .ToHashSet();
    }

    /// <summary>
    /// Adds a CollectedEvent only for a started hand, a positive amount and a seat in the hand, and
    /// at most once per seat. The seat is converted with Units.From before comparing with existing
    /// events, which store it in that form.
    /// </summary>
    private void AddCollected(HandState hand, JsonElement json)
    {
        if (!hand.Started ||
            !json.TryGetProperty(StringTable.GetString637(), out JsonElement seatElement) ||
            !json.TryGetProperty(StringTable.GetString638(), out JsonElement amountElement))
            return;

        int seat = Units.From(seatElement.GetInt32());
        if (amountElement.GetInt64() > 0 && hand.Seats.Contains(seatElement.GetInt32()) &&
            !hand.Events.Any(item => item is CollectedEvent collected && collected.Seat == seat))
            hand.Events.Add(new CollectedEvent(_tableId, seat, Units.From(amountElement.GetInt64())));
    }

    /// <summary>
    /// Always clears _hand, and a hand that never started is dropped silently. For a started hand,
    /// the message holds the hand id, the reason, the last message type and any unknown types. It
    /// becomes an ErrorEvent when asError is true, otherwise only a warning.
    /// </summary>
    private void AbortHand(List<EntityBase> events, string reason, bool asError = true)
    {
        HandState? hand = _hand;
        _hand = null;
        if (hand == null || !hand.Started)
            return;

        HashSet<string>? unknown = hand.UnknownMessages;
        string suffix = unknown != null && unknown.Count > 0
            ? StringTable.GetString639() + string.Join(StringTable.GetString640(), unknown)
            : StringTable.GetString26();
        string message =
            $"{StringTable.GetString641()}{hand.HandId ?? StringTable.GetString642()}{StringTable.GetString643()}{reason}{StringTable.GetString644()}{hand.LastMessage ?? StringTable.GetString231()}{suffix}";
        if (asError)
        {
            ReportError(events, message);
            return;
        }
        _warn?.Invoke(_tableTitle + StringTable.GetString645() + message + StringTable.GetString110());
    }

    /// <summary>
    /// Sends the message to the warn sink and also to consumers as an ErrorEvent.
    /// </summary>
    private void ReportError(List<EntityBase> events, string message)
    {
        _warn?.Invoke(_tableTitle + StringTable.GetString648() + message + StringTable.GetString110());
        events.Add(new ErrorEvent(_tableId, message));
    }

    /// <summary>
    /// Larger of the reported seat count and the highest seat in the hand, clamped to 2..10. For
    /// example, 6 reported seats with seat 8 occupied gives 8.
    /// </summary>
    private int TableSize(List<SeatShare> shares)
    {
        return Math.Clamp(Math.Max(_maxSeats, shares.Count == 0 ? 0 : shares.Max(share => share.Seat)), 2, 10);
    }

    /// <summary>
    /// Ignored unless the checked field equals 1110. Otherwise any started hand is aborted as an
    /// error, the hero is reset, and a new hand is seeded with the latest id and every known seat
    /// stack.
    /// </summary>
    private void OnHandStart(JsonElement json, List<EntityBase> events)
    {
        if (json.GetProperty(StringTable.GetString649()).GetUInt32() != 1110)
            return;

        AbortHand(events, StringTable.GetString650(), true);
        ResetHero();
        _hand = new HandState { HandId = _handId };
        foreach ((int seat, SeatProfile profile) in _seats)
            _hand.KnownStacks[seat] = profile.Stack;
    }

    /// <summary>
    /// The button is taken only before the deal; later values for the same hand are ignored.
    /// </summary>
    private void OnButton(JsonElement json)
    {
        HandState? hand = _hand;
        if (hand != null && !hand.Started)
            hand.Button = json.GetProperty(StringTable.GetString651()).GetInt32();
    }

    /// <summary>
    /// Only the first report per seat counts. The reported stack is after the post, so chips
    /// already committed are added back; for example, 950 left after a 50 ante records 1000.
    /// Top-ups so far are saved, so later top-ups can be told apart.
    /// </summary>
    private static void RecordStartStack(HandState hand, int seat, long stack)
    {
        if (hand.StartStacks.ContainsKey(seat))
            return;
        hand.StartStacks[seat] = stack + hand.Committed.GetValueOrDefault(seat);
        hand.TopUpsAtStart[seat] = hand.TopUps.GetValueOrDefault(seat);
    }

    /// <summary>
    /// Only before the deal. Non-positive antes are skipped, and each posted ante adds to committed
    /// and gets its own event.
    /// </summary>
    private void OnAntes(JsonElement json)
    {
        HandState? hand = _hand;
        if (hand == null || hand.Started)
            return;

        foreach (JsonElement entry in json.GetProperty(StringTable.GetString652()).EnumerateArray())
        {
            int seat = entry.GetProperty(StringTable.GetString579()).GetInt32();
            long ante = entry.GetProperty(StringTable.GetString653()).GetInt64();
            if (ante <= 0)
                continue;
            hand.Committed[seat] = hand.Committed.GetValueOrDefault(seat) + ante;
            RecordStartStack(hand, seat, entry.GetProperty(StringTable.GetString629()).GetInt64());
            hand.Events.Add(new BlindPostedEvent(_tableId, Units.From(seat), BlindKind.Ante, Units.From(ante), null));
        }
    }

    /// <summary>
    /// Records a blind-type post before the deal. A post of zero only notes the small or big blind
    /// seat from flag bits 2 and 4. Live chips count toward the street bet and dead chips only
    /// toward committed; for example, live 100 and dead 50 add 150 committed and 100 street bet.
    /// Per-seat BlindPostState totals every post.
    /// </summary>
    private void OnBlind(JsonElement json)
    {
        HandState? hand = _hand;
        if (hand == null || hand.Started)
            return;

        int seat = json.GetProperty(StringTable.GetString579()).GetInt32();
        JsonElement post = json.GetProperty(StringTable.GetString654());
        uint flags = post.GetProperty(StringTable.GetString655()).GetUInt32();
        long live = post.GetProperty(StringTable.GetString656()).GetInt64();
        long dead = post.GetProperty(StringTable.GetString657()).GetInt64();
        if (live <= 0 && dead <= 0)
        {
            if ((flags & 2) != 0)
                hand.SmallBlindSeat = seat;
            if ((flags & 4) != 0)
                hand.BigBlindSeat = seat;
            return;
        }

        hand.Committed[seat] = hand.Committed.GetValueOrDefault(seat) + live + dead;
        hand.StreetBets[seat] = hand.StreetBets.GetValueOrDefault(seat) + live;
        RecordStartStack(hand, seat, json.GetProperty(StringTable.GetString629()).GetInt64());

        // Bit 2 means small blind. Anything else is labelled big blind, including non-blind posts,
        // whose kind matters only once IsBlind is set.
        BlindKind kind = (flags & 2) != 0 ? BlindKind.SmallBlind : BlindKind.BigBlind;
        bool isBlind = (flags & 6) != 0;
        // An extra post is a non-blind post carrying the extra-post or either all-in bit.
        bool isExtra = !isBlind && (flags & (ActionPostExtra | ActionAllIn | ActionAllInAlt)) != 0;
        if (!hand.BlindPosts.TryGetValue(seat, out BlindPostState? record))
        {
            record = new BlindPostState { Kind = kind };
            hand.BlindPosts[seat] = record;
            hand.BlindOrder.Add(seat);
        }
        else if (isBlind && record.IsBlind && kind != record.Kind)
        {
            record.Kind = BlindKind.BigBlind;
        }

        if (isBlind)
        {
            if (!record.IsBlind)
                record.Kind = kind;
            record.IsBlind = true;
            record.BlindAmount += live;
        }
        else if (isExtra)
        {
            record.IsExtra = true;
            record.ExtraAmount += live;
        }
        else
        {
            record.OtherAmount += live;
        }
        record.LiveTotal += live;
        record.DeadTotal += dead;
        record.Count++;
    }

    /// <summary>
    /// The first deal starts the hand and fixes its seat list. It needs known blinds and a
    /// non-negative button, or the hand is marked Broken with a reason. The first seat with valid
    /// cards becomes the hero. A later deal is used only while the hero has no cards; it then moves
    /// the hero to the first seat with cards.
    /// </summary>
    private void OnDeal(JsonElement json)
    {
        HandState? hand = _hand;
        if (hand == null)
            return;

        bool started = hand.Started;
        if (started && _heroSeat >= 0 && hand.HoleCards.ContainsKey(_heroSeat))
            return;
        if (!started)
        {
            if (!_blindsKnown)
            {
                hand.Broken = true;
                hand.FailReason = StringTable.GetString658();
                return;
            }
            if (hand.Button < 0)
            {
                hand.Broken = true;
                hand.FailReason = StringTable.GetString659();
                return;
            }
        }

        var dealt = new List<(int Seat, List<Card> Cards)>();
        foreach (JsonElement entry in json.GetProperty(StringTable.GetString660()).EnumerateArray())
        {
            int seat = entry.GetProperty(StringTable.GetString579()).GetInt32();
            // Seats are collected only on the starting deal; later deals can't add players to the
            // hand.
            if (!started)
                hand.Seats.Add(seat);
            List<Card>? cards = ParseCards(
                entry.GetProperty(StringTable.GetString580()).GetProperty(StringTable.GetString581()),
                GameTypeExtensions.HoleCardCount(_gameType));
            if (cards != null)
            {
                dealt.Add((seat, cards));
                hand.HoleCards[seat] = cards;
            }
        }

        if (started)
        {
            if (dealt.Count == 0)
                return;
            _heroSeat = dealt[0].Seat;
            _heroSeatConfirmed = true;
            foreach ((int seat, List<Card> cards) in dealt)
                AnnounceHoleCards(hand, seat, cards);
            return;
        }

        hand.Started = true;
        _heroSeat = dealt.Count > 0 ? dealt[0].Seat : -1;
        _heroSeatConfirmed = dealt.Count > 0;
        if (_heroSeat >= 0)
            _lastHeroSeat = _heroSeat;
        HandRecorder.Record(hand, _tableId);
        // The street's current bet starts from InitialBet, which this parser never sets itself.
        hand.CurrentBet = hand.InitialBet;
        foreach ((int seat, List<Card> cards) in dealt)
            AnnounceHoleCards(hand, seat, cards);

        // With no visible cards, the previous hand's hero seat is reused if that seat is dealt in.
        // An empty SeatCardsEvent tells consumers which seat is being followed.
        if (_heroSeat < 0 && _lastHeroSeat >= 0 && hand.Seats.Contains(_lastHeroSeat))
        {
            _heroSeat = _lastHeroSeat;
            hand.Events.Add(new SeatCardsEvent(_tableId, Units.From(_heroSeat), Array.Empty<Card>()));
        }
    }

    /// <summary>
    /// Reads groups of card ids, each tagged with a board index. Any invalid id marks the hand
    /// Broken and stops. Cards for board 0 start a new street: the uncalled bet is refunded and
    /// street bets reset. Higher boards are created as copies of board 0's earlier cards.
    /// </summary>
    private void OnBoard(JsonElement json)
    {
        HandState? hand = _hand;
        if (hand == null || !hand.Started)
            return;

        var deals = new List<(int Board, List<Card> Cards)>();
        foreach (JsonElement group in json.GetProperty(StringTable.GetString661()).EnumerateArray())
        {
            var cards = new List<Card>();
            foreach (JsonElement cardElement in group.GetProperty(StringTable.GetString662()).EnumerateArray())
            {
                Card? card = ToCard(cardElement.GetInt32());
                if (!card.HasValue)
                {
                    hand.Broken = true;
                    return;
                }
                cards.Add(card.Value);
            }
            deals.Add((group.GetProperty(StringTable.GetString663()).GetInt32(), cards));
        }

        // Measured before any of this message's board-0 cards are added. For example, with a
        // 3-card flop, a new board 1 copies those 3 cards, and its DealEvent reports 3 shared
        // cards even when board 0 also grows in this message.
        int shared = hand.Boards[0].Count;
        foreach ((int board, List<Card> cards) in deals.OrderBy(deal => deal.Board))
        {
            if (board == 0)
            {
                ReturnUncalled(hand);
                hand.StreetBets.Clear();
                hand.CurrentBet = 0;
                hand.Boards[0].AddRange(cards);
                hand.Events.Add(new DealEvent(_tableId, cards, 0, 0));
            }
            else
            {
                bool created = hand.Boards.Count <= board;
                while (hand.Boards.Count <= board)
                    hand.Boards.Add(hand.Boards[0].Take(shared).ToList());
                hand.Boards[board].AddRange(cards);
                hand.Events.Add(new DealEvent(_tableId, cards, board, created ? shared : 0));
            }
        }
    }

    /// <summary>
    /// Handles one player action. The type is chosen by flag priority: fold, check, all-in, bet,
    /// raise, call. An all-in is a bet when nothing is bet yet, a raise when its total exceeds the
    /// current bet, otherwise a call. Raises report the total, bets and calls the added amount. For
    /// example, with current bet 100, an all-in of 200 to total 250 is a Raise of 250. Unknown
    /// flags break the hand.
    /// </summary>
    private void OnAction(JsonElement json)
    {
        HandState? hand = _hand;
        if (hand == null || !hand.Started)
            return;

        int seat = json.GetProperty(StringTable.GetString579()).GetInt32();
        // The hero's own action ends any pending turn.
        if (seat == _heroSeat)
            _turnPending = false;
        uint flags = json.GetProperty(StringTable.GetString655()).GetUInt32();
        long amount = json.GetProperty(StringTable.GetString664()).GetInt64();
        long total = json.GetProperty(StringTable.GetString665()).GetInt64();

        ActionType type;
        decimal value;
        if ((flags & ActionFold) != 0)
        {
            type = ActionType.Fold;
            value = 0;
            hand.Folded.Add(seat);
        }
        else if ((flags & ActionCheck) != 0)
        {
            type = ActionType.Check;
            value = 0;
        }
        else if ((flags & (ActionAllIn | ActionAllInAlt)) != 0)
        {
            hand.AllIn.Add(seat);
            if (total > hand.CurrentBet && hand.CurrentBet == 0)
            {
                type = ActionType.Bet;
                value = Units.From(amount);
            }
            else if (total > hand.CurrentBet)
            {
                type = ActionType.Raise;
                value = Units.From(total);
            }
            else
            {
                type = ActionType.Call;
                value = Units.From(amount);
            }
        }
        else if ((flags & ActionBet) != 0)
        {
            type = ActionType.Bet;
            value = Units.From(amount);
        }
        else if ((flags & ActionRaise) != 0)
        {
            type = ActionType.Raise;
            value = Units.From(total);
        }
        else if ((flags & ActionCall) != 0)
        {
            type = ActionType.Call;
            value = Units.From(amount);
        }
        else
        {
            _warn?.Invoke($"{_tableTitle}{StringTable.GetString666()}{flags}");
            hand.Broken = true;
            return;
        }

        if (type != ActionType.Fold && type != ActionType.Check)
        {
            hand.Committed[seat] = hand.Committed.GetValueOrDefault(seat) + amount;
            hand.StreetBets[seat] = hand.StreetBets.GetValueOrDefault(seat) + amount;
            hand.CurrentBet = Math.Max(hand.CurrentBet, total);
        }
        // Runs for folds and checks too, so every acting seat has a start stack.
        RecordStartStack(hand, seat, json.GetProperty(StringTable.GetString629()).GetInt64());
        hand.Events.Add(new ActionEvent(_tableId, Units.From(seat), type, value));
    }

    /// <summary>
    /// Refunded amounts are subtracted from both committed and street totals.
    /// </summary>
    private void OnReturn(JsonElement json)
    {
        HandState? hand = _hand;
        if (hand == null || !hand.Started)
            return;
        if (!json.TryGetProperty(StringTable.GetString667(), out JsonElement returns))
            return;

        foreach (JsonElement entry in returns.EnumerateArray())
        {
            int seat = entry.GetProperty(StringTable.GetString668()).GetInt32();
            long amount = entry.GetProperty(StringTable.GetString669()).GetInt64();
            hand.Committed[seat] = hand.Committed.GetValueOrDefault(seat) - amount;
            hand.StreetBets[seat] = hand.StreetBets.GetValueOrDefault(seat) - amount;
        }
    }

    /// <summary>
    /// Refunds the part of the top street bet that no one matched. For example, bets of 300 and 120
    /// refund 180 to the 300 bettor. A lone bettor gets the whole bet back, and equal top bets
    /// refund nothing.
    /// </summary>
    private static void ReturnUncalled(HandState hand)
    {
        List<KeyValuePair<int, long>> bets = hand.StreetBets
            .Where(pair => pair.Value > 0)
            .OrderByDescending(pair => pair.Value)
            .ToList();
        if (bets.Count == 0)
            return;

        long excess = bets[0].Value - (bets.Count > 1 ? bets[1].Value : 0);
        if (excess <= 0)
            return;

        int seat = bets[0].Key;
        hand.StreetBets[seat] -= excess;
        hand.Committed[seat] -= excess;
    }

    /// <summary>
    /// A seat with the sit-out bit gets one SittingOutEvent. The Shown set it shares with card
    /// reveals means a seat gets at most one of these events. Cards are used when the show bit is
    /// set, or for a non-hero seat that hasn't folded, and each seat is announced once.
    /// </summary>
    private void OnShowdown(JsonElement json)
    {
        HandState? hand = _hand;
        if (hand == null || !hand.Started)
            return;

        foreach (JsonElement entry in json.GetProperty(StringTable.GetString670()).EnumerateArray())
        {
            int seat = entry.GetProperty(StringTable.GetString579()).GetInt32();
            uint flags = entry.GetProperty(StringTable.GetString655()).GetUInt32();
            if ((flags & ActionSitOut) != 0)
            {
                if (hand.Shown.Add(seat))
                    hand.Events.Add(new SittingOutEvent(_tableId, Units.From(seat)));
                continue;
            }

            List<Card>? cards = ParseCards(
                entry.GetProperty(StringTable.GetString671()).GetProperty(StringTable.GetString581()),
                GameTypeExtensions.HoleCardCount(_gameType));
            if ((flags & ActionShowCards) != 0 || seat != _heroSeat && !hand.Folded.Contains(seat))
            {
                if (cards != null)
                    hand.HoleCards[seat] = cards;
                if (cards != null && hand.Shown.Add(seat))
                    hand.Events.Add(new CardsShownEvent(_tableId, Units.From(seat), cards));
            }
        }
    }

    /// <summary>
    /// Folded seats are ignored. Otherwise cards with a valid count update the seat, and a
    /// CardsShownEvent is added only for a seat not yet in Shown.
    /// </summary>
    private void OnShowCards(JsonElement json)
    {
        HandState? hand = _hand;
        if (hand == null || !hand.Started)
            return;

        int seat = json.GetProperty(StringTable.GetString579()).GetInt32();
        if (hand.Folded.Contains(seat))
            return;

        List<Card>? cards = ParseCards(
            json.GetProperty(StringTable.GetString671()).GetProperty(StringTable.GetString581()),
            GameTypeExtensions.HoleCardCount(_gameType));
        if (cards != null)
            hand.HoleCards[seat] = cards;
        if (cards != null && hand.Shown.Add(seat))
            hand.Events.Add(new CardsShownEvent(_tableId, Units.From(seat), cards));
    }

    /// <summary>
    /// Full table reset: aborts a started hand as an error, then reloads title, seat count and game
    /// code. _supported is set true first so ApplyGameCode warns if the new game is unsupported.
    /// Seats, hero memory and blind knowledge are cleared, and a GameSession is sent only for a
    /// supported game.
    /// </summary>
    private void OnTableInit(JsonElement json, List<EntityBase> events)
    {
        AbortHand(events, StringTable.GetString672(), true);
        _tableTitle = json.GetProperty(StringTable.GetString673()).GetString() ?? StringTable.GetString587();
        _maxSeats = json.GetProperty(StringTable.GetString674()).GetInt32();
        _supported = true;
        bool supported = ApplyGameCode(json.GetProperty(StringTable.GetString675()).GetInt32(),
            json.GetProperty(StringTable.GetString676()).GetInt32() != 0);
        _seats.Clear();
        _hand = null;
        ResetHero();
        _lastHeroSeat = -1;
        _candidateSeat = -1;
        _blindsKnown = false;
        if (supported)
            events.Add(new GameSession(_tableId, _tableTitle, _gameType, _isVariant));
    }

    /// <summary>
    /// Skipped once blinds and seats are both known. A missing game code counts as 101. An
    /// unsupported game returns before blinds or seats are touched, so no GameSession is sent.
    /// Blinds apply only with a positive big blind. Listed players replace their seats' entries,
    /// and seats not listed are left as they were.
    /// </summary>
    private void OnTableInfo(JsonElement json, List<EntityBase> events)
    {
        if (_blindsKnown && _seats.Count > 0)
            return;

        string title = json.TryGetProperty(StringTable.GetString677(), out JsonElement titleElement)
            ? titleElement.GetString() ?? StringTable.GetString26()
            : StringTable.GetString26();
        if (title.Length > 0)
            _tableTitle = title;

        if (json.TryGetProperty(StringTable.GetString678(), out JsonElement seatsElement) && seatsElement.GetInt32() > 0)
            _maxSeats = seatsElement.GetInt32();

        bool restricted = json.TryGetProperty(StringTable.GetString679(), out JsonElement restrictedElement) &&
                          restrictedElement.GetInt32() != 0;
        int code = json.TryGetProperty(StringTable.GetString680(), out JsonElement codeElement)
            ? codeElement.GetInt32()
            : 101;
        if (!ApplyGameCode(code, restricted))
            return;

        long bigBlind = json.TryGetProperty(StringTable.GetString681(), out JsonElement bigBlindElement)
            ? bigBlindElement.GetInt64()
            : 0;
        if (bigBlind > 0)
        {
            _smallBlind = json.GetProperty(StringTable.GetString682()).GetInt64();
            _bigBlind = bigBlind;
            _ante = json.TryGetProperty(StringTable.GetString683(), out JsonElement anteElement)
                ? anteElement.GetInt64()
                : 0;
            _blindsKnown = true;
        }

        if (json.TryGetProperty(StringTable.GetString583(), out JsonElement players) &&
            players.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement player in players.EnumerateArray())
            {
                _seats[player.GetProperty(StringTable.GetString684()).GetInt32()] = new SeatProfile
                {
                    Name = player.GetProperty(StringTable.GetString297()).GetString() ?? StringTable.GetString26(),
                    Stack = player.TryGetProperty(StringTable.GetString685(), out JsonElement stackElement)
                        ? stackElement.GetInt64()
                        : 0
                };
            }
        }

        events.Add(new GameSession(_tableId, _tableTitle, _gameType, _isVariant));
    }

    /// <summary>
    /// Overwrites all three amounts and marks blinds as known, which the first deal of a hand
    /// requires.
    /// </summary>
    private void OnBlindLevel(JsonElement json)
    {
        _smallBlind = json.GetProperty(StringTable.GetString686()).GetInt64();
        _bigBlind = json.GetProperty(StringTable.GetString687()).GetInt64();
        _ante = json.GetProperty(StringTable.GetString688()).GetInt64();
        _blindsKnown = true;
    }

    /// <summary>
    /// Drops the hand without reporting it, since ProcessMessage has already aborted it. Listed
    /// seats are replaced, and seats not listed keep their old profiles.
    /// </summary>
    private void OnSeatList(JsonElement json)
    {
        _hand = null;
        ResetHero();
        if (!json.TryGetProperty(StringTable.GetString652(), out JsonElement list))
            return;

        foreach (JsonElement item in list.EnumerateArray())
        {
            JsonElement info = item.GetProperty(StringTable.GetString689());
            _seats[item.GetProperty(StringTable.GetString579()).GetInt32()] = new SeatProfile
            {
                Name = info.GetProperty(StringTable.GetString690()).GetString() ?? StringTable.GetString26(),
                Stack = info.GetProperty(StringTable.GetString691()).GetInt64()
            };
        }
    }

    /// <summary>
    /// Applied only when the checked boolean is true; the seat's profile is then replaced.
    /// </summary>
    private void OnSeatJoin(JsonElement json)
    {
        if (!json.GetProperty(StringTable.GetString692()).GetBoolean())
            return;

        JsonElement info = json.GetProperty(StringTable.GetString689());
        _seats[json.GetProperty(StringTable.GetString579()).GetInt32()] = new SeatProfile
        {
            Name = info.GetProperty(StringTable.GetString690()).GetString() ?? StringTable.GetString26(),
            Stack = info.GetProperty(StringTable.GetString691()).GetInt64()
        };
    }

    /// <summary>
    /// Seats with no profile are ignored. During a hand, a stack above the expected one is recorded
    /// as a top-up. Expected is start minus committed plus top-ups since the start was recorded, or
    /// the profile stack before that. For example, start 1000 with 200 committed expects 800, so an
    /// update to 1300 adds 500. The profile always takes the new stack.
    /// </summary>
    private void OnStackUpdate(JsonElement json)
    {
        int seat = json.GetProperty(StringTable.GetString579()).GetInt32();
        if (!_seats.TryGetValue(seat, out SeatProfile? profile))
            return;

        long stack = json.GetProperty(StringTable.GetString629()).GetInt64();
        HandState? hand = _hand;
        if (hand != null)
        {
            long expected = hand.StartStacks.TryGetValue(seat, out long start)
                ? start - hand.Committed.GetValueOrDefault(seat) + hand.TopUps.GetValueOrDefault(seat) -
                  hand.TopUpsAtStart.GetValueOrDefault(seat)
                : profile.Stack;
            if (stack > expected)
                hand.TopUps[seat] = hand.TopUps.GetValueOrDefault(seat) + (stack - expected);
        }
        profile.Stack = stack;
    }

    /// <summary>
    /// The hero's net is end minus start minus top-ups, using the previous hand's hero seat if the
    /// current one was cleared. It returns null when the seat, its end or a positive start is
    /// missing, or when the seat wasn't dealt into a started hand. A gain is capped at the seat's
    /// entry total and dropped when that total isn't positive. Losses are reported uncapped.
    /// </summary>
    private HandResult? BuildHeroResult(HandState? hand, Dictionary<int, long> ends, JsonElement json)
    {
        int seat = _heroSeat >= 0 ? _heroSeat : _lastHeroSeat;
        if (hand == null || seat < 0 || !ends.TryGetValue(seat, out long end))
            return null;
        if (!hand.StartStacks.TryGetValue(seat, out long start) && !hand.KnownStacks.TryGetValue(seat, out start))
            return null;
        if (start <= 0)
            return null;
        if (hand.Started && !hand.Seats.Contains(seat))
            return null;

        // When the start was recorded during the hand, top-ups before it are already inside the
        // start and are excluded. With a known stack, every recorded top-up counts.
        long topUp = hand.TopUps.GetValueOrDefault(seat) -
                     (hand.StartStacks.ContainsKey(seat) ? hand.TopUpsAtStart.GetValueOrDefault(seat) : 0);
        long net = end - start - topUp;
        if (net == 0)
            return null;
        if (net > 0)
        {
            long cap = PayoutCalculator.GetEntryTotal(json, seat);
            if (cap <= 0)
                return null;
            net = Math.Min(net, cap);
        }
        return new HandResult(_tableId, Units.From(net), hand.HandId, Units.From(seat));
    }

    /// <summary>
    /// Ignored unless the checked field equals 1. The id is kept as a decimal string and also given
    /// to the current hand if it hasn't started.
    /// </summary>
    private void OnHandId(JsonElement json)
    {
        if (json.GetProperty(StringTable.GetString693()).GetInt32() != 1)
            return;

        _handId = json.GetProperty(StringTable.GetString694()).GetInt64().ToString();
        HandState? hand = _hand;
        if (hand != null && !hand.Started)
            hand.HandId = _handId;
    }
}
