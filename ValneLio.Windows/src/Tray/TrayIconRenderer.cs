using System;

namespace ValneLio.Windows.Tray;

/// <summary>
/// Draws the mark as BGRA32, for one display state and one taskbar background, with no
/// WPF dependency. The geometry is given in a 40×40 unit box and scaled to the icon size.
/// </summary>
public static class TrayIconRenderer
{
    // —— Geometry, in 40-unit box coordinates ——

    /// <summary>The stroke ring's width.</summary>
    public const double RingLineWidth = 6;

    /// <summary>The glyph's centre: <see cref="CenterX"/>, <see cref="CenterY"/>.</summary>
    public const double CenterX = 20;
    /// <summary>The glyph's centre: <see cref="CenterX"/>, <see cref="CenterY"/>.</summary>
    public const double CenterY = 20;

    /// <summary><see cref="OpenPupilRadius"/> — capturing open pupil.</summary>
    public const double OpenPupilRadius = 5.5;

    /// <summary><see cref="ClosedPupilRx"/> / <see cref="ClosedPupilRy"/> — capturing closed pupil.</summary>
    public const double ClosedPupilRx = 7.0;
    /// <summary><see cref="ClosedPupilRx"/> / <see cref="ClosedPupilRy"/> — capturing closed pupil.</summary>
    public const double ClosedPupilRy = 1.2;

    /// <summary>The hollow centre ring's radius.</summary>
    public const double HollowRadius = 4.6;

    /// <summary>The hollow ring's own stroke width.</summary>
    public const double HollowLineWidth = 2.6;

    // —— Blink timing ——

    /// <summary>When the close begins, as a fraction of <see cref="BlinkCycle"/>.</summary>
    public const double BlinkCloseStart = 0.55;

    /// <summary>Fully closed, as a fraction of <see cref="BlinkCycle"/>.</summary>
    public const double BlinkClosedAt = 0.75;

    /// <summary>
    /// The blink's frame count, shared by the renderer's key (capturing only) and the timer
    /// installation, so they are one constant rather than two that could drift apart.
    /// </summary>
    public const int BlinkFrameCount = 36;

    /// <summary>One full blink cycle.</summary>
    public static readonly TimeSpan BlinkCycle = TimeSpan.FromMilliseconds(1200);

    /// <summary><see cref="BlinkCycle"/> over <see cref="BlinkFrameCount"/> frames.</summary>
    public static readonly TimeSpan BlinkFrameInterval = BlinkCycle / BlinkFrameCount;

    // —— Notification badge ——
    //
    // Colour plus a contrast knockout; no shadow or blur around the dot.

    /// <summary>Badge centre, in box units.</summary>
    public const double BadgeX = 32;
    /// <summary>Badge centre, in box units.</summary>
    public const double BadgeY = 8;
    /// <summary>Badge radius, in box units.</summary>
    public const double BadgeRadius = 8;
    /// <summary>Knockout radius — the badge plus a clearance, in box units.</summary>
    public const double BadgeKnockoutRadius = 10.5;

    // —— Live dot ——
    //
    // Same channels as the badge (colour plus a contrast knockout), in the lower-right corner.

    /// <summary>The live dot's centre, in box units.</summary>
    public const double LiveX = 30;
    /// <summary>The live dot's centre, in box units.</summary>
    public const double LiveY = 30;
    /// <summary>The live dot's radius, in box units.</summary>
    public const double LiveRadius = 5.5;
    /// <summary>The live dot plus a clearance, in box units.</summary>
    public const double LiveKnockoutRadius = 8;

    /// <summary>Samples per pixel edge; coverage is measured on a Samples×Samples grid.</summary>
    private const int Samples = 8;

    // —— The STARTING ring sweep ——

    /// <summary>
    /// STARTING's sweep cycle: the ring draws out from its start point and empties again.
    /// Wall-clock like the blink, so the animation does not quicken if a tick slips.
    /// </summary>
    public static readonly TimeSpan LiveStartingCycle = TimeSpan.FromMilliseconds(1800);

    /// <summary><see cref="LiveStartingCycle"/> over <see cref="LiveStartingFrameCount"/> frames.</summary>
    public static readonly TimeSpan LiveStartingFrameInterval = LiveStartingCycle / LiveStartingFrameCount;

    /// <summary>Frames per <see cref="LiveStartingCycle"/>.</summary>
    public const int LiveStartingFrameCount = 54;

    /// <summary>The static ring span used instead of the sweep when motion is reduced.</summary>
    public static readonly (double From, double To) ReducedMotionRingTrim = (0, 0.5);

    /// <summary>The length of one quarter-circle corner of radius 7.</summary>
    private const double CornerLength = 10.995574287564276;

    /// <summary>The ring's whole length: four 16-unit sides and three corners.</summary>
    public const double RingLength = 96.98672286269283;

    /// <summary>
    /// The ring's pieces in path order. A side holds its two end points; a corner holds its
    /// centre and its angular span in degrees.
    /// </summary>
    private static readonly (bool IsArc, double X1, double Y1, double X2, double Y2, double FromDegrees, double ToDegrees)[] RingPieces =
    {
        (false, 28, 35, 12, 35, 0, 0),
        (true, 12, 28, 0, 0, 90, 180),
        (false, 5, 28, 5, 12, 0, 0),
        (true, 12, 12, 0, 0, 180, 270),
        (false, 12, 5, 28, 5, 0, 0),
        (true, 28, 12, 0, 0, 270, 360),
        (false, 35, 12, 35, 28, 0, 0),
    };

    /// <summary>
    /// The visible ring span at one point of the STARTING cycle, as fractions of
    /// <see cref="RingLength"/>: over the first half the ring draws out from its start point
    /// to a full loop, over the second half its tail follows to the end until it is empty.
    /// </summary>
    public static (double From, double To) LiveStartingRingTrim(double fraction)
    {
        // C# % keeps the dividend's sign, so a negative fraction stays negative here; -0.25
        // becomes 0.75 below.
        var cycle = fraction % 1;
        if (cycle < 0)
        {
            cycle += 1;
        }

        // Second half: the tail follows the head to the end point, emptying the ring.
        if (cycle >= 0.5)
        {
            // Maps 0.5..1 onto 0..1 for the tail. Cycle 0.75 gives RingEase(0.5) = 0.5, so the
            // span is (0.5, 1); at exactly 0.5 the span is (0, 1), the full loop.
            var t = RingEase((cycle - 0.5) / 0.5);
            return (t, 1);
        }

        // First half: the head draws out from the start point to a full loop.
        return (0, RingEase(cycle / 0.5));
    }

    /// <summary>
    /// Cubic ease-in-out — the same ease the blink uses. Named for its role here: the ease
    /// the <see cref="LiveStartingRingTrim"/> span runs on.
    /// </summary>
    private static double RingEase(double t)
    {
        // Inputs outside 0..1 are held at the end values 0 and 1.
        t = Math.Clamp(t, 0, 1);
        // t = 0.25 gives 0.0625, t = 0.5 gives 0.5, t = 0.75 gives 0.9375.
        return t < 0.5 ? 4 * t * t * t : 1 - (Math.Pow((-2 * t) + 2, 3) / 2);
    }

    /// <summary>
    /// The distance from <paramref name="x"/>,<paramref name="y"/> (box units) to the ring
    /// path, keeping only the span <paramref name="from"/>..<paramref name="to"/> (fractions
    /// of <see cref="RingLength"/>). An empty span is infinitely far away.
    /// </summary>
    public static double TrimmedRingDistance(double x, double y, double from, double to)
    {
        // A point on a corner's radius-7 circle at an angle in degrees.
        static (double X, double Y) At(double cx, double cy, double deg) =>
            (cx + (7 * Math.Cos((deg * Math.PI) / 180)), cy + (7 * Math.Sin((deg * Math.PI) / 180)));

        // An empty or reversed span, such as (1, 1) at the end of the sweep, draws no ring at all.
        if (to <= from)
        {
            return double.PositiveInfinity;
        }

        // The span in box units along the path: (0, 0.5) keeps the first 48.49 units.
        var lo = from * RingLength;
        var hi = to * RingLength;
        var nearest = double.PositiveInfinity;
        var cursor = 0.0;
        // Pieces are walked in path order with cursor at each piece's start, so only the part of a
        // piece inside lo..hi is measured.
        foreach (var (arc, bx, by, cx, cy, d1, d2) in RingPieces)
        {
            // Sides are 16 units and corners CornerLength. These must agree with RingPieces and
            // with RingLength, which is 4 × 16 + 3 × CornerLength.
            var pieceLength = arc ? CornerLength : 16;
            var overlapFrom = Math.Max(lo, cursor);
            var overlapTo = Math.Min(hi, cursor + pieceLength);
            if (overlapTo > overlapFrom)
            {
                // Where the span starts and ends within this piece, as 0..1 of its length.
                var frac1 = (overlapFrom - cursor) / pieceLength;
                var frac2 = (overlapTo - cursor) / pieceLength;
                if (!arc)
                {
                    // For a side the deconstructed names are shifted: bx, by is the first end and
                    // cx, cy the second.
                    var dx = cx - bx;
                    var dy = cy - by;
                    nearest = Math.Min(nearest, Segment(x, y, bx + (frac1 * dx), by + (frac1 * dy), bx + (frac2 * dx), by + (frac2 * dy)));
                }
                else
                {
                    // A corner is trimmed by angle: the first half of the 90..180 corner is
                    // 90..135 degrees.
                    var d1c = d1 + (frac1 * (d2 - d1));
                    var d2c = d1 + (frac2 * (d2 - d1));
                    var d = Arc(x, y, bx, by, d1c, d2c);

                    // Outside the corner's angular span the nearest point is one of its ends.
                    if (double.IsPositiveInfinity(d))
                    {
                        // A trimmed corner may have no drawn side beside it to cover its ends, so
                        // its end points are measured directly.
                        var start = At(bx, by, d1c);
                        var end = At(bx, by, d2c);
                        d = Math.Min(
                            Math.Sqrt(Sq(x - start.X) + Sq(y - start.Y)),
                            Math.Sqrt(Sq(x - end.X) + Sq(y - end.Y)));
                    }

                    nearest = Math.Min(nearest, d);
                }
            }

            // Advances for every piece, drawn or not, so cursor stays the path distance to the
            // next piece.
            cursor += pieceLength;
        }

        return nearest;
    }

    // —— Decisions ——

    /// <summary>
    /// One frame of the tray icon.
    ///
    /// <para>
    /// <paramref name="blinkIndex"/> is taken modulo <see cref="BlinkFrameCount"/>, so a
    /// <c>Timer</c> that never wraps still cycles. Only Capturing reads it.
    /// </para>
    /// </summary>
    public static TrayFrame Frame(
        TrayDisplayState state,
        int blinkIndex,
        bool badge,
        bool live = false,
        (double From, double To)? ringTrim = null)
    {
        // No trim means the whole ring, span (0, 1).
        var (ringFrom, ringTo) = ringTrim ?? (0, 1);
        if (state != TrayDisplayState.Capturing)
        {
            // Non-capturing frames always get blink index 0, so every tick of a static state maps
            // to the same cache key.
            return new TrayFrame(state, 0, badge, live, ringFrom, ringTo);
        }

        // Wraps into 0..35 for negative input too: -1 gives 35.
        var index = ((blinkIndex % BlinkFrameCount) + BlinkFrameCount) % BlinkFrameCount;
        // Phases up to 0.55 are open, so indices 0..19 collapse to 0. A capturing cycle uses at
        // most 17 distinct images: index 0 and the closing indices 20..35.
        var phase = index / (double)BlinkFrameCount;

        // Entirely open collapses to the non-blinking capturing mark.
        return new TrayFrame(state, Closedness(phase) == 0 ? 0 : index, badge, live, ringFrom, ringTo);
    }

    /// <summary>A frame for a static state, where the blink does not act.</summary>
    public static TrayFrame Steady(TrayDisplayState state, bool badge, bool live = false) =>
        Frame(state, 0, badge, live);

    /// <summary>
    /// The icon pixel size for the shell's small-icon size (<c>SM_CXSMICON</c>), clamped to
    /// the 16–64 range.
    /// </summary>
    public static int SizeFor(int smallIconPixels) => Math.Clamp(smallIconPixels, 16, 64);

    /// <summary>
    /// The pupil's radii at one blink instant: a solid ellipse going from
    /// (<see cref="OpenPupilRadius"/>, <see cref="OpenPupilRadius"/>) to
    /// (<see cref="ClosedPupilRx"/>, <see cref="ClosedPupilRy"/>),
    /// an eased closedness with a hold either side.
    /// </summary>
    public static (double Rx, double Ry) BlinkPupilRadii(double fraction)
    {
        var c = Closedness(fraction);
        // Both radii move linearly with closedness: c = 0.5 gives (6.25, 3.35).
        return ((OpenPupilRadius * (1 - c)) + (ClosedPupilRx * c), (OpenPupilRadius * (1 - c)) + (ClosedPupilRy * c));
    }

    /// <summary>0 open → 1 closed → 0 open over one cycle, eased, hold at both ends.</summary>
    private static double Closedness(double fraction)
    {
        var t = fraction % 1;
        if (t < 0)
        {
            t++;
        }

        // Open hold for the first 55% of the cycle, 660 ms of 1200.
        if (t <= BlinkCloseStart)
        {
            return 0;
        }

        // Closing takes 0.55..0.75, 240 ms; closedness reaches 1 only at 0.75.
        if (t <= BlinkClosedAt)
        {
            return EaseInOut((t - BlinkCloseStart) / (BlinkClosedAt - BlinkCloseStart));
        }

        // Reopening takes the last quarter, 300 ms, and returns to 0 at the cycle's end.
        return 1 - EaseInOut((t - BlinkClosedAt) / (1 - BlinkClosedAt));
    }

    private static double EaseInOut(double t)
    {
        t = Math.Clamp(t, 0, 1);
        return t < 0.5 ? 4 * t * t * t : 1 - (Math.Pow((-2 * t) + 2, 3) / 2);
    }

    /// <summary>
    /// The ring's colour (opacity is part of the colour). Mark.Stem is the ring for every
    /// state except paused and maintenance.
    /// </summary>
    public static TrayColor RingColor(TrayDisplayState state, bool darkTaskbar)
    {
        switch (state)
        {
            case TrayDisplayState.Paused:
                return TrayPalette.TextSecondary(darkTaskbar);
            case TrayDisplayState.Maintenance:
                return TrayPalette.Warning(darkTaskbar);
            default:
                return TrayPalette.MarkStem(darkTaskbar);
        }
    }

    /// <summary>
    /// The central glyph's colour: paused is Text.Secondary, maintenance is
    /// Status.Error.Text, every other state is Mark.Pupil.
    /// </summary>
    public static TrayColor CenterColor(TrayDisplayState state, bool darkTaskbar) =>
        state switch
        {
            TrayDisplayState.Paused => TrayPalette.TextSecondary(darkTaskbar),
            TrayDisplayState.Maintenance => TrayPalette.DestructiveText(darkTaskbar),
            _ => TrayPalette.MarkPupil(darkTaskbar)
        };

    /// <summary>The centre is a hollow ring, not a filled dot.</summary>
    public static bool HollowCenter(TrayDisplayState state) => state is TrayDisplayState.Paused or TrayDisplayState.Maintenance;

    // —— Raster ——

    /// <summary>
    /// Draws the mark into a <c>size * size</c> BGRA32 buffer, for a taskbar background
    /// the caller already knows.
    ///
    /// <para>
    /// Coverage is measured per 8×8 sample grid, so every edge is sub-pixel antialiased.
    /// </para>
    /// </summary>
    public static byte[] Render(TrayFrame frame, bool darkTaskbar, int size)
    {
        // A non-positive size fails here with an argument error rather than at the allocation.
        if (size <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(size));
        }

        // Row-major, top row first, bytes B, G, R, A per pixel. Untouched pixels stay zero, fully
        // transparent.
        var bgra = new byte[size * size * 4];

        var ring = RingColor(frame.State, darkTaskbar);
        var center = CenterColor(frame.State, darkTaskbar);
        var hollowCenter = HollowCenter(frame.State);
        var fullRing = frame.FullRing;
        var (pupilRx, pupilRy) = frame.PupilRadii;
        // Box units per pixel: 16 px gives 2.5, 32 px gives 1.25.
        var inv = 40.0 / size;

        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                // Measure the stroke and the glyph on the same sample grid, so the
                // antialiased outside and the antialiased inside of one edge are
                // computed against the same outline.
                var ringHits = 0;
                var ringPixel = 0;
                for (var sy = 0; sy < Samples; sy++)
                {
                    for (var sx = 0; sx < Samples; sx++)
                    {
                        // Sample centres sit at (sx + 0.5) / 8 of the pixel, scaled into the
                        // 40-unit box.
                        var px = (x + ((sx + 0.5) / Samples)) * inv;
                        var py = (y + ((sy + 0.5) / Samples)) * inv;

                        // A sample within half the stroke width, 3 units, of the path is stroke.
                        // The whole ring uses the closed-form RingDistance; a trimmed one walks
                        // the pieces.
                        if ((fullRing ? RingDistance(px, py) : TrimmedRingDistance(px, py, frame.RingFrom, frame.RingTo)) <= RingLineWidth / 2)
                        {
                            ringHits++;
                            // Skipping the glyph test means the stroke wins where the two overlap.
                            continue;
                        }

                        // Hollow ring or capturing ellipse: the same centre.
                        var dx = (px - CenterX) / pupilRx;
                        var dy = (py - CenterY) / pupilRy;
                        // The hollow centre is an annulus of radii 3.3..5.9, 4.6 ± 1.3. Otherwise
                        // the sample must fall inside the ellipse with the pupil radii.
                        var fill = hollowCenter
                            ? Math.Abs(Math.Sqrt(Sq(px - CenterX) + Sq(py - CenterY)) - HollowRadius)
                                <= HollowLineWidth / 2
                            : (dx * dx) + (dy * dy) <= 1;
                        if (fill)
                        {
                            ringPixel++;
                        }
                    }
                }

                // Pixels with no hit keep their zeroed bytes.
                if (ringHits + ringPixel == 0)
                {
                    continue;
                }

                // A sample counts for the stroke or for the glyph, never both, so the two
                // coverages add.
                var ringAlpha = (ringHits / (double)(Samples * Samples)) * (ring.A / 255.0);
                var centerAlpha = ringPixel / (double)(Samples * Samples) * (center.A / 255.0);
                // Hits total at most 64 and both alphas are at most 1, so outA never exceeds 1.
                var outA = ringAlpha + centerAlpha;

                // If both colours are fully transparent outA is zero; skipping keeps Mix from
                // dividing by it.
                if (outA <= 0)
                {
                    continue;
                }

                var i = ((y * size) + x) * 4;
                // Channels are weighted by each colour's coverage alpha: 32 stroke and 32 glyph
                // hits, both opaque, give the channel mean.
                bgra[i + 0] = Mix(ring.B, ringAlpha, center.B, centerAlpha, outA);
                bgra[i + 1] = Mix(ring.G, ringAlpha, center.G, centerAlpha, outA);
                bgra[i + 2] = Mix(ring.R, ringAlpha, center.R, centerAlpha, outA);
                bgra[i + 3] = (byte)Math.Round(Math.Min(outA, 1) * 255);
            }
        }

        // Live is drawn before the badge. With these constants their knockouts do not meet: the
        // centres are 22.1 units apart and the knockout radii add to 18.5.
        if (frame.Live)
        {
            ApplyLive(bgra, size, darkTaskbar);
        }

        if (frame.Badge)
        {
            ApplyBadge(bgra, size, darkTaskbar);
        }

        return bgra;
    }

    /// <summary>
    /// Overlays the notification badge on a rendered mark: a knockout disc that erases the
    /// glyph first, then the accent disc on the clean field.
    /// </summary>
    public static void ApplyBadge(global::System.Span<byte> bgra, int size, bool darkTaskbar) =>
        ApplyDot(bgra, size, BadgeX, BadgeY, BadgeRadius, BadgeKnockoutRadius, TrayPalette.AccentDot(darkTaskbar));

    /// <summary>
    /// Overlays the live dot on a rendered mark. Same channels as the badge — a knockout
    /// erased with the mark's own alpha, then a solid fill on the clean field. No halo,
    /// no shadow.
    /// </summary>
    public static void ApplyLive(global::System.Span<byte> bgra, int size, bool darkTaskbar) =>
        ApplyDot(bgra, size, LiveX, LiveY, LiveRadius, LiveKnockoutRadius, TrayPalette.LiveDot(darkTaskbar));

    /// <summary>
    /// A solid dot with a contrast knockout: the knockout erases the mark under a disc of
    /// <paramref name="knockoutRadius"/> — the dot's extent plus a clearance — and the dot
    /// then takes the clean field. KnockoutRadius must therefore exceed radius.
    /// </summary>
    private static void ApplyDot(global::System.Span<byte> bgra, int size, double centreX, double centreY, double radius, double knockoutRadius, TrayColor colour)
    {
        if (size <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(size));
        }

        // A longer span is accepted; only its first size × size × 4 bytes are read or written.
        if (bgra.Length < size * size * 4)
        {
            throw new ArgumentException("Buffer is smaller than size x size BGRA.", nameof(bgra));
        }

        // Pixels per box unit, the inverse of Render's inv: 32 px gives 0.8.
        var scale = size / 40.0;

        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                // Both discs on one sample grid, so the knockout's antialiased edge and the
                // dot's are computed against the same disc.
                var eraseA = Coverage(x, y, scale, centreX, centreY, knockoutRadius);
                // Pixels outside the knockout disc are left exactly as Render drew them.
                if (eraseA <= 0)
                {
                    continue;
                }

                // The dot disc lies inside the knockout disc, so wherever the dot has coverage the
                // mark is already at least as much erased.
                var dotA = Coverage(x, y, scale, centreX, centreY, radius) * (colour.A / 255.0);
                var i = ((y * size) + x) * 4;

                // Straight-alpha dot over what the knockout left of the mark.
                var underA = (bgra[i + 3] / 255.0) * (1 - eraseA);
                // Over compositing: the dot over what remains of the mark. With eraseA 1 and a
                // fully covered opaque dot, outA is 1 and the mark is gone.
                var outA = dotA + (underA * (1 - dotA));
                // Nothing is left, e.g. the clearance band fully erased with no dot. All four
                // bytes are cleared, and Blend never divides by zero.
                if (outA <= 0)
                {
                    bgra[i + 0] = bgra[i + 1] = bgra[i + 2] = bgra[i + 3] = 0;
                    continue;
                }

                bgra[i + 0] = Blend(colour.B, bgra[i + 0], dotA, underA, outA);
                bgra[i + 1] = Blend(colour.G, bgra[i + 1], dotA, underA, outA);
                bgra[i + 2] = Blend(colour.R, bgra[i + 2], dotA, underA, outA);
                bgra[i + 3] = (byte)Math.Round(outA * 255);
            }
        }
    }

    /// <summary>
    /// Both inputs are weighted by alpha, then divided by outA to give a straight-alpha channel
    /// back.
    /// </summary>
    private static byte Blend(byte top, byte under, double topA, double underA, double outA) =>
        (byte)Math.Clamp(Math.Round(((top * topA) + (under * underA * (1 - topA))) / outA), 0, 255);

    private static double Coverage(int x, int y, double scale, double centreX, double centreY, double radius)
    {
        var cx = centreX * scale;
        var cy = centreY * scale;
        var r = radius * scale;

        var hits = 0;
        for (var sy = 0; sy < Samples; sy++)
        {
            for (var sx = 0; sx < Samples; sx++)
            {
                var dx = (x + ((sx + 0.5) / Samples)) - cx;
                var dy = (y + ((sy + 0.5) / Samples)) - cy;
                // Squared distances are compared, so no square root per sample.
                if ((dx * dx) + (dy * dy) <= r * r)
                {
                    hits++;
                }
            }
        }

        return hits / (double)(Samples * Samples);
    }

    /// <summary>
    /// Distance from (<paramref name="x"/>,<paramref name="y"/>) to the whole ring path,
    /// in box units.
    ///
    /// <para>
    /// A point INSIDE the ring is the distance to the path, not 0 — the stroke's inside
    /// edge is what must be antialiased.
    /// </para>
    /// </summary>
    public static double RingDistance(double x, double y) =>
        // (28, 35) → (12, 35), corner about (12, 28), (5, 28) → (5, 12), corner about
        // (12, 12), (12, 5) → (28, 5), corner about (28, 12), (35, 12) → (35, 28); the
        // lower-right corner stays open. The centre's glyph is not part of the ring.
        Math.Min(
            Math.Min(
                Math.Min(
                    Math.Min(
                        Math.Min(
                            Math.Min(Segment(x, y, 28, 35, 12, 35), Arc(x, y, 12, 28, 90, 180)),
                            Segment(x, y, 5, 28, 5, 12)),
                        Arc(x, y, 12, 12, 180, 270)),
                    Segment(x, y, 12, 5, 28, 5)),
                Arc(x, y, 28, 12, 270, 360)),
            Segment(x, y, 35, 12, 35, 28));

    private static double Segment(double x, double y, double ax, double ay, double bx, double by)
    {
        var dx = bx - ax;
        var dy = by - ay;
        var t = Math.Clamp((((x - ax) * dx) + ((y - ay) * dy)) / ((dx * dx) + (dy * dy)), 0, 1);
        return Math.Sqrt(Sq(x - (ax + (t * dx))) + Sq(y - (ay + (t * dy))));
    }

    /// <summary>
    /// Distance to a corner of radius 7 about (<paramref name="cx"/>, <paramref name="cy"/>),
    /// or infinity when the point lies outside the corner's angular span
    /// <paramref name="from"/>..<paramref name="to"/> degrees.
    /// </summary>
    private static double Arc(double x, double y, double cx, double cy, double from, double to)
    {
        // Atan2 gives -180..180 degrees, shifted into 0..360 below. Y grows downward, so 90
        // degrees points down the icon.
        var angle = Math.Atan2(y - cy, x - cx) * 180 / Math.PI;
        if (angle < 0)
        {
            angle += 360;
        }

        // A point straight right of the centre reads 0, below a 270..360 span. Counting it as 360
        // keeps that corner's end at (35, 12) inside the span.
        if (to == 360 && angle == 0)
        {
            angle = 360;
        }

        // Both ends of the span are inclusive.
        if (angle < from || angle > to)
        {
            return double.PositiveInfinity;
        }

        // The distance to the radius-7 circle, the same measure on either side of the curve.
        return Math.Abs(Math.Sqrt(Sq(x - cx) + Sq(y - cy)) - 7);
    }

    private static double Sq(double v) => v * v;

    /// <summary>
    /// A coverage-weighted average of the two colours; the weights sum to outA.
    /// </summary>
    private static byte Mix(byte a, double aA, byte b, double bA, double outA) =>
        (byte)Math.Clamp(Math.Round(((a * aA) + (b * bA)) / outA), 0, 255);
}
