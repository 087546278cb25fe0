namespace ValneLio.Core.Auth;

/// <summary>
/// The one place the pass's motion numbers live: the orienting flip and the wallet/phone
/// swap, each with a reduced-motion version that has no rotation.
/// </summary>
/// <remarks>
/// Time is <see cref="TimeSpan"/> and easing is four numbers, rendered nowhere here.
/// Curves travel as plain tuples (start x, start y, end x, end y) of a cubic Bézier.
/// </remarks>
public static class AccountPassMotion
{
    /// <summary>The edge-on point of the flip, in degrees.</summary>
    public const double EdgeOn = 90;

    /// <summary>The first orienting half, the turn away.</summary>
    public static readonly TimeSpan FlipHalf = TimeSpan.FromMilliseconds(200);

    /// <summary>The second orienting half, the turn back - longer than the first so it
    /// slows into the rest.</summary>
    public static readonly TimeSpan FlipSettle = TimeSpan.FromMilliseconds(260);

    /// <summary>The curves of the two orienting halves: an ease-in away and an ease-out back.</summary>
    public static readonly (double X1, double Y1, double X2, double Y2) FlipHalfCurve = (0.4, 0, 1, 1);
    /// <summary>
    /// This is an ease-out, so the return turn slows into rest. Played over FlipSettle, the full
    /// flip takes 200 + 260 = 460 ms.
    /// </summary>
    public static readonly (double X1, double Y1, double X2, double Y2) FlipSettleCurve = (0, 0, 0.2, 1);

    /// <summary>The reduced-motion stand-in for each flip half: no turn, just a fade.</summary>
    public static readonly TimeSpan ReducedFlipFade = TimeSpan.FromMilliseconds(160);

    /// <summary>The wallet/phone swap.</summary>
    public static readonly TimeSpan WalletSwap = TimeSpan.FromMilliseconds(380);

    /// <summary>
    /// The first control point rises steeply (0.32, 0.72), so most of the travel happens early in
    /// the 380 ms swap.
    /// </summary>
    public static readonly (double X1, double Y1, double X2, double Y2) WalletSwapCurve = (0.32, 0.72, 0, 1);

    /// <summary>The reduced-motion swap, shorter and without movement.</summary>
    public static readonly TimeSpan ReducedWalletSwap = TimeSpan.FromMilliseconds(140);

    /// <summary>
    /// This curve is symmetric ease-in-out, used only with the 140 ms reduced swap.
    /// </summary>
    public static readonly (double X1, double Y1, double X2, double Y2) ReducedSwapCurve = (0.42, 0, 0.58, 1);

    /// <summary>The swap's curve, reduced or not.</summary>
    public static (double X1, double Y1, double X2, double Y2) SwapCurve(bool reduceMotion) =>
        reduceMotion ? ReducedSwapCurve : WalletSwapCurve;

    /// <summary>
    /// With reduced motion, firstHalf is ignored and both halves use the 160 ms fade. That makes
    /// the reduced flip 320 ms, against 460 ms with full motion.
    /// </summary>
    public static TimeSpan Flip(bool firstHalf, bool reduceMotion) =>
        reduceMotion ? ReducedFlipFade : (firstHalf ? FlipHalf : FlipSettle);

    /// <summary>
    /// Pair this with SwapCurve and the same reduceMotion flag. That gives 380 ms on
    /// WalletSwapCurve, or 140 ms on ReducedSwapCurve.
    /// </summary>
    public static TimeSpan Swap(bool reduceMotion) =>
        reduceMotion ? ReducedWalletSwap : WalletSwap;
}
