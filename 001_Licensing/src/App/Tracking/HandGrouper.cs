/*
 * Groups seats by joining any two whose names or stack labels match, then among tables that land
 * in one group and share a title once a trailing ~number is stripped, keeps one table and returns
 * the other titles. FindRoot and CollectShownNames take the output of BuildGroups, and a seat
 * found in no group serves as its own key. MoneyFormatter turns amounts into short text such as
 * $12.5, $2,530 or $1.2M. HandGroup and HandRecord are value-equality data holders whose setters
 * change their hash codes.
 */
using System.Runtime.CompilerServices;
using System.Text;
using Licensing;
using Localization;

namespace App.Tracking;

public static class HandGrouper {
	/// <summary>
	/// Orders seats by SeatNumber, then gives each one a label and a name. The label comes from
	/// labelOf(stack), or is null when the stack is zero or the label is blank. The name comes from
	/// GetPlayerName, falling back to knownHeroOf(label) when that is blank. Two seats join when
	/// both names are non-null and equal ignoring case, or both labels are; a null never matches.
	/// Joins chain: seat 1 named Ann, seat 2 named ann with label A, and seat 5 with label a and no
	/// name from either source end up in one group.
	/// </summary>
	public static IReadOnlyList<HandGroup> BuildGroups(IEnumerable<SeatInfo> seats, Func<int, string> labelOf, Func<string, string?> knownHeroOf) {
		var ordered = seats.OrderBy(s => s.SeatNumber).ToList();
		var labels = ordered.Select(s => s.GetStack() == 0 ? null : NullIfBlank(labelOf(s.GetStack()))).ToList();
		var names = ordered.Select((s, i) => NullIfBlank(s.GetPlayerName()) ?? (labels[i] is string label ? NullIfBlank(knownHeroOf(label)) : null)).ToList();
		// parent[i] is seat i's link in a disjoint-set forest, and each seat starts as its own
		// root.
		var parent = ordered.Select((s, i) => i).ToArray();

		// Walks links to the root, pointing each visited index at its grandparent on the way, so
		// later lookups take fewer steps; reading therefore also rewrites parent.
		int FindRootIndex(int u) {
			int v;
			for (; parent[u] != u; u = v)
				parent[u] = v = parent[parent[u]];

			return u;
		}

		for (var x = 0; x < ordered.Count; x++)
		{
			// Every pair is compared once, so cost grows with the square of the seat count.
			for (var y = x + 1; y < ordered.Count; y++) {
				// If both seats already share a root, this sets that root to itself and changes
				// nothing. The new root is x's root, which need not be the lowest index: after
				// pairs (0,2) and then (1,2) the root is 1.
				if ((names[x] != null && string.Equals(names[x], names[y], StringComparison.OrdinalIgnoreCase))
					|| (labels[x] != null && string.Equals(labels[x], labels[y], StringComparison.OrdinalIgnoreCase)))
					parent[FindRootIndex(y)] = FindRootIndex(x);
			}
		}

		// Range ascends and GroupBy keeps first-seen order, so each group's hands stay in seat
		// order. The key is the root seat's SeatNumber, the label is the group's first non-null
		// label, and groups are sorted by key; empty input gives an empty list.
		return Enumerable.Range(0, ordered.Count).GroupBy(FindRootIndex).Select(g => new HandGroup(
			ordered[g.Key].SeatNumber,
			g.Select(i => ordered[i]).ToList(),
			g.Select(i => labels[i]).FirstOrDefault(s => s is not null))).OrderBy(g => g.GetKey()).ToList();
	}

	/// <summary>
	/// Key of the group that holds the supplied seat.
	/// Falls back to the supplied seat when no group holds it.
	/// </summary>
	public static int FindRoot(IReadOnlyList<HandGroup> groups, int seat) => groups.FirstOrDefault(g => g.GetHands().Any(h => h.SeatNumber == seat))?.GetKey() ?? seat;

	/// <summary>
	/// Tables share a bucket when keyOf maps them into the same group and their titles match after
	/// StripSuffix, with an ordinal, case-sensitive comparison. Each bucket is ordered by
	/// GetEnabled, Running, presence in shown and GetCreatedAt, each descending, then by title
	/// ascending. The first table is kept and every other title is returned. For Player and
	/// Player~2 in one group, both enabled and only Player~2 running, the result is {Player}. A
	/// null shown ranks all tables alike on that key.
	/// </summary>
	public static HashSet<string> CollectShownNames(IEnumerable<TableSettings> tables, IReadOnlyList<HandGroup> groups, Func<TableSettings, int> keyOf, IReadOnlySet<string>? shown = null) {
		var names = new HashSet<string>();

		foreach (var group in tables.GroupBy(t => (FindRoot(groups, keyOf(t)), StripSuffix(t.Title))))
			foreach (var table in group.OrderByDescending(t => t.GetEnabled()).ThenByDescending(t => t.Running)
				.ThenByDescending(t => shown?.Contains(t.Title) ?? false)
				.ThenByDescending(t => t.GetCreatedAt())
				.ThenBy(t => t.Title, StringComparer.Ordinal)
				.ToList()
				.Skip(1))
				names.Add(table.Title);

		return names;
	}

	/// <summary>"Player~2" -> "Player"; anything unsuffixed returns unchanged.</summary>
	public static string StripSuffix(string name) {
		// A suffix counts only when the text after the last tilde parses as an int. So a~b~3 gives
		// a~b and A~-1 gives A. A~ and A~x come back unchanged, as does a number too large for
		// int, because it fails the parse.
		var i = name.LastIndexOf('~');
		if (i < 0 || !int.TryParse(name.AsSpan(i + 1), out _))
			return name;

		return name[..i];
	}

	/// <summary>
	/// Trims the values it keeps, so " Ann " and "Ann" compare equal in BuildGroups.
	/// </summary>
	private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

	/// <summary>
	/// Equality covers key, hands and label. Hands compare by the list's own Equals, which for the
	/// lists BuildGroups creates is reference identity, so separately built lists with the same
	/// seats differ.
	/// </summary>
	public sealed class HandGroup : IEquatable<HandGroup> {
		private int key;
		private IReadOnlyList<SeatInfo> hands;
		private readonly string? label;

		public HandGroup(int key, IReadOnlyList<SeatInfo> hands, string? Label) {
			this.key = key;
			this.hands = hands;
			label = Label;
		}

		/// <summary>
		/// Used by Clone; the copy shares the original's hands list.
		/// </summary>
		private HandGroup(HandGroup original) {
			key = original.key;
			hands = original.hands;
			label = original.label;
		}

		/// <summary>
		/// Equals requires both sides to report the same type; the class is sealed, so this is
		/// always HandGroup.
		/// </summary>
		private Type EqualityContract => typeof(HandGroup);

		public int GetKey() => key;

		/// <summary>
		/// Key, hands and label feed GetHashCode, so changing a group while it sits in a hash-based
		/// collection makes it unfindable there.
		/// </summary>
		public void SetKey(int value) => key = value;

		public IReadOnlyList<SeatInfo> GetHands() => hands;

		public void SetHands(IReadOnlyList<SeatInfo> value) => hands = value;

		public string? Label {
			get => label;
			init => label = value;
		}

		public override string ToString() {
			var builder = new StringBuilder();
			builder.Append(StringTable.JL());
			builder.Append(StringTable.GetString19());
			// PrintMembers always returns true, so a space always precedes the closing brace.
			if (PrintMembers(builder))
				builder.Append(' ');
			builder.Append('}');
			return builder.ToString();
		}

		private bool PrintMembers(StringBuilder builder) {
			// Throws InsufficientExecutionStackException rather than overflowing the stack if
			// printing members recurses too deeply.
			RuntimeHelpers.EnsureSufficientExecutionStack();
			builder.Append(StringTable.hu());
			builder.Append(GetKey().ToString());
			builder.Append(StringTable.Jl());
			// Append(object) writes the list's ToString result, not its elements.
			builder.Append(GetHands());
			builder.Append(StringTable.JM());
			builder.Append(Label);
			return true;
		}

		public static bool operator !=(HandGroup? left, HandGroup? right) => !(left == right);

		public static bool operator ==(HandGroup? left, HandGroup? right) => ReferenceEquals(left, right) || left is not null && left.Equals(right);

		public override int GetHashCode() {
			// Folds in each field's hash by multiply-and-add; overflow wraps silently in the
			// default unchecked context.
			const int factor = -1521134295;
			var hash = EqualityComparer<Type>.Default.GetHashCode(EqualityContract);
			hash = hash * factor + EqualityComparer<int>.Default.GetHashCode(key);
			hash = hash * factor + EqualityComparer<IReadOnlyList<SeatInfo>?>.Default.GetHashCode(hands!);
			hash = hash * factor + EqualityComparer<string?>.Default.GetHashCode(label!);
			return hash;
		}

		public override bool Equals(object? obj) => Equals(obj as HandGroup);

		public bool Equals(HandGroup? other) =>
			ReferenceEquals(this, other) || other is not null && EqualityContract == other.EqualityContract
				&& EqualityComparer<int>.Default.Equals(key, other.key)
				&& EqualityComparer<IReadOnlyList<SeatInfo>?>.Default.Equals(hands, other.hands)
				&& EqualityComparer<string?>.Default.Equals(label, other.label);

		public HandGroup Clone() => new(this);

		public void Deconstruct(out int key, out IReadOnlyList<SeatInfo> hands, out string? Label) {
			key = GetKey();
			hands = GetHands();
			Label = this.Label;
		}
	}
}

/// <summary>
/// Amounts round with Math.Round's default banker's rounding, so 0.005 rounds to 0.00 while 0.015
/// rounds to 0.02.
/// </summary>
public static class MoneyFormatter {
	/// <summary>
	/// Keeps '.' as the decimal point and ',' as the group separator whatever the thread culture.
	/// </summary>
	private static readonly System.Globalization.CultureInfo invariant = System.Globalization.CultureInfo.InvariantCulture;

	/// <summary>
	/// The currency prefix Format puts before every amount.
	/// </summary>
	public static volatile string currencySymbol = "$";

	/// <summary>
	/// True when the amount rounds to 0.00, the same test FormatSigned uses for its zero case.
	/// </summary>
	public static bool IsZero(decimal amount) => Math.Round(Math.Abs(amount), 2) == decimal.Zero;

	public static string Format(decimal amount) => FormatSigned(amount, currencySymbol);

	/// <summary>
	/// Picks a tier by rounded magnitude: under 1000 prints cents with trailing zeros dropped
	/// (12.50 gives 12.5), up to 9,999 prints whole units, and anything larger goes to FormatLarge.
	/// The sign goes before the symbol, so -1500 gives -$1.5k.
	/// </summary>
	public static string FormatSigned(decimal amount, string symbol) {
		var num = Math.Abs(amount);
		// Values that round to zero print without a minus sign, so -0.004 gives $0.
		if (Math.Round(num, 2) == decimal.Zero)
			return symbol + "0";

		string text;
		// Rounding to cents first pushes 999.996 into the next tier, where it prints as 1k. In
		// that tier, multiples of 100 shrink to thousands (2500 gives 2.5k, 3000 gives 3k) and
		// other values keep digit grouping (2530 gives 2,530).
		if (Math.Round(num, 2) < 1000m) {
			text = Math.Round(num, 2).ToString("0.##", invariant);
			if (text.EndsWith(".00"))
				text = text[..^3];
		}
		else if (Math.Round(num) < 10_000m)
			text = (Math.Round(num) % 100m == decimal.Zero)
				? (Math.Round(num) / 1000m).ToString("0.#", invariant) + "k"
				: Math.Round(num).ToString("N0", invariant);
		else
			text = FormatLarge(num);

		return (amount < decimal.Zero ? "-" : "") + symbol + text;
	}

	private static string FormatLarge(decimal amount) {
		// Rounds to tenths of a thousand and switches to millions once that reaches 1000. So
		// 12,345 gives 12.3k and 1,234,567 gives 1.2M, while 999,960 rounds to 1000.0 and prints
		// as 1M.
		var num = Math.Round(amount / 1000m, 1);
		return (num < 1000m) ? num.ToString("0.#", invariant) + "k" : Math.Round(amount / 1000000m, 1).ToString("0.#", invariant) + "M";
	}
}

/// <summary>
/// One played hand.
/// </summary>
public sealed class HandRecord : IEquatable<HandRecord> {
	/// <summary>
	/// Every field takes part in Equals and GetHashCode, including those that have setters.
	/// </summary>
	private DateTime playedAt;
	private readonly string table;
	private readonly string game;
	private readonly string stakes;
	/// <summary>
	/// Compared by the list's own Equals, not card by card.
	/// </summary>
	private readonly IReadOnlyList<Card> heroCards;
	private decimal? ante;
	private decimal amountWon;
	private string? seatLabel;
	private string? lineNumber;
	private string? hash;
	private HandRecordSummary? summary;
	private string? comment;

	/// <summary>
	/// Stores each argument as given, without checks.
	/// </summary>
	public HandRecord(
		DateTime PlayedAt,
		string Table,
		string Game,
		string Stakes,
		IReadOnlyList<Card> HeroCards,
		decimal? Ante,
		decimal AmountWon,
		string? SeatLabel = null,
		string? LineNumber = null,
		string? Hash = null,
		HandRecordSummary? Summary = null,
		string? Comment = null) {
		playedAt = PlayedAt;
		table = Table;
		game = Game;
		stakes = Stakes;
		heroCards = HeroCards;
		ante = Ante;
		amountWon = AmountWon;
		seatLabel = SeatLabel;
		lineNumber = LineNumber;
		hash = Hash;
		summary = Summary;
		comment = Comment;
	}

	/// <summary>
	/// Used by Clone; the card list and summary are shared, not copied.
	/// </summary>
	private HandRecord(HandRecord original) {
		playedAt = original.playedAt;
		table = original.table;
		game = original.game;
		stakes = original.stakes;
		heroCards = original.heroCards;
		ante = original.ante;
		amountWon = original.amountWon;
		seatLabel = original.seatLabel;
		lineNumber = original.lineNumber;
		hash = original.hash;
		summary = original.summary;
		comment = original.comment;
	}

	private Type EqualityContract => typeof(HandRecord);

	public DateTime GetPlayedAt() => playedAt;

	public void SetPlayedAt(DateTime value) => playedAt = value;

	public string Table {
		get => table;
		init => table = value;
	}

	public string Game {
		get => game;
		init => game = value;
	}

	public string Stakes {
		get => stakes;
		init => stakes = value;
	}

	public IReadOnlyList<Card> HeroCards {
		get => heroCards;
		init => heroCards = value;
	}

	public decimal? GetAnte() => ante;

	public void SetAnte(decimal? value) => ante = value;

	public decimal GetAmountWon() => amountWon;

	public void SetAmountWon(decimal value) => amountWon = value;

	public string? GetSeatLabel() => seatLabel;

	public void SetSeatLabel(string? value) => seatLabel = value;

	public string? GetLineNumber() => lineNumber;

	public void SetLineNumber(string? value) => lineNumber = value;

	public string? GetHash() => hash;

	public void SetHash(string? value) => hash = value;

	public HandRecordSummary? GetSummary() => summary;

	public void SetSummary(HandRecordSummary? value) => summary = value;

	public string? GetComment() => comment;

	public void SetComment(string? value) => comment = value;

	/// <summary>
	/// Only null counts as no comment; an empty string is a comment.
	/// </summary>
	public bool HasNoComment() => GetComment() == null;

	public override string ToString() {
		var builder = new StringBuilder();
		builder.Append(StringTable.Fj());
		builder.Append(StringTable.GetString19());
		if (PrintMembers(builder))
			builder.Append(' ');
		builder.Append('}');
		return builder.ToString();
	}

	private bool PrintMembers(StringBuilder builder) {
		RuntimeHelpers.EnsureSufficientExecutionStack();
		builder.Append(StringTable.em());
		builder.Append(GetPlayedAt().ToString());
		builder.Append(StringTable.FK());
		builder.Append(Table);
		builder.Append(StringTable.Fk());
		builder.Append(Game);
		builder.Append(StringTable.FL());
		builder.Append(Stakes);
		builder.Append(StringTable.Fl());
		builder.Append(HeroCards);
		builder.Append(StringTable.FM());
		// A null ante appends an empty string.
		builder.Append(GetAnte().ToString());
		builder.Append(StringTable.Fm());
		builder.Append(GetAmountWon().ToString());
		builder.Append(StringTable.FN());
		builder.Append(GetSeatLabel());
		builder.Append(StringTable.Fn());
		builder.Append(GetLineNumber());
		builder.Append(StringTable.FO());
		builder.Append(GetHash());
		builder.Append(StringTable.Fo());
		builder.Append(GetSummary());
		builder.Append(StringTable.GetString367());
		builder.Append(GetComment());
		builder.Append(StringTable.FP());
		// Printed, but derived from comment, so it plays no separate part in equality.
		builder.Append(HasNoComment().ToString());
		return true;
	}

	public static bool operator !=(HandRecord? left, HandRecord? right) => !(left == right);

	public static bool operator ==(HandRecord? left, HandRecord? right) => ReferenceEquals(left, right) || left is not null && left.Equals(right);

	public override int GetHashCode() {
		const int factor = -1521134295;
		var result = EqualityComparer<Type>.Default.GetHashCode(EqualityContract);
		result = result * factor + EqualityComparer<DateTime>.Default.GetHashCode(playedAt);
		result = result * factor + EqualityComparer<string?>.Default.GetHashCode(table!);
		result = result * factor + EqualityComparer<string?>.Default.GetHashCode(game!);
		result = result * factor + EqualityComparer<string?>.Default.GetHashCode(stakes!);
		result = result * factor + EqualityComparer<IReadOnlyList<Card>?>.Default.GetHashCode(heroCards!);
		result = result * factor + EqualityComparer<decimal?>.Default.GetHashCode(ante!);
		result = result * factor + EqualityComparer<decimal>.Default.GetHashCode(amountWon);
		result = result * factor + EqualityComparer<string?>.Default.GetHashCode(seatLabel!);
		result = result * factor + EqualityComparer<string?>.Default.GetHashCode(lineNumber!);
		result = result * factor + EqualityComparer<string?>.Default.GetHashCode(hash!);
		result = result * factor + EqualityComparer<HandRecordSummary?>.Default.GetHashCode(summary!);
		result = result * factor + EqualityComparer<string?>.Default.GetHashCode(comment!);
		return result;
	}

	public override bool Equals(object? obj) => Equals(obj as HandRecord);

	/// <summary>
	/// DateTime equality compares ticks only, so the same ticks stored with different Kind values
	/// still match.
	/// </summary>
	public bool Equals(HandRecord? other) =>
		ReferenceEquals(this, other) || other is not null && EqualityContract == other.EqualityContract
			&& EqualityComparer<DateTime>.Default.Equals(playedAt, other.playedAt)
			&& EqualityComparer<string?>.Default.Equals(table, other.table)
			&& EqualityComparer<string?>.Default.Equals(game, other.game)
			&& EqualityComparer<string?>.Default.Equals(stakes, other.stakes)
			&& EqualityComparer<IReadOnlyList<Card>?>.Default.Equals(heroCards, other.heroCards)
			&& EqualityComparer<decimal?>.Default.Equals(ante, other.ante)
			&& EqualityComparer<decimal>.Default.Equals(amountWon, other.amountWon)
			&& EqualityComparer<string?>.Default.Equals(seatLabel, other.seatLabel)
			&& EqualityComparer<string?>.Default.Equals(lineNumber, other.lineNumber)
			&& EqualityComparer<string?>.Default.Equals(hash, other.hash)
			&& EqualityComparer<HandRecordSummary?>.Default.Equals(summary, other.summary)
			&& EqualityComparer<string?>.Default.Equals(comment, other.comment);

	public HandRecord Clone() => new(this);

	/// <summary>
	/// The out parameters follow the constructor's order, so deconstructed values can be passed
	/// straight back to it.
	/// </summary>
	public void Deconstruct(
		out DateTime PlayedAt,
		out string Table,
		out string Game,
		out string Stakes,
		out IReadOnlyList<Card> HeroCards,
		out decimal? Ante,
		out decimal AmountWon,
		out string? SeatLabel,
		out string? LineNumber,
		out string? Hash,
		out HandRecordSummary? Summary,
		out string? Comment) {
		PlayedAt = GetPlayedAt();
		Table = this.Table;
		Game = this.Game;
		Stakes = this.Stakes;
		HeroCards = this.HeroCards;
		Ante = GetAnte();
		AmountWon = GetAmountWon();
		SeatLabel = GetSeatLabel();
		LineNumber = GetLineNumber();
		Hash = GetHash();
		Summary = GetSummary();
		Comment = GetComment();
	}
}
