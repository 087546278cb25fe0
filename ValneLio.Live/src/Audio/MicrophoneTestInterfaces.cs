namespace ValneLio.Live.Audio;

/// <summary>The microphone the test step records from; delivers 16 kHz mono frames.</summary>
public interface IMicrophoneTestSource
{
    Task StartAsync(Action<float[]> deliver);

    Task StopAsync();
}

/// <summary>Plays the recorded take back.</summary>
public interface IMicrophoneTestPlayer
{
    /// <summary>False when there is nothing to play or no device.</summary>
    bool Play(float[] samples, double sampleRate);

    void Stop();
}

/// <summary>Calls the test's tick on the UI thread at an interval until disposed.</summary>
public interface IMicrophoneTestTicker
{
    IDisposable Every(TimeSpan interval, Action tick);
}
