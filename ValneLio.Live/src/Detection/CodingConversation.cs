using ValneLio.Live.Audio;
using ValneLio.Live.Transcript;
using ValneLio.Live.Worker;

namespace ValneLio.Live.Detection;

/// <summary>
/// A replayable conversation for the coding-request reply paths: the detector and the
/// coding request rule are fed scripted turns and asked what actually fires.
///
/// Turns are fed directly to the detector. Each run owns its own detector, so nothing
/// carries between runs; pauses are silences of known seconds, so the clock advances
/// deterministically and a repeat yields the same trace. CodeShown stands for a coding card
/// having been shown. codeShownAfterRequest raises the card after a line that produced a
/// rule or offer-confirm outcome; setting it false keeps the conversation from raising
/// cards by itself.
/// </summary>
public static class CodingConversation
{
    /// <summary>
    /// What a single line produced: Rule (a coding trigger that is not a probe), Probe
    /// (a probe trigger), ProbeCodeOnly (a code-only probe trigger), Question (a non-coding
    /// trigger that is not a probe), OfferConfirm (a trigger confirming an offer),
    /// GoAheadUnsure (a trigger marked as coding-unsure), None (nothing).
    /// </summary>
    public enum Outcome
    {
        Rule,
        Probe,
        ProbeCodeOnly,
        Question,
        OfferConfirm,
        GoAheadUnsure,
        None
    }

    /// <summary>The verdict's stable wire name.</summary>
    public static string WireName(this Outcome outcome) => outcome switch
    {
        Outcome.Rule => "rule",
        Outcome.Probe => "probe",
        Outcome.ProbeCodeOnly => "probeCodeOnly",
        Outcome.Question => "question",
        Outcome.OfferConfirm => "offerConfirm",
        Outcome.GoAheadUnsure => "goAheadUnsure",
        Outcome.None => "none",
        _ => throw new ArgumentOutOfRangeException(nameof(outcome)),
    };

    /// <summary>One beat of the conversation.</summary>
    public abstract record Turn
    {
        /// <summary>
        /// The private constructor limits turns to the nested records, so the switch in Run covers
        /// every kind.
        /// </summary>
        private Turn()
        {
        }

        /// <summary>A transcript line spoken by one source.</summary>
        public sealed record Line(ValneLio.Live.Audio.SourceId Source, string Text) : Turn
        {
            /// <summary>
            /// The printed form leaves out Text and shows only the source.
            /// </summary>
            public override string ToString() => $"Line {{ Source = {Source} }}";
        }

        /// <summary>A coding card shown.</summary>
        public sealed record CodeShown : Turn;

        /// <summary>Nobody spoke for this many seconds.</summary>
        public sealed record Pause(double Seconds) : Turn;
    }

    /// <summary>
    /// Replay <paramref name="turns"/> for one language and report, per turn, what it
    /// produced. The clock starts at 1 s and advances only by fixed steps inside the loop.
    /// </summary>
    public static IReadOnlyList<Result> Run(
        IEnumerable<Turn> turns, string language, bool codeShownAfterRequest = true)
    {
        var detector = new QuestionDetector(
            new DetectorConfig { CodingRequests = true },
            QuestionRules.ForLanguage(language, QuestionPatterns.Defaults));
        var codingRequests = CodingRequestRule.ForLanguage(language);
        // A local clock in nanoseconds.
        var nowNs = Time.Second;
        var seq = new Dictionary<SourceId, int>
        {
            [SourceId.You] = 0, [SourceId.Others] = 0,
        };
        var results = new List<Result>();
        foreach (var turn in turns)
        {
            switch (turn)
            {
                case Turn.CodeShown:
                    // Record the card at the current clock.
                    detector.NoteCodingCard(nowNs);
                    results.Add(new Result(
                        Outcome.None, detector.HasRecentCodingCard(nowNs), false));
                    break;
                case Turn.Pause pause:
                    // Negative pauses count as zero, so the clock never runs backwards. 1.5 s adds
                    // 1_500_000_000 ns.
                    nowNs += (ulong)(Math.Max(0, pause.Seconds) * Time.Second);
                    results.Add(new Result(
                        Outcome.None, detector.HasRecentCodingCard(nowNs), false));
                    break;
                case Turn.Line line:
                    // Every line first advances the clock by 10 s. A card raised after the
                    // previous line sits at that line's clock plus 5.25 s (5 s plus 250 ms of
                    // ticks), so the recency check here sees it exactly 5 s old.
                    nowNs += 10_000_000_000; // 10 s
                    // Recency is read before this line reaches the detector, so it reflects the
                    // context the line arrived in, not any card the line itself raises.
                    var recentAfterLateAudio = detector.HasRecentCodingCard(nowNs);
                    // Each source numbers its own lines from 0, so keys are unique per source. A
                    // source missing from the map also starts at 0.
                    var seqIndex = seq.GetValueOrDefault(line.Source);
                    seq[line.Source] = seqIndex + 1;
                    var key = new UtteranceKey(line.Source, seqIndex);
                    // The whole line is one final utterance with no word timings, starting
                    // and ending at the current clock.
                    var utterance = new Utterance(
                        key, line.Text, true, 0, Array.Empty<WordTiming>(), nowNs, nowNs);
                    // The final utterance goes in before speech end, so the detector holds the
                    // text when the silence begins.
                    var actions = new List<DetectorAction>(detector.OnUtterance(utterance, nowNs));
                    actions.AddRange(detector.OnSpeechEnd(line.Source, nowNs));
                    // Let the detector run through a short stretch of silence so that
                    // pending triggers can fire.
                    for (var beat = 0; beat < 5; beat++)
                    {
                        nowNs += 50_000_000; // 50 ms silence
                        actions.AddRange(detector.Tick(nowNs));
                    }
                    // Only triggers carrying this line's key count, so late fires from earlier
                    // lines are not credited to this one.
                    var fired = actions.OfType<DetectorAction.Fire>()
                        .Select(f => f.Trigger)
                        .Where(t => t.Key == key)
                        .ToList();
                    Outcome outcome;
                    // When several triggers fire, the first match in this order wins: unsure,
                    // offer confirm, coding rule, plain question, probe, code-only probe.
                    if (fired.Any(t => t.CodingUnsure))
                    {
                        outcome = Outcome.GoAheadUnsure;
                    }
                    else if (fired.Any(t => t.OfferConfirmed))
                    {
                        outcome = Outcome.OfferConfirm;
                    }
                    else if (fired.Any(t => t.Coding is not null && !t.Probe))
                    {
                        outcome = Outcome.Rule;
                    }
                    else if (fired.Any(t => !t.Probe))
                    {
                        outcome = Outcome.Question;
                    }
                    else if (fired.Any(t => t.Probe && !t.ProbeCodeOnly))
                    {
                        outcome = Outcome.Probe;
                    }
                    else if (fired.Any(t => t.Probe))
                    {
                        outcome = Outcome.ProbeCodeOnly;
                    }
                    else
                    {
                        outcome = Outcome.None;
                    }
                    if (codeShownAfterRequest
                        && outcome is Outcome.Rule or Outcome.OfferConfirm)
                    {
                        // Raise the card 5 s after the current clock.
                        detector.NoteCodingCard(nowNs + 5_000_000_000);
                    }
                    results.Add(new Result(
                        outcome,
                        recentAfterLateAudio,
                        line.Source == SourceId.You
                        && (codingRequests?.IsOffer(line.Text) ?? false)));
                    break;
            }
        }
        return results;
    }

    /// <summary>
    /// What one turn produced: the outcome, whether a coding card was recent, and whether
    /// the line was an offer spoken by the user.
    /// </summary>
    public sealed record Result(Outcome Outcome, bool InCodingContext, bool IsOffer);
}
