/*
 * Buffers tracked messages parsed from JSON and releases them in order once each has an ordinal.
 * Timing comes from a clock that only moves forward, fed by message times or by AdvanceClock.
 * Ingest either appends a pending entry or gives an ordinal to the newest matching pending entry,
 * and both Ingest and AdvanceClock then call Release. Release walks the queue from the front: it
 * emits entries that have ordinals, drops over-age or duplicate ones through Expire, sets aside
 * entries that have waited past the hold window, and stops at the first younger entry without an
 * ordinal. Sequence and Counts tally the dropped entries.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace App.Tracking;

public sealed partial class MessageSequencer
{
    /// <summary>
    /// Pending entries in arrival order, except that Release puts held entries back at the front.
    /// </summary>
    private readonly List<PendingEntry> pending = new List<PendingEntry>();
    /// <summary>
    /// Number of entries dropped by Expire, per key. Counts returns this same dictionary, so
    /// callers see, and can change, the live tallies.
    /// </summary>
    private readonly Dictionary<string, int> counts = new Dictionary<string, int>();
    private readonly long maxAge;
    /// <summary>
    /// Ordinal of the last entry Release emitted. Entries whose key is in inheritOrdinalKeys copy
    /// it instead of waiting for an assignment.
    /// </summary>
    private int? lastOrdinal;
    /// <summary>
    /// Latest time seen. It is only raised through Math.Max, so an older time leaves it unchanged,
    /// and every new entry is stamped with it.
    /// </summary>
    private long clock;
    private readonly long holdWindow;

    /// <summary>
    /// Total number of entries dropped by Expire, whether they were over-age or marked Ready.
    /// </summary>
    public int Sequence { get; private set; }

    public Dictionary<string, int> Counts
    {
      get { return this.counts; }
    }

    public MessageSequencer(long maxAge = 6000, long holdWindow = 1000)
    {
      this.maxAge = maxAge;
      // With the defaults, an entry without an ordinal that is 500 old blocks Release, one that is
      // 3000 old is held aside, and one that is 7000 old is dropped. Clamping keeps the blocking
      // range from exceeding the expiry age.
      this.holdWindow = Math.Min(holdWindow, maxAge);
    }

    /// <summary>
    /// Action names matching this pattern (a word, ".P_", a word, then a dot) are never queued by
    /// Ingest.
    /// </summary>
    [GeneratedRegex("^\\w+\\.P_\\w+\\.")]
    private static partial Regex ScopedNameRegex();

    /// <summary>
    /// JsonDocument.Parse throws on malformed JSON, so nothing is queued or released for such
    /// input. The time property is applied before any entry is created, so a new entry carries the
    /// message's own time when that time is the newest seen.
    /// </summary>
    public IReadOnlyList<SequencedMessage> Ingest(string json)
    {
      using (JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions()))
      {
        JsonElement root = document.RootElement;
        JsonElement timeElement;
        if (root.TryGetProperty(Localization.StringTable.GetString577(), out timeElement) && timeElement.ValueKind == JsonValueKind.Number)
          this.clock = Math.Max(this.clock, timeElement.GetInt64());
        JsonElement typeElement;
        // The type is null when the property is absent, and no special branch matches a null type.
        string type = root.TryGetProperty(Localization.StringTable.GetString536(), out typeElement) ? typeElement.GetString() : null;
        JsonElement element;
        if (type == Localization.StringTable.GetString695())
        {
          JsonElement channelElement;
          JsonElement nameElement;
          if (root.TryGetProperty(Localization.StringTable.GetString572(), out element) && element.ValueKind == JsonValueKind.Number && root.TryGetProperty(Localization.StringTable.GetString696(), out channelElement) && root.TryGetProperty(Localization.StringTable.GetString697(), out nameElement))
          {
            string channel = channelElement.GetString();
            string actionName = nameElement.GetString();
            // Searches from newest to oldest, so the ordinal goes to the most recent matching
            // entry that still lacks one. Older duplicates keep waiting, and only one entry is
            // updated per message.
            for (int index = this.pending.Count - 1; index >= 0; --index)
            {
              PendingEntry entry = this.pending[index];
              if (!entry.Ordinal.HasValue && entry.Channel == channel && entry.Key == actionName)
              {
                entry.Ordinal = new int?(element.GetInt32());
                // Dependents holds ordinals that were released while this entry was held. If the
                // new ordinal is among them, the entry is marked Ready and Release drops it
                // through Expire instead of emitting it again. If Dependents is null or lacks that
                // ordinal, the entry keeps the ordinal and is released normally.
                if (!entry.Dependents?.Contains(entry.Ordinal.Value) ?? true)
                  break;
                entry.Ready = true;
                break;
              }
            }
          }
        }
        else if (type == Localization.StringTable.GetString698())
        {
          if (root.TryGetProperty(Localization.StringTable.GetString572(), out element) && element.ValueKind == JsonValueKind.Number && root.TryGetProperty(Localization.StringTable.GetString571(), out JsonElement payloadElement) && payloadElement.ValueKind == JsonValueKind.Object)
          {
            // This entry arrives with its ordinal already set, so Release emits it on the next
            // pass unless an earlier entry blocks the scan.
            this.pending.Add(new PendingEntry() {
              Channel = Localization.StringTable.GetString26(),
              Key = Localization.StringTable.GetString593(),
              Timestamp = this.clock,
              Payload = payloadElement.Clone(),
              Ordinal = new int?(element.GetInt32())
            });
          }
        }
        else if (type == Localization.StringTable.GetString699())
        {
          if (root.TryGetProperty(Localization.StringTable.GetString572(), out element) && element.ValueKind == JsonValueKind.Number)
          {
            // Same as above, but with a default JsonElement (ValueKind Undefined) as the payload.
            this.pending.Add(new PendingEntry() {
              Channel = Localization.StringTable.GetString26(),
              Key = Localization.StringTable.GetString578(),
              Timestamp = this.clock,
              Payload = new JsonElement(),
              Ordinal = new int?(element.GetInt32())
            });
          }
        }
        else if (root.TryGetProperty(Localization.StringTable.GetString328(), out element))
        {
          string actionName = element.GetString();
          // The entry is queued only if the name is non-null, the flag property is absent or not
          // false, the name is neither ignored nor matched by ScopedNameRegex, the payload is an
          // object and a channel property exists.
          if (actionName != null && (!root.TryGetProperty(Localization.StringTable.GetString88(), out JsonElement _) || root.GetProperty(Localization.StringTable.GetString88()).ValueKind != JsonValueKind.False) && !MessageSequencer.ignoredKeys.Contains(actionName) && !MessageSequencer.ScopedNameRegex().IsMatch(actionName) && root.TryGetProperty(Localization.StringTable.GetString571(), out JsonElement _) && root.GetProperty(Localization.StringTable.GetString571()).ValueKind == JsonValueKind.Object && root.TryGetProperty(Localization.StringTable.GetString696(), out JsonElement _))
          {
            // Queued without an ordinal, so it waits for an assignment message. A null channel
            // value falls back to the default channel used by the ordinal-carrying entries.
            this.pending.Add(new PendingEntry() {
              Channel = root.GetProperty(Localization.StringTable.GetString696()).GetString() ?? Localization.StringTable.GetString26(),
              Key = actionName,
              Timestamp = this.clock,
              Payload = root.GetProperty(Localization.StringTable.GetString571()).Clone()
            });
          }
        }
        // Release runs after every message, including ones that queued nothing, because the clock
        // may have advanced.
        return this.Release();
      }
    }

    /// <summary>
    /// Lets callers expire or unblock waiting entries when no messages arrive. A time earlier than
    /// the clock only re-runs Release.
    /// </summary>
    public IReadOnlyList<SequencedMessage> AdvanceClock(long time)
    {
      this.clock = Math.Max(this.clock, time);
      return this.Release();
    }

    /// <summary>
    /// Counts a dropped entry. The caller removes it from pending through RemoveRange.
    /// </summary>
    private void Expire(MessageSequencer.PendingEntry entry)
    {
      this.Sequence++;
      this.Counts[entry.Key] = this.Counts.GetValueOrDefault<string, int>(entry.Key) + 1;
    }

    /// <summary>
    /// Example with the defaults: for a queue of [A, no ordinal, age 500; B, ordinal 4], the scan
    /// stops at A and returns nothing. Once A is 3000 old, A is held, B is released, 4 is added to
    /// A's Dependents, and pending becomes [A].
    /// </summary>
    private IReadOnlyList<SequencedMessage> Release()
    {
      if (this.pending.Count == 0)
        return Array.Empty<SequencedMessage>();
      List<SequencedMessage> released = null;
      List<PendingEntry> held = null;
      int i = 0;
      for (; i < this.pending.Count; ++i)
      {
        PendingEntry entry = this.pending[i];

        // Inheritance happens only before anything has been held in this pass. lastOrdinal may
        // still be null, in which case the entry keeps waiting.
        if (!entry.Ordinal.HasValue && held == null && inheritOrdinalKeys.Contains(entry.Key))
        {
          entry.Ordinal = lastOrdinal;
        }

        if (!entry.Ordinal.HasValue)
        {
          long age = this.clock - entry.Timestamp;
          if (age > this.maxAge)
          {
            this.Expire(entry);
          }
          else
          {
            // The scan stops here, so this entry and every later one stay queued in order, and i
            // counts only the entries already handled.
            if (age <= this.holdWindow)
              break;
            (held ?? (held = new List<PendingEntry>())).Add(entry);
          }
        }
        else if (entry.Ready)
        {
          this.Expire(entry);
        }
        else
        {
          if (held != null)
          {
            // Each held entry records that this ordinal went out ahead of it, which lets the
            // assignment branch of Ingest spot a duplicate.
            foreach (PendingEntry b in held)
              (b.Dependents ?? (b.Dependents = new HashSet<int>())).Add(entry.Ordinal.Value);
          }
          this.lastOrdinal = entry.Ordinal;
          (released ?? (released = new List<SequencedMessage>())).Add(new SequencedMessage(entry.Key, entry.Ordinal, entry.Payload));
        }
      }
      // Entries 0 to i-1 were released, expired or held. The held ones go back to the front in
      // their original order, ahead of any entries left unscanned.
      if (i > 0)
      {
        this.pending.RemoveRange(0, i);
        if (held != null)
          this.pending.InsertRange(0, held);
      }
      return (IReadOnlyList<SequencedMessage>) released ?? Array.Empty<SequencedMessage>();
    }

    /// <summary>
    /// Keys whose entries take lastOrdinal in Release instead of waiting for an assignment message.
    /// </summary>
    private static readonly HashSet<string> inheritOrdinalKeys = new HashSet<string>() {
      Localization.StringTable.GetString604()
    };
    /// <summary>
    /// Action names that Ingest never queues.
    /// </summary>
    private static readonly HashSet<string> ignoredKeys = new HashSet<string>() {
      Localization.StringTable.GetString610(),
      Localization.StringTable.GetString700(),
      Localization.StringTable.GetString701(),
      Localization.StringTable.GetString702(),
      Localization.StringTable.GetString703(),
      Localization.StringTable.GetString704(),
      Localization.StringTable.GetString705(),
      Localization.StringTable.GetString706(),
      Localization.StringTable.GetString707(),
      Localization.StringTable.GetString708(),
      Localization.StringTable.GetString709(),
      Localization.StringTable.GetString710()
    };
    /// <summary>
    /// One queued message. Ordinal, Dependents and Ready change as assignment messages arrive and
    /// Release runs.
    /// </summary>
    private sealed class PendingEntry
    {
      public required string Channel { get; init; }

      public required string Key { get; init; }

      public required long Timestamp { get; init; }

      public required JsonElement Payload { get; init; }

      public int? Ordinal { get; set; }

      public HashSet<int> Dependents { get; set; }

      public bool Ready { get; set; }
    }
  }
