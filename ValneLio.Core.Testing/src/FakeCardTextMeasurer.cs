using ValneLio.Core.Overlay;
using ValneLio.Core.Platform;

namespace ValneLio.Core.Testing.Fakes;

/// <summary>
/// A test measurement strategy for overlay card text: text of
/// <c>length × charWidth × size</c> units wide, <c>size × lineFactor</c>
/// high per line. Counts width and height measurements in <see cref="Calls"/>.
/// </summary>
public sealed class FakeCardTextMeasurer : ICardTextMeasurer
{
    public double CharWidth { get; init; } = 0.5;
    public double LineFactor { get; init; } = 1.4;

    public int Calls { get; private set; }

    public double TextWidth(string text, CardTextStyle style, double size)
    {
        Calls++;
        // 10 characters at size 12 give ceil(10 × 0.5 × 12) = 60.
        return Math.Ceiling(text.Length * CharWidth * size);
    }

    /// <summary>
    /// Rounds each line up, while TextHeight rounds only the total. At size 11 a line is 16, but
    /// three lines measure ceil(46.2) = 47, not 48.
    /// </summary>
    public double LineHeight(CardTextStyle style, double size) => Math.Ceiling(size * LineFactor);

    public double TextHeight(string text, CardTextStyle style, double size, double width)
    {
        Calls++;
        // Empty or null text returns 0 but still counts toward Calls.
        if (string.IsNullOrEmpty(text)) return 0;
        // Whole lines that fit the width, wrapped on top of the `\n`s
        // already in the text.
        var lineCapacity = Math.Max(1, (int)Math.Floor(width / (CharWidth * size)));
        var lines = 0;
        foreach (var raw in text.Split('\n'))
            lines += Math.Max(1, (int)Math.Ceiling(raw.Length / (double)lineCapacity));
        // Three lines at size 10 give ceil(3 × 10 × 1.4) = 42.
        return Math.Ceiling(lines * size * LineFactor);
    }
}
