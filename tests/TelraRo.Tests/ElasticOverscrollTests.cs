using TelraRo.App;
using Xunit;

namespace TelraRo.Tests;

public class ElasticOverscrollTests
{
    /// <summary>
    /// A 600 viewport over a 1000 range, so per the comment below the stretch cap is 60.
    /// </summary>
    static ElasticOverscroll Scroller(double offset = 0)
    {
        var s = new ElasticOverscroll();
        s.SetBounds(viewport: 600, maxOffset: 1000);
        s.SyncOffset(offset);
        return s;
    }

    [Fact]
    public void A_wheel_notch_glides_three_lines_with_an_eased_start_and_lands_exactly()
    {
        var s = Scroller();
        // -120 is one wheel notch; the glide target is offset 100.
        s.Wheel(-120, now: 0);
        Assert.True(s.IsBusy);
        s.Tick(20);
        double early = s.Offset;
        s.Tick(100);
        Assert.InRange(early, 0.01, s.Offset - 0.01); // moving, and still moving
        // 100 * 20 / duration is where a linear glide would be after 20 ms.
        Assert.True(early < 100 * 20 / ElasticOverscroll.WheelDurationMs(100)); // ease-in: behind a linear glide
        s.Tick(1000);
        Assert.Equal(100, s.Offset, 6);
        Assert.False(s.IsBusy);
    }

    [Fact]
    public void Notches_add_up_on_the_pending_target_and_stop_at_the_end()
    {
        var s = Scroller(offset: 850);
        s.Wheel(-120, 0);
        s.Tick(30);
        s.Wheel(-120, 30); // retargets to 1050, clamped to the end
        s.Tick(2000);
        Assert.Equal(1000, s.Offset, 6);
        // There is no distance left to cover, so no glide starts.
        s.Wheel(-120, 2000); // already at the end: nothing to glide
        Assert.False(s.IsBusy);
    }

    [Fact]
    public void A_drag_past_the_top_stretches_then_bounces_back_to_rest()
    {
        var s = Scroller();
        s.GestureBegin();
        // The offset is clamped at 0, so both -40 pulls go into the stretch instead.
        s.GestureScroll(-40, 0);
        s.GestureScroll(-40, 16);
        Assert.Equal(0, s.Offset);
        Assert.InRange(s.Stretch, -s.MaxStretch, -1); // rubber band, capped at a tenth of the viewport
        s.GestureEnd(20);
        Assert.True(s.IsBouncing);
        s.Tick(200);
        Assert.InRange(s.Stretch, -s.MaxStretch, 0);
        s.Tick(1000);
        Assert.Equal(0, s.Stretch);
        Assert.False(s.IsBusy);
    }

    [Fact]
    public void Cubic_bezier_runs_from_zero_to_one_and_reports_its_speed()
    {
        // Control points on the diagonal give the identity curve, so Solve(x) = x and the slope is
        // 1 everywhere.
        var linear = new CubicBezier(1 / 3.0, 1 / 3.0, 2 / 3.0, 2 / 3.0);
        Assert.Equal(0.3, linear.Solve(0.3), 6);
        Assert.Equal(1, linear.Slope(0.7), 6);
        // The 0.42, 0, 0.58, 1 curve is the CSS ease-in-out: slow at both ends, faster than linear
        // in the middle.
        var ease = new CubicBezier(0.42, 0, 0.58, 1);
        Assert.Equal(0, ease.Solve(0), 6);
        Assert.Equal(1, ease.Solve(1), 6);
        Assert.Equal(0.5, ease.Solve(0.5), 6); // symmetric curve
        Assert.True(ease.Slope(0.5) > 1 && ease.Slope(0.05) < 1);
    }
}
