namespace ValneLio.Live.Presentation;

/// <summary>The setup state of the "Auto Answers" card. Pure data; the model-file download, its verification and
/// the speech preparation are states of their own, so a long download shows as progress rather than as a hang.</summary>
public abstract record LiveCardSetup
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so these five states are the
    /// whole set and a switch over them needs no other case.
    /// </summary>
    private LiveCardSetup()
    {
    }

    /// <summary>The "Auto Answers" feature has not been installed and no installation is under way.</summary>
    public sealed record NotInstalled : LiveCardSetup;

    /// <summary>A model file is being fetched; <paramref name="Fraction"/> is 0–1.</summary>
    public sealed record Downloading(double Fraction) : LiveCardSetup;

    /// <summary>A model file finished downloading and is being verified.</summary>
    public sealed record Verifying : LiveCardSetup;

    /// <summary>The speech output is being set up.</summary>
    public sealed record PreparingSpeech : LiveCardSetup;

    /// <summary>The last attempt failed; <paramref name="Message"/> says why.</summary>
    public sealed record Failed(string Message) : LiveCardSetup;
}
