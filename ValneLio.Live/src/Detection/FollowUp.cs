namespace ValneLio.Live.Detection;

/// <summary>A resolved follow-up: the rendering to answer, and whether it may be skipped.</summary>
public sealed record FollowUp(string Text, bool SkipAllowed)
{
    /// <summary>
    /// Text is left out, so formatting a FollowUp shows only whether it may be skipped, never the
    /// colleague's words or the question.
    /// </summary>
    public override string ToString() => $"FollowUp {{ SkipAllowed = {SkipAllowed} }}";
}
