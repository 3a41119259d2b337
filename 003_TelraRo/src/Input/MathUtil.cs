namespace Input;

internal static class MathUtil
{
    // How close the hud has to be to a line for the line to catch it. Enough to nudge it
    // into alignment without a fight over where it wanted to be.
    public const double UnitSize = 24;

    /// <summary>
    /// The target is clamped before it is compared, so a line near the edge still snaps the hud
    /// inside the screen.
    /// </summary>
    public static bool IsNear(double position, double want, double size) => Math.Abs(ClampValue(want, size) - position) < UnitSize;

    // A drag can take the hud off screen; pull it back so it can always be found and moved again.
    public static double ClampValue(double position, double size) => Math.Clamp(position, 0, Math.Max(0, size));
}
