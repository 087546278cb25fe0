using System.ComponentModel;
using ValneLio.Core.Platform;

namespace ValneLio.Live.Audio;

/// <summary>The raw audio output readings the monitor subscribes to.</summary>
public interface IAudioOutputWatcher
{
    /// <summary>Invoked on whatever thread the platform notifies on — never the UI thread.</summary>
    void Start(Action onChange);
    void Stop();
    AudioOutputKind CurrentKind();
}

/// <summary>Deterministic watcher for tests and headless builds.</summary>
public sealed class FixedAudioOutputWatcher(AudioOutputKind kind = AudioOutputKind.Unknown) : IAudioOutputWatcher
{
    private Action? _onChange;
    public AudioOutputKind Kind { get; private set; } = kind;

    public AudioOutputKind CurrentKind() => Kind;
    public void Start(Action onChange) => _onChange = onChange;
    public void Stop() => _onChange = null;

    /// <summary>Simulates a plug-in event.</summary>
    public void Set(AudioOutputKind kind)
    {
        // Before Start, or after Stop, this changes Kind without notifying.
        Kind = kind;
        _onChange?.Invoke();
    }
}

/// <summary>
/// Holds the class of the current output device and raises a change when it moves.
/// </summary>
/// <remarks>
/// Change notifications arrive off the UI thread; the optional post action moves the re-read to where the
/// caller wants it.
/// </remarks>
public sealed class AudioOutputMonitor : INotifyPropertyChanged, IDisposable
{
    private readonly IAudioOutputWatcher _watcher;
    private readonly Action<Action> _post;
    private readonly ILogSink? _log;
    private bool _started, _disposed;

    public AudioOutputMonitor(IAudioOutputWatcher watcher, Action<Action>? post = null, ILogSink? log = null)
    {
        _watcher = watcher;
        // Without a post action, the re-read runs inline on the watcher's notification thread.
        _post = post ?? (_ => Refresh());
        _log = log;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public AudioOutputKind Kind { get; private set; } = AudioOutputKind.Unknown;

    /// <summary>Begins observation and takes the current reading synchronously.</summary>
    public void Start()
    {
        // Starts only once, and never after Dispose.
        if (_started || _disposed) { return; }
        _started = true;
        // Subscribing before the first read means a change landing between the two still triggers
        // a re-read.
        _watcher.Start(() => _post(Refresh));
        Refresh();
    }

    private void Refresh()
    {
        // A re-read that was posted before Dispose does nothing.
        if (_disposed) { return; }
        AudioOutputKind current;
        try
        {
            current = _watcher.CurrentKind();
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // A failed read counts as Unknown. Only the exception's type name is logged.
            _log?.Log(LogCategory.Audio, LogLevel.Warning, $"Audio output could not be read; errorType={error.GetType().Name}");
            current = AudioOutputKind.Unknown;
        }
        // Kind starts as Unknown, so an Unknown first reading raises no change.
        if (current == Kind) { return; }
        Kind = current;
        _log?.Log(LogCategory.Audio, LogLevel.Information, $"Audio output: {current.ToString().ToLowerInvariant()}");
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Kind)));
    }

    public void Dispose()
    {
        if (_disposed) { return; }
        // Set before Stop, so any Refresh reached during teardown returns early.
        _disposed = true;
        _watcher.Stop();
        (_watcher as IDisposable)?.Dispose();
    }
}
