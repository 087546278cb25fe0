namespace ValneLio.Live.Config;

/// <summary>What Live does when a meeting call starts. Wire names in <see cref="LiveSettings"/>.</summary>
public enum LiveOnCallStart
{
    Off,
    Ask,
    StartAutomatically,
}

/// <summary>What Live listens to. Wire names in <see cref="LiveSettings"/>.</summary>
public enum LiveAudioSource
{
    Meeting,
    Practice,
}
