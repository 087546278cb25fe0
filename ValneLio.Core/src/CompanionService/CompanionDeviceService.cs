/*
 * Delivers capture events and answers from the Mac to a paired iPhone over two paths: a local link
 * that carries messages directly once the phone has authenticated and asked to sync, and a relay
 * that gets every started and failed event plus most live events. Relay calls run one at a time on
 * a background pump that drains a bounded job list under a lock. Link callbacks, expiry timers and
 * device-id lookups hand their results to the main thread, where pairing, advertising and sync
 * state are kept. The rest of the file decodes account socket frames, times reconnects for that
 * socket, and wraps a ClientWebSocket that receives only bounded, whole text messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ValneLio.Core.Companion;
using ValneLio.Core.Models;
using ValneLio.Core.Platform;

namespace ValneLio.Core.CompanionService
{
    /// <summary>
    /// Owns the Mac side of companion delivery. While the companion session is
    /// active and the pinned iPhone is the output target, it advertises the
    /// secure local link and serves replay. Capture events and results travel
    /// over the local link when a phone is synced, and over the relay as well.
    /// The card's connected state alone never starts advertising or relay work.
    /// Performs no platform I/O.
    /// </summary>
    public sealed class CompanionDeviceService : ICompanionDelivery
    {
        /// <summary>
        /// Caps how many live-line jobs may wait in the relay list at once; AppendBounded sheds the
        /// oldest live lines past this count.
        /// </summary>
        public const int MaxPendingLiveLines = 64;
        /// <summary>
        /// Caps the whole relay list, whatever the job kinds.
        /// </summary>
        public const int MaxPendingRelayJobs = 128;

        private readonly ICompanionKeyStore _keys;
        private readonly ICompanionRelay _relay;
        private readonly ICompanionLocalLink _link;
        private readonly IClock _clock;
        private readonly IMainThread _main;
        private readonly Func<string> _computerName;
        private readonly Func<TimeSpan, CancellationToken, Task> _delay;
        private readonly ILogSink _log;
        /// <summary>
        /// Holds answers passed to Forward so that they can be replayed when a phone syncs; entries
        /// are pruned as they expire and removed when acknowledged.
        /// </summary>
        private readonly CompanionResultQueue _queue = new CompanionResultQueue();
        /// <summary>
        /// Guards _jobs, _droppedLiveLines, _pumping and _pumpGeneration, which callers and the
        /// pump both touch.
        /// </summary>
        private readonly object _jobsGate = new object();
        private readonly List<CompanionRelayJob> _jobs = new List<CompanionRelayJob>();
        /// <summary>
        /// Cancellation source for the single pending expiry timer; replacing it makes any older
        /// timer's callback do nothing.
        /// </summary>
        private CancellationTokenSource _expiry;
        private CompanionPinnedPhone _pinned;
        private bool _phoneConnected;
        private bool _targetIsIPhone;
        private string _macId;
        private Task _macIdTask;
        /// <summary>
        /// Bumped on sign-out so that a device-id lookup already in flight cannot store its result.
        /// </summary>
        private int _macIdGeneration;
        private bool _authenticated;
        private bool _synced;
        private Task _pump;
        private bool _pumping;
        /// <summary>
        /// Bumped by ResetRelayQueue; a pump started under an older value stops at its next take.
        /// </summary>
        private int _pumpGeneration;
        private int _droppedLiveLines;
        /// <summary>
        /// Bumped when a capture session ends; live-line jobs stamped with an older value are
        /// skipped instead of sent.
        /// </summary>
        private int _liveGeneration;
        /// <summary>
        /// The config last passed to the link's Start, compared so that advertising is not
        /// restarted without need.
        /// </summary>
        private CompanionLocalLinkConfig _advertised;

        public CompanionDeviceService(
            ICompanionKeyStore keys,
            ICompanionRelay relay,
            ICompanionLocalLink link,
            IClock clock,
            IMainThread mainThread,
            Func<string> computerName,
            Func<TimeSpan, CancellationToken, Task> delay = null,
            ILogSink log = null)
        {
            _keys = keys;
            _relay = relay;
            _link = link;
            _clock = clock;
            _main = mainThread;
            _computerName = computerName;
            // With no delay supplied, expiry timers use Task.Delay.
            _delay = delay ?? ((d, ct) => Task.Delay(d, ct));
            _log = log;
        }

        public bool IsPaired { get; private set; }
        public bool HasLocalLink { get; private set; }
        public bool IsActive { get; private set; }
        public bool IsAdvertising => _link.IsAdvertising;
        /// <summary>
        /// Counts the result queue as of the current clock time.
        /// </summary>
        public int QueuedCount => _queue.Count(_clock.UtcNow);

        /// <summary>Jobs waiting to be delivered. Never more than MaxPendingRelayJobs.</summary>
        internal int PendingRelayJobs
        {
            get { lock (_jobsGate) return _jobs.Count; }
        }

        /// <summary>Awaitable handle on the running pump; null while idle.</summary>
        internal Task PumpTask => _pump;

        internal Task MacIdTask => _macIdTask;

        public event Action Changed;
        public event Action<string> PhoneEndedPairing;

        public string NewTriggerId()
        {
            return CompanionTriggerId.Make(_clock.UtcNow).RawValue;
        }

        /// <summary>
        /// Advertises only while the session is active, the answer should land
        /// on a pinned iPhone, and this computer's device id is known.
        /// </summary>
        public static bool ShouldAdvertise(bool active, bool targetIsIPhone, bool phonePinned, bool macIdKnown)
        {
            return active && targetIsIPhone && phonePinned && macIdKnown;
        }

        /// <summary>The relay job for a live event, or null when nothing should be queued.</summary>
        public static CompanionRelayJob RelayJobForLive(LiveForwardEvent liveEvent, bool synced, int generation)
        {
            // Only Line events get a generation stamp, so only they can be dropped when a capture
            // session ends; other live events keep a null generation and are always sent.
            if (liveEvent is LiveForwardEvent.Line line)
            {
                // A non-final line already went over the synced local link, so the relay gets it
                // only if it is final.
                if (!line.IsFinal && synced)
                    return null;
                return new CompanionRelayJob.Live(liveEvent, generation);
            }
            return new CompanionRelayJob.Live(liveEvent, null);
        }

        /// <summary>
        /// Adds a job and sheds load oldest-first: unsent live lines before any
        /// other delivery state, then whole jobs. Returns how many live lines
        /// were shed, so one summary line can be logged outside the lock.
        /// </summary>
        public static int AppendBounded(CompanionRelayJob job, List<CompanionRelayJob> jobs)
        {
            // Example: with 64 live lines queued, adding a 65th makes the first loop remove the
            // oldest live line and count one drop. If the list then holds more than 128 jobs, the
            // second loop removes live lines first, counting each, and only then the oldest job of
            // any kind, which is not counted.
            jobs.Add(job);
            var dropped = 0;
            while (jobs.Count(j => j.IsLiveLine) > MaxPendingLiveLines)
            {
                jobs.RemoveAt(jobs.FindIndex(j => j.IsLiveLine));
                dropped++;
            }
            while (jobs.Count > MaxPendingRelayJobs)
            {
                var index = jobs.FindIndex(j => j.IsLiveLine);
                if (index < 0) index = 0;
                else dropped++;
                jobs.RemoveAt(index);
            }
            return dropped;
        }

        public void Activate()
        {
            // Repeated calls do nothing, so the link event handler is attached only once.
            if (IsActive) return;
            IsActive = true;
            _link.Events += OnLinkEvent;
            ReloadPin();
            UpdatePaired();
            UpdateAdvertising();
            Log(LogLevel.Notice, "Companion delivery active; paired=" + Bool(IsPaired));
        }

        /// <summary>The card's connected state.</summary>
        public void PairingDidChange(bool phoneConnected)
        {
            _phoneConnected = phoneConnected;
            // The pinned key is read only while active; inactive, only the connected flag changes.
            if (IsActive) ReloadPin();
            UpdatePaired();
            UpdateAdvertising();
        }

        /// <summary>Tracks whether the iPhone is the output target.</summary>
        public void OutputTargetDidChange(OutputTarget target)
        {
            _targetIsIPhone = target == OutputTarget.IPhone;
            UpdateAdvertising();
        }

        /// <summary>
        /// Closes the local link, removes the pinned key while active and
        /// returns to unpaired.
        /// </summary>
        public void Disconnect(CompanionPairingEndReason reason)
        {
            // The link is closed and the session ended before the pinned key is removed or any
            // state is cleared.
            _link.UnpairAndClose(reason);
            EndActiveSession();
            if (IsActive)
            {
                try
                {
                    // The stored key is removed only while active; an inactive service just
                    // forgets its copy of the pin.
                    _keys.RemovePinnedPhone();
                }
                catch (Exception error)
                {
                    Log(LogLevel.Error, "Pinned phone key could not be removed; kind=" + CompanionApiException.KindOf(error));
                }
            }
            _pinned = null;
            _phoneConnected = false;
            ClearQueue();
            // Drops every undelivered relay job and retires the running pump, so nothing queued
            // for the old pairing reaches the relay.
            ResetRelayQueue();
            if (reason == CompanionPairingEndReason.SignedOut)
            {
                // Signing out forgets this computer's device id and retires any lookup in flight,
                // so advertising waits for a new id.
                _macId = null;
                _macIdGeneration++;
                _macIdTask = null;
            }
            UpdatePaired();
            UpdateAdvertising();
            Log(LogLevel.Notice, "Companion delivery reset; reason=" + reason.WireValue());
        }

        // ---------------------------------------------------------------
        // ICompanionDelivery
        // ---------------------------------------------------------------

        public void SendStarted(string triggerId, string preset)
        {
            // Sync state is taken before any send, and the relay's started event records whether
            // the local link was synced at that moment.
            var wasSynced = _synced;
            SendLocal(CompanionMessageType.CaptureStarted, () =>
                CompanionWire.CaptureStarted(triggerId, preset, _computerName(), _clock.UtcNow));
            EnqueueRelay(new CompanionRelayJob.Started(triggerId, preset, wasSynced));
            UpdateAdvertising();
        }

        public void SendFailed(string triggerId, string code, string message)
        {
            SendLocal(CompanionMessageType.CaptureFailed, () => CompanionWire.CaptureFailed(triggerId, code, message));
            EnqueueRelay(new CompanionRelayJob.Failed(triggerId, code, message));
        }

        public void Forward(CompanionForwardPayload payload)
        {
            // The answer is queued before the local send, so a phone that syncs later still gets
            // it by replay, and an ack can remove it.
            _queue.Enqueue(payload, _clock.UtcNow);
            ScheduleQueueExpiry();
            // Answers go over the local link and the replay queue only; no relay job is made for
            // them.
            SendLocal(CompanionMessageType.CaptureResult, () => payload.Json);
            Log(LogLevel.Notice, $"Answer handed to the local link; queued={QueuedCount} synced={Bool(_synced)}");
        }

        public void SendLive(LiveForwardEvent liveEvent)
        {
            var wasSynced = _synced;
            // The payload is built only when the link is synced, because SendLocal returns before
            // calling the builder otherwise.
            if (wasSynced) SendLocal(liveEvent.MessageType, liveEvent.ToPayloadJson);
            var job = RelayJobForLive(liveEvent, wasSynced, _liveGeneration);
            if (job != null) EnqueueRelay(job);
        }

        /// <summary>
        /// A new capture session: discards live lines queued by the previous
        /// session that have not yet been delivered. A line already handed to
        /// the relay cannot be recalled and may arrive late.
        /// </summary>
        public void LiveSessionEnded()
        {
            // Interlocked because the pump compares this counter on another thread, reading it
            // with Volatile.Read.
            Interlocked.Increment(ref _liveGeneration);
        }

        // ---------------------------------------------------------------
        // Local link
        // ---------------------------------------------------------------

        private void SendLocal(CompanionMessageType type, Func<string> payloadJson)
        {
            // Nothing is sent until the phone has authenticated and asked to sync.
            if (!_synced) return;
            string json;
            try { json = payloadJson(); }
            catch (ArgumentException) { return; }
            _link.Send(CompanionMessageTypes.ToWire(type), json);
        }

        // ---------------------------------------------------------------
        // Relay delivery
        // ---------------------------------------------------------------

        private void EnqueueRelay(CompanionRelayJob job)
        {
            int dropped;
            int pending;
            bool start;
            int generation;
            lock (_jobsGate)
            {
                dropped = AppendBounded(job, _jobs);
                _droppedLiveLines += dropped;
                // The logged count is the running total of drops since the list last drained, not
                // just this call's drops; two one-line drops in a row log 1 and then 2.
                dropped = dropped > 0 ? _droppedLiveLines : 0;
                pending = _jobs.Count;
                // A pump is started only when none is running; one that is running will pick up
                // this job. This check and the pump's clearing of _pumping share the lock, so no
                // job is left without a pump.
                start = !_pumping;
                _pumping = true;
                generation = _pumpGeneration;
            }
            if (dropped > 0)
                Log(LogLevel.Notice, $"Relay queue full; dropped oldest unsent live lines; dropped={dropped} pending={pending}");
            if (start)
                _pump = PumpAsync(generation);
        }

        /// <summary>
        /// Jobs go to the relay one at a time in list order. PerformAsync catches all failures, so
        /// one failed call does not stop the rest.
        /// </summary>
        private async Task PumpAsync(int generation)
        {
            // Yielding first lets the caller return before delivery begins.
            await Task.Yield();
            while (true)
            {
                var job = TakeRelayJob(generation);
                if (job == null) break;
                await PerformAsync(job);
            }
        }

        private CompanionRelayJob TakeRelayJob(int generation)
        {
            lock (_jobsGate)
            {
                // A retired pump leaves _pumping alone, because ResetRelayQueue has already
                // cleared it and a newer pump may own it.
                if (generation != _pumpGeneration) return null;
                while (_jobs.Count > 0)
                {
                    var job = _jobs[0];
                    _jobs.RemoveAt(0);
                    // Live lines from an ended capture session are dropped here, without a relay
                    // call.
                    if (job is CompanionRelayJob.Live { Generation: { } jobGeneration }
                        && jobGeneration != Volatile.Read(ref _liveGeneration))
                        continue;
                    // Once the list is empty, the drop count starts over for the next overload
                    // log.
                    if (_jobs.Count == 0) _droppedLiveLines = 0;
                    return job;
                }
                // Cleared under the same lock EnqueueRelay checks, so a job added after this point
                // starts a new pump.
                _pumping = false;
                return null;
            }
        }

        private void ResetRelayQueue()
        {
            lock (_jobsGate)
            {
                _jobs.Clear();
                _droppedLiveLines = 0;
                // A job already handed to the relay still completes; the pump exits at its next
                // take.
                _pumpGeneration++;
                _pumping = false;
            }
        }

        private async Task PerformAsync(CompanionRelayJob job)
        {
            string route;
            try
            {
                switch (job)
                {
                    case CompanionRelayJob.Started s:
                        route = "started";
                        // Relay calls are not cancellable here; a failure is logged and the job is
                        // dropped with no retry.
                        await _relay.CaptureStartedAsync(s.TriggerId, s.Preset, s.LocalLink, CancellationToken.None);
                        break;
                    case CompanionRelayJob.Failed f:
                        route = "failed";
                        await _relay.CaptureFailedAsync(f.TriggerId, f.Code, f.Message, CancellationToken.None);
                        break;
                    case CompanionRelayJob.Live l:
                        route = "live";
                        await _relay.LiveEventAsync(l.Event, CancellationToken.None);
                        break;
                    default:
                        // Unknown job kinds are skipped with no relay call and no log.
                        return;
                }
            }
            catch (Exception error)
            {
                Log(LogLevel.Error, "Companion relay call failed; kind=" + CompanionApiException.KindOf(error));
                return;
            }
            Log(LogLevel.Debug, "Companion relay call sent; route=" + route);
        }

        // ---------------------------------------------------------------
        // Queue
        // ---------------------------------------------------------------

        private void ClearQueue()
        {
            _queue.Clear();
            _expiry?.Cancel();
            _expiry = null;
        }

        private void ScheduleQueueExpiry()
        {
            // At most one timer is armed, set for the earliest expiry the queue reports; with
            // nothing to expire, none is armed.
            _expiry?.Cancel();
            _expiry = null;
            if (_queue.NextExpiry is not DateTimeOffset expiry)
                return;
            var cts = new CancellationTokenSource();
            _expiry = cts;
            var wait = expiry - _clock.UtcNow;
            // An expiry already in the past gives a zero wait, so pruning happens at once rather
            // than failing on a negative delay.
            _ = ExpireAsync(wait < TimeSpan.Zero ? TimeSpan.Zero : wait, cts);
        }

        private async Task ExpireAsync(TimeSpan delay, CancellationTokenSource cts)
        {
            try
            {
                // The extra millisecond makes the prune run after the expiry instant, not exactly
                // at it.
                await _delay(delay + TimeSpan.FromMilliseconds(1), cts.Token);
            }
            catch (OperationCanceledException) { return; }
            OnMain(() =>
            {
                // Work runs only if this timer is still the current one; an ack, a new answer or a
                // clear has replaced or cancelled it otherwise.
                if (cts.IsCancellationRequested || _expiry != cts) return;
                _expiry = null;
                _queue.Prune(_clock.UtcNow);
                // Re-arms for the next entry that will expire, if any.
                ScheduleQueueExpiry();
            });
        }

        // ---------------------------------------------------------------
        // Local link events
        // ---------------------------------------------------------------

        private void OnLinkEvent(CompanionLocalLinkEvent linkEvent)
        {
            // Link events can arrive on any thread; all state changes happen on the main thread.
            OnMain(() => Handle(linkEvent));
        }

        private void Handle(CompanionLocalLinkEvent linkEvent)
        {
            switch (linkEvent)
            {
                case CompanionLocalLinkEvent.Authenticated:
                    _authenticated = true;
                    // A fresh authentication is not yet a sync, so nothing is sent until the phone
                    // asks for it.
                    _synced = false;
                    SetLocalLink(false);
                    Log(LogLevel.Notice, "Local link authenticated");
                    break;
                case CompanionLocalLinkEvent.SyncRequested:
                    // A sync request without authentication first is ignored.
                    if (!_authenticated) break;
                    _synced = true;
                    SetLocalLink(true);
                    // Every pending answer is resent when the phone syncs, since earlier sends may
                    // have happened while unsynced.
                    var pending = _queue.Pending(_clock.UtcNow);
                    foreach (var result in pending)
                        SendLocal(CompanionMessageType.CaptureResult, () => result.Json);
                    Log(LogLevel.Notice, $"Local link synced; replayed={pending.Count}");
                    break;
                case CompanionLocalLinkEvent.Acked ack:
                    _queue.Acknowledge(ack.TriggerId, ack.Revision);
                    ScheduleQueueExpiry();
                    break;
                case CompanionLocalLinkEvent.PhoneUnpaired end:
                    Log(LogLevel.Notice, "Phone ended the pairing; reason=" + Reason(end.Reason));
                    // The phone id is read before Disconnect clears the pin, and the event is
                    // raised only when a pin was known.
                    var phoneId = _pinned?.CompanionId;
                    Disconnect(CompanionPairingEndReason.PhoneDisconnected);
                    if (phoneId != null) PhoneEndedPairing?.Invoke(phoneId);
                    break;
                case CompanionLocalLinkEvent.Ended:
                    EndActiveSession();
                    Log(LogLevel.Notice, "Local link ended");
                    break;
            }
        }

        private static string Reason(string raw)
        {
            // Reasons sent by the phone reach the log only when they match a known value; any
            // other text is logged as other.
            return raw == "mac_disconnected" || raw == "phone_disconnected" || raw == "signed_out"
                || raw == "mac_replaced" || raw == "account_deleted" || raw == "removed_by_support"
                ? raw
                : "other";
        }

        private void EndActiveSession()
        {
            _authenticated = false;
            _synced = false;
            SetLocalLink(false);
        }

        private void SetLocalLink(bool open)
        {
            // Changed fires only when the open state really flips.
            if (HasLocalLink == open) return;
            HasLocalLink = open;
            Changed?.Invoke();
        }

        // ---------------------------------------------------------------
        // Pinned phone and pairing state
        // ---------------------------------------------------------------

        private void ReloadPin()
        {
            var old = _pinned;
            // An unreadable key counts as no pin.
            try { _pinned = _keys.PinnedPhone(); }
            catch (Exception error)
            {
                Log(LogLevel.Error, "Pinned phone unreadable; kind=" + CompanionApiException.KindOf(error));
                _pinned = null;
            }
            // Example: the pin changes from phone A to phone B while the link is authenticated or
            // advertising, so the old session is stopped and closed. UpdateAdvertising can then
            // start it again for B.
            if (old?.CompanionId != _pinned?.CompanionId && (_authenticated || _link.IsAdvertising))
            {
                _link.Stop();
                EndActiveSession();
            }
        }

        private void UpdatePaired()
        {
            // A connected iPhone counts as paired even if the pinned key cannot
            // be read.
            var paired = _pinned != null || _phoneConnected;
            // Leaving the paired state clears queued answers, which then can no longer be
            // replayed; Changed fires only on a flip.
            if (paired == IsPaired) return;
            IsPaired = paired;
            if (!paired) ClearQueue();
            Changed?.Invoke();
        }

        // ---------------------------------------------------------------
        // Advertising
        // ---------------------------------------------------------------

        private void UpdateAdvertising()
        {
            if (!(IsActive && _targetIsIPhone && _pinned != null))
            {
                // This guard stops and clears only when something is running or authenticated, so
                // repeated calls do not stop the link again.
                if (_link.IsAdvertising || _advertised != null || _authenticated)
                {
                    _link.Stop();
                    _advertised = null;
                    EndActiveSession();
                }
                return;
            }
            var macId = _macId;
            if (macId == null || _pinned == null)
            {
                // Advertising waits for this computer's device id; when the lookup finishes it
                // calls back in here.
                FetchMacId();
                return;
            }
            if (!ShouldAdvertise(IsActive, _targetIsIPhone, true, true)) return;

            var alreadyAdvertised = _advertised;
            // An unchanged id and phone while still advertising means the link is not restarted.
            if (alreadyAdvertised != null
                && alreadyAdvertised.MacDeviceId == macId
                && alreadyAdvertised.Phone == _pinned
                && _link.IsAdvertising)
                return;

            CompanionIdentityKey identity;
            try { identity = _keys.Identity(); }
            catch (Exception error)
            {
                Log(LogLevel.Error, "Local link not advertised; identity unavailable; kind=" + CompanionApiException.KindOf(error));
                // Without an identity key nothing is advertised, and _advertised keeps its old
                // value.
                return;
            }
            var config = new CompanionLocalLinkConfig(macId, _pinned, identity);
            _advertised = config;
            _link.Start(config);
            Log(LogLevel.Notice, "Local link advertising");
        }

        private void FetchMacId()
        {
            // Only one lookup runs at a time, and its generation is fixed when it starts.
            if (_macIdTask is { IsCompleted: false }) return;
            var generation = _macIdGeneration;
            _macIdTask = FetchMacIdAsync(generation);
        }

        private async Task FetchMacIdAsync(int generation)
        {
            string id = null;
            try
            {
                id = await _relay.CurrentMacDeviceIdAsync(CancellationToken.None);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // A failed lookup leaves the id unknown; the next UpdateAdvertising call tries
                // again.
                Log(LogLevel.Notice, "This computer's device id is unavailable; local link not advertised; kind=" + CompanionApiException.KindOf(error));
            }
            catch (OperationCanceledException) { }
            OnMain(() =>
            {
                // A sign-out after this lookup began makes its result stale, and it is discarded.
                if (generation != _macIdGeneration) return;
                _macIdTask = null;
                if (id == null) return;
                _macId = id;
                UpdateAdvertising();
            });
        }

        private void OnMain(Action action)
        {
            // Runs inline when already on the main thread; otherwise the action is posted there.
            if (_main.IsCurrent) action();
            else _main.Post(action);
        }

        private void Log(LogLevel level, string message)
        {
            _log?.Log(LogCategory.Network, level, message);
        }

        private static string Bool(bool value) => value ? "true" : "false";
    }

    /// <summary>Decoding of the account socket frames the Mac client receives.</summary>
    public static class CompanionSocketMessages
    {
        /// <summary>
        /// Returns null for malformed JSON, a missing type, or any type other than the two
        /// recognized ones.
        /// </summary>
        public static CompanionSocketMessage? Parse(string text)
        {
            try
            {
                using var doc = JsonDocument.Parse(text);
                var type = CompanionResponseJson.OptionalString(doc.RootElement, "type");
                if (type == null) return null;
                return type switch
                {
                    "auth_ok" => CompanionSocketMessage.AuthOk,
                    "companion_changed" => CompanionSocketMessage.CompanionChanged,
                    _ => null
                };
            }
            catch (JsonException) { return null; }
        }

        public static string AuthFrame(string accessToken)
        {
            // Builds the text frame that carries the access token, to be sent first on the socket.
            return CompanionWire.Encode(new CompanionCloudAuth(accessToken, "auth"));
        }
    }

    /// <summary>
    /// Closes, reconnect timing and wanted-state for the account event link.
    /// Kept static so the backoff can be tested without a socket.
    /// </summary>
    public static class CompanionEventLinkPolicy
    {
        public static readonly TimeSpan Base = TimeSpan.FromSeconds(1);
        public static readonly TimeSpan Cap = TimeSpan.FromSeconds(60);
        public static readonly TimeSpan TryLaterFloor = TimeSpan.FromSeconds(15);
        public const double JitterLow = 0.8;
        public const double JitterHigh = 1.2;

        /// <summary>
        /// The 44xx codes name token, revocation and replacement closes, 1013 asks the client to
        /// retry later, and any other code or no code at all counts as a plain drop.
        /// </summary>
        public static CompanionEventLinkEnd FromCloseCode(int? code)
        {
            return code switch
            {
                4401 => CompanionEventLinkEnd.BadToken,
                4403 => CompanionEventLinkEnd.Revoked,
                4409 => CompanionEventLinkEnd.Replaced,
                1013 => CompanionEventLinkEnd.TryLater,
                _ => CompanionEventLinkEnd.Dropped
            };
        }

        /// <summary>
        /// Capped exponential backoff with jitter, so reconnects spread out
        /// rather than arrive as a wave; a try-later close waits at least 15s.
        /// </summary>
        public static TimeSpan Delay(int attempt, CompanionEventLinkEnd end, double jitter)
        {
            // The attempt is clamped to 16 before exponentiation; attempts of 0 or less wait as
            // long as attempt 1.
            var exponent = Math.Max(0, Math.Min(attempt, 16) - 1);
            // Example with jitter 1.0: attempt 1 gives 1s, attempt 3 gives 4s, and attempt 7 gives
            // 64s, capped to 60s.
            var seconds = Math.Min(Cap.TotalSeconds, Base.TotalSeconds * Math.Pow(2, exponent));
            if (end == CompanionEventLinkEnd.TryLater)
                seconds = Math.Max(seconds, TryLaterFloor.TotalSeconds);
            // Jitter is applied after the floor, and the cap is applied again, so 60s times 1.2
            // still gives 60s.
            return TimeSpan.FromSeconds(Math.Min(Cap.TotalSeconds, seconds * jitter));
        }

        /// <summary>Open only while a session is active and offered, and the phone is connected or pinned.</summary>
        public static bool IsWanted(bool sessionActive, bool offered, bool cardConnected, bool phonePinned)
        {
            // A pinned phone alone is enough; the card need not show the phone as connected.
            return sessionActive && offered && (cardConnected || phonePinned);
        }

        public static Uri WebSocketUri(Uri baseUrl)
        {
            var builder = new UriBuilder(new Uri(baseUrl, "v1/companion/mac/ws"))
            {
                Scheme = baseUrl.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase) ? "ws" : "wss"
            };
            // A default port carried over from the base is dropped, so the URI does not spell out
            // :80 or :443.
            if ((builder.Port == 80 && builder.Scheme == "ws") || (builder.Port == 443 && builder.Scheme == "wss"))
                builder.Port = -1;
            return builder.Uri;
        }
    }

    /// <summary>
    /// The production account socket over <see cref="ClientWebSocket"/>. Text
    /// frames only, bounded in size. No platform I/O beyond the socket itself.
    /// </summary>
    public sealed class ClientCompanionSocket : ICompanionSocket, IDisposable
    {
        /// <summary>Server notices are a few hundred bytes; anything larger is rejected.</summary>
        public const int MaxMessageBytes = 16 * 1024;
        private readonly ClientWebSocket _socket = new ClientWebSocket();

        /// <summary>
        /// Null until the socket has a close status.
        /// </summary>
        public int? CloseCode => _socket.CloseStatus is { } status ? (int)status : null;

        public Task ConnectAsync(Uri uri, CancellationToken ct)
        {
            return _socket.ConnectAsync(uri, ct);
        }

        public Task SendTextAsync(string text, CancellationToken ct)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            // Each call sends one whole text message as a single frame.
            return _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct);
        }

        public async Task<string?> ReceiveTextAsync(CancellationToken ct)
        {
            // The message is read in 4 KB pieces into one stream and decoded only when complete,
            // so a multibyte character split across pieces still decodes intact.
            var buffer = new byte[4096];
            using var message = new MemoryStream();
            while (true)
            {
                var result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                // A close frame gives null instead of a string.
                if (result.MessageType == WebSocketMessageType.Close) return null;
                message.Write(buffer, 0, result.Count);
                // The check is made after each piece, so a message grows at most one piece past 16
                // KB before it fails as faulted.
                if (message.Length > MaxMessageBytes)
                    throw new WebSocketException(WebSocketError.Faulted);
                if (result.EndOfMessage)
                    return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            }
        }

        public void Abort() => _socket.Abort();

        public void Dispose() => _socket.Dispose();
    }
}
