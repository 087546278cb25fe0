namespace ValneLio.Core.Overlay;

/// <summary>The shared easing curve and the motion durations (macOS OverlayPlan.resizeCurve / resizeDuration / reducedMotionFade / OverlayCardTab fades + CopyFeedbackSwap).</summary>
public static class OverlayCardMotion
{
    public static readonly TimeSpan ResizeDuration = TimeSpan.FromMilliseconds(280);
    public static readonly TimeSpan ReducedMotionFade = TimeSpan.FromMilliseconds(140);
    public static readonly TimeSpan TabFade = TimeSpan.FromMilliseconds(200);
    public static readonly TimeSpan TabFadeReduced = TimeSpan.FromMilliseconds(160);
    public static readonly TimeSpan CopySwap = TimeSpan.FromMilliseconds(200);
    public static readonly TimeSpan CopySwapReduced = TimeSpan.FromMilliseconds(160);

    // The cubic-bezier(0.32, 0.72, 0, 1) control points and the solver it is evaluated with in the
    // app — kept here so the solver is testable without a window.
    public const double X1 = 0.32, Y1 = 0.72, X2 = 0, Y2 = 1;

    /// <summary>The eased fraction of the way through at time t in [0, 1]: Newton's method on the x polynomial, falling back to bisection.</summary>
    public static double Ease(double t)
    {
        // The negated comparison also sends NaN to 0, so a bad time reading yields a start
        // position rather than NaN progress.
        if (!(t > 0)) return 0;
        if (t >= 1) return 1;
        var u = t;
        for (var i = 0; i < 8; i++)
        {
            var error = Bezier(u, X1, X2) - t;
            var slope = Derivative(u, X1, X2);
            if (Math.Abs(error) < 1e-7) return Bezier(u, Y1, Y2);
            // A near-flat slope would throw the Newton step far outside [0, 1], so bisection takes
            // over from here.
            if (Math.Abs(slope) < 1e-6) break;
            u -= error / slope;
        }
        var low = 0.0; var high = 1.0; u = t;
        // Both x control points lie in [0, 1], so x never falls as u rises and halving the bracket
        // converges; 40 halvings narrow it below 1e-12.
        for (var i = 0; i < 40; i++)
        {
            var x = Bezier(u, X1, X2);
            if (Math.Abs(x - t) < 1e-7) break;
            if (x < t) low = u; else high = u;
            u = (low + high) / 2;
        }
        return Bezier(u, Y1, Y2);
    }

    /// <summary>One coordinate of the move, from its start to its end at the eased fraction.</summary>
    public static double Lerp(double from, double to, double progress) => from + (to - from) * progress;

    private static double Bezier(double u, double p1, double p2)
    {
        var inverse = 1 - u;
        // Both end points are fixed at 0 and 1, so only the control points enter. For example, u =
        // 0.5 with x points 0.32 and 0 gives x = 0.245.
        return 3 * inverse * inverse * u * p1 + 3 * inverse * u * u * p2 + u * u * u;
    }

    private static double Derivative(double u, double p1, double p2)
    {
        var inverse = 1 - u;
        return 3 * inverse * inverse * p1 + 6 * inverse * u * (p2 - p1) + 3 * u * u * (1 - p2);
    }
}
