namespace ValneLio.Live.Detection;

/// <summary>What to do with each final segment, decided by FirePolicy. Executing
/// a Fire (AI call, overlay) is the orchestrator's job, so the rules underneath
/// stay deterministic and unit-testable.</summary>
public abstract record DetectorAction
{
    /// <summary>
    /// The only constructor is private, so only the records nested here can derive from
    /// DetectorAction. Callers can match on exactly these four kinds.
    /// </summary>
    private DetectorAction() { }

    /// <summary>
    /// Because this is sealed, the derived records do not generate their own ToString. Printing any
    /// action shows only its kind name, never its fields such as Text.
    /// </summary>
    public sealed override string ToString() => "DetectorAction { Kind = " + GetType().Name + " }";

    /// <summary>Answer this trigger (a question/soft request).</summary>
    public sealed record Fire(Trigger Trigger) : DetectorAction;
    /// <summary>A hold trigger's window closed unanswered — show its
    /// half-finished body as a full trigger now.</summary>
    public sealed record Promote(int TriggerId, ulong AtNs) : DetectorAction;
    /// <summary>Tear this trigger's UI part down (merged elsewhere, echo
    /// replaced, or nothing came of it).</summary>
    public sealed record Cancel(int TriggerId, DetectorCancelReason Reason) : DetectorAction;
    /// <summary>A mid-thought fragment formed a sentence with a hold trigger —
    /// fold the newly finished words into the same hold row.</summary>
    public sealed record Extend(int TriggerId, string Text, ulong AtNs) : DetectorAction;
}
