/*
 * Holds ordinal-compared strings up to capacity, evicting the oldest-added one on overflow; TryAdd
 * returns false for a duplicate, which keeps its original age.
 */
namespace App.Tracking;

internal sealed class BoundedStringSet {
	private readonly int capacity;
	private readonly HashSet<string> items = new(StringComparer.Ordinal);
	private readonly Queue<string> order = new();

	public BoundedStringSet(int capacity) => this.capacity = capacity;

	public bool Contains(string value) => items.Contains(value);

	public bool TryAdd(string value) {
		if (!items.Add(value)) return false;
		order.Enqueue(value);
		if (order.Count > capacity)
			_ = items.Remove(order.Dequeue());

		return true;
	}
}
