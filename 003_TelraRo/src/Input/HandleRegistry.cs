using System.Collections.Generic;

namespace Input;

internal static class HandleRegistry
{
        public static void ClearRegistry() => handlesByTable.Clear();

        private static readonly Dictionary<string, nint> handlesByTable = new();

        /// <summary>
        /// Compares strings as numbers when both parse as long, so "9" sorts before "10"; otherwise
        /// it falls back to ordinal order.
        /// </summary>
        private sealed class NumericStringComparer : IComparer<string>
        { public static readonly NumericStringComparer Instance = new(); public int Compare(string x, string y) => long.TryParse(x, out var left) && long.TryParse(y, out var right) ? left.CompareTo(right) : string.CompareOrdinal(x, y); }
}
