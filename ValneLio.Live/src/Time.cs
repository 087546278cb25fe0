namespace ValneLio.Live;

/// <summary>Nanosecond units for the session clock.</summary>
public static class Time
{
    public const ulong Millisecond = 1_000_000UL;
    public const ulong Second = 1_000_000_000UL;
}
