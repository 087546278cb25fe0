// Stand-in for NetSparkleUpdater's enums, interfaces and event arguments, as ValneLio.Windows's
// NetSparkleUpdateService uses them (the package is not served here).
namespace NetSparkleUpdater.Enums
{
    /// <summary>The outcome of an update check.</summary>
    public enum UpdateStatus
    {
        UpdateAvailable,
        UpdateNotAvailable,
        UserSkipped,
        CouldNotDetermine,
    }

    /// <summary>Which files must carry a valid signature.</summary>
    public enum SecurityMode
    {
        /// <summary>Every downloaded installer must carry a valid signature; the appcast need not.</summary>
        OnlyVerifySoftwareDownloads,
    }

    /// <summary>How the updater's own UI behaves; only the app's own dialog is used here.</summary>
    public enum UserInteractionMode
    {
        NotSilent,
    }

    public enum ValidationResult
    {
        Valid,
        Invalid,
    }

    public enum InstallUpdateFailureReason
    {
        /// <summary>An InstallerProcessAboutToStart handler declined to let the updater start the installer.</summary>
        Canceled,
        InstallerNotFound,
        ValidationFailed,
        CouldNotLaunch,
    }
}

namespace NetSparkleUpdater.Interfaces
{
    using NetSparkleUpdater.Enums;

    /// <summary>Where the installed version and product details come from.</summary>
    public interface IAssemblyAccessor
    {
        string AssemblyVersion { get; }
    }

    public interface ILogger
    {
        void PrintMessage(string message, params object[] arguments);
    }

    public interface ISignatureVerifier
    {
        ValidationResult VerifySignatureOfFile(string signature, string binaryPath);
        ValidationResult VerifySignatureOfString(string signature, string data);
    }

    /// <summary>Fetches the appcast (and other small documents such as release notes) as text.</summary>
    public interface IAppCastDataDownloader
    {
        Task<string> DownloadAndGetAppCastDataAsync(string url);
    }
}

namespace NetSparkleUpdater.Events
{
    public sealed class ItemDownloadProgressEventArgs(long bytesReceived, long totalBytesToReceive) : EventArgs
    {
        public long BytesReceived { get; } = bytesReceived;
        /// <summary>Zero or less when the size is unknown.</summary>
        public long TotalBytesToReceive { get; } = totalBytesToReceive;
    }

    public delegate void DownloadProgressEvent(object sender, AppCastItem item, ItemDownloadProgressEventArgs args);
    public delegate void DownloadEvent(AppCastItem item, string path);
    public delegate void DownloadErrorEvent(AppCastItem item, string path, Exception exception);
    /// <summary>Return false to keep the updater from starting the process itself.</summary>
    public delegate bool InstallerProcessAboutToStartEvent(global::System.Diagnostics.Process process, string downloadFilePath);
    /// <summary>The return value is not used; the failure is reported either way.</summary>
    public delegate bool InstallUpdateFailureEvent(NetSparkleUpdater.Enums.InstallUpdateFailureReason reason, string installPath);
}
