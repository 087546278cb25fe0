/*
 * Runs one phone connection from handshake to close: a writer task drains a single-reader outbox
 * to the socket, the caller's task performs the handshake and then the receive loop, and a
 * heartbeat task pings and enforces idleness. Flags, the secure channel, the frame decoder and the
 * outbox byte count are shared across these tasks and outside callers under _gate. Finish is the
 * one place a session ends: it marks it finished, disposes the channel, completes the outbox and
 * raises Ended, then hard-closes at once or after FlushTimeout. RunAsync must be called for
 * anything to flow, because handshake replies only reach the socket through the writer it starts.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using ValneLio.Core.Companion;

namespace ValneLio.Core.CompanionService;

/// <summary>
/// One accepted, authenticating-or-synced phone connection. The
/// constructor takes an already-accepted <see cref="Socket"/>.
/// </summary>
public sealed class CompanionPeerSession
{
    /// <summary>
    /// Cap on framed bytes queued but not yet sent (8 × 1024 × 1024 = 8,388,608); Enqueue ends the
    /// session with ChannelError once the running total passes it.
    /// </summary>
    internal const int MaxOutboxBytes = 8 * 1024 * 1024;
    private readonly Socket _socket;
    private readonly ICompanionIdentity _identity;
    private readonly string _macId;
    private readonly IReadOnlyDictionary<string, byte[]> _pins;
    private readonly IX25519 _x25519;
    private readonly CompanionPeerTimings _timings;
    private readonly TimeProvider _time;
    private readonly Action<CompanionPeerSession, CompanionPeerEvent> _onEvent;
    private readonly object _gate = new();
    private readonly Channel<byte[]> _outbox = Channel.CreateUnbounded<byte[]>(
        new UnboundedChannelOptions { SingleReader = true });
    private readonly CancellationTokenSource _cts = new();
    private readonly CompanionFrameDecoder _decoder = new(8192);
    /// <summary>
    /// One socket read can decode to several frames; the extras wait here so ReadFrameAsync can
    /// return one per call.
    /// </summary>
    private readonly Queue<byte[]> _frames = new();
    private readonly byte[] _buffer = new byte[64 * 1024];
    private CompanionSecureChannel? _channel;
    private string? _sessionId;
    private bool _authenticated;
    private bool _synced;
    private bool _finished;
    private bool _graceful;
    private long _outboxBytes;
    /// <summary>
    /// Frame size limit while unauthenticated; HandshakeAsync raises it to
    /// CompanionFraming.MaxPayload once the handshake succeeds.
    /// </summary>
    private int _sendLimit = 8192;
    /// <summary>
    /// TimeProvider timestamp of the last received frame, written by the receive loop and read by
    /// the heartbeat, hence the Interlocked access.
    /// </summary>
    private long _lastFrameAt;
    /// <summary>
    /// 0 until HardClose first runs, then 1, so the cancel and socket dispose happen once.
    /// </summary>
    private int _closed;

    public CompanionPeerSession(Socket socket, ICompanionIdentity identity, string macId,
                                IReadOnlyDictionary<string, byte[]> pins, IX25519 x25519,
                                CompanionPeerTimings timings, TimeProvider time,
                                Action<CompanionPeerSession, CompanionPeerEvent> onEvent)
    {
        _socket = socket; _identity = identity; _macId = macId; _pins = pins;
        _x25519 = x25519; _timings = timings; _time = time; _onEvent = onEvent;
        // Gives the heartbeat's idle check a baseline before any frame arrives.
        _lastFrameAt = time.GetTimestamp();
    }

    public bool IsAuthenticated { get { lock (_gate) return _authenticated && !_finished; } }
    public bool IsSynced { get { lock (_gate) return _synced && !_finished; } }
    public bool IsFinished { get { lock (_gate) return _finished; } }

    public async Task RunAsync()
    {
        // Started before the handshake because ServerHello and AuthOk are sent only by this loop.
        var writer = Task.Run(WriteLoopAsync);
        try
        {
            if (await HandshakeAsync().ConfigureAwait(false))
            {
                _ = Task.Run(HeartbeatAsync);
                await ReceiveLoopAsync().ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
            // Covers handshake timeouts (the cancelled receive throws) and any other failure; if
            // the session already ended, Finish does nothing.
            Finish(CompanionPeerEndReason.Closed);
        }
        await CloseAfterAsync(writer).ConfigureAwait(false);
        if (_identity is IDisposable disposableIdentity)
            disposableIdentity.Dispose();
    }

    public bool Send(CompanionMessageType type, CompanionJsonValue payload)
    {
        lock (_gate)
        {
            // Sending needs a completed SyncRequest as well as a channel, so before sync only
            // handshake frames ever leave.
            if (_finished || !_synced || _channel == null) return false;
            var envelope = new CompanionEnvelope(Guid.NewGuid().ToString().ToUpperInvariant(),
                type, _time.GetUtcNow(), _sessionId!, payload);
            byte[] cipher;
            // A sealing failure ends the whole session, not only this message.
            try { cipher = _channel.Seal(envelope); }
            catch (CompanionChannelException) { Finish(CompanionPeerEndReason.ChannelError); return false; }
            return Enqueue(cipher);
        }
    }

    public void UnpairAndClose(CompanionUnpairReason reason)
    {
        lock (_gate)
        {
            if (_finished) return;
            // Send re-enters _gate on the same thread; the Unpair frame is queued before Finish
            // completes the outbox, so the writer can still deliver it during the flush.
            if (_synced)
                Send(CompanionMessageType.Unpair, new CompanionUnpair(reason).ToJsonValue());
            Finish(CompanionPeerEndReason.Closed, graceful: true);
        }
    }

    public void Close() => Finish(CompanionPeerEndReason.Closed);
    public override string ToString() =>
        $"CompanionPeerSession {{ Authenticated = {_authenticated}, Synced = {_synced}, Finished = {_finished} }}";

    private async Task<bool> HandshakeAsync()
    {
        // Each handshake read gets its own HandshakeTimeout, linked to _cts so HardClose also
        // cancels it.
        using var hello = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        hello.CancelAfter(_timings.HandshakeTimeout);
        var frame = await ReadFrameAsync(hello.Token).ConfigureAwait(false);
        // Null means the peer closed the socket before a full frame arrived.
        if (frame is null)
            return Fail(CompanionPeerEndReason.HandshakeFailed);

        var responder = new CompanionHandshakeResponder(_identity, _macId, _pins, _x25519);
        byte[] serverHello;
        try
        {
            serverHello = responder.ReceiveClientHello(frame);
        }
        catch (CompanionHandshakeException)
        {
            return Reject();
        }

        lock (_gate)
        {
            // Another thread may have closed the session during the read; nothing is queued for a
            // finished session.
            if (_finished)
                return false;
            Enqueue(serverHello);
        }

        using var finish = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        finish.CancelAfter(_timings.HandshakeTimeout);
        var clientFinish = await ReadFrameAsync(finish.Token).ConfigureAwait(false);
        if (clientFinish is null)
            return Fail(CompanionPeerEndReason.HandshakeFailed);

        CompanionHandshakeResult accepted;
        try
        {
            accepted = responder.ReceiveClientFinish(clientFinish);
        }
        catch (CompanionHandshakeException)
        {
            return Reject();
        }

        lock (_gate)
        {
            if (_finished)
                return false;
            // _synced stays false here, so Send still refuses until the phone sends SyncRequest.
            _channel = accepted.Channel;
            _sessionId = accepted.SessionId;
            _authenticated = true;
            _sendLimit = CompanionFraming.MaxPayload;
            Enqueue(accepted.AuthOkFrame);
        }
        // Raised outside the lock, after AuthOk is queued.
        _onEvent(this, new CompanionPeerEvent.Authenticated());
        return true;
    }

    private bool Reject()
    {
        lock (_gate)
        {
            if (_finished) return false;
            // The failure frame must be queued before Finish completes the outbox, and the
            // graceful finish gives the writer FlushTimeout to send it.
            Enqueue(CompanionHandshakeResponder.AuthFailedFrame());
            Finish(CompanionPeerEndReason.HandshakeFailed, graceful: true);
        }
        return false;
    }

    private bool Fail(CompanionPeerEndReason reason)
    {
        Finish(reason);
        return false;
    }

    private async Task ReceiveLoopAsync()
    {
        try
        {
            do
            {
                byte[]? frame = await ReadFrameAsync(_cts.Token).ConfigureAwait(false);
                if (frame == null) { Finish(CompanionPeerEndReason.Closed); return; }
                // Refreshed before decryption, so even a frame that later fails to open counts as
                // activity.
                Interlocked.Exchange(ref _lastFrameAt, _time.GetTimestamp());
                CompanionEnvelope envelope;
                lock (_gate)
                {
                    if (_finished || _channel == null)
                        return;
                    // Opened under _gate because Finish may dispose the channel from another
                    // thread.
                    try { envelope = _channel.OpenEnvelope(frame); }
                    catch (Exception ex) when (ex is CompanionChannelException or CompanionJsonException)
                    { Finish(CompanionPeerEndReason.ChannelError); return; }
                }
                Dispatch(envelope);
            } while (!IsFinished);
        }
        catch (Exception)
        {
            // Passing Closed when already finished is a no-op in Finish; otherwise an unexpected
            // read error is reported as ConnectionLost.
            lock (_gate) { Finish(_finished ? CompanionPeerEndReason.Closed : CompanionPeerEndReason.ConnectionLost); }
        }
    }

    private void Dispatch(CompanionEnvelope envelope)
    {
        switch (envelope.Type)
        {
            case CompanionMessageType.SyncRequest:
                lock (_gate)
                {
                    if (_finished) return;
                    // From here Send accepts messages for this session.
                    _synced = true;
                    _onEvent(this, new CompanionPeerEvent.SyncRequested());
                }
                break;
            case CompanionMessageType.Ack:
                CompanionAckItem? ack = null;
                // A missing or malformed ack payload is dropped without ending the session.
                try { if (envelope.P != null) ack = CompanionAckItem.FromJsonValue(envelope.P); }
                catch (CompanionJsonException) { }
                if (ack == null) return;
                lock (_gate) { if (!_finished) _onEvent(this, new CompanionPeerEvent.Acked(ack)); }
                break;
            case CompanionMessageType.Ping:
                // Echoes the peer's payload; Send returns false and nothing is sent if the session
                // is not yet synced.
                Send(CompanionMessageType.Pong, envelope.P!);
                break;
            case CompanionMessageType.Unpair:
                var reason = CompanionUnpairReason.Other;
                // An absent or unparseable reason falls back to Other.
                try { if (envelope.P != null) reason = CompanionUnpair.FromJsonValue(envelope.P).Reason; }
                catch (CompanionJsonException) { }
                lock (_gate)
                {
                    if (_finished) return;
                    // Unpaired is reported before Finish raises Ended.
                    _onEvent(this, new CompanionPeerEvent.Unpaired(reason));
                    Finish(CompanionPeerEndReason.Closed);
                }
                break;
            case CompanionMessageType.ProtocolError:
                Finish(CompanionPeerEndReason.ChannelError);
                break;
        }
    }

    private async Task HeartbeatAsync()
    {
        try
        {
            while (!IsFinished)
            {
                // Cancelled by HardClose through _cts, which ends the loop via the catch below.
                await Task.Delay(_timings.HeartbeatInterval, _time, _cts.Token).ConfigureAwait(false);
                if (IsFinished)
                    return;
                // For example, with a 15 s interval and 45 s idle timeout, a peer silent since
                // time 0 is ended on the tick near 45 s; any received frame, including a Pong,
                // resets the clock.
                if (_time.GetElapsedTime(Interlocked.Read(ref _lastFrameAt)) >= _timings.IdleTimeout)
                {
                    Finish(CompanionPeerEndReason.Idle);
                    return;
                }
                Send(CompanionMessageType.Ping,
                    new CompanionJsonObjectBuilder()
                        .Add("n", System.Security.Cryptography.RandomNumberGenerator.GetInt32(1_000_000)).Build());
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task<byte[]?> ReadFrameAsync(CancellationToken ct)
    {
        while (_frames.Count == 0)
        {
            // A read fills the shared buffer; the decoder may keep a partial frame until later
            // reads complete it.
            var count = await _socket.ReceiveAsync(_buffer.AsMemory(), SocketFlags.None, ct).ConfigureAwait(false);
            if (count == 0)
                return null;
            IReadOnlyList<byte[]> frames;
            lock (_gate)
                frames = _decoder.Append(_buffer.AsSpan(0, count));
            foreach (var frame in frames) _frames.Enqueue(frame);
        }
        return _frames.Dequeue();
    }

    /// <summary>
    /// Every caller holds _gate, which protects _outboxBytes and the Finish calls here.
    /// </summary>
    private bool Enqueue(byte[] payload)
    {
        if (payload.Length == 0)
            return false;
        byte[] frame;
        // Throws when the payload exceeds _sendLimit, for example a large payload before
        // authentication.
        try { frame = CompanionFrameEncoder.Frame(payload, _sendLimit); }
        catch (CompanionFrameException) { Finish(CompanionPeerEndReason.ChannelError); return false; }
        _outboxBytes += frame.Length;
        // Example: with 7 MiB still unsent, queuing a 2 MiB frame makes 9 MiB > 8 MiB, so the
        // session ends and that frame is never written.
        if (_outboxBytes > MaxOutboxBytes) { Finish(CompanionPeerEndReason.ChannelError); return false; }
        // False once Finish has completed the writer.
        return _outbox.Writer.TryWrite(frame);
    }

    private async Task WriteLoopAsync()
    {
        try
        {
            // Completing the outbox lets this loop drain frames already queued and then exit;
            // cancellation stops it at once.
            await foreach (var frame in _outbox.Reader.ReadAllAsync(_cts.Token).ConfigureAwait(false))
            {
                try { await _socket.SendAsync(frame, SocketFlags.None, _cts.Token).ConfigureAwait(false); }
                catch (Exception)
                {
                    lock (_gate) Finish(CompanionPeerEndReason.ConnectionLost);
                    return;
                }
                // Only bytes actually sent are removed from the outbox total.
                _outboxBytes -= frame.Length;
            }
        }
        catch (OperationCanceledException) { }
    }

    private void Finish(CompanionPeerEndReason reason, bool graceful = false)
    {
        lock (_gate)
        {
            // Idempotent: later calls keep the first reason and gracefulness.
            if (_finished)
                return;
            _finished = true;
            _graceful = graceful;
            _synced = false;
            _channel?.Dispose();
            _channel = null;
            // Further Enqueue calls fail; frames already queued stay readable by the writer.
            _outbox.Writer.TryComplete();
            _onEvent(this, new CompanionPeerEvent.Ended(reason));
        }
        if (graceful)
            _ = Task.Delay(_timings.FlushTimeout, _time).ContinueWith(_ => HardClose(), TaskScheduler.Default);
        else
            HardClose();
    }

    private async Task CloseAfterAsync(Task writer)
    {
        bool graceful;
        lock (_gate)
        {
            // Read under the lock because Finish sets it from other threads.
            graceful = _graceful;
        }
        if (graceful)
        {
            try
            {
                using var flush = new CancellationTokenSource(_timings.FlushTimeout, _time);
                // First lets the writer drain within FlushTimeout, then discards incoming data
                // until the peer closes; a timeout or error just moves on to HardClose.
                await writer.WaitAsync(flush.Token).ConfigureAwait(false);
                while (await _socket.ReceiveAsync(_buffer.AsMemory(), SocketFlags.None, flush.Token).ConfigureAwait(false) > 0)
                {
                }
            }
            catch (Exception) { }
        }
        HardClose();
        // Awaited only to observe its completion; its exceptions are ignored.
        try { await writer.ConfigureAwait(false); } catch (Exception) { }
    }

    private void HardClose()
    {
        // Whichever caller swaps in 1 first does the work; the rest return.
        if (Interlocked.Exchange(ref _closed, 1) != 0)
            return;
        // Cancelling _cts stops pending reads, the writer and the heartbeat before the socket is
        // disposed.
        try { _cts.Cancel(); }
        catch (ObjectDisposedException) { }
        try { _socket.Dispose(); } catch (Exception) { }
    }
}
