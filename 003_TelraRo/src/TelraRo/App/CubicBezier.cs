namespace TelraRo.App;

/// <summary>
/// A CSS-style timing curve from (0, 0) to (1, 1) with the handles (x1, y1) and (x2, y2): Solve
/// maps a time fraction to a progress fraction, Slope gives the progress speed at that time.
/// </summary>
public sealed class CubicBezier
{
    private readonly double ax, bx, cx, ay, by, cy;

    public CubicBezier(double x1, double y1, double x2, double y2)
    {
        // Polynomial coefficients of B(t) = a t^3 + b t^2 + c t for each axis.
        cx = 3 * x1;
        bx = 3 * (x2 - x1) - cx;
        ax = 1 - cx - bx;
        cy = 3 * y1;
        by = 3 * (y2 - y1) - cy;
        ay = 1 - cy - by;
    }

    private double X(double t) => ((ax * t + bx) * t + cx) * t;
    private double Y(double t) => ((ay * t + by) * t + cy) * t;
    private double DX(double t) => (3 * ax * t + 2 * bx) * t + cx;
    private double DY(double t) => (3 * ay * t + 2 * by) * t + cy;

    /// <summary>Progress at time fraction <paramref name="x"/> (clamped to 0..1).</summary>
    public double Solve(double x) => Y(ParameterFor(Math.Clamp(x, 0, 1)));

    /// <summary>dProgress/dTime at time fraction <paramref name="x"/>.</summary>
    public double Slope(double x)
    {
        double t = ParameterFor(Math.Clamp(x, 0, 1));
        double dx = DX(t);
        // A vertical tangent (dx = 0) only happens at the ends of a degenerate curve; its slope
        // is taken from the y speed alone.
        return Math.Abs(dx) < 1e-9 ? DY(t) : DY(t) / dx;
    }

    // The curve parameter whose x is the given time: Newton steps, then bisection when they stall.
    private double ParameterFor(double x)
    {
        double t = x;
        for (int i = 0; i < 8; i++)
        {
            double error = X(t) - x;
            if (Math.Abs(error) < 1e-7) return t;
            double d = DX(t);
            if (Math.Abs(d) < 1e-6) break;
            t -= error / d;
        }
        double lo = 0, hi = 1;
        t = x;
        while (hi - lo > 1e-7)
        {
            double v = X(t);
            if (Math.Abs(v - x) < 1e-7) break;
            if (v < x) lo = t; else hi = t;
            t = (lo + hi) / 2;
        }
        return t;
    }
}
