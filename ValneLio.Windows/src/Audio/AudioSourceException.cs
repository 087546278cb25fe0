namespace ValneLio.Windows.Audio;

/// <summary>A capture source could not start or keep running; <see cref="Code"/> is the short machine-readable reason.</summary>
public sealed class AudioSourceException : Exception
{
    public AudioSourceException(string code) : base($"Audio capture failed ({code}).") => Code = code;

    public string Code { get; }
}
