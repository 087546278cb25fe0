using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ValneLio.Core.Platform;
using ValneLio.Live.Session;

namespace ValneLio.Live.Audio;

/// <summary>
/// The microphone step's view model: record for a few seconds, then play the take back and get rated.
/// </summary>
public sealed class MicrophoneTestModel : ObservableObject, IDisposable
{
    /// <summary>
    /// About 30 ticks a second drive the meter, the timer and the playback position.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(33);
    private readonly MicrophoneTestServices _services;
    private readonly IMicrophoneTestTicker _ticker;
    private readonly ILogSink? _log;
    private readonly TimeProvider _time;
    private readonly bool _finishesItself;

    private MicrophoneTestPhase _phase;
    private MicrophoneTestResult? _result;
    private IMicrophoneTestSource? _source;
    private MicrophoneTestBuffer _buffer = new();
    private readonly List<float> _recording = new();
    private float[] _bars = new float[BarCount];
    private float _level;
    private double _elapsed;
    private IReadOnlyList<float> _recordedBars = Array.Empty<float>();
    private bool _isPlaying;
    private double _playProgress;
    private string _deviceName;
    private long? _listenStarted;
    private long? _playStarted;
    private IDisposable? _tick;
    private int _generation;
    private bool _disposed;

    /// <summary>
    /// Duration is in seconds. With finishesItself false, a take keeps going past Duration until
    /// StopEarly is called.
    /// </summary>
    public MicrophoneTestModel(
        MicrophoneTestServices services, IMicrophoneTestTicker ticker,
        ILogSink? log = null, TimeProvider? time = null, double duration = 5, bool finishesItself = true)
    {
        _finishesItself = finishesItself;
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _ticker = ticker ?? throw new ArgumentNullException(nameof(ticker));
        _log = log;
        _time = time ?? TimeProvider.System;
        Duration = duration;
        _deviceName = ReadInputName();
    }

    public const int BarCount = 32;
    public const int RecordedBarCount = 56;

    /// <summary>The fixed length of a take, in seconds.</summary>
    public double Duration { get; }

    public MicrophoneTestPhase Phase
    {
        get => _phase;
        private set
        {
            if (!SetProperty(ref _phase, value)) return;
            OnPropertyChanged(nameof(IsListening));
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(StartButtonName));
        }
    }

    /// <summary>The rating of the last take; null until one has been made.</summary>
    public MicrophoneTestResult? Result { get => _result; private set => SetProperty(ref _result, value); }

    public bool IsListening => _phase == MicrophoneTestPhase.Listening;

    /// <summary>Live input spectrum, one height per bar.</summary>
    public float[] Bars { get => _bars; private set => SetProperty(ref _bars, value); }

    /// <summary>Input level right now, between 0 and 1.</summary>
    public float Level { get => _level; private set => SetProperty(ref _level, value); }

    /// <summary>Seconds recorded so far, up to <see cref="Duration"/>.</summary>
    public double Elapsed
    {
        get => _elapsed;
        private set { if (SetProperty(ref _elapsed, value)) OnPropertyChanged(nameof(TimerText)); }
    }

    /// <summary>The finished take's amplitude envelope, for the playback waveform; empty until a take is kept.</summary>
    public IReadOnlyList<float> RecordedBars { get => _recordedBars; private set => SetProperty(ref _recordedBars, value); }

    public bool IsPlaying
    {
        get => _isPlaying;
        private set { if (SetProperty(ref _isPlaying, value)) OnPropertyChanged(nameof(PlayButtonName)); }
    }

    public double PlayProgress
    {
        get => _playProgress;
        private set { if (SetProperty(ref _playProgress, value)) OnPropertyChanged(nameof(PlayTimeText)); }
    }

    public string DeviceName { get => _deviceName; private set => SetProperty(ref _deviceName, value); }

    /// <summary>How long the recorded take is, in seconds.</summary>
    public double RecordingDuration => _recording.Count / MicrophoneTestAnalysis.SampleRate;

    public string StatusText => _phase switch
    {
        MicrophoneTestPhase.Starting => "Opening the microphone…",
        MicrophoneTestPhase.Listening => "Listening… say the sentence below",
        _ => "Click the microphone to start",
    };

    /// <summary>
    /// Elapsed can overshoot Duration by up to a tick, or run on when the take does not finish
    /// itself, so the shown count is capped.
    /// </summary>
    public string TimerText => $"00:{Math.Min((int)_elapsed, (int)Duration):00} / 00:{(int)Duration:00}";

    /// <summary>
    /// The position is truncated but the total is rounded: a 4.6 second take shows a total of 0:05.
    /// </summary>
    public string PlayTimeText => $"0:{(int)(_playProgress * RecordingDuration):00} / 0:{(int)Math.Round(RecordingDuration, MidpointRounding.AwayFromZero):00}";

    public string StartButtonName => IsListening ? "Stop the microphone test" : "Start the microphone test";

    public string PlayButtonName => _isPlaying ? "Pause the recording" : "Play the recording";

    /// <summary>Begin a take. Does nothing while one is already listening.</summary>
    public void Start()
    {
        if (_disposed) return;
        // Starting and Listening already have a take under way. Denied is left only through
        // RefreshPermission.
        if (_phase is MicrophoneTestPhase.Idle or MicrophoneTestPhase.Result or MicrophoneTestPhase.Failed)
            _ = BeginAsync();
    }

    /// <summary>
    /// Stop the take before the time is up, keeping whatever has been said.
    /// A very short take is thrown away, so a stray tap does not produce a rating out of silence.
    /// </summary>
    public void StopEarly()
    {
        if (_phase != MicrophoneTestPhase.Listening) return;
        // Under one second counts as a stray tap and is dropped rather than rated.
        if (_elapsed < 1) Reset(); else Finish();
    }

    /// <summary>Discard the take and listen again.</summary>
    public void TestAgain()
    {
        Reset();
        Start();
    }

    /// <summary>Stop listening and forget everything, for when the step is left.</summary>
    public void TearDown() => Reset();

    /// <summary>Re-read the input's name, and leave the denied state once access has been granted.</summary>
    public void RefreshPermission()
    {
        if (_disposed) return;
        DeviceName = ReadInputName();

        if (_phase == MicrophoneTestPhase.Denied && ReadAccess() == MicrophoneAccess.Allowed)
            Phase = MicrophoneTestPhase.Idle;
    }

    public void OpenMicrophoneSettings() => _services.OpenMicrophoneSettings();

    public void OpenSoundSettings() => _services.OpenSoundSettings();

    /// <summary>Play or pause the kept take back through the headphones, whatever the step is doing now.</summary>
    public void TogglePlayback()
    {
        if (_isPlaying) { StopPlayback(); return; }
        // Only a finished, rated take can be played.
        if (_result == null || _recording.Count == 0) return;

        bool started;
        try { started = _services.Player.Play(_recording.ToArray(), MicrophoneTestAnalysis.SampleRate); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.Log(LogCategory.System, LogLevel.Error, $"Microphone test: playback failed; errorType={ex.GetType().Name}");
            started = false;
        }
        // When playback could not start, the step is left exactly as it was.
        if (!started) return;

        IsPlaying = true;
        PlayProgress = 0;
        _playStarted = _time.GetTimestamp();
        StartTicking();
    }

    // ---- recording -------------------------------------------------------------------------------------------

    /// <summary>
    /// Open the device and listen. Never throws: a refusal lands the step in <see cref="MicrophoneTestPhase.Denied"/>,
    /// a device that cannot be opened in <see cref="MicrophoneTestPhase.Failed"/>, and either way nothing is left
    /// running.
    /// </summary>
    public async Task BeginAsync()
    {
        if (_disposed) return;
        // Each Reset or new start bumps this, so an await that resumes under an older number knows
        // its take was abandoned.
        int gen = ++_generation;
        DeviceName = ReadInputName();
        Phase = MicrophoneTestPhase.Starting;

        if (ReadAccess() != MicrophoneAccess.Allowed)
        {
            Deny();
            return;
        }

        IMicrophoneTestSource source;
        try { source = _services.MakeSource(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Fail();
            return;
        }

        // A fresh buffer per take means a late callback from an abandoned source fills a buffer
        // nobody reads.
        var buffer = new MicrophoneTestBuffer();
        _buffer = buffer;
        _source = source;
        _recording.Clear();

        try
        {
            // Resumes on the captured context, where the properties below are set and their change
            // events raised.
            await source.StartAsync(buffer.Append).ConfigureAwait(true);
        }
        catch (MicrophoneTestAccessDeniedException)
        {
            // Reset or a newer start already owns _source, so it is not touched here.
            if (gen != _generation) return; // Left while the question was up.
            // The source never started, so there is nothing to stop.
            _source = null;
            Deny();
            return;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (gen != _generation) return;
            _source = null;
            Fail();
            return;
        }

        // Left whilst the device was opening: it opened too late, so give it back rather than record behind a screen
        // that is not listening.
        if (gen != _generation || _disposed)
        {
            await StopQuietlyAsync(source).ConfigureAwait(true);
            return;
        }

        _listenStarted = _time.GetTimestamp();
        Elapsed = 0;
        Phase = MicrophoneTestPhase.Listening;
        StartTicking();
    }

    private void Deny()
    {
        Phase = MicrophoneTestPhase.Denied;
        _log?.Log(LogCategory.System, LogLevel.Warning, "Microphone test: no microphone access");
    }

    private void Fail()
    {
        Phase = MicrophoneTestPhase.Failed;
        _log?.Log(LogCategory.System, LogLevel.Warning, "Microphone test: the microphone could not be opened");
    }

    // ---- meter -----------------------------------------------------------------------------------------------

    private void StartTicking() => _tick ??= _ticker.Every(TickInterval, Tick);

    private void StopTickingIfIdle()
    {
        if (_phase == MicrophoneTestPhase.Listening || _isPlaying) return;
        _tick?.Dispose();
        _tick = null;
    }

    /// <summary>Move the meter, the timer and the playback position on by one tick.</summary>
    private void Tick()
    {
        if (_disposed) return;

        if (_phase == MicrophoneTestPhase.Listening)
        {
            Take(_buffer.Drain());
            // Time is measured from the clock, not from the samples counted, so a stalled device
            // still runs out the timer.
            Elapsed = _listenStarted is { } start ? _time.GetElapsedTime(start).TotalSeconds : 0;
            // When the take does not finish itself, listening continues and the recording stops
            // growing at its cap.
            if (_elapsed >= Duration && _finishesItself) Finish();
        }

        if (_isPlaying)
        {
            // The floor keeps the division finite for an empty take.
            double total = Math.Max(RecordingDuration, 0.01);
            double elapsed = _playStarted is { } start ? _time.GetElapsedTime(start).TotalSeconds : 0;
            PlayProgress = Math.Min(1, elapsed / total);
            if (_playProgress >= 1) StopPlayback();
        }

        // The ticker is released once there is neither listening nor playback.
        StopTickingIfIdle();
    }

    /// <summary>
    /// Hold a block of audio: remember it for the rating and move the meter on.
    /// </summary>
    public void Take(float[] samples)
    {
        if (samples.Length == 0) return;

        // The cap is one second past Duration, since a take finishes on the first tick after time
        // is up. A 5 second take holds at most 96000 samples.
        int limit = (int)(MicrophoneTestAnalysis.SampleRate * (Duration + 1));
        int room = Math.Max(0, limit - _recording.Count);
        _recording.AddRange(room >= samples.Length ? samples : samples.AsSpan(0, room).ToArray());

        // The last 512 samples are 32 ms at 16 kHz.
        float[] fresh = MicrophoneSpectrum.Bars(Tail(512));
        var next = new float[BarCount];
        // An empty block returns early, so the bars only decay on ticks that carry audio.
        for (int i = 0; i < BarCount; i++) next[i] = Math.Max(fresh[i], _bars[i] * 0.72f); // Easing up, not snapping.
        Bars = next;

        float[] levels = MicrophoneTestAnalysis.FrameLevels(Tail(320));
        // A frame level of -60 maps to 0, -10 to 1 and -35 to 0.5, clamped between.
        if (levels.Length > 0) Level = (float)MicrophoneTestAnalysis.Clamp((levels[^1] + 60) / 50.0);
    }

    private float[] Tail(int count)
    {
        int n = Math.Min(count, _recording.Count);
        return _recording.GetRange(_recording.Count - n, n).ToArray();
    }

    private void Finish()
    {
        // The source is detached before it is stopped, so nothing else stops it a second time.
        var source = _source;
        _source = null;
        if (source != null) _ = StopQuietlyAsync(source);

        Take(_buffer.Drain()); // Whatever came in between the last tick and now.

        var recording = _recording.ToArray();
        var result = MicrophoneTestAnalysis.Rate(recording);
        RecordedBars = Envelope(recording, RecordedBarCount);
        Bars = new float[BarCount];
        Level = 0;
        Result = result;
        Phase = MicrophoneTestPhase.Result;
        _log?.Log(LogCategory.System, LogLevel.Warning,
            $"Microphone test finished: rating={MicrophoneTestRatings.Word(result.Overall)} heardSound={(result.HeardSound ? "true" : "false")}");
        StopTickingIfIdle();
    }

    // ---- playback --------------------------------------------------------------------------------------------

    private void StopPlayback()
    {
        try { _services.Player.Stop(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { /* Gone already. */ }
        IsPlaying = false;
        PlayProgress = 0;
        _playStarted = null;
        StopTickingIfIdle();
    }

    // ---- start over ------------------------------------------------------------------------------------------

    private void Reset()
    {
        // This makes any BeginAsync still awaiting its device give the device back.
        _generation++;
        var source = _source;
        _source = null;
        if (source != null) _ = StopQuietlyAsync(source);

        try { _services.Player.Stop(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { /* Nothing to stop. */ }

        _tick?.Dispose();
        _tick = null;
        _buffer.Drain();
        _recording.Clear();
        // This releases the capacity a take of up to Duration + 1 seconds left behind.
        _recording.TrimExcess();
        RecordedBars = Array.Empty<float>();
        Bars = new float[BarCount];
        Level = 0;
        Elapsed = 0;
        IsPlaying = false;
        PlayProgress = 0;
        _listenStarted = null;
        _playStarted = null;
        Result = null;
        Phase = MicrophoneTestPhase.Idle;
        // RecordingDuration just fell to zero, and the PlayProgress setter raises nothing when the
        // value is already 0.
        OnPropertyChanged(nameof(PlayTimeText));
    }

    private static async Task StopQuietlyAsync(IMicrophoneTestSource source)
    {
        // Nothing after the await touches the model, so it need not resume on the captured
        // context.
        try { await source.StopAsync().ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { /* It failed already. */ }
    }

    private MicrophoneAccess ReadAccess()
    {
        try { return _services.Access(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return MicrophoneAccess.Allowed; }
    }

    private string ReadInputName()
    {
        try
        {
            string name = _services.InputName();
            return string.IsNullOrWhiteSpace(name) ? "Default microphone" : name;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return "Default microphone"; }
    }

    /// <summary>Boil a waveform down to a fixed number of bars, each the loudness of that slice, scaled 0…1.</summary>
    public static float[] Envelope(IReadOnlyList<float> samples, int count)
    {
        if (samples.Count == 0 || count <= 0) return Array.Empty<float>();

        // The block size is floored, so trailing samples are left out: 80000 samples over 56 bars
        // gives 1428 each, dropping 32. With fewer samples than bars, the bars past the end stay
        // 0.
        int block = Math.Max(1, samples.Count / count);
        var bars = new float[count];
        for (int i = 0; i < count; i++)
        {
            int start = i * block;
            if (start >= samples.Count) continue;
            int end = Math.Min(samples.Count, start + block);
            float sum = 0;
            for (int j = start; j < end; j++) sum += samples[j] * samples[j];
            bars[i] = MathF.Sqrt(sum / (end - start));
        }

        float peak = bars.Max();
        // An all-silent take stays all zeros rather than dividing by zero.
        if (peak > 0)
            for (int i = 0; i < count; i++) bars[i] /= peak;
        return bars;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Reset runs before the flag is set. Afterwards Start, BeginAsync, Tick and
        // RefreshPermission do nothing.
        Reset();
        _disposed = true;
    }
}
