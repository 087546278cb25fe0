namespace ValneLio.Live.Presentation;

/// <summary>One formatted piece of an answer for prompter display.</summary>
/// <param name="Text">Piece text. Bold markers already removed.</param>
/// <param name="Kind">Whether the piece is rendered bold.</param>
public sealed record RightNowPart(string Text, RightNowKind Kind);
