/*
 * Keeps at most 500 recent hand records, newest first, with every read and write of the list under
 * one lock, and notifies subscribers after each record. Subscribers are added and removed without
 * that lock.
 */
namespace App.Tracking;

// Bounded history of recent hands, newest first. On overflow the oldest entries drop.
public sealed class RecentHistory {
  public const int MaxEntries = 500;

  private readonly LinkedList<HandRecord> entries = new();
  private readonly object sync = new();
  private Action<HandRecord> itemAdded;

  public void AddItemAddedHandler(Action<HandRecord> value) {
    Action<HandRecord> current = itemAdded;
    Action<HandRecord> expected;
    do {
      expected = current;
      Action<HandRecord> combined = (Action<HandRecord>)Delegate.Combine(expected, value);
      // If another thread changed itemAdded since it was read, CompareExchange returns that newer
      // value instead of expected, and the loop retries the combine with it.
      current = Interlocked.CompareExchange(ref itemAdded, combined, expected);
    } while (current != expected);
  }

  public void RemoveItemAddedHandler(Action<HandRecord> value) {
    Action<HandRecord> current = itemAdded;
    Action<HandRecord> expected;
    do {
      expected = current;
      Action<HandRecord> combined = (Action<HandRecord>)Delegate.Remove(expected, value);
      current = Interlocked.CompareExchange(ref itemAdded, combined, expected);
    } while (current != expected);
  }

  public void Record(HandRecord record) {
    lock (sync) {
      entries.AddFirst(record);
      while (entries.Count > MaxEntries) entries.RemoveLast();
    }
    // Called after the lock is released, so a slow handler does not hold up other threads that
    // record or read.
    itemAdded?.Invoke(record);
  }

  /// <summary>
  /// Returns a copy, so later Record calls do not change a list already handed out.
  /// </summary>
  public IReadOnlyList<HandRecord> Snapshot() { lock (sync) return entries.ToList(); }
  public int GetCount() { lock (sync) return entries.Count; }
}
