using ValneLio.Live.Presentation;

namespace ValneLio.Live.Session;

/// <summary>Watches for meeting apps holding a call; reports the set of apps in a call on each change.</summary>
public interface IMeetingCallMonitor
{
    void Start(IReadOnlyList<string> watched, Action<IReadOnlySet<string>> onChange);

    void Stop();
}

/// <summary>Registers a system-wide Live hotkey; null when the combination is taken.</summary>
public interface ILiveHotkeyRegistrar
{
    IDisposable? TryRegister(LiveKeyCombo combo, Action onPressed);
}

/// <summary>Receives the session's state, transcript lines and answers for the phone.</summary>
public interface ILiveCompanionSink
{
    void LiveStateChanged(LiveState state);

    void LiveLine(string lineId, ValneLio.Core.Companion.CompanionLiveSpeaker speaker, int revision, string text, bool isFinal);

    void LiveSuggestion(int cardId, string text, bool isFinal);
}
