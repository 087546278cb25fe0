using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValneLio.Live.Session;

namespace ValneLio.Live.Audio;

/// <summary>The microphone asked for permission to use it and was refused.</summary>
public sealed class MicrophoneTestAccessDeniedException : Exception
{
    public MicrophoneTestAccessDeniedException()
        : base("Microphone access is denied.") { }
}

/// <summary>
/// A stand-in for the test's microphone. Every 50 ms it delivers 800 samples of a 220 Hz
/// tone: seven chunks in ten at <c>amplitude</c>, the other three at <c>pauseAmplitude</c>,
/// until it is stopped.
/// </summary>
public sealed class ScriptedMicrophoneTestSource : IMicrophoneTestSource
{
    private readonly float _amplitude;
    private readonly float _pauseAmplitude;
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;

    public ScriptedMicrophoneTestSource(float amplitude = 0.25f, float pauseAmplitude = 0.0005f)
    {
        _amplitude = amplitude;
        _pauseAmplitude = pauseAmplitude;
    }

    public Task StartAsync(Action<float[]> deliver)
    {
        ArgumentNullException.ThrowIfNull(deliver);

        var cts = new CancellationTokenSource();
        // The source is stored under the lock so that StopAsync, possibly called from another
        // thread, cancels this run.
        lock (_gate) _cts = cts;

        // The loop runs in the background. StartAsync returns at once, and deliver is then called
        // on a thread-pool thread, not the caller's.
        _ = Task.Run(async () =>
        {
            var phase = 0.0;
            var chunk = 0;
            var token = cts.Token;
            while (!token.IsCancellationRequested)
            {
                // Chunks 0–6 of every ten are at full level and 7–9 are pauses. With the defaults,
                // speech has an RMS of about 0.177 (about -15 dBFS) and pauses read about -69
                // dBFS. So the 90th percentile rates Good, and the 10th lands in a pause and also
                // rates Good.
                var level = chunk % 10 < 7 ? _amplitude : _pauseAmplitude;
                // 800 samples is 50 ms at 16 kHz, matching the delay below, and two and a half
                // 320-sample frames.
                var frame = new float[800];
                for (var i = 0; i < frame.Length; i++)
                {
                    frame[i] = level * (float)Math.Sin(phase);
                    // The phase carries over between chunks, so the tone stays continuous across
                    // chunk and level changes.
                    phase += 2 * Math.PI * 220 / MicrophoneTestAnalysis.SampleRate;
                }

                deliver(frame);
                chunk++;
                // A cancel during the wait ends the loop here. A cancel between waits is caught by
                // the while check.
                try { await Task.Delay(50, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        });
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        // Cancel comes before Dispose so the loop sees the request. Clearing _cts makes a second
        // stop do nothing.
        lock (_gate) { _cts?.Cancel(); _cts?.Dispose(); _cts = null; }
        return Task.CompletedTask;
    }
}

/// <summary>A test microphone that fails to open, either outright or by refusing access.</summary>
public sealed class FailingMicrophoneTestSource : IMicrophoneTestSource
{
    private readonly bool _accessDenied;

    public FailingMicrophoneTestSource(bool accessDenied = false) => _accessDenied = accessDenied;

    /// <summary>
    /// The failure travels in the returned task rather than being thrown, so it surfaces only when
    /// the caller awaits.
    /// </summary>
    public Task StartAsync(Action<float[]> deliver) => Task.FromException(
        _accessDenied ? new MicrophoneTestAccessDeniedException()
        : new InvalidOperationException("The test microphone does not open."));

    public Task StopAsync() => Task.CompletedTask;
}

/// <summary>
/// A test output that plays nothing and reports whether there was anything to play, so the
/// rest of the test runs with no sound device at all.
/// </summary>
public sealed class SilentMicrophoneTestPlayer : IMicrophoneTestPlayer
{
    /// <summary>
    /// This is true only for a non-empty recording. The sample rate is ignored.
    /// </summary>
    public bool Play(float[] samples, double sampleRate) => samples.Length > 0;

    public void Stop() { }
}

/// <summary>
/// The thread-safe hand-off between the capture loop, which delivers frames on its own thread,
/// and whoever drains them.
/// </summary>
public sealed class MicrophoneTestBuffer
{
    private readonly object _gate = new();
    private List<float> _pending = new();

    public void Append(float[] samples)
    {
        // Append runs on the capture thread and Drain on another, so both take the same lock.
        lock (_gate) _pending.AddRange(samples);
    }

    /// <summary>Takes everything received since the last call and forgets it.</summary>
    public float[] Drain()
    {
        lock (_gate)
        {
            // With nothing pending, the shared empty array is returned without allocating.
            if (_pending.Count == 0) return Array.Empty<float>();
            var taken = _pending.ToArray();
            // A fresh list takes over, so each sample is handed out by exactly one Drain.
            _pending = new List<float>();
            return taken;
        }
    }
}

/// <summary>
/// What the microphone test page uses to listen and play back. Every piece is a delegate or a
/// small object passed in rather than something the page constructs, so tests can supply a
/// scripted microphone, a player that plays nothing and do-nothing Settings launchers.
/// </summary>
/// <param name="Access">Whether the microphone may be used.</param>
/// <param name="MakeSource">The microphone to record from, built when the test is started.</param>
/// <param name="Player">The output the recording is played through.</param>
/// <param name="InputName">The name of the microphone being tested.</param>
/// <param name="OpenMicrophoneSettings">Opens the system's microphone settings.</param>
/// <param name="OpenSoundSettings">Opens the system's sound settings.</param>
public sealed record MicrophoneTestServices(
    Func<MicrophoneAccess> Access,
    Func<IMicrophoneTestSource> MakeSource,
    IMicrophoneTestPlayer Player,
    Func<string> InputName,
    Action OpenMicrophoneSettings,
    Action OpenSoundSettings)
{
    /// <summary>
    /// The input name the testing services report.
    /// </summary>
    public const string TestMicrophoneName = "Test microphone";

    /// <summary>
    /// A set of services for tests, where nothing is played and the microphone is whatever
    /// the caller supplies, by default a scripted one.
    /// </summary>
    public static MicrophoneTestServices Testing(
        Func<IMicrophoneTestSource>? makeSource = null,
        MicrophoneAccess access = MicrophoneAccess.Allowed)
        => new(
            Access: () => access,
            MakeSource: makeSource ?? (() => new ScriptedMicrophoneTestSource()),
            Player: new SilentMicrophoneTestPlayer(),
            InputName: () => TestMicrophoneName,
            OpenMicrophoneSettings: () => { },
            OpenSoundSettings: () => { });
}
