namespace ValneLio.Live.Teleprompter;

/// <summary>Which part of the answer a phrase belongs to.</summary>
public enum PhrasePart
{
    Summary,
    Continuation,
}

/// <summary>The pause a phrase ends on.</summary>
public enum PhrasePause
{
    None,
    Dash,
    Clause,
    Sentence,
}
