using System.Collections.Generic;
using System.Linq;
using TelraRo.App.Overlay;

namespace Input;

internal static class HandleRegistry
{
        public static void ClearRegistry() => handlesByTable.Clear();

        private static readonly Dictionary<string, nint> handlesByTable = new();

        /// <summary>
        /// The game window of <paramref name="table"/>, found by its title. A handle found before is
        /// kept while its window lives. Tables that share a title share its windows: in key order,
        /// each takes the lowest window no other table holds. Item2 is the reason when none is found.
        /// </summary>
        public static (nint Handle, string? Error) FindTableWindow(EngineTable table, IEnumerable<EngineTable> tables)
        {
            string key = table.Key();
            if (handlesByTable.TryGetValue(key, out nint known) && WindowActivator.IsWindow(known))
                return (known, null);
            handlesByTable.Remove(key);

            (List<nint> windows, string? error) = WindowActivator.FindWindowHandles(table.Name);
            HashSet<nint> taken = handlesByTable.Values.Where(WindowActivator.IsWindow).ToHashSet();
            List<nint> free = windows.Where(w => !taken.Contains(w)).ToList();
            // Only same-title tables still without a window compete for the free ones.
            List<string> waiting = tables.Where(t => t.Name == table.Name && !handlesByTable.ContainsKey(t.Key()))
                .Select(t => t.Key()).Append(key).Distinct().OrderBy(k => k, NumericStringComparer.Instance).ToList();
            int index = waiting.IndexOf(key);
            if (index >= free.Count)
                return (nint.Zero, error);
            handlesByTable[key] = free[index];
            return (free[index], null);
        }

        /// <summary>
        /// Compares strings as numbers when both parse as long, so "9" sorts before "10"; otherwise
        /// it falls back to ordinal order.
        /// </summary>
        private sealed class NumericStringComparer : IComparer<string>
        { public static readonly NumericStringComparer Instance = new(); public int Compare(string x, string y) => long.TryParse(x, out var left) && long.TryParse(y, out var right) ? left.CompareTo(right) : string.CompareOrdinal(x, y); }
}
