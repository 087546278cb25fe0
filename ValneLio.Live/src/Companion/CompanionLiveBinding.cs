using System;
using System.Collections.Generic;
using System.Linq;
using ValneLio.Core.Companion;
using ValneLio.Core.CompanionService;
using ValneLio.Core.Orchestration;
using ValneLio.Live.Answer;
using ValneLio.Live.Session;
using ValneLio.Live.Transcript;

namespace ValneLio.Live.Companion;

/// <summary>
/// The single wiring point a live host calls once: makes a <see cref="CompanionLiveForwarder"/>,
/// installs it on the controller, and keeps it in step with the companion
/// gate. Returns the forwarder so the same instance flushes on every exit
/// path the host owns.
/// </summary>
/// <remarks>Kept out of the host's code-behind for the same reason
/// the feature is kept apart from the capture pipeline.</remarks>
public static class CompanionLiveBinding
{
    public static CompanionLiveForwarder Bind(
        LiveSessionController live,
        AppModel model,
        ICompanionDelivery companion,
        Func<string> computerName,
        CompanionLiveClock clock)
    {
        // isEnabled reads the model on every call, so the forwarder sees the gate at the moment
        // each event arrives.
        CompanionLiveForwarder forwarder = new(
            isEnabled: () => model.IsCompanionDeliveryActive,
            send: companion.SendLive,
            sessionEnded: companion.LiveSessionEnded,
            computerName: computerName,
            clock: clock);

        // The tap is switched before the forwarder learns of the change.
        live.CompanionSink = forwarder;
        void Gate(bool enabled, bool notifyPhone)
        {
            // Turning the tap off first stops new lines from feeding a forwarder that is about to
            // close its session.
            live.CompanionTap.SetEnabled(enabled);
            forwarder.GateChanged(enabled, notifyPhone);
        }
        model.CompanionGateChanged += Gate;
        // And projects the state it arrives in -- a host can bind after the
        // model went live, and the phone must then hear about it at once.
        Gate(model.IsCompanionDeliveryActive, model.CompanionPaired);
        return forwarder;
    }
}

/// <summary>
/// The one switch from the live UI thread into the phone.
/// </summary>
public sealed class CompanionLiveTap
{
    /// <summary>
    /// volatile lets a reader on another thread see the latest SetEnabled without a lock.
    /// </summary>
    private volatile bool _enabled;

    public bool IsEnabled => _enabled;

    public void SetEnabled(bool on) => _enabled = on;
}

/// <summary>
/// Injected so the rate limiter is testable without sleeping and without
/// the UI dispatcher.
/// </summary>
public sealed record CompanionLiveClock(
    Func<double> Now,
    Action<TimeSpan, Action> Schedule)
{
    /// <summary>
    /// A monotonic clock in seconds, with one-shot timers whose callbacks
    /// are posted to <paramref name="ui"/>, or run on the timer's thread
    /// when there is none.
    /// </summary>
    public static CompanionLiveClock Create(TimeProvider time, System.Threading.SynchronizationContext? ui)
    {
        // Now is timestamp divided by frequency. For example, 25,000,000 ticks at 10,000,000 per
        // second gives 2.5 s.
        return new CompanionLiveClock(
            Now: () => (double)time.GetTimestamp() / time.TimestampFrequency,
            Schedule: (delay, body) =>
            {
                // The timer is one-shot (infinite period) and disposes itself when it fires. The
                // null-conditional is there because the callback can run before the assignment to
                // timer completes.
                System.Threading.ITimer? timer = null;
                timer = time.CreateTimer(_ =>
                {
                    timer?.Dispose();
                    if (ui is null)
                    {
                        body();
                        return;
                    }

                    // Post queues body onto the UI context instead of running it on the timer
                    // thread.
                    ui.Post(_ => body(), null);
                }, null, delay, System.Threading.Timeout.InfiniteTimeSpan);
            });
    }
}

// UI-thread-only, like the tap feeding it.
public sealed class CompanionLiveForwarder : ILiveCompanionSink
{
    /// <summary>
    /// Longest text sent for one line; longer text is cut without
    /// splitting a surrogate pair.
    /// </summary>
    public const int MaximumTextLength = 12000;

    /// <summary>
    /// The topic a live conversation is grouped under on the phone.
    /// </summary>
    public const string Topic = "Live interview";

    /// <summary>
    /// Longest a phrase's text goes without reaching the phone. Partial
    /// results arrive a word at a time, and relaying each one would put
    /// the radio to work once per word for a sentence the user reads
    /// once. The terminal settle always goes through, so a line never
    /// waits behind the limiter.
    /// </summary>
    public static readonly TimeSpan MinimumInterval = TimeSpan.FromMilliseconds(250);

    private readonly Func<bool> _isEnabled;
    private readonly Action<LiveForwardEvent> _send;
    private readonly Action _sessionEnded;
    private readonly Func<string> _computerName;
    private readonly CompanionLiveClock _clock;
    private readonly Func<DateTimeOffset> _wallClock;
    private readonly Func<string> _newSessionId;

    private bool _listening;
    private string? _sessionId;

    /// Invalidates flushes a session's own clock still holds, so a timer
    /// armed before a toggle off cannot post text a later session then
    /// grafts onto its own opening line.
    private int _generation;

    /// <summary>
    /// On session end this dictionary is replaced rather than cleared; together with _generation it
    /// keeps old flushes away from new line states.
    /// </summary>
    private Dictionary<string, LineState> _lines = new(StringComparer.Ordinal);

    private sealed class LineState
    {
        public double? LastSentAt;
        public LiveForwardEvent.Line? Pending;
        public bool FlushScheduled;

        /// Orders every event the phone may receive for one phrase; the
        /// phone keeps the highest it has seen rather than trusting
        /// arrival order.
        public int Revision;

        /// What this line last spoke and whether that had settled, so a
        /// suggestion card reports a change without reporting a restart.
        public string? LastText;

        public bool LastFinal;
    }

    public CompanionLiveForwarder(
        Func<bool> isEnabled,
        Action<LiveForwardEvent> send,
        Action sessionEnded,
        Func<string> computerName,
        CompanionLiveClock clock,
        Func<DateTimeOffset>? wallClock = null,
        Func<string>? newSessionId = null)
    {
        _isEnabled = isEnabled;
        _send = send;
        _sessionEnded = sessionEnded;
        _computerName = computerName;
        _clock = clock;
        _wallClock = wallClock ?? (() => DateTimeOffset.UtcNow);
        // Session ids are uppercase GUIDs in the hyphenated "D" form.
        _newSessionId = newSessionId ?? (() => Guid.NewGuid().ToString("D").ToUpperInvariant());
    }

    public bool HasSession => _sessionId is not null;

    public int HeldLineCount => _lines.Count;

    /// <summary>
    /// _listening is tracked even while the gate is off, so a later GateChanged(true) can open a
    /// session mid-interview.
    /// </summary>
    public void LiveStateChanged(LiveState state)
    {
        // Any state other than listening ends the phone session.
        if (state.Kind == LiveStateKind.Listening)
        {
            _listening = true;
            if (_isEnabled())
            {
                StartSession();
            }
        }
        else if (_listening)
        {
            _listening = false;
            EndSession();
        }
    }

    public void LiveLine(string lineId, CompanionLiveSpeaker speaker, int revision, string text, bool isFinal)
    {
        if (!Prepare())
        {
            return;
        }

        // Transcript lines carry the caller's revision; suggestion cards number their own.
        Offer(lineId, revision, speaker, Cap(text), isFinal);
    }

    public void LiveSuggestion(int cardId, string text, bool isFinal)
    {
        string trimmed = text.Trim();
        if (trimmed.Length == 0 || !Prepare())
        {
            return;
        }

        // A card projects as one line under a fixed id.
        string lineId = "card-" + cardId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        LineState state = Line(lineId);

        // An unchanged card is not new information; only a change of text,
        // and the settle the phone ends its wait on, are worth a datagram.
        if (state.LastText == trimmed && (!isFinal || state.LastFinal))
        {
            return;
        }

        // The revision rises only on a real change, so the phone's highest-revision-wins rule sees
        // every edit in order.
        state.Revision++;
        state.LastText = trimmed;
        state.LastFinal = isFinal;
        Offer(lineId, state.Revision, CompanionLiveSpeaker.Suggestion, Cap(trimmed), isFinal);
    }

    /// Turning the gate off mid-interview closes the session on the spot.
    public void GateChanged(bool enabled, bool notifyPhone)
    {
        if (enabled)
        {
            // Toggling on mid-interview rejoins the one still running.
            if (_listening && _sessionId is null)
            {
                StartSession();
            }

            return;
        }

        if (_sessionId is not null)
        {
            // With notifyPhone false, the Paused state is not sent, but _sessionEnded still runs.
            EndSession(notifyPhone);
        }
    }

    /// <summary>
    /// Every inbound event goes through this first. It returns true only when listening, enabled,
    /// and a session is open, opening one if needed.
    /// </summary>
    private bool Prepare()
    {
        if (!_listening)
        {
            return false;
        }

        if (!_isEnabled())
        {
            // A straggler that landed just after delivery was switched
            // off must not revive the session.
            if (_sessionId is not null)
            {
                EndSession();
            }

            return false;
        }

        if (_sessionId is null)
        {
            StartSession();
        }

        return true;
    }

    private void StartSession()
    {
        // This is idempotent: Started is sent at most once per session.
        if (_sessionId is not null)
        {
            return;
        }

        string id = _newSessionId();
        _sessionId = id;

        // Started precedes the unpaused State, so the phone knows the session before it hears its
        // state.
        _send(new LiveForwardEvent.Started(id, Topic, _computerName(), _wallClock()));

        _send(new LiveForwardEvent.State(id, Ended: false));
    }

    private void EndSession(bool notifyPhone = true)
    {
        string? id = _sessionId;

        // This runs whether or not a session id was held.
        _sessionEnded();
        if (id is not null && notifyPhone)
        {
            _send(new LiveForwardEvent.State(id, Ended: true));
        }

        _sessionId = null;

        // Drops held lines and invalidates every flush still scheduled.
        _lines = new Dictionary<string, LineState>(StringComparer.Ordinal);
        // Any flush still scheduled captured the old generation and is now ignored.
        _generation++;
    }

    private LineState Line(string lineId)
    {
        if (!_lines.TryGetValue(lineId, out LineState? state))
        {
            _lines[lineId] = state = new LineState();
        }

        return state;
    }

    private void Offer(string lineId, int revision, CompanionLiveSpeaker speaker, string text, bool isFinal)
    {
        string? id = _sessionId;
        if (id is null)
        {
            return;
        }

        LiveForwardEvent.Line line = new(id, lineId, revision, speaker, text, isFinal);
        double now = _clock.Now();
        LineState state = Line(lineId);

        // An event is sent at once if it is final, the first for its line, or at least 0.25 s
        // after the last send. Worked example: last sent at 10.00 s, partial at 10.10 s, so it is
        // held and a flush is scheduled 0.15 s later.
        bool settled = isFinal || state.LastSentAt is not { } prior
            || (now - prior) >= MinimumInterval.TotalSeconds;
        if (settled)
        {
            state.Pending = null;
            state.LastSentAt = now;
            _send(line);
            return;
        }

        // Held partials keep only the newest text; an older revision
        // arriving late does not replace a newer one.
        if (state.Pending is { } pending && pending.Revision > revision)
        {
            return;
        }

        state.Pending = line;

        // A phrase polled faster than the limiter rate gets exactly one
        // wakeup; it picks up whatever has accumulated by then.
        if (state.FlushScheduled || state.LastSentAt is not { } last)
        {
            return;
        }

        state.FlushScheduled = true;
        int generation = _generation;
        // The Max keeps the delay non-negative. From the example, 10.00 + 0.25 − 10.10 gives 0.15
        // s.
        double wait = Math.Max(0, last + MinimumInterval.TotalSeconds - now);
        _clock.Schedule(TimeSpan.FromSeconds(wait), () => Flush(lineId, generation));
    }

    private void Flush(string lineId, int generation)
    {
        // Ignores a straggler from a session the tap has since closed.
        if (generation != _generation || !_lines.TryGetValue(lineId, out LineState? state))
        {
            return;
        }

        state.FlushScheduled = false;
        if (state.Pending is not { } pending)
        {
            return;
        }

        state.Pending = null;
        // The send time is recorded even when no send follows, so the next partial is still
        // limited.
        state.LastSentAt = _clock.Now();

        // A wakeup that arrives after the gate has closed must not leak.
        if (_sessionId is not null)
        {
            _send(pending);
        }
    }

    /// <summary>
    /// Example: if char 11999 is a high surrogate, the text is cut to 11999 chars so the pair stays
    /// whole.
    /// </summary>
    internal static string Cap(string text) =>
        text.Length <= MaximumTextLength
            ? text
            : text[..(char.IsHighSurrogate(text[MaximumTextLength - 1]) ? MaximumTextLength - 1 : MaximumTextLength)];

    /// The phone gets only what the card is FOR: what to say, and -- once
    /// settled -- why. The detail lines and provenance stay on the laptop.
    public static string SuggestionText(AnswerCard card) =>
        string.Join("\n\n", new[] { card.Express, card.Advanced }
            .Select(s => s.Trim())
            .Where(s => s.Length > 0));

    /// Once neither tier is still pending or running, the content will
    /// not change again -- which is the phone's settle.
    public static bool IsSettled(AnswerCard card) =>
        card.ExpressStatus.Status is not (PhaseStatus.Pending or PhaseStatus.Running)
        && card.AdvancedStatus.Status is not (PhaseStatus.Pending or PhaseStatus.Running);
}
