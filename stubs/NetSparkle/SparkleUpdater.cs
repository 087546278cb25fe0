// Stand-in for NetSparkleUpdater.SparkleUpdater (the package is not served here): checks the
// appcast for a newer release, downloads it with progress and verifies its signature, and
// prepares the installer (a batch script that waits for this process, runs the installer and
// relaunches the app), asking InstallerProcessAboutToStart before starting it.
using System.Diagnostics;
using System.Text;
using NetSparkleUpdater.AppCastHandlers;
using NetSparkleUpdater.Configurations;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater;

public class SparkleUpdater : IDisposable
{
    private readonly string _appcastUrl;
    private readonly HttpClient _http = new();
    private CancellationTokenSource? _download;

    public SparkleUpdater(string appcastUrl, ISignatureVerifier signatureVerifier)
    {
        _appcastUrl = appcastUrl ?? throw new ArgumentNullException(nameof(appcastUrl));
        SignatureVerifier = signatureVerifier ?? throw new ArgumentNullException(nameof(signatureVerifier));
        AppCastDataDownloader = new WebRequestAppCastDataDownloader(_http);
        var exe = Environment.ProcessPath ?? "";
        RestartExecutablePath = Path.GetDirectoryName(exe) ?? AppContext.BaseDirectory;
        RestartExecutableName = Path.GetFileName(exe);
    }

    public ISignatureVerifier SignatureVerifier { get; set; }
    public IAppCastDataDownloader AppCastDataDownloader { get; }
    public Configuration? Configuration { get; set; }
    public ILogger? LogWriter { get; set; }
    /// <summary>The updater's own windows; none are shown by this stand-in.</summary>
    public object? UIFactory { get; set; }
    public UserInteractionMode UserInteractionMode { get; set; }
    /// <summary>When true, the downloaded file keeps the name the server gives it.</summary>
    public bool CheckServerFileName { get; set; } = true;
    public bool RelaunchAfterUpdate { get; set; }
    public string? CustomInstallerArguments { get; set; }
    public bool ShouldKillParentProcessWhenStartingInstaller { get; set; } = true;
    public string? TmpDownloadFilePath { get; set; }
    public string? TmpDownloadFileNameWithExtension { get; set; }
    public string RestartExecutablePath { get; set; }
    public string RestartExecutableName { get; set; }

    public event DownloadProgressEvent? DownloadMadeProgress;
    public event DownloadEvent? DownloadFinished;
    public event DownloadEvent? DownloadedFileIsCorrupt;
    public event DownloadEvent? DownloadCanceled;
    public event DownloadErrorEvent? DownloadHadError;
    public event InstallerProcessAboutToStartEvent? InstallerProcessAboutToStart;
    public event InstallUpdateFailureEvent? InstallUpdateFailed;

    /// <summary>
    /// Fetches and parses the appcast and returns the releases newer than the installed version
    /// (those for another operating system left out), newest first.
    /// </summary>
    public async Task<UpdateInfo> CheckForUpdatesQuietly(bool ignoreSkippedVersions = false)
    {
        var configuration = Configuration ?? throw new InvalidOperationException("Configuration is not set.");
        List<AppCastItem> items;
        try
        {
            items = AppCastParser.Parse(await AppCastDataDownloader.DownloadAndGetAppCastDataAsync(_appcastUrl).ConfigureAwait(false));
        }
        catch (Exception ex)
        {
            LogWriter?.PrintMessage("Appcast could not be read: {0}", ex.Message);
            return new UpdateInfo(UpdateStatus.CouldNotDetermine);
        }
        finally
        {
            configuration.TouchCheckTime();
        }

        var installed = SemVerLike.Parse(configuration.InstalledVersion);
        var newer = items
            .Where(item => item.Version is not null && SemVerLike.Parse(item.Version).CompareTo(installed) > 0)
            .Where(item => item.OperatingSystem is null || item.OperatingSystem.Equals("windows", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(item => SemVerLike.Parse(item.Version))
            .ToList();
        if (newer.Count == 0)
        {
            return new UpdateInfo(UpdateStatus.UpdateNotAvailable);
        }
        if (!ignoreSkippedVersions && configuration.LastVersionSkipped is { Length: > 0 } skipped
            && SemVerLike.Parse(newer[0].Version).CompareTo(SemVerLike.Parse(skipped)) <= 0)
        {
            return new UpdateInfo(UpdateStatus.UserSkipped, newer);
        }
        return new UpdateInfo(UpdateStatus.UpdateAvailable, newer);
    }

    /// <summary>
    /// Downloads the item's file, reporting progress, then checks its signature: DownloadFinished
    /// when it verifies, else DownloadedFileIsCorrupt followed by DownloadHadError. A cancel raises
    /// DownloadCanceled. Returns once the download has ended.
    /// </summary>
    public async Task InitAndBeginDownload(AppCastItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (string.IsNullOrWhiteSpace(item.DownloadLink))
        {
            throw new ArgumentException("The item has no download link.", nameof(item));
        }
        var cts = new CancellationTokenSource();
        Interlocked.Exchange(ref _download, cts)?.Cancel();
        var directory = TmpDownloadFilePath ?? Path.Combine(Path.GetTempPath(), "NetSparkle");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, TmpDownloadFileNameWithExtension
            ?? Path.GetFileName(new Uri(item.DownloadLink).LocalPath));
        try
        {
            using var response = await _http.GetAsync(item.DownloadLink, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // A fixed name wins; otherwise the server's name, when asked for, replaces the link's.
            if (CheckServerFileName && TmpDownloadFileNameWithExtension is null
                && response.Content.Headers.ContentDisposition?.FileName?.Trim('"') is { Length: > 0 } served)
            {
                path = Path.Combine(directory, Path.GetFileName(served));
            }
            var total = response.Content.Headers.ContentLength ?? item.UpdateSize;
            await using (var source = await response.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false))
            await using (var target = File.Create(path))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cts.Token).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cts.Token).ConfigureAwait(false);
                    received += read;
                    DownloadMadeProgress?.Invoke(this, item, new ItemDownloadProgressEventArgs(received, total));
                }
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            TryDelete(path);
            DownloadCanceled?.Invoke(item, path);
            return;
        }
        catch (Exception ex)
        {
            TryDelete(path);
            DownloadHadError?.Invoke(item, path, ex);
            return;
        }
        finally
        {
            Interlocked.CompareExchange(ref _download, null, cts);
            cts.Dispose();
        }

        if (VerifyFile(item, path) != ValidationResult.Valid)
        {
            DownloadedFileIsCorrupt?.Invoke(item, path);
            TryDelete(path);
            DownloadHadError?.Invoke(item, path, new InvalidDataException("The downloaded file's signature did not verify."));
            return;
        }
        DownloadFinished?.Invoke(item, path);
    }

    public void CancelFileDownload()
    {
        try
        {
            _download?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Checks the downloaded file again, writes the script that runs the installer once this process
    /// has quit, and starts it unless an InstallerProcessAboutToStart handler returns false
    /// (reported as <see cref="InstallUpdateFailureReason.Canceled"/>).
    /// </summary>
    public Task InstallUpdate(AppCastItem item, string? installPath = null)
    {
        ArgumentNullException.ThrowIfNull(item);
        var path = installPath ?? "";
        if (!File.Exists(path))
        {
            InstallUpdateFailed?.Invoke(InstallUpdateFailureReason.InstallerNotFound, path);
            return Task.CompletedTask;
        }
        if (VerifyFile(item, path) != ValidationResult.Valid)
        {
            InstallUpdateFailed?.Invoke(InstallUpdateFailureReason.ValidationFailed, path);
            return Task.CompletedTask;
        }

        var script = Path.Combine(Path.GetDirectoryName(path) ?? Path.GetTempPath(), "NetSparkleInstall.cmd");
        var body = new StringBuilder()
            .AppendLine("@echo off")
            .AppendLine("setlocal EnableDelayedExpansion")
            .AppendLine($"set \"WAITPID={Environment.ProcessId}\"")
            .AppendLine(":wait")
            .AppendLine("tasklist /FI \"PID eq !WAITPID!\" 2>NUL | find \"!WAITPID!\" >NUL")
            .AppendLine("if not errorlevel 1 (")
            .AppendLine("  timeout /t 1 /nobreak >NUL")
            .AppendLine("  goto wait")
            .AppendLine(")")
            .AppendLine($"{GetWindowsInstallerCommand(path)} {CustomInstallerArguments}".TrimEnd());
        if (RelaunchAfterUpdate)
        {
            body.AppendLine($"start \"\" \"{Path.Combine(RestartExecutablePath, RestartExecutableName)}\"");
        }
        File.WriteAllText(script, body.ToString());

        var process = new Process
        {
            StartInfo = new ProcessStartInfo("cmd.exe", $"/c \"{script}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(script),
            },
        };
        var handlers = InstallerProcessAboutToStart?.GetInvocationList().Cast<InstallerProcessAboutToStartEvent>() ?? [];
        var startHere = true;
        foreach (var handler in handlers)
        {
            startHere &= handler(process, path);
        }
        if (!startHere)
        {
            process.Dispose();
            InstallUpdateFailed?.Invoke(InstallUpdateFailureReason.Canceled, path);
            return Task.CompletedTask;
        }
        try
        {
            process.Start();
        }
        catch (Exception ex) when (ex is InvalidOperationException or global::System.ComponentModel.Win32Exception)
        {
            InstallUpdateFailed?.Invoke(InstallUpdateFailureReason.CouldNotLaunch, path);
            return Task.CompletedTask;
        }
        if (ShouldKillParentProcessWhenStartingInstaller)
        {
            Environment.Exit(0);
        }
        return Task.CompletedTask;
    }

    /// <summary>The line of the install script that runs the downloaded installer.</summary>
    protected virtual string GetWindowsInstallerCommand(string downloadFilePath) => "\"" + downloadFilePath + "\"";

    public void Dispose()
    {
        CancelFileDownload();
        _http.Dispose();
        GC.SuppressFinalize(this);
    }

    private ValidationResult VerifyFile(AppCastItem item, string path) =>
        SignatureVerifier.VerifySignatureOfFile(item.DownloadSignature ?? "", path);


    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
