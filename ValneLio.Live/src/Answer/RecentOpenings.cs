namespace ValneLio.Live.Answer;

/// <summary>The first words of the last few answers, newest last, so the next one can open
/// differently.</summary>
public sealed class RecentOpenings
{
    public const int Capacity = 3;
    public const int Words = 4;

    private readonly List<string> _items = new();

    public IReadOnlyList<string> Items => _items.ToArray();

    public void Record(string text)
    {
        var opening = string.Join(' ', text.Split((char[]?)null, Words + 1, StringSplitOptions.RemoveEmptyEntries).Take(Words));
        if (opening.Length == 0) return;
        _items.Remove(opening);
        _items.Add(opening);
        if (_items.Count > Capacity) _items.RemoveAt(0);
    }
}
