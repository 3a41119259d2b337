/*
 * Tracks one hand at a time from a stream of events, checks each event against per-seat chip
 * accounting, and builds up a GameRound. ApplyAction is the single entry point. A
 * HandCompletedEvent starts a new HandContext, an ErrorEvent discards it, and several event types
 * are ignored. Every other event needs an active context or an UpdateException is thrown. Per-seat
 * amounts and flags live in SeatState objects inside the context, next to the street, the current
 * bet and the board runs. A PotTotalEvent finishes the hand: it returns any uncalled bet, checks
 * that chips balance, sets outcomes and returns the round.
 */
using Licensing;
using Localization;
using Models;
using ActionType = TelraRo.Core.Model.ActionType;
using BlindKind = TelraRo.Core.Model.BlindKind;
using SeatOutcome = TelraRo.Core.Model.SeatOutcome;
using Street = TelraRo.Core.Model.Street;
using BlindPost = Models.BlindRecord;
using CardsMucked = Models.MuckedCardsRecord;
using CardsShown = Models.ShownCardsRecord;
using HandEvent = Licensing.EntityBase;
using Payout = Models.UncalledBetRecord;
using PlayerAction = Models.ActionRecord;
using PlayingCard = Licensing.Card;
using RoundEnd = Models.StreetRecord;
using RoundSummary = Models.CollectedRecord;

namespace App.Tracking;

/// <summary>
/// Follows a single hand event by event and returns the finished round once the pot has been settled.
/// </summary>
public sealed class HandProcessor
{
    /// <summary>
    /// The hand being tracked, or null between hands. StartHand sets it; ClearHand, an ErrorEvent
    /// and FinishHand clear it.
    /// </summary>
    private HandContext? _current;
    /// <summary>
    /// Last generated fallback hand id, in Unix milliseconds. It is static, so ids generated by
    /// every HandProcessor instance strictly increase together.
    /// </summary>
    private static long _lastGeneratedId;

    public string? HandId => _current?.HandResult.HandId;

    public bool HasActiveHand => _current != null;

    public void ClearHand()
    {
        _current = null;
    }

    /// <summary>
    /// Returns a finished round only for a PotTotalEvent and null for every other event. A start
    /// event replaces any active hand without finishing it. Event types that reach the switch but
    /// match no case fall through and return null.
    /// </summary>
    public GameRound? ApplyAction(HandEvent handEvent)
    {
        if (handEvent is HandCompletedEvent start)
        {
            StartHand(start);
            return null;
        }

        if (handEvent is ErrorEvent)
        {
            _current = null;
            return null;
        }

        if (handEvent is HandResult or HandSummary)
        {
            return null;
        }

        if (handEvent is GameSession or Note or SnapshotEvent or TurnEvent)
        {
            return null;
        }

        // The ignored types are tested above this line so they are accepted even when no hand is
        // active. Anything else without a hand throws, with the event type name at the start of
        // the message.
        var hand = _current ?? throw new UpdateException(handEvent.GetType().Name + StringTable.GetString411());

        switch (handEvent)
        {
            case BlindPostedEvent blind:
                PostBlind(hand, blind);
                break;
            case SeatCardsEvent dealt:
                DealHoleCards(hand, dealt);
                break;
            case ActionEvent action:
                ApplyPlayerAction(hand, action);
                break;
            case DealEvent deal:
                DealBoard(hand, deal);
                break;
            case CardsShownEvent shown:
                ShowCards(hand, shown);
                break;
            case SittingOutEvent muck:
                MuckCards(hand, muck);
                break;
            case WinEvent win:
                CollectWinnings(hand, win);
                break;
            case CollectedEvent summary:
                // GetSeat is called only to reject unknown seat numbers. The collected amount is
                // recorded as given and does not change TotalWon.
                GetSeat(hand, summary.Seat);
                hand.HandResult.Events.Add(new RoundSummary(summary.Seat, summary.Amount));
                break;
            case PotTotalEvent total:
                return FinishHand(hand, total);
        }

        return null;
    }

    private void StartHand(HandCompletedEvent start)
    {
        // Rules for a start event: at least two seats, unique seat numbers and a positive big
        // blind. Each seat must also fall between 1 and the larger of MaxSeats and 10. For
        // example, with MaxSeats 6, seat 9 is still accepted.
        if (start.Seats.Count < 2)
        {
            throw new UpdateException(StringTable.GetString412());
        }

        if (start.Seats.Select(s => s.Seat).Distinct().Count() != start.Seats.Count)
        {
            throw new UpdateException(StringTable.GetString413());
        }

        if (start.BigBlind <= 0m)
        {
            throw new UpdateException(StringTable.GetString414());
        }

        // Names are compared case-insensitively, and seats are visited in ascending order, so the
        // lower seat keeps the plain name. If "Bob" sits in seat 2 and "bob" in seat 5, seat 5
        // gets a StringTable separator plus "5" appended.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seats = new List<HandSeat>();
        foreach (var seat in start.Seats.OrderBy(s => s.Seat))
        {
            if (seat.Seat < 1 || seat.Seat > Math.Max(start.MaxSeats, 10))
            {
                throw new UpdateException($"{StringTable.GetString141()}{seat.Seat}{StringTable.GetString415()}");
            }

            var name = SanitizeTableName(seat.Name);
            if (!usedNames.Add(name))
            {
                name = $"{name}{StringTable.GetString118()}{seat.Seat}";
                usedNames.Add(name);
            }

            seats.Add(new HandSeat { Seat = seat.Seat, Name = name, StartingStack = seat.Stack });
        }

        var round = new GameRound
        {
            HandId = ResolveHandId(start.HandId),
            PlayedAt = HandClock.Resolve(start.LocalTime, start.Timestamp),
            TableName = start.TableName,
            GameType = start.GameType,
            IsHiLo = start.IsVariant,
            SmallBlind = start.SmallBlind,
            Currency = start.Currency,
            BigBlind = start.BigBlind,
            Ante = start.Ante,
            MaxSeats = start.MaxSeats,
            ButtonSeat = start.ButtonSeat,
            Seats = seats,
        };

        var hand = new HandContext
        {
            StartEvent = start,
            HandResult = round,
        };

        foreach (var seat in seats)
        {
            hand.Seats[seat.Seat] = new SeatState
            {
                Seat = seat,
                StartingStack = seat.StartingStack,
            };
        }

        // A seat is marked as the button only when ButtonSeat matches a listed seat; otherwise no
        // seat carries the flag.
        if (hand.Seats.TryGetValue(start.ButtonSeat, out var button))
        {
            button.Seat.IsButton = true;
        }

        // Assigned only after every check has passed, so a rejected start event leaves the
        // previous hand state as it was.
        _current = hand;
    }

    /// <summary>
    /// Keeps the provided id when it is 9 to 18 characters, all digits. char.IsDigit also accepts
    /// non-ASCII decimal digits. Anything else, such as the 8-digit "12345678", is replaced by a
    /// generated id.
    /// </summary>
    private static string ResolveHandId(string provided)
    {
        if (!string.IsNullOrWhiteSpace(provided) && provided.All(char.IsDigit))
        {
            var length = provided.Length;
            if (length >= 9 && length <= 18)
            {
                return provided;
            }
        }

        // Compare-and-swap loop. The new id is the larger of the current time and the previous id
        // plus one, so two calls in the same millisecond yield now and now+1. If another thread
        // changed the stored value meanwhile, the loop retries.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        long previous;
        long next;
        do
        {
            previous = Interlocked.Read(ref _lastGeneratedId);
            next = Math.Max(now, previous + 1L);
        }
        while (Interlocked.CompareExchange(ref _lastGeneratedId, next, previous) != previous);

        return next.ToString();
    }

    /// <summary>
    /// Removes control characters, replaces ':' with '_' and square brackets with parentheses, then
    /// trims. For example, " [A]:b " becomes "(A)_b". A name that ends up empty is replaced with a
    /// StringTable default.
    /// </summary>
    internal static string SanitizeTableName(string name)
    {
        var cleaned = new string(name.Where(c => !char.IsControl(c)).ToArray())
            .Replace(':', '_')
            .Replace('[', '(')
            .Replace(']', ')')
            .Trim();

        if (cleaned.Length != 0)
        {
            return cleaned;
        }

        return StringTable.GetString416();
    }

    private static SeatState GetSeat(HandContext hand, int seatNumber)
    {
        if (!hand.Seats.TryGetValue(seatNumber, out var seat))
        {
            throw new UpdateException($"{StringTable.GetString417()}{seatNumber}");
        }

        return seat;
    }

    /// <summary>
    /// Dead money adds to TotalCommitted, and so to the pot and the reduced stack, but not to
    /// RoundContribution. It therefore never counts toward matching the current bet. The
    /// negative-stack check runs after the totals are updated. IsAllIn is only ever set here, never
    /// cleared.
    /// </summary>
    private static void Commit(SeatState seat, decimal amount, bool dead = false)
    {
        seat.TotalCommitted += amount;
        if (!dead)
        {
            seat.RoundContribution += amount;
        }

        if (seat.RemainingStack < 0m)
        {
            throw new UpdateException(seat.Seat.Name + StringTable.GetString418());
        }

        if (seat.RemainingStack == 0m)
        {
            seat.IsAllIn = true;
        }

        if (amount > 0m)
        {
            seat.Seat.HasInvested = true;
        }
    }

    private static void PostBlind(HandContext hand, BlindPostedEvent blind)
    {
        // Blinds are accepted only on the preflop street.
        if (hand.CurrentStreet != Street.Preflop)
        {
            throw new UpdateException(StringTable.GetString419());
        }

        var seat = GetSeat(hand, blind.Seat);
        // A post larger than the remaining stack is cut to the stack, which leaves the seat
        // all-in.
        var posted = Math.Min(blind.Amount, seat.RemainingStack);
        if (posted <= 0m)
        {
            throw new UpdateException(seat.Seat.Name + StringTable.GetString420());
        }

        // Antes are entirely dead. For other kinds, LiveAmount splits the post: posting 3 with
        // LiveAmount 2 gives 1 dead and 2 live, and the current bet becomes at least 2. Without
        // LiveAmount the whole post is live.
        var dead = 0m;
        if (blind.Kind == BlindKind.Ante)
        {
            Commit(seat, posted, true);
        }
        else
        {
            var live = blind.LiveAmount.HasValue ? Math.Min(blind.LiveAmount.Value, posted) : posted;
            if (live < posted)
            {
                dead = posted - live;
                Commit(seat, dead, true);
            }

            Commit(seat, live, false);
            // Max keeps a later, smaller blind from lowering a bet already set by a bigger one.
            hand.CurrentBet = Math.Max(hand.CurrentBet, seat.RoundContribution);

            if (blind.Kind == BlindKind.SmallBlind)
            {
                seat.Seat.IsSmallBlind = true;
            }

            if (blind.Kind == BlindKind.BigBlind)
            {
                seat.Seat.IsBigBlind = true;
            }
        }

        // Only a straddle record carries the seat's street contribution; other kinds record 0
        // there.
        hand.HandResult.Events.Add(new BlindPost(
            blind.Seat,
            blind.Kind,
            posted,
            seat.IsAllIn,
            blind.Kind == BlindKind.Straddle ? seat.RoundContribution : 0m,
            dead));
    }

    private static void DealHoleCards(HandContext hand, SeatCardsEvent dealt)
    {
        var seat = GetSeat(hand, dealt.Seat);
        // An event with no cards only marks the hero seat. Otherwise the card count must equal the
        // game type's hole-card count and the cards must be distinct. When several seats are dealt
        // cards, the last one becomes the hero.
        if (dealt.Cards.Count == 0)
        {
            hand.HandResult.HeroSeat = dealt.Seat;
            hand.HandResult.HeroName = seat.Seat.Name;
            return;
        }

        if (dealt.Cards.Count != GameTypeExtensions.HoleCardCount(hand.HandResult.GameType))
        {
            throw new UpdateException(
                $"{StringTable.GetString421()}{dealt.Cards.Count}{StringTable.GetString422()}{GameTypeExtensions.HoleCardCount(hand.HandResult.GameType)}{StringTable.GetString423()}{GameTypeExtensions.GetGameName(hand.HandResult.GameType)}");
        }

        if (dealt.Cards.Distinct().Count() != dealt.Cards.Count)
        {
            throw new UpdateException(StringTable.GetString424());
        }

        seat.Seat.HoleCards = dealt.Cards;
        hand.HandResult.HeroSeat = dealt.Seat;
        hand.HandResult.HeroName = seat.Seat.Name;
        hand.HoleCardsDealt = true;
    }

    private static void ApplyPlayerAction(HandContext hand, ActionEvent action)
    {
        var seat = GetSeat(hand, action.Seat);
        if (!seat.IsInHand)
        {
            throw new UpdateException(seat.Seat.Name + StringTable.GetString425());
        }

        if (seat.IsAllIn)
        {
            throw new UpdateException(seat.Seat.Name + StringTable.GetString426());
        }

        // toCall is computed before the action type is normalised, from the bet the seat currently
        // faces.
        var toCall = hand.CurrentBet - seat.RoundContribution;
        var type = action.ActionType;
        // A raise when nothing has been bet is treated as a bet. A bet facing a bet becomes a
        // raise, and its amount is read as an increment: with a current bet of 4, a bet of 6
        // becomes a raise to 10.
        if (type == ActionType.Raise && hand.CurrentBet == 0m)
        {
            type = ActionType.Bet;
        }

        if (type == ActionType.Bet && hand.CurrentBet > 0m)
        {
            type = ActionType.Raise;
            action = action with { Amount = hand.CurrentBet + action.Amount };
        }

        switch (type)
        {
            case ActionType.Fold:
                seat.IsFolded = true;
                seat.Seat.Outcome = SeatOutcome.Folded;
                seat.Seat.FoldedOn = hand.CurrentStreet;
                // A fold records zero amounts. Chips the seat already committed stay in the pot
                // through TotalCommitted.
                hand.HandResult.Events.Add(new PlayerAction(action.Seat, type, 0m, 0m, 0m, false));
                return;

            case ActionType.Check:
                if (toCall > 0m)
                {
                    throw new UpdateException($"{seat.Seat.Name}{StringTable.GetString427()}{toCall}");
                }

                hand.HandResult.Events.Add(new PlayerAction(action.Seat, type, 0m, 0m, 0m, false));
                return;

            case ActionType.Call:
            {
                if (toCall <= 0m)
                {
                    throw new UpdateException(seat.Seat.Name + StringTable.GetString428());
                }

                // A zero or missing amount means calling the full toCall. The amount is capped at
                // the stack, and a call below toCall is accepted only when it uses the whole
                // stack. With toCall 10 and a stack of 6, the call is 6 and the seat goes all-in.
                var callAmount = action.Amount <= 0m ? toCall : action.Amount;
                callAmount = Math.Min(callAmount, seat.RemainingStack);
                if (callAmount > toCall)
                {
                    throw new UpdateException($"{seat.Seat.Name}{StringTable.GetString429()}{callAmount}{StringTable.GetString430()}{toCall}");
                }

                if (callAmount < toCall && callAmount != seat.RemainingStack)
                {
                    throw new UpdateException($"{seat.Seat.Name}{StringTable.GetString431()}{callAmount}{StringTable.GetString432()}{toCall}{StringTable.GetString433()}");
                }

                Commit(seat, callAmount, false);
                hand.HandResult.Events.Add(new PlayerAction(action.Seat, type, callAmount, 0m, 0m, seat.IsAllIn));
                return;
            }

            case ActionType.Bet:
            {
                // Capped at the stack. The new current bet is the seat's whole street
                // contribution, including any blind it already posted.
                var betAmount = Math.Min(action.Amount, seat.RemainingStack);
                if (betAmount <= 0m)
                {
                    throw new UpdateException(seat.Seat.Name + StringTable.GetString434());
                }

                Commit(seat, betAmount, false);
                hand.CurrentBet = seat.RoundContribution;
                hand.HandResult.Events.Add(new PlayerAction(action.Seat, type, betAmount, 0m, 0m, seat.IsAllIn));
                return;
            }

            case ActionType.Raise:
            {
                // The action amount is the raise-to total. With a current bet of 10, a seat that
                // has put in 2 and a stack of 20, raising to 30 gives added = min(28, 20) = 20,
                // raiseTo 22 and raiseBy 12.
                var raiseTo = action.Amount;
                var added = Math.Min(raiseTo - seat.RoundContribution, seat.RemainingStack);
                if (added <= 0m)
                {
                    throw new UpdateException($"{seat.Seat.Name}{StringTable.GetString435()}{raiseTo}{StringTable.GetString436()}{seat.RoundContribution}");
                }

                raiseTo = seat.RoundContribution + added;
                // A raise cut below the current bet by the stack is accepted only as an all-in and
                // is recorded as a call. With a bet of 10, 2 already in and a stack of 5, the seat
                // adds 5 and reaches 7.
                if (raiseTo <= hand.CurrentBet)
                {
                    if (added != seat.RemainingStack)
                    {
                        throw new UpdateException($"{seat.Seat.Name}{StringTable.GetString435()}{raiseTo}{StringTable.GetString437()}{hand.CurrentBet}");
                    }

                    Commit(seat, added, false);
                    hand.HandResult.Events.Add(new PlayerAction(action.Seat, ActionType.Call, added, 0m, 0m, true));
                    return;
                }

                var raiseBy = raiseTo - hand.CurrentBet;
                Commit(seat, added, false);
                hand.CurrentBet = seat.RoundContribution;
                hand.HandResult.Events.Add(new PlayerAction(action.Seat, type, added, raiseTo, raiseBy, seat.IsAllIn));
                return;
            }

            // Action types not handled above are ignored and leave no record.
            default:
                return;
        }
    }

    /// <summary>
    /// Run indexes above zero are extra runouts. The main board takes 3 cards after preflop and 1
    /// after the flop or turn, and no cards beyond that. At least two unfolded seats are required.
    /// </summary>
    private static void DealBoard(HandContext hand, DealEvent deal)
    {
        if (deal.RunIndex > 0)
        {
            DealRunout(hand, deal);
            return;
        }

        var expected = hand.CurrentStreet switch
        {
            Street.Preflop => 3,
            Street.Flop => 1,
            Street.Turn => 1,
            _ => -1,
        };

        if (expected < 0)
        {
            throw new UpdateException(StringTable.GetString438());
        }

        if (deal.Cards.Count != expected)
        {
            throw new UpdateException($"{StringTable.GetString439()}{expected}{StringTable.GetString440()}{hand.CurrentStreet}{StringTable.GetString441()}{deal.Cards.Count}");
        }

        if (hand.Seats.Values.Count(s => s.IsInHand) < 2)
        {
            throw new UpdateException(StringTable.GetString442());
        }

        // The uncalled excess is returned before street contributions are reset; after the reset
        // it could no longer be found.
        ReturnUncalledBet(hand);
        foreach (var seat in hand.Seats.Values)
        {
            seat.RoundContribution = 0m;
        }

        hand.CurrentBet = 0m;
        // Moves to the next street by incrementing the enum value, so the next deal's expected
        // card count follows the switch above.
        hand.CurrentStreet++;

        foreach (var card in deal.Cards)
        {
            if (hand.BoardCards.Contains(card))
            {
                throw new UpdateException($"{StringTable.GetString443()}{card}");
            }

            hand.BoardCards.Add(card);
        }

        hand.HandResult.Events.Add(new RoundEnd(hand.CurrentStreet, deal.Cards, hand.BoardCards.ToList(), 0));
    }

    /// <summary>
    /// Allows run indexes 1 and 2, so up to three runs. A missing run is created from the first
    /// SharedCount main-board cards, clamped to the board's size. For example, with a 4-card main
    /// board and SharedCount 3, a new run starts from the flop. Asking for run 2 first also creates
    /// run 1 with the same prefix.
    /// </summary>
    private static void DealRunout(HandContext hand, DealEvent deal)
    {
        if (deal.RunIndex > 2)
        {
            throw new UpdateException($"{StringTable.GetString444()}{deal.RunIndex + 1}");
        }

        while (hand.BoardRuns.Count <= deal.RunIndex)
        {
            var shared = Math.Clamp(deal.SharedCount, 0, hand.BoardRuns[0].Count);
            hand.BoardRuns.Add(hand.BoardRuns[0].Take(shared).ToList());
        }

        var run = hand.BoardRuns[deal.RunIndex];
        foreach (var card in deal.Cards)
        {
            if (run.Contains(card))
            {
                throw new UpdateException($"{StringTable.GetString445()}{card}{StringTable.GetString446()}{deal.RunIndex + 1}");
            }

            run.Add(card);
        }

        // After adding the cards, each run must hold 3 to 5 cards, and the street in the record is
        // derived from that count.
        if (run.Count < 3 || run.Count > 5)
        {
            throw new UpdateException($"{StringTable.GetString447()}{deal.RunIndex + 1}{StringTable.GetString448()}{run.Count}{StringTable.GetString449()}");
        }

        var street = run.Count switch
        {
            3 => Street.Flop,
            4 => Street.Turn,
            _ => Street.River,
        };

        hand.HandResult.Events.Add(new RoundEnd(street, deal.Cards, run.ToList(), deal.RunIndex));
    }

    /// <summary>
    /// The top contributor's excess over the second-highest contribution is returned. With A 50, B
    /// 20 and C 20, A gets 30 back. A lone contributor gets everything back, and a tie returns
    /// nothing. Folded seats count as contributors too.
    /// </summary>
    private static void ReturnUncalledBet(HandContext hand)
    {
        var contributors = hand.Seats.Values
            .Where(s => s.RoundContribution > 0m)
            .OrderByDescending(s => s.RoundContribution)
            .ToList();

        if (contributors.Count == 0)
        {
            return;
        }

        var secondHighest = contributors.Count > 1 ? contributors[1].RoundContribution : 0m;
        var uncalled = contributors[0].RoundContribution - secondHighest;
        if (uncalled <= 0m)
        {
            return;
        }

        var top = contributors[0];
        top.RoundContribution -= uncalled;
        top.TotalCommitted -= uncalled;
        // A refund can restore chips, so all-in status is worked out again from the new remaining
        // stack.
        top.IsAllIn = top.RemainingStack == 0m;
        hand.HandResult.Events.Add(new Payout(top.Seat.Seat, uncalled));
    }

    /// <summary>
    /// Returns the uncalled excess only when every unfolded seat that is not all-in has matched the
    /// largest contribution, that is, once betting on the street is closed.
    /// </summary>
    private static void ReturnUncalledIfSettled(HandContext hand)
    {
        if (hand.Seats.Count == 0)
        {
            return;
        }

        var maxContribution = hand.Seats.Values.Max(s => s.RoundContribution);
        if (hand.Seats.Values.Any(s => s.IsInHand && !s.IsAllIn && s.RoundContribution < maxContribution))
        {
            return;
        }

        ReturnUncalledBet(hand);
    }

    private static void ShowCards(HandContext hand, CardsShownEvent shown)
    {
        // Settled before recording a show, so uncalled chips go back before showdown actions are
        // logged.
        ReturnUncalledIfSettled(hand);
        var seat = GetSeat(hand, shown.Seat);
        if (!seat.IsInHand)
        {
            throw new UpdateException(seat.Seat.Name + StringTable.GetString450());
        }

        // The shown card count must equal the hole-card count. The shown cards replace any hole
        // cards stored earlier.
        if (shown.Cards.Count != GameTypeExtensions.HoleCardCount(hand.HandResult.GameType))
        {
            throw new UpdateException(
                $"{seat.Seat.Name}{StringTable.GetString451()}{shown.Cards.Count}{StringTable.GetString422()}{GameTypeExtensions.HoleCardCount(hand.HandResult.GameType)}");
        }

        seat.Seat.HoleCards = shown.Cards;
        seat.HasShown = true;
        hand.HandResult.Events.Add(new CardsShown(shown.Seat, shown.Cards));
    }

    private static void MuckCards(HandContext hand, SittingOutEvent muck)
    {
        // As with a show, settles any uncalled bet first, and only unfolded seats may muck.
        ReturnUncalledIfSettled(hand);
        var seat = GetSeat(hand, muck.Seat);
        if (!seat.IsInHand)
        {
            throw new UpdateException(seat.Seat.Name + StringTable.GetString452());
        }

        seat.IsMucked = true;
        hand.HandResult.Events.Add(new CardsMucked(muck.Seat));
    }

    /// <summary>
    /// Amounts are summed per Board key, so split pots and several runs add up separately. Whether
    /// the winner is still in the hand is checked later, in FinishHand.
    /// </summary>
    private static void CollectWinnings(HandContext hand, WinEvent win)
    {
        if (win.Amount <= 0m)
        {
            throw new UpdateException(StringTable.GetString453());
        }

        var seat = GetSeat(hand, win.Seat);
        seat.TotalWon += win.Amount;
        seat.WinningsByPot[win.Board] = seat.WinningsByPot.GetValueOrDefault(win.Board) + win.Amount;
    }

    private GameRound FinishHand(HandContext hand, PotTotalEvent total)
    {
        // Cleared first so that, even if a check below throws, the processor is ready for the next
        // hand.
        _current = null;
        ReturnUncalledBet(hand);

        var remaining = hand.Seats.Values.Where(s => s.IsInHand).ToList();
        if (remaining.Count == 0)
        {
            throw new UpdateException(StringTable.GetString454());
        }

        var committed = hand.Seats.Values.Sum(s => s.TotalCommitted);
        var won = hand.Seats.Values.Sum(s => s.TotalWon);
        // Chips must balance within 0.011. For example, committed 100, rake 3 and won 97 passes,
        // while won 95 fails.
        if (Math.Abs(committed - total.Rake - won) > 0.011m)
        {
            throw new UpdateException($"{StringTable.GetString455()}{committed}{StringTable.GetString456()}{total.Rake}{StringTable.GetString457()}{won}");
        }

        if (hand.Seats.Values.Any(s => s.TotalWon > 0m && !s.IsInHand))
        {
            throw new UpdateException(StringTable.GetString458());
        }

        var round = hand.HandResult;
        round.TotalPot = committed;
        // The stored rake is committed minus won when that is not negative; otherwise the reported
        // rake is used.
        round.Rake = committed - won >= 0m ? committed - won : total.Rake;
        round.Board.AddRange(hand.BoardCards);
        foreach (var run in hand.BoardRuns)
        {
            round.BoardRuns.Add(run.ToList());
        }

        // Showdown means more than one unfolded seat is left. Any such seat that neither showed,
        // mucked nor won is marked as mucked. A hand description is built only for seats that
        // showed cards, once the board has at least a flop.
        round.WentToShowdown = remaining.Count > 1;

        foreach (var seat in remaining)
        {
            if (round.WentToShowdown && !seat.HasShown && !seat.IsMucked && seat.TotalWon == 0m)
            {
                seat.IsMucked = true;
                round.Events.Add(new CardsMucked(seat.Seat.Seat));
            }

            if (seat.HasShown && hand.BoardCards.Count >= 3 && seat.Seat.HoleCards != null)
            {
                seat.Seat.HandDescription = HandRanker.FormatHandSummary(round.GameType, round.IsHiLo, seat.Seat.HoleCards, hand.BoardCards);
            }
        }

        // One win record per seat per pot, ordered by pot key and then by seat number.
        foreach (var pot in hand.Seats.Values.SelectMany(s => s.WinningsByPot.Keys).Distinct().OrderBy(p => p))
        {
            foreach (var seat in hand.Seats.Values
                         .Where(s => s.WinningsByPot.GetValueOrDefault(pot) > 0m)
                         .OrderBy(s => s.Seat.Seat))
            {
                round.Events.Add(new WinRecord(seat.Seat.Seat, seat.WinningsByPot[pot], pot));
            }
        }

        foreach (var seat in hand.Seats.Values.Where(s => s.TotalWon > 0m))
        {
            seat.Seat.Winnings = seat.TotalWon;
        }

        // Folding takes priority, then a show (won or lost at showdown); otherwise the result
        // depends only on whether the seat won anything.
        foreach (var seat in hand.Seats.Values)
        {
            if (seat.IsFolded)
            {
                seat.Seat.Outcome = SeatOutcome.Folded;
            }
            else if (seat.HasShown)
            {
                seat.Seat.Outcome = seat.TotalWon > 0m ? SeatOutcome.WonAtShowdown : SeatOutcome.LostAtShowdown;
            }
            else
            {
                seat.Seat.Outcome = seat.TotalWon > 0m ? SeatOutcome.Won : SeatOutcome.Lost;
            }
        }

        return round;
    }

    /// <summary>
    /// Mutable accounting for one seat during a hand. RemainingStack is computed from the starting
    /// stack and TotalCommitted rather than stored, so Commit and refunds keep it correct.
    /// </summary>
    private sealed class SeatState
    {
        public required HandSeat Seat;
        public decimal StartingStack;
        public decimal TotalCommitted;
        public decimal RoundContribution;
        public bool IsFolded;
        public bool IsAllIn;
        public bool HasShown;
        public bool IsMucked;
        public decimal TotalWon;
        public readonly Dictionary<int, decimal> WinningsByPot = new();

        public bool IsInHand => !IsFolded;

        public decimal RemainingStack => StartingStack - TotalCommitted;
    }

    /// <summary>
    /// Per-hand state. BoardRuns[0] is the main board, and BoardCards points to that same list.
    /// </summary>
    private sealed class HandContext
    {
        public HandCompletedEvent? StartEvent;
        public required GameRound HandResult;
        public Dictionary<int, SeatState> Seats = new();
        public Street CurrentStreet;
        public decimal CurrentBet;
        public bool HoleCardsDealt;
        public readonly List<List<PlayingCard>> BoardRuns = new() { new List<PlayingCard>() };

        public List<PlayingCard> BoardCards => BoardRuns[0];
    }
}
