namespace ValneLio.Live.Teleprompter;

public sealed partial class SpeechFollower
{
    /// <summary>Whether <paramref name="run"/> occurs in <paramref name="phrase"/> as consecutive words.</summary>
    private static bool Contains(string[] phrase, string[] run)
    {
        if (run.Length == 0) return true;
        for (var i = 0; i + run.Length <= phrase.Length; i++)
            if (phrase.AsSpan(i, run.Length).SequenceEqual(run)) return true;
        return false;
    }
}
