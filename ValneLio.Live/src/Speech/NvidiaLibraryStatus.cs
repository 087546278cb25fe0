namespace ValneLio.Live.Speech;

/// <summary>File: NvidiaLibraryStatus.cs</summary>
/// <summary>Path: ValneLio.Live.Speech/NvidiaLibraryStatus.cs</summary>
/// <summary>Description: Reports the lifecycle state of CUDA/cuDNN runtime libraries shared by ASR and TTS.</summary>
public abstract record NvidiaLibraryStatus
{
    /// <summary>
    /// The private constructor stops any type outside this record from deriving from it, so the six
    /// nested records are the only possible states, and code that switches on a status can treat
    /// that list as complete. A new state must be added as another nested record here, and every
    /// such switch updated to match.
    /// </summary>
    private NvidiaLibraryStatus()
    {
    }

    /// <summary>NVIDIA libraries are not installed.</summary>
    public sealed record NotInstalled : NvidiaLibraryStatus;

    /// <summary>NVIDIA libraries are currently downloading.</summary>
    /// <param name="Bytes">Bytes downloaded so far.</param>
    /// <param name="Total">Total bytes for the requested NVIDIA library bundle, or zero when unknown.</param>
    public sealed record Downloading(long Bytes, long Total) : NvidiaLibraryStatus
    {
        /// <summary>
        /// Download completion fraction.
        /// </summary>
        public double Fraction => Total > 0 ? Math.Clamp((double)Bytes / Total, 0.0, 1.0) : 0.0;
    }

    /// <summary>NVIDIA library archives are being hashed.</summary>
    public sealed record Verifying : NvidiaLibraryStatus;

    /// <summary>NVIDIA library archives are being installed.</summary>
    public sealed record Installing : NvidiaLibraryStatus;

    /// <summary>NVIDIA libraries are installed and usable.</summary>
    /// <param name="Directory">Directory containing the installed runtime libraries.</param>
    public sealed record Ready(string Directory) : NvidiaLibraryStatus
    {
        /// <summary>
        /// Returns the state name only, without the installation directory.
        /// </summary>
        public override string ToString() => "Ready";
    }

    /// <summary>NVIDIA library setup failed.</summary>
    /// <param name="Error">Classified setup error.</param>
    public sealed record Failed(NvidiaLibraryErrorKind Error) : NvidiaLibraryStatus;
}
