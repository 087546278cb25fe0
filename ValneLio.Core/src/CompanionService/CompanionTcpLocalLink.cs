using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using ValneLio.Core.Companion;
using ValneLio.Core.Platform;

namespace ValneLio.Core.CompanionService;

/// <summary>
/// The TCP implementation of <see cref="ICompanionLocalLink"/>, bound to all interfaces on a
/// dynamic port. Only a peer whose address passes <see cref="CompanionLocalAddressPolicy"/> is
/// even offered a handshake; everything past that is the handshake's own problem.
///
/// <para>
/// <b>Ownership.</b> One session at a time. A second phone that reaches the
/// authenticated point displaces the first: the old connection is closed, because two sessions
/// would mean two catch-up streams. Connections that have not authenticated are bounded
/// separately (<see cref="CompanionHandshakeLimiter"/>), so a scanner cannot crowd out the phone
/// that would have completed.
/// </para>
/// </summary>
public sealed class CompanionTcpLocalLink : ICompanionLocalLink, IDisposable
{
    private static readonly TimeSpan SubnetCacheLifetime = TimeSpan.FromSeconds(5);

    private readonly object _gate = new();
    private readonly IX25519 _x25519;
    private readonly ICompanionServiceAdvertiser _advertiser;
    private readonly ILogSink? _log;
    private readonly CompanionPeerTimings _timings;
    private readonly TimeProvider _time;
    private readonly Func<IReadOnlyList<CompanionLocalSubnet>> _subnets;
    private readonly Func<bool> _isSupported;
    private readonly CompanionHandshakeLimiter _limiter;
    private readonly HashSet<CompanionPeerSession> _sessions = new();

    /// <summary>
    /// Sessions finish on their own thread, so their events arrive there. They are queued and
    /// processed on one thread here: the owner decision needs a single order, and calling
    /// outward while holding the gate invites a deadlock the moment a subscriber reaches back in.
    /// </summary>
    private readonly Channel<(CompanionPeerSession Session, CompanionPeerEvent Event)> _events =
        Channel.CreateUnbounded<(CompanionPeerSession, CompanionPeerEvent)>(
            new UnboundedChannelOptions { SingleReader = true });

    private readonly Task _pump;

    private CompanionLocalLinkConfig? _config;
    private TcpListener? _listener;
    private CancellationTokenSource? _acceptCts;
    private CompanionPeerSession? _active;
    private IReadOnlyList<CompanionLocalSubnet>? _cachedSubnets;
    private long _cachedSubnetsAt;
    private bool _loggedUnsupported;
    private bool _disposed;

    public CompanionTcpLocalLink(IX25519 x25519, ICompanionServiceAdvertiser advertiser, ILogSink? log = null)
        : this(x25519, advertiser, log, CompanionPeerTimings.Standard, TimeProvider.System,
               CompanionLocalSubnet.Machine, () => CompanionSecureChannel.IsSupported, new CompanionHandshakeLimiter())
    {
    }

    /// <summary>For tests: inject the clock, the socket timings and the candidate limiter, and
    /// say whether the platform supports the listener so its refusal can be exercised.</summary>
    internal CompanionTcpLocalLink(
        IX25519 x25519,
        ICompanionServiceAdvertiser advertiser,
        ILogSink? log,
        CompanionPeerTimings timings,
        TimeProvider time,
        Func<IReadOnlyList<CompanionLocalSubnet>> subnets,
        Func<bool> isSupported,
        CompanionHandshakeLimiter limiter)
    {
        _x25519 = x25519;
        _advertiser = advertiser;
        _log = log;
        _timings = timings;
        _time = time;
        _subnets = subnets;
        _isSupported = isSupported;
        _limiter = limiter;
        _pump = Task.Run(PumpAsync);
    }

    public event Action<CompanionLocalLinkEvent>? Events;

    public bool IsAdvertising
    {
        get
        {
            lock (_gate)
            {
                return _listener is not null;
            }
        }
    }

    /// <summary>The port the listener actually bound. Zero when it is not running. For tests,
    /// which need something real to connect to.</summary>
    internal int Port
    {
        get
        {
            lock (_gate)
            {
                // Zero when not listening, since the listener binds to port 0 and only a running
                // one has a real port.
                return (_listener?.LocalEndpoint as IPEndPoint)?.Port ?? 0;
            }
        }
    }

    /// <summary>How many peer sessions exist right now, for tests and diagnostics.</summary>
    internal int SessionCount
    {
        get
        {
            lock (_gate)
            {
                return _sessions.Count;
            }
        }
    }

    public void Start(CompanionLocalLinkConfig config)
    {
        TcpListener listener;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            if (!_isSupported())
            {
                // Not an error, and logged only once rather than on every start.
                if (!_loggedUnsupported)
                {
                    Log(LogLevel.Notice, "Local link unavailable on this Windows version");
                    _loggedUnsupported = true;
                }
                return;
            }

            // A changed target must never keep the old sessions open. The same target keeps the
            // current session.
            CompanionLocalLinkConfig? previous = _config;
            if (previous is not null && !SameTarget(previous, config))
            {
                foreach (CompanionPeerSession session in _sessions.ToArray())
                {
                    session.Close();
                }
            }
            // The new config is stored even when already listening; Admit builds the session's
            // identity and known phone from whatever config is current at accept time.
            _config = config;

            if (_listener is not null)
            {
                // Already listening. The new config applies to the next connection.
                return;
            }

            listener = CreateListener();
            if (listener is null)
            {
                Log(LogLevel.Error, "Local link listener could not be created");
                // Clearing the config makes Admit refuse anything, and keeps a later Start from
                // comparing against a target that never listened.
                _config = null;
                return;
            }
            _listener = listener;
            _acceptCts = new CancellationTokenSource();
            // The token is read inside the task, and the task starts while the gate is still held.
            _ = Task.Run(() => AcceptLoopAsync(listener, _acceptCts.Token));
            try
            {
                // Advertising failure does not undo the listener, so IsAdvertising reports the
                // listener only, not whether the advertisement went out.
                _advertiser.Advertise(((IPEndPoint)listener.LocalEndpoint).Port);
            }
            catch (Exception ex)
            {
                // An advertising failure leaves the listener up.
                Log(LogLevel.Error, $"Local link advertising failed; errorType={ex.GetType().Name}");
            }
            Log(LogLevel.Notice, "Local link advertising started");
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _config = null;
            bool wasListening = _listener is not null;
            if (wasListening)
            {
                _acceptCts?.Cancel();
                _acceptCts?.Dispose();
                _acceptCts = null;
                try
                {
                    _listener!.Stop();
                }
                catch (SocketException)
                {
                    // Already gone; the listener object is discarded below either way.
                }
                _listener = null;
                try
                {
                    _advertiser.Withdraw();
                }
                catch (Exception ex)
                {
                    Log(LogLevel.Error, $"Local link withdraw failed; errorType={ex.GetType().Name}");
                }
            }
            // Closing is not conditional on the listener: a stop could reach sessions that were
            // spawned before it ran and would otherwise outlive the decision to stop.
            foreach (CompanionPeerSession session in _sessions.ToArray())
            {
                session.Close();
            }
            if (wasListening)
            {
                Log(LogLevel.Notice, "Local link advertising stopped");
            }
        }
    }

    public void Send(string type, string payloadJson)
    {
        // Unknown types, no active session and unparseable JSON are all dropped silently rather
        // than thrown.
        if (!CompanionMessageTypes.TryParse(type, out CompanionMessageType parsed))
        {
            return;
        }
        CompanionPeerSession? active;
        lock (_gate)
        {
            // Snapshot under the gate, then send outside it. A session displaced in the meantime
            // just gets one more send.
            active = _active;
        }
        if (active is null)
        {
            return;
        }
        CompanionJsonValue value;
        try
        {
            value = CompanionJson.Parse(Encoding.UTF8.GetBytes(payloadJson));
        }
        catch (CompanionJsonException)
        {
            return;
        }
        active.Send(parsed, value);
    }

    public void UnpairAndClose(CompanionPairingEndReason reason)
    {
        CompanionPeerSession? active;
        lock (_gate)
        {
            active = _active;
        }
        // Any reason other than the two disconnects goes to the phone as SignedOut.
        active?.UnpairAndClose(reason switch
        {
            CompanionPairingEndReason.MacDisconnected => CompanionUnpairReason.MacDisconnected,
            CompanionPairingEndReason.PhoneDisconnected => CompanionUnpairReason.PhoneDisconnected,
            _ => CompanionUnpairReason.SignedOut,
        });
        // Stopping afterwards also withdraws the advertisement and closes every other session, so
        // nothing keeps talking to an unpaired phone.
        Stop();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
        }
        Stop();
        lock (_gate)
        {
            _disposed = true;
        }
        // Completed only after Stop, so Ended events from the sessions it closed are still queued.
        // Writes after this fail quietly, and the pump ends once the queue drains.
        _events.Writer.TryComplete();
        try
        {
            // Bounded at one second, so a subscriber stuck in Events cannot hang disposal.
            _pump.Wait(TimeSpan.FromSeconds(1));
        }
        catch (AggregateException)
        {
            // Pending subscriber work does not hold up disposal.
        }
        if (_advertiser is IDisposable disposable)
        {
            disposable.Dispose();
        }
    }

    public override string ToString() => $"CompanionTcpLocalLink {{ Advertising = {IsAdvertising} }}";

    /// <summary>The dual-stack all-interfaces listener, falling back to IPv4-only where the
    /// dual-stack option is not available. <c>null</c> when neither can be bound.</summary>
    private static TcpListener? CreateListener()
    {
        try
        {
            TcpListener tcp = new(IPAddress.IPv6Any, 0);
            // DualMode lets the IPv6 socket also accept IPv4 peers, which arrive as IPv4-mapped
            // addresses.
            tcp.Server.DualMode = true;
            // Backlog 8 bounds connections the OS holds before AcceptLoopAsync takes them; the
            // limiter only sees accepted ones.
            tcp.Start(backlog: 8);
            return tcp;
        }
        catch (Exception ex) when (ex is SocketException or NotSupportedException)
        {
            try
            {
                TcpListener tcp = new(IPAddress.Any, 0);
                tcp.Start(backlog: 8);
                return tcp;
            }
            catch (SocketException)
            {
                return null;
            }
        }
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            Socket socket;
            try
            {
                socket = await listener.AcceptSocketAsync(ct).ConfigureAwait(false);
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                // Stopped on purpose.
                break;
            }
            catch (ObjectDisposedException)
            {
                // The listener was disposed.
                break;
            }
            catch (SocketException)
            {
                // Transient accept failures (the port being reused mid-cancel, a reset) must not
                // end the loop while the listener is supposed to be alive.
                continue;
            }
            catch (InvalidOperationException)
            {
                // The listener was stopped out from under the accept.
                break;
            }
            try
            {
                Admit(socket);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, $"Local link connection failed; errorType={ex.GetType().Name}");
                // A failed admission never leaves the accepted socket open.
                Refuse(socket);
            }
        }
    }

    /// <summary>
    /// A connection the OS handed us: refused before a byte of the protocol is spoken unless it
    /// comes from a local address and there is room for another unauthenticated one, and
    /// handshaked otherwise.
    /// </summary>
    private void Admit(Socket socket)
    {
        IPAddress? address = (socket.RemoteEndPoint as IPEndPoint)?.Address;
        // The address check runs before the limiter, so refused non-local peers never count
        // against its budget.
        if (address is null || !CompanionLocalAddressPolicy.IsAllowed(address, LocalSubnets()))
        {
            Refuse(socket);
            Log(LogLevel.Notice, "Local link connection refused; not local");
            return;
        }

        CompanionPeerSession session;
        lock (_gate)
        {
            // Checked again under the gate: Stop or Dispose may have run between accept and here.
            if (_listener is null || _config is null || _disposed)
            {
                Refuse(socket);
                return;
            }
            // Counts candidates already present, not this one, before asking the limiter for room.
            int unauthenticated = _sessions.Count(static s => !s.IsAuthenticated);
            if (!_limiter.Admit(CompanionLocalAddressPolicy.HostKey(address), _time.GetUtcNow(), unauthenticated))
            {
                Refuse(socket);
                Log(LogLevel.Notice, "Local link connection refused");
                return;
            }

            ConfigureSocket(socket);
            byte[] privateKey = _config.Identity.PrivateKey;
            ICompanionIdentity identity;
            try
            {
                identity = SoftwareCompanionIdentity.FromPrivateKeyRaw(privateKey);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(privateKey);
            }
            // Only the configured phone's key is known, so no other phone can finish the
            // handshake.
            Dictionary<string, byte[]> knownPhones = new(StringComparer.Ordinal)
            {
                [_config.Phone.CompanionId] = _config.Phone.PublicKey,
            };
            session = new CompanionPeerSession(
                socket,
                identity,
                _config.MacDeviceId,
                knownPhones,
                _x25519,
                _timings,
                _time,
                OnSessionEvent);
            _sessions.Add(session);
        }
        _ = Task.Run(session.RunAsync);
    }

    private static void Refuse(Socket socket)
    {
        try
        {
            // Linger on with zero timeout makes the close a reset: no FIN exchange and no
            // TIME_WAIT on this side.
            socket.LingerState = new LingerOption(true, 0);
        }
        catch (Exception)
        {
            // The socket may already be gone; closing it is the point, not a way to trip higher up.
        }
        try
        {
            socket.Dispose();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Keep-alive so a peer that vanished without a FIN is noticed (a session thread blocked in
    /// a read would otherwise sit there forever). Failures here are not allowed to break an
    /// otherwise usable connection.
    /// </summary>
    private static void ConfigureSocket(Socket socket)
    {
        try
        {
            socket.NoDelay = true;
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            // Aggressive enough to find a phone that walked away, sparse enough to cost nothing.
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, (int)TimeSpan.FromSeconds(20).TotalSeconds);
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 10);
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 3);
        }
        catch (Exception ex) when (ex is SocketException or PlatformNotSupportedException or NotSupportedException)
        {
            // Keep-alive is a nicety, not load-bearing.
        }
    }

    private IReadOnlyList<CompanionLocalSubnet> LocalSubnets()
    {
        lock (_gate)
        {
            // Subnets are reused for 5 seconds, so a burst of connections costs one lookup.
            if (_cachedSubnets is not null
                && _time.GetElapsedTime(_cachedSubnetsAt) < SubnetCacheLifetime)
            {
                return _cachedSubnets;
            }
        }
        // Queried outside the gate, so Start, Stop and the pump are not held up by it. Two callers
        // racing here both query, and the later result wins.
        IReadOnlyList<CompanionLocalSubnet> subnets = _subnets();
        lock (_gate)
        {
            _cachedSubnets = subnets;
            _cachedSubnetsAt = _time.GetTimestamp();
        }
        return subnets;
    }

    private static bool SameTarget(CompanionLocalLinkConfig a, CompanionLocalLinkConfig b)
    {
        // The normalized target (one paired phone, this Mac, its key) is what distinguishes
        // "the config was refreshed" from "the link now points at somebody else".
        return a.MacDeviceId == b.MacDeviceId
            && a.Phone == b.Phone
            && a.Identity.PublicKeyBase64 == b.Identity.PublicKeyBase64;
    }

    private void OnSessionEvent(CompanionPeerSession session, CompanionPeerEvent peerEvent)
    {
        // On the unbounded channel this fails only after completion, that is, after disposal, when
        // events are dropped.
        _events.Writer.TryWrite((session, peerEvent));
    }

    private async Task PumpAsync()
    {
        await foreach ((CompanionPeerSession session, CompanionPeerEvent peerEvent) in _events.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            try
            {
                Handle(session, peerEvent);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, $"Local link event failed; errorType={ex.GetType().Name}");
            }
        }
    }

    private void Handle(CompanionPeerSession session, CompanionPeerEvent peerEvent)
    {
        CompanionLocalLinkEvent? outward = null;
        CompanionPeerSession? displaced = null;
        lock (_gate)
        {
            switch (peerEvent)
            {
                case CompanionPeerEvent.Authenticated:
                    // Both checks stop a session that is already gone from becoming the active
                    // one.
                    if (!_sessions.Contains(session))
                    {
                        // Closed between its handshake and reaching the pump.
                        break;
                    }
                    if (session.IsFinished)
                    {
                        // Ended before its authentication reached the pump.
                        break;
                    }
                    CompanionPeerSession? current = _active;
                    // The displaced session leaves the set now, so its own Ended later finds it
                    // inactive and raises no second Ended outward.
                    if (current is not null && !ReferenceEquals(current, session))
                    {
                        displaced = current;
                        _sessions.Remove(current);
                    }
                    _active = session;
                    outward = new CompanionLocalLinkEvent.Authenticated();
                    break;

                case CompanionPeerEvent.SyncRequested:
                    // Only the active session may drive sync, acks and unpair. A displaced session
                    // or an unauthenticated candidate is ignored.
                    if (!ReferenceEquals(_active, session))
                    {
                        break;
                    }
                    outward = new CompanionLocalLinkEvent.SyncRequested();
                    break;

                case CompanionPeerEvent.Acked acked:
                    if (!ReferenceEquals(_active, session))
                    {
                        break;
                    }
                    outward = new CompanionLocalLinkEvent.Acked(acked.Item.TriggerId.RawValue, acked.Item.Revision);
                    break;

                case CompanionPeerEvent.Unpaired unpaired:
                    if (!ReferenceEquals(_active, session))
                    {
                        break;
                    }
                    outward = new CompanionLocalLinkEvent.PhoneUnpaired(CompanionWireNames.ToWire(unpaired.Reason));
                    break;

                case CompanionPeerEvent.Ended ended:
                    // Removed whether or not it was active, so the unauthenticated count the
                    // limiter sees shrinks.
                    _sessions.Remove(session);
                    if (ReferenceEquals(_active, session))
                    {
                        _active = null;
                        outward = new CompanionLocalLinkEvent.Ended();
                        Log(LogLevel.Notice, $"Local link session ended; reason={ended.Reason}");
                    }
                    else if (ended.Reason != CompanionPeerEndReason.Closed)
                    {
                        // A candidate that never became the active session. A close the process
                        // asked for is not worth logging.
                        Log(LogLevel.Notice, $"Local link handshake ended; reason={ended.Reason}");
                    }
                    break;
            }
        }

        // Closed only after the gate is released, so Close runs without holding the lock.
        displaced?.Close();
        if (outward is null)
        {
            return;
        }
        try
        {
            // Raised outside the gate, as the events field's comment requires.
            Events?.Invoke(outward);
        }
        catch (Exception ex)
        {
            // A subscriber failing must not stop the link handling the next event. Not logged as
            // an exception: the subscriber's own code owns that diagnostic.
            Log(LogLevel.Error, $"Local link listener failed; errorType={ex.GetType().Name}");
        }
    }

    private void Log(LogLevel level, string message)
    {
        _log?.Log(LogCategory.Network, level, message);
    }
}
