namespace ValneLio.Core.Platform;

/// <summary>DPI-independent rectangle (DIPs).</summary>
public readonly record struct RectD(double X, double Y, double Width, double Height);

/// <summary>Rectangle in physical pixels.</summary>
public readonly record struct RectI(int X, int Y, int Width, int Height);

/// <summary>
/// Stable, opaque handle for one monitor. <c>Handle</c> must be STABLE WITHIN A RUN only
/// — e.g. the monitor HMONITOR handle on Windows, which could be reused after a
/// monitor is unplugged or the OS DPI context changes.
/// Do not persist it or compare across app restarts.
/// </summary>
public readonly record struct MonitorId(long Handle);

/// <summary>
/// Value equality compares both doubles exactly, so sizes computed by different routes may compare
/// unequal.
/// </summary>
public readonly record struct SizeMm(double Width, double Height);

/// <remarks>
/// Monitor coordinates are bottom-right exclusive pixel boundaries:
/// <c>Right = X + Width</c>, <c>Bottom = Y + Height</c>. The point-in-monitor
/// rule is the half-open interval [Left, Right) x [Top, Bottom).
/// </remarks>
public sealed record MonitorGeometry(
    MonitorId Id,
    RectI Bounds,
    RectI WorkArea,
    double Scale,
    bool IsPrimary,
    SizeMm? PhysicalSizeMm = null);
