using System.Text.Json;
using App.Tracking;
using Licensing;
using static Localization.StringTable;

namespace TelraRo.Tests.Tracking;

/// <summary>
/// One table's messages, written with the same StringTable names the parser and the sequencer read.
/// Seats count from 0 and amounts are chips; cards are card ids (see HandParser.ToCard).
/// </summary>
sealed class HandScript
{
    readonly List<(string Type, Dictionary<string, object> Payload)> messages = new();

    internal static readonly int[] AliceCards = [11, 24], BobCards = [26, 40], TwoHandsBoard = [3, 18, 34, 48, 7];

    /// <summary>Alice's pair of the top rank holds at the showdown (+3); then Bob raises, Alice folds (-1 for Alice, the hero).</summary>
    internal static HandScript TwoHands() => new HandScript().Table(100, (0, "Alice", 10000), (1, "Bob", 10000))
        .Start(123456789012, 0).Blind(0, 2, 50, 9950).Blind(1, 4, 100, 9900).Deal(AliceCards, 0, 1)
        .Act(0, 256, 50, 100, 9900).Act(1, 64, 0, 0, 9900)
        .Board(TwoHandsBoard[..3]).Act(1, 64, 0, 0, 9900).Act(0, 64, 0, 0, 9900).Board(TwoHandsBoard[3]).Board(TwoHandsBoard[4])
        .Act(1, 128, 200, 200, 9700).Act(0, 256, 200, 200, 9700)
        .Show((0, AliceCards), (1, BobCards)).End([(0, 10300), (1, 9700)], (0, 600))
        .Start(123456789013, 1).Blind(1, 2, 50, 9650).Blind(0, 4, 100, 10200).Deal([0, 14], 0, 1)
        .Act(1, 512, 250, 300, 9400).Act(0, 1024, 0, 0, 10200).End([(0, 10200), (1, 9800)], (1, 200));

    internal static Dictionary<string, object> D(params object[] pairs)
    {
        var map = new Dictionary<string, object>();
        for (int i = 0; i < pairs.Length; i += 2) map[(string)pairs[i]] = pairs[i + 1];
        return map;
    }

    public HandScript Add(string type, params object[] pairs) { messages.Add((type, D(pairs))); return this; }

    public HandScript Table(long bigBlind, params (int Seat, string Name, long Stack)[] players) =>
        Add(GetString593(), GetString677(), "Main table", GetString678(), 6, GetString680(), 101, GetString681(), bigBlind,
            GetString682(), bigBlind / 2, GetString583(), players.Select(p => D(GetString684(), p.Seat, GetString297(), p.Name, GetString685(), p.Stack)).ToArray());

    public HandScript Start(long handId, int button) =>
        Add(GetString608(), GetString693(), 1, GetString694(), handId).Add(GetString611(), GetString649(), 1110).Add(GetString612(), GetString651(), button);

    // flags: 2 small blind, 4 big blind
    public HandScript Blind(int seat, int flags, long live, long stackAfter) =>
        Add(GetString615(), GetString579(), seat, GetString654(), D(GetString655(), flags, GetString656(), live, GetString657(), 0), GetString629(), stackAfter);

    // The hero's cards; the other seats are dealt unseen cards.
    public HandScript Deal(int[] heroCards, params int[] seats) =>
        Add(GetString616(), GetString660(), seats.Select((seat, i) => D(GetString579(), seat, GetString580(), D(GetString581(), i == 0 ? heroCards : Array.Empty<int>()))).ToArray());

    // flags: 64 check, 128 bet, 256 call, 512 raise, 1024 fold; amount is the increment, total the street total
    public HandScript Act(int seat, int flags, long amount, long total, long stackAfter) =>
        Add(GetString595(), GetString579(), seat, GetString655(), flags, GetString664(), amount, GetString665(), total, GetString629(), stackAfter);

    public HandScript Board(params int[] cards) => Add(GetString596(), GetString661(), new[] { D(GetString662(), cards, GetString663(), 0) });

    public HandScript Show(params (int Seat, int[] Cards)[] shown) =>
        Add(GetString597(), GetString670(), shown.Select(s => D(GetString579(), s.Seat, GetString655(), 8192, GetString671(), D(GetString581(), s.Cards))).ToArray());

    // entries: what each winner may take (the client's entry totals)
    public HandScript End((int Seat, long Stack)[] ends, params (int Seat, long Total)[] entries) =>
        Add(GetString606(), GetString628(), ends.Select(e => D(GetString579(), e.Seat, GetString629(), e.Stack)).ToArray(),
            GC(), entries.Select(e => D(fd(), e.Seat, HB(), e.Total)).ToArray());

    public List<EntityBase> Run(HandParser parser) =>
        messages.SelectMany(m => parser.ProcessMessage(m.Type, JsonSerializer.SerializeToElement(m.Payload))).ToList();

    /// <summary>
    /// The lines the helper streams for table `table`: the table's opening carries its ordinal, every
    /// other message is confirmed with it. The times run ahead of the wall clock, so only these lines
    /// move the sequencer's clock.
    /// </summary>
    public IEnumerable<string> Lines(int table)
    {
        long time = 4_000_000_000_000;
        foreach (var (type, payload) in messages)
        {
            time++;
            if (type == GetString593())
            {
                yield return Json(GetString577(), time, GetString536(), GetString698(), GetString572(), table, GetString571(), payload);
                continue;
            }
            yield return Json(GetString577(), time, GetString328(), type, GetString571(), payload, GetString696(), "c");
            yield return Json(GetString577(), time, GetString536(), GetString695(), GetString572(), table, GetString696(), "c", GetString697(), type);
        }
    }

    internal static string Json(params object[] pairs) => JsonSerializer.Serialize(D(pairs));

    internal static Card[] Cards(params int[] ids) => ids.Select(id => HandParser.ToCard(id)!.Value).ToArray();
}
