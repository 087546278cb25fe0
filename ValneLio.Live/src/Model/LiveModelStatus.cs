namespace ValneLio.Live.Model;

/// <summary>The state of one model slot.</summary>
public abstract record LiveModelStatus
{
    /// <summary>
    /// Private, so only the nested records can derive; these six states are the complete set.
    /// </summary>
    private LiveModelStatus() { }

    /// <summary>No model is installed.</summary>
    public sealed record NotDownloaded : LiveModelStatus;

    /// <summary>The disk is being checked.</summary>
    public sealed record CheckingDisk : LiveModelStatus;

    /// <summary>A transfer is in progress.</summary>
    public sealed record Downloading(double Fraction, long Bytes) : LiveModelStatus;

    /// <summary>The files are being verified.</summary>
    public sealed record Verifying : LiveModelStatus;

    /// <summary>The model is installed and verified.</summary>
    public sealed record Ready(string Path) : LiveModelStatus
    {
        /// <summary>
        /// Prints just the state name, leaving Path out of the default text.
        /// </summary>
        public override string ToString() => "Ready";
    }

    /// <summary>The flow ended with an error.</summary>
    public sealed record Failed(LiveModelErrorKind Error) : LiveModelStatus;
}
