using App.Tracking;
using Licensing;
using Models;
using TelraRo.Core.Model;
using Xunit;
using static Localization.StringTable;
using static TelraRo.Tests.Tracking.HandScript;

namespace TelraRo.Tests.Tracking;

public class HandRulesTests
{
    [Fact]
    public void Hands_rank_by_category_then_kickers_and_omaha_uses_two_hole_cards()
    {
        // Board: 7, 8 and 12 of one suit, two 9s.
        Card[] board = Cards(5, 6, 10, 33, 46);
        // Item1 is a score where a higher number means a stronger hand.
        long Score(params int[] hole) => HandRanker.EvaluateBestHand(GameType.Holdem, Cards(hole), board).Item1;
        long[] ascending =
        [
            Score(13, 22), // pair of 9s, 12-11-8
            Score(13, 24), // pair of 9s, 13-12-8
            Score(23, 13), // 12s and 9s
            Score(7, 13),  // three 9s
            Score(21, 22), // straight to 12
            Score(0, 1),   // flush
            Score(20, 23), // 9s full of 12s
            Score(7, 20),  // four 9s
        ];
        // The scores must rise strictly in the order listed.
        Assert.Equal(ascending.Order(), ascending);
        Assert.Equal(ascending.Length, ascending.Distinct().Count());

        // Four cards of a suit on the board and one in the hand: a flush in hold'em, not in Omaha.
        Card[] suited = Cards(5, 6, 10, 1, 46);
        (_, string holdem) = HandRanker.EvaluateBestHand(GameType.Holdem, Cards(0, 24), suited);
        (_, string omaha) = HandRanker.EvaluateBestHand(GameType.Omaha4, Cards(0, 24, 37, 50), suited);
        Assert.StartsWith(GetString471(), holdem);
        Assert.StartsWith(GetString477(), omaha);
    }

    [Fact]
    public void A_tied_pot_is_split_and_the_odd_chip_goes_to_the_first_winner()
    {
        // The pot is 25 + 50 + 50 = 125, which splits into 62.5 each. The odd unit goes to seat 0,
        // giving 63 and 62, which are reported as 0.63 and 0.62 for seats 1 and 3.
        var events = new HandScript().Table(50, (0, "Ann", 10000), (1, "Ben", 10000), (2, "Cid", 10000))
            .Start(123456789012, 0).Blind(1, 2, 25, 9975).Blind(2, 4, 50, 9950).Deal([0, 14], 0, 1, 2)
            .Act(0, 256, 50, 50, 9950).Act(1, 1024, 0, 0, 9975).Act(2, 64, 0, 0, 9950)
            .Board(19, 33, 47, 9, 23) // a straight on the board
            .Show((0, [0, 14]), (2, [26, 40])).Add(GetString599())
            .End([(0, 10013), (1, 9975), (2, 10012)])
            .Run(new HandParser("t"));

        Assert.Equal([(1, 0.63m), (3, 0.62m)], events.OfType<WinEvent>().Select(win => (win.Seat, win.Amount)));
        Assert.Equal(0m, events.OfType<PotTotalEvent>().Single().Rake);
    }

    [Fact]
    public void Hero_net_counts_the_raise_total_less_the_uncalled_part_against_what_was_collected()
    {
        var round = new GameRound { HeroSeat = 2 };
        round.Seats.Add(new HandSeat { Seat = 2, Winnings = 2m });
        // The raise total 3 less the uncalled 2 puts 1 in. Winnings of 2 then give a net of 1.
        round.Events.AddRange([
            new BlindRecord(2, BlindKind.SmallBlind, 0.5m, false),
            new ActionRecord(2, ActionType.Raise, 2.5m, 3m, 2m, false),
            new BlindRecord(3, BlindKind.BigBlind, 1m, false),
            new UncalledBetRecord(2, 2m),
        ]);
        Assert.Equal(1m, RoundNetCalculator.ComputeNet(round));

        // The amount the client reported the hero collected wins over the seat's winnings.
        round.Events.Add(new CollectedRecord(2, 1.5m));
        // A collected amount of 1.5 less the 1 put in gives 0.5.
        Assert.Equal(0.5m, RoundNetCalculator.ComputeNet(round));
    }

    [Fact]
    public void Five_card_omaha_is_narrowed_to_the_four_cards_that_keep_the_best_hand()
    {
        Card[] hole = Cards(0, 1, 24, 37, 19); // two of the board's suit, two 13s, an 8
        var round = new GameRound { GameType = GameType.Omaha5 };
        round.BoardRuns.Add([.. Cards(5, 6, 10, 46, 16)]);
        round.Seats.Add(new HandSeat { Seat = 1, HoleCards = hole });
        round.Events.Add(new ShownCardsRecord(1, hole));

        // The best four of the five cards are kept on both the seat and the shown record, and the
        // game becomes four-card Omaha.
        HandSelection.SelectOmahaHands(round);

        Card[] kept = Cards(0, 1, 24, 37);
        Assert.Equal(kept, round.GetSeat(1).HoleCards);
        Assert.Equal(kept, ((ShownCardsRecord)round.Events[0]).HoleCards);
        Assert.Equal(GameType.Omaha4, round.GameType);
    }

    [Fact]
    public void A_message_confirmed_after_its_table_moved_on_is_dropped_not_sent_late()
    {
        string Message(string type) => Json(GetString577(), 0, GetString328(), type, GetString571(), D(), GetString696(), "c");
        string Confirm(string type) => Json(GetString536(), GetString695(), GetString572(), 1, GetString696(), "c", GetString697(), type);
        var sequencer = new MessageSequencer();

        Assert.Empty(sequencer.Ingest(Message(GetString595())));
        Assert.Empty(sequencer.Ingest(Message(GetString596())));
        Assert.Empty(sequencer.Ingest(Confirm(GetString596()))); // waits behind the unconfirmed first message
        // After 1500 ms the unconfirmed first message is given up, and the confirmed second one is
        // released.
        Assert.Equal([GetString596()], sequencer.AdvanceClock(1500).Select(message => message.GetName()));
        // The late confirmation for the first message yields nothing, though the message is still
        // counted once.
        Assert.Empty(sequencer.Ingest(Confirm(GetString595())));
        Assert.Equal(1, sequencer.Counts[GetString595()]);
    }

    [Fact]
    public void An_unknown_message_is_named_when_its_hand_is_aborted()
    {
        // A new Start arrives while the hand is open, which aborts it; the error names the unknown
        // message seen before.
        var events = new HandScript().Table(100, (0, "Ann", 10000), (1, "Ben", 10000))
            .Start(123456789012, 0).Blind(0, 2, 50, 9950).Blind(1, 4, 100, 9900).Deal([0, 14], 0, 1)
            .Add(GetString700()).Start(123456789013, 1)
            .Run(new HandParser("t"));

        Assert.Contains(GetString700(), events.OfType<ErrorEvent>().Single().Message);
    }

    [Fact]
    public void Of_two_copies_of_a_table_the_enabled_running_one_stays_shown()
    {
        var running = new TableSettings { Title = "Main~2", Enabled = true, Running = true };
        var stopped = new TableSettings { Title = "Main" };

        // Both copies resolve to "Main", which is shown once.
        Assert.Equal(["Main"], HandGrouper.CollectShownNames([stopped, running], [], _ => 1));
    }

    [Fact]
    public void A_stray_hand_event_with_no_hand_open_is_refused()
    {
        var processor = new HandProcessor();
        // The HandSummary for an already closed hand answers null instead of throwing.
        Assert.Throws<UpdateException>(() => processor.ApplyAction(new ActionEvent("t", 1, ActionType.Call, 1m)));
        // The hero's summary arrives after its hand has closed, and is not an error.
        Assert.Null(processor.ApplyAction(new HandSummary("t", 1m)));
    }
}
