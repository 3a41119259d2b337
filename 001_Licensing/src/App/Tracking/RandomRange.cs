namespace App.Tracking;

// Inclusive random integer between two bounds given in either order.
public static class RandomRange {
  public static int NextInRange(int min, int max, Random random = null) {
    if (min > max) {
      int swap = max;
      max = min;
      min = swap;
    }
    // Next excludes its upper bound, hence max + 1. At int.MaxValue that would overflow, so
    // int.MaxValue itself is never returned. Example: (5, 2) becomes Next(2, 6), which yields 2 to
    // 5.
    return (random ?? Random.Shared).Next(min, max == int.MaxValue ? max : max + 1);
  }
}
