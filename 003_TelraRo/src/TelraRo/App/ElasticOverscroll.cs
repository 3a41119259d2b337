namespace TelraRo.App;

/// <summary>
/// Scroll physics with an elastic edge stretch: the content follows the gesture 1:1 until an edge,
/// then the overshoot builds a restoring force whose tanh image is the rubber-band stretch, so it
/// grows ever slower toward BoundaryMultiplier of the viewport. On release while stretched, a
/// two-phase bounce plays: an overbounce to a peak that grows with the release velocity, then an
/// eased rebound to rest. Whole wheel notches glide WheelLines lines of PxPerLine each (a page when
/// WheelLines is negative); other wheel deltas move the content directly. Units are logical pixels
/// and milliseconds.
/// </summary>
public sealed class ElasticOverscroll
{
    /// <summary>
    /// Caps the stretch at a tenth of the viewport: a 600px viewport never stretches past 60px.
    /// </summary>
    public const double BoundaryMultiplier = 0.1;
    public const double BounceBackMaxMs = 300;
    public const double BounceBackMsPerPx = 15;
    public const double IgnoreForwardBounceVelocity = 200;
    public const double OverbounceMaxMs = 150;
    public const double OverbounceMsPerPx = 2.5;
    public const double OverbounceDistanceMultiplier = 35;
    public const double MinDeltaBeforeStretch = 10;
    public const double VelocityZeroingMs = 100;
    /// <summary>
    /// One line is 100/3 px, so a three-line notch glides exactly 100px.
    /// </summary>
    public const double PxPerLine = 33.333333333333336;
    /// <summary>
    /// Non-notch wheel deltas move a third of a pixel per unit: a delta of 30 moves 10px.
    /// </summary>
    public const double TrackpadPxPerUnit = 0.3333333333333333;

    private const double WheelDelta = 120;
    private const double MinWheelFrames = 6;
    private const double MaxWheelFrames = 12;
    private const double VelocityWindowMs = 50;

    private GesturePhase mStretchAnim;
    private double mStretchForce;
    private double mHeldCompensation;
    private bool mCarrying;
    private double mVelocity;
    private double mSpringStart;
    private double mSpringEndpointStretch;
    private double mSpringPeakStretch;
    private double mSpringOverbounceMs;
    private double mSpringReboundMs;
    private double mSpringDecayRate;
    private bool mWheelAnimating;
    private double mWheelStart;
    private double mWheelTarget;
    private double mWheelBeginTime;
    private double mWheelDurationMs;
    private readonly List<(double, double)> mVelocitySamples = new();
    private CubicBezier mWheelProgressEase = WheelEase;

    public double Offset { get; private set; }
    public double Stretch { get; private set; }
    public double Viewport { get; private set; }
    public double MaxOffset { get; private set; }
    /// <summary>
    /// Zero when the viewport is zero, which also disables stretching through AccumulateOvershoot.
    /// </summary>
    public double MaxStretch => BoundaryMultiplier * Viewport;
    public int WheelLines { get; set; } = 3;

    /// <summary>True while a wheel glide or a bounce is animating.</summary>
    public bool IsBusy => mWheelAnimating || mStretchAnim == GesturePhase.Bouncing;
    public bool IsBouncing => mStretchAnim == GesturePhase.Bouncing;
    public bool InGesture => mStretchAnim is GesturePhase.Gesture or GesturePhase.Fling;

    public void SetBounds(double viewport, double maxOffset)
    {
        Viewport = Math.Max(0, viewport);
        MaxOffset = Math.Max(0, maxOffset);
        // Shrinking content pulls the offset back inside the new range; stretch is left untouched.
        Offset = Math.Clamp(Offset, 0, MaxOffset);
        // A running glide retargets into the new range so AdvanceWheel never aims past the end.
        if (mWheelAnimating) mWheelTarget = Math.Clamp(mWheelTarget, 0, MaxOffset);
    }
    public void SyncOffset(double offset)
    {
        Offset = Math.Clamp(offset, 0, MaxOffset);
        // An external offset change wins over any wheel glide in flight.
        mWheelAnimating = false;
    }
    public void Reset()
    {
        Stretch = 0;
        mStretchForce = 0;
        mHeldCompensation = 0;
        mStretchAnim = GesturePhase.Idle;
        mWheelAnimating = false;
    }

    // Gesture lifecycle

    public void GestureBegin()
    {
        // A new finger always interrupts any in-flight wheel glide.
        mWheelAnimating = false;
        Grab();
    }

    public void GestureScroll(double px, double now)
    {
        // Touching during a bounce takes hold of the content again and freezes the stretch where
        // it is, since Grab leaves Stretch alone.
        if (mStretchAnim is GesturePhase.Idle or GesturePhase.Bouncing) Grab();
        ApplyDisplacement(px, isFling: false, now);
        UnwindStretch();
    }
    public void FlingBegin(double now)
    {
        // Zeroed before ReleaseHeldStretch because BeginSpring reads mVelocity for the overbounce
        // peak.
        ZeroStaleVelocity(now);
        ReleaseHeldStretch(now);
        // Only an idle scroller enters Fling here; if a spring just started, the bounce stays in
        // charge.
        if (mStretchAnim == GesturePhase.Idle) mStretchAnim = GesturePhase.Fling;
    }
    public void GestureFling(double px, double now)
    {
        // Fling deltas are ignored once the content was released with no stretch pending.
        if (mStretchAnim == GesturePhase.Idle) return;
        ApplyDisplacement(px, isFling: true, now);
        UnwindStretch();
    }
    public void GestureEnd(double now)
    {
        ZeroStaleVelocity(now);
        ReleaseHeldStretch(now);
    }

    /// <summary>
    /// One wheel input (<paramref name="delta"/> in WHEEL_DELTA units, positive rolls up). Whole
    /// notches (multiples of 120) glide WheelLines lines of PxPerLine each: consecutive notches
    /// retarget the glide, whose easing time falls from 200ms to 100ms as the distance grows.
    /// Other deltas (trackpad wheel emulation) move the content directly at TrackpadPxPerUnit.
    /// </summary>
    public void Wheel(int delta, double now)
    {
        if (delta == 0) return;
        // Only exact multiples of 120 count as notches; 240 glides two steps, while 60 moves 20px
        // directly.
        if (delta % WheelDelta == 0)
        {
            GlideWheel(delta, now);
            return;
        }
        // Direct wheel movement cancels any glide so the two never fight over Offset.
        mWheelAnimating = false;
        Offset = Math.Clamp(Offset - delta * TrackpadPxPerUnit, 0, MaxOffset);
        UnwindStretch();
    }

    public void Tick(double now)
    {
        if (mWheelAnimating) AdvanceWheel(now);
        if (mStretchAnim == GesturePhase.Bouncing) AdvanceSpring(now);
        // Runs after both animations so a glide that leaves the edge gives back any remaining
        // stretch.
        UnwindStretch();
    }

    // Displacement handling
    //
    // Takes hold of the content at the start of a gesture; a running bounce keeps its stretch.
    private void Grab()
    {
        mStretchAnim = GesturePhase.Gesture;
        mVelocity = 0;
        mVelocitySamples.Clear();
        mHeldCompensation = 0;
        mCarrying = false;
    }

    // Applies a finger/touchpad displacement (logical px, +down) - the rubber-band math.
    private void ApplyDisplacement(double delta, bool isFling, double now)
    {
        double desiredOffset = Offset + delta;                      // where the content wants to go
        Offset = Math.Clamp(desiredOffset, 0, MaxOffset);
        double overshoot = desiredOffset - Offset;                  // the part only allowed as rubber band
        // Content still moves while idle or bouncing, but only an active gesture or fling builds
        // stretch or velocity.
        if (mStretchAnim == GesturePhase.Idle || mStretchAnim == GesturePhase.Bouncing) return;
        // The first fling delta after a gesture is skipped for velocity; later fling deltas count.
        if (!isFling || mCarrying) AppendVelocity(now, delta);
        mCarrying = isFling;
        AccumulateOvershoot(overshoot);
        // Hitting an edge during a fling bounces at once instead of waiting for the fling to end.
        if (isFling && Stretch != 0) BeginSpring(now);
    }

    // Releases the held edge stretch by starting its spring.
    private void ReleaseHeldStretch(double now)
    {
        if (mStretchAnim == GesturePhase.Idle || mStretchAnim == GesturePhase.Bouncing) return;
        // No stretch to release, so the scroller goes straight back to idle.
        if (Stretch == 0) { ReleaseStretch(); return; }
        BeginSpring(now);
    }

    // Feeds overshoot (px past an edge) into the restoring force; the stretch is its tanh image.
    // Overshoot below MinDeltaBeforeStretch is held back until enough has built up to begin a
    // stretch.
    private void AccumulateOvershoot(double overshoot)
    {
        if (overshoot == 0 || Viewport <= 0) return;
        // Held-back overshoot from earlier small deltas is added first, so 4px then 7px starts a
        // stretch on 11px.
        overshoot += mHeldCompensation;
        mHeldCompensation = 0;
        // Once a stretch exists, every overshoot feeds it, including ones that shrink it.
        if (Stretch != 0 || Math.Abs(overshoot) >= MinDeltaBeforeStretch)
        {
            mStretchForce += overshoot;
            Stretch = StretchForForce(mStretchForce, Viewport);
            return;
        }
        mHeldCompensation = overshoot;      // too small to express as stretch yet
    }

    // A release after the samples went quiet carries no velocity.
    private void ZeroStaleVelocity(double now)
    {
        if (mVelocitySamples.Count == 0 || now - mVelocitySamples[^1].Item1 >= VelocityZeroingMs)
            mVelocity = 0;
    }

    // Appends an offset sample; ends the current chain at a reversal or idle gap, keeps the last
    // ~50ms (at least two samples), then recomputes finger velocity from the oldest to newest (px/s).
    private void AppendVelocity(double now, double delta)
    {
        // A pause of 100ms or more starts a fresh chain, so an old drag does not dilute the new
        // speed.
        if (mVelocitySamples.Count > 0 && now - mVelocitySamples[^1].Item1 >= VelocityZeroingMs)
            mVelocitySamples.Clear();
        // A direction reversal also restarts the chain; zero deltas never count as reversals.
        if (mVelocitySamples.Count > 0 && delta != 0 && mVelocitySamples[^1].Item2 != 0 &&
            Math.Sign(delta) != Math.Sign(mVelocitySamples[^1].Item2))
            mVelocitySamples.Clear();
        mVelocitySamples.Add((now, delta));
        // Trims while the second sample is still 50ms old, so the oldest kept sample is the last
        // one outside the window.
        while (mVelocitySamples.Count > 2 && now - mVelocitySamples[1].Item1 >= VelocityWindowMs)
            mVelocitySamples.RemoveAt(0);
        if (mVelocitySamples.Count < 2) { mVelocity = 0; return; }
        double span = now - mVelocitySamples[0].Item1;
        if (span < 8) return;      // too short to measure: the previous estimate stays
        double sum = 0;
        // The first sample's delta is skipped because span is measured from its timestamp: samples
        // at 0, 16 and 32ms with deltas 5, 5 and 5 give 10/32*1000, about 312 px/s.
        for (int i = 1; i < mVelocitySamples.Count; i++) sum += mVelocitySamples[i].Item2;
        mVelocity = sum / span * 1000;
    }

    private void ReleaseStretch()
    {
        mStretchAnim = GesturePhase.Idle;
        mStretchForce = 0;
    }

    // Starts the bounce from the current stretch: an overbounce to a peak that grows with the
    // release velocity toward the edge, then the rebound to rest.
    private void BeginSpring(double now)
    {
        if (Stretch == 0) { ReleaseStretch(); return; }
        mStretchAnim = GesturePhase.Bouncing;
        mSpringStart = now;
        mSpringEndpointStretch = Stretch;
        // Release speeds at or below 200 px/s add no overbounce; the value is converted to px/ms.
        double incomingVelocity = Math.Abs(mVelocity) > IgnoreForwardBounceVelocity
            ? mVelocity / 1000 : 0;
        // Only velocity heading further into the stretched edge overbounces; moving away adds
        // nothing.
        if (Math.Sign(incomingVelocity) != Math.Sign(mSpringEndpointStretch)) incomingVelocity = 0;
        // At 1 px/ms the peak moves 35px further out, capped at MaxStretch; the overbounce then
        // takes min(150, 87.5)ms.
        double incomingDisplacement = OverbounceDistanceMultiplier * Math.Sqrt(Math.Abs(incomingVelocity));
        mSpringPeakStretch = Math.CopySign(
            Math.Min(MaxStretch, Math.Abs(mSpringEndpointStretch) + incomingDisplacement),
            mSpringEndpointStretch);
        mSpringOverbounceMs = Math.Min(OverbounceMaxMs, OverbounceMsPerPx * incomingDisplacement);
        // Rebound time is 15ms per px of peak, capped at 300ms, so a 10px peak takes 150ms.
        mSpringReboundMs = Math.Min(BounceBackMaxMs, BounceBackMsPerPx * Math.Abs(mSpringPeakStretch));
        double travel = Math.Abs(mSpringPeakStretch - mSpringEndpointStretch);
        // Sets the overbounce's start slope in progress units so its initial speed matches the
        // release velocity.
        mSpringDecayRate = travel > 1e-6 ? Math.Abs(incomingVelocity) * mSpringOverbounceMs / travel : 0;
        // Without travel, there is nothing to overbounce, so the spring goes straight to the
        // rebound.
        if (mSpringOverbounceMs > 0 && travel <= 1e-6) mSpringOverbounceMs = 0;
    }

    // Produces stretch = f(time since spring start): the eased overbounce from the endpoint to the
    // peak, then the eased rebound from the peak to zero.
    private void AdvanceSpring(double now)
    {
        double elapsed = Math.Max(0, now - mSpringStart);
        double value;
        if (elapsed < mSpringOverbounceMs)
        {
            double eased = VelocityCurve(mSpringDecayRate, 0.25, 1, 0.99, 1).Solve(elapsed / mSpringOverbounceMs);
            value = mSpringEndpointStretch * (1 - eased) + mSpringPeakStretch * eased;
        }
        else if ((elapsed - mSpringOverbounceMs) < mSpringReboundMs)
        {
            double rebound = (elapsed - mSpringOverbounceMs) / mSpringReboundMs;
            value = mSpringPeakStretch * (1 - ElasticEase.Solve(rebound));
        }
        else
            value = 0;
        // A value that rounds to exactly zero also ends the spring early.
        if (elapsed >= mSpringOverbounceMs + mSpringReboundMs || value == 0)
        {
            Stretch = 0;
            ReleaseStretch();
            return;
        }
        // Keeps the force consistent with the drawn stretch so a grab mid-bounce continues from
        // it.
        mStretchForce = ForceForStretch(value, Viewport);
        Stretch = value;
    }

    // While stretched, movement away from the edge first unwinds the stretch: content that has
    // moved off the edge is pulled back and the stretch shrinks by the same amount. During a
    // gesture the restoring force is rebased to match.
    private void UnwindStretch()
    {
        if (Stretch == 0) return;
        double giveBack = 0;
        // Top-edge stretch is negative: the content moved down by giveBack returns to offset 0 and
        // the stretch shrinks by as much.
        if (Stretch < 0 && Offset > 0) giveBack = Math.Min(-Stretch, Offset);
        // Bottom-edge counterpart; giveBack is negative here and limited to the stretch.
        if (Stretch > 0 && Offset < MaxOffset) giveBack = Math.Max(-Stretch, Offset - MaxOffset);
        if (giveBack == 0) return;
        Offset -= giveBack;
        Stretch += giveBack;
        if (mStretchAnim == GesturePhase.Gesture) mStretchForce = ForceForStretch(Stretch, Viewport);
    }

    public static double StretchForForce(double force, double viewport)
        => viewport <= 0 ? 0 : Math.Truncate(Math.Tanh(2 * force / viewport) * BoundaryMultiplier * viewport);
    public static double ForceForStretch(double stretch, double viewport)
    {
        double cap = BoundaryMultiplier * viewport;
        if (cap <= 0) return 0;
        // Clamped short of ±1 because atanh diverges there.
        double fraction = Math.Clamp(stretch / cap, -0.999, 0.999);
        return Math.Truncate(Math.Atanh(fraction) / 2 * viewport);
    }

    // Ease curves: the rebound after an overbounce, and the initial wheel glide.
    private static readonly CubicBezier ElasticEase = new(0.2, 0, 0.25, 1);
    private static readonly CubicBezier WheelEase = new(0.42, 0, 0.58, 1);

    // A cubic ease whose start slope equals velocity: the first handle is shortened on whichever
    // axis keeps its y/x equal to velocity.
    public static CubicBezier VelocityCurve(double velocity, double x1, double y1, double x2, double y2)
    {
        double magnitude = Math.Abs(velocity);
        double handleX = x1, handleY = y1;
        // Keeps the handle's y/x equal to the velocity: with x1 0.25 and y1 1, a velocity of 2
        // gives a (0.25, 0.5) handle; zero velocity gives a flat start.
        if (x1 * magnitude < y1) handleY = x1 * magnitude;
        else handleX = y1 / magnitude;
        return new CubicBezier(handleX, handleY, x2, y2);
    }

    // Glide time: 12 frames at 60Hz for short moves, falling to 6 frames for long ones.
    public static double WheelDurationMs(double distance)
        => Math.Clamp(14 - Math.Abs(distance) * 0.016666666666666666, MinWheelFrames, MaxWheelFrames) / 60 * 1000;

    // Wheel glide
    //
    // Applies <paramref name="delta"/> = WHEEL_DELTA*n to the glide's target (retargeting
    // mid-flight) and starts/continues the ease.
    private void GlideWheel(int delta, double notchTime)
    {
        // A negative WheelLines scrolls one viewport per notch.
        double distance = WheelLines < 0 ? Viewport : WheelLines * PxPerLine;
        // Integer division is exact here because delta is a multiple of 120; a positive delta
        // scrolls toward offset 0.
        double requestedTarget = -delta / WheelDelta * distance;
        // Consecutive notches accumulate on the pending target, not on the current position.
        double target = Math.Clamp((mWheelAnimating ? mWheelTarget : Offset) + requestedTarget, 0, MaxOffset);
        if (!mWheelAnimating)
        {
            if (Math.Abs(target - Offset) < 0.01) return;      // clamped straight into an already-hit edge
            mWheelStart = Offset;
            mWheelTarget = target;
            mWheelBeginTime = notchTime;
            mWheelDurationMs = WheelDurationMs(target - Offset);
            mWheelProgressEase = WheelEase;
            mWheelAnimating = true;
        }
        else RetargetWheel(notchTime, target);
    }
    // Retargets a running glide, starting the new ease at the glide's current speed.
    private void RetargetWheel(double notchTime, double target)
    {
        if (Math.Abs(mWheelTarget - target) < 0.01) { mWheelTarget = target; return; }
        double progress = Math.Clamp((notchTime - mWheelBeginTime) / mWheelDurationMs, 0, 1);
        double current = mWheelStart + (mWheelTarget - mWheelStart) * mWheelProgressEase.Solve(progress);
        double remaining = target - current;
        if (Math.Abs(remaining) < 0.01) { Offset = target; mWheelAnimating = false; return; }
        double speed = mWheelProgressEase.Slope(progress) * (mWheelTarget - mWheelStart) / mWheelDurationMs;
        double duration = WheelDurationMs(remaining);
        // Moving fast toward the new target shortens the glide.
        if (Math.Abs(speed) >= 1e-5)
        {
            // Time to cover the rest at the current speed, scaled by 2.5; negative when the speed
            // points away and then ignored.
            double catchUpMs = remaining / speed * 2.5;
            if (catchUpMs >= 0) duration = Math.Min(duration, catchUpMs);
        }
        // Glides under 10ms snap to the target instead of easing.
        if (duration < 10) { Offset = target; mWheelAnimating = false; return; }
        // Matches the new ease's start slope to the current speed; it is clamped so a tiny
        // remainder cannot explode it.
        double reference = Math.Clamp(speed * duration / remaining, -1000, 1000);
        mWheelProgressEase = new CubicBezier(0.42, 0.42 * reference, 0.58, 1);
        mWheelStart = current; mWheelTarget = target; mWheelBeginTime = notchTime; mWheelDurationMs = duration;
    }

    // Eases one offset-progress frame.
    private void AdvanceWheel(double now)
    {
        double progress = Math.Clamp((now - mWheelBeginTime) / mWheelDurationMs, 0, 1);
        Offset = Math.Clamp(mWheelStart + (mWheelTarget - mWheelStart) * mWheelProgressEase.Solve(progress),
            0, MaxOffset);
        if (progress >= 1) mWheelAnimating = false;
    }

    private enum GesturePhase
    {
        Idle = 0,
        Gesture = 1,
        Fling = 2,
        Bouncing = 3,
    }
}
