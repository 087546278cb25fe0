/*
 * Holds the timing limits for a companion peer connection (handshake, heartbeat, idle, and a
 * two-second flush default) along with a standard preset.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace ValneLio.Core.CompanionService;

public sealed record CompanionPeerTimings(TimeSpan HandshakeTimeout, TimeSpan HeartbeatInterval, TimeSpan IdleTimeout)
{
    public TimeSpan FlushTimeout { get; init; } = TimeSpan.FromSeconds(2);

    public static CompanionPeerTimings Standard { get; } = new(
        HandshakeTimeout: TimeSpan.FromSeconds(5),
        HeartbeatInterval: TimeSpan.FromSeconds(20),
        IdleTimeout: TimeSpan.FromSeconds(60));
}
