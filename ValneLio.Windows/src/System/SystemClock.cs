/*
 * Supplies the real current UTC time through IClock, via one shared instance.
 */
using System;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.System;

public sealed class SystemClock : IClock
{
    public static SystemClock Instance { get; } = new();

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
