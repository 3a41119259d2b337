namespace Licensing;

public static class IndexSearch
{
    /// <summary>
    /// Distinct from -1, which means no index was found.
    /// </summary>
    public const int NoIndex = -2;

    /// <summary>
    /// Index of the last value, skipping <paramref name="skipIndex"/>, before the first one above <paramref name="limit"/>;
    /// -1 when there is none. Returns <see cref="NoIndex"/> when every value ahead of <paramref name="skipIndex"/> is within the limit.
    /// </summary>
    public static int FindNearestBelow(IReadOnlyList<int> values, int skipIndex, int limit)
    {
        // A negative skip index skips this check; a skip index of 0 leaves the loop empty and
        // always returns NoIndex.
        if (skipIndex >= 0)
        {
            bool allWithin = true;
            for (int i = 0; i < skipIndex && allWithin; i++)
            {
                allWithin = values[i] <= limit;
            }
            if (allWithin)
            {
                return NoIndex;
            }
        }

        int result = -1;
        for (int i = 0; i < values.Count; i++)
        {
            // The skipped index is neither recorded nor checked against the limit.
            if (i == skipIndex)
            {
                continue;
            }
            // Values after the first one above the limit are never considered.
            if (values[i] > limit)
            {
                break;
            }
            result = i;
        }
        return result;
    }
}
