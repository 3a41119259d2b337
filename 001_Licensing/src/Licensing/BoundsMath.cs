/*
 * Geometric tests over Bounds: edge alignment, proximity, containment and overlap. Most of them
 * compute a per-axis overlap as the smaller far edge minus the larger near edge, where a negative
 * value is the size of the gap between the two rectangles. The alignment and tolerance tests
 * reject any rectangle with zero or negative width or height before measuring. The list helpers
 * run a pairwise test against each element in order and stop at the first match, returning false
 * for an empty list. FindLastMarked applies the same early-stop scan to Toggles.
 */
namespace Licensing;

public static class BoundsMath
{
    /// <summary>
    /// Default gap or overlap, in edge units, within which two edges still count as touching.
    /// </summary>
    public const int DefaultTolerance = 12;
    /// <summary>
    /// Cap on the cross-axis overlap AreNearlyAligned demands; small rectangles need only half
    /// their smallest side.
    /// </summary>
    public const int MinOverlap = 24;

    /// <summary>
    /// True when two non-empty bounds share an edge within <paramref name="tolerance"/> and overlap enough along the other axis.
    /// </summary>
    public static bool AreNearlyAligned(Bounds first, Bounds second, int tolerance = DefaultTolerance)
    {
        if (first.GetWidth() <= 0 || first.GetHeight() <= 0 || second.GetWidth() <= 0 || second.GetHeight() <= 0)
        {
            return false;
        }

        // Example: first spans 0..100 and second 105..200, so overlapX = 100 - 105 = -5, a 5-unit
        // gap.
        int overlapX = Math.Min(first.GetRight(), second.GetRight()) - Math.Max(first.GetLeft(), second.GetLeft());
        int overlapY = Math.Min(first.GetBottom(), second.GetBottom()) - Math.Max(first.GetTop(), second.GetTop());
        // Example: sizes 100x30 and 40x60 give smallest side 30, half is 15, and min(24, 15) = 15
        // is required.
        int required = Math.Min(MinOverlap,
            Math.Min(Math.Min(first.GetWidth(), second.GetWidth()), Math.Min(first.GetHeight(), second.GetHeight())) / 2);
        // With overlapX -5 and overlapY 30 against tolerance 12 and required 15, the vertical
        // edges touch and this is true.
        bool touchingX = Math.Abs(overlapX) <= tolerance && overlapY >= required;
        bool touchingY = Math.Abs(overlapY) <= tolerance && overlapX >= required;
        return touchingX | touchingY;
    }

    /// <summary>
    /// True when two non-empty bounds are at most <paramref name="tolerance"/> apart and overlap by no more than it on the smaller axis.
    /// </summary>
    public static bool IsWithinTolerance(Bounds first, Bounds second, int tolerance = DefaultTolerance)
    {
        if (first.GetWidth() <= 0 || first.GetHeight() <= 0 || second.GetWidth() <= 0 || second.GetHeight() <= 0)
        {
            return false;
        }

        int overlapX = Math.Min(first.GetRight(), second.GetRight()) - Math.Max(first.GetLeft(), second.GetLeft());
        int overlapY = Math.Min(first.GetBottom(), second.GetBottom()) - Math.Max(first.GetTop(), second.GetTop());
        // Both axes must be within tolerance of touching, and at least one must overlap by no more
        // than tolerance, so rectangles that overlap deeply on both axes fail.
        return overlapX >= -tolerance && overlapY >= -tolerance && Math.Min(overlapX, overlapY) <= tolerance;
    }

    public static bool AnyNearlyAligned(Bounds bounds, IReadOnlyList<Bounds> others, int tolerance = DefaultTolerance)
    {
        for (int i = 0; i < others.Count; i++)
        {
            if (AreNearlyAligned(bounds, others[i], tolerance))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The margin shrinks the outer rectangle on every side; a negative margin enlarges it.
    /// </summary>
    public static bool ContainsWithMargin(Bounds outer, Bounds inner, int margin)
    {
        return inner.GetLeft() >= outer.GetLeft() + margin
            && inner.GetTop() >= outer.GetTop() + margin
            && inner.GetRight() <= outer.GetRight() - margin
            && inner.GetBottom() <= outer.GetBottom() - margin;
    }

    /// <summary>
    /// True when <paramref name="other"/> is at most a quarter larger than <paramref name="reference"/> on each axis
    /// and covers at least 90% of its area.
    /// </summary>
    public static bool IsMostlyOverlapping(Bounds reference, Bounds other)
    {
        if (reference.GetWidth() <= 0 || reference.GetHeight() <= 0)
        {
            return false;
        }
        // Products are taken in long to avoid int overflow; with reference width 100, other width
        // 125 passes (500 > 500 is false) and 126 fails (504 > 500).
        if (other.GetWidth() * 4L > reference.GetWidth() * 5L || other.GetHeight() * 4L > reference.GetHeight() * 5L)
        {
            return false;
        }

        long overlapX = Math.Min(reference.GetRight(), other.GetRight()) - Math.Max(reference.GetLeft(), other.GetLeft());
        long overlapY = Math.Min(reference.GetBottom(), other.GetBottom()) - Math.Max(reference.GetTop(), other.GetTop());
        // Example: reference 100x100 needs overlap area of at least 9000, so 95x95 (9025) passes
        // and 94x95 (8930) fails.
        return overlapX > 0L && overlapY > 0L
            && overlapX * overlapY * 10L >= (long)reference.GetWidth() * reference.GetHeight() * 9L;
    }

    public static bool OverlapsAny(Bounds bounds, IReadOnlyList<Bounds> others)
    {
        for (int i = 0; i < others.Count; i++)
        {
            // The list element is the reference here, so it is bounds that must be at most a
            // quarter larger and cover 90% of that element.
            if (IsMostlyOverlapping(others[i], bounds))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Edges are inclusive, so equal rectangles contain each other.
    /// </summary>
    public static bool Contains(Bounds outer, Bounds inner)
    {
        return inner.GetLeft() >= outer.GetLeft()
            && inner.GetTop() >= outer.GetTop()
            && inner.GetRight() <= outer.GetRight()
            && inner.GetBottom() <= outer.GetBottom();
    }

    public static bool Overlaps(Bounds first, Bounds second)
    {
        // Strict comparison: rectangles that only share an edge, with overlap 0, do not overlap.
        return Math.Min(first.GetRight(), second.GetRight()) > Math.Max(first.GetLeft(), second.GetLeft())
            && Math.Min(first.GetBottom(), second.GetBottom()) > Math.Max(first.GetTop(), second.GetTop());
    }

    /// <summary>
    /// Index of the last marked entry before the first unmarked stop entry; -1 when there is none.
    /// </summary>
    public static int FindLastMarked(IReadOnlyList<Toggles> toggles)
    {
        // Example: marked, unmarked, marked, unmarked stop, marked returns 2; an entry that is
        // both marked and stop counts as marked and does not end the scan.
        int last = -1;
        for (int i = 0; i < toggles.Count; i++)
        {
            if (toggles[i].GetMarked())
            {
                last = i;
            }
            else if (toggles[i].GetStop())
            {
                break;
            }
        }
        return last;
    }
}
