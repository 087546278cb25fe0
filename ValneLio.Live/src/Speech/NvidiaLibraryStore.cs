using System.IO.Compression;
using System.Security.Cryptography;

namespace ValneLio.Live.Speech;

/// <summary>NVIDIA's runtime libraries as setup sees them: whether they are in place, how much
/// they cost to fetch, and the fetch itself with its progress.</summary>
public interface INvidiaLibrarySource
{
    bool IsInstalled { get; }

    long TotalBytes { get; }

    event Action<NvidiaLibraryStatus>? StatusChanged;

    Task<string> EnsureInstalledAsync();

    void Cancel();
}

/// <summary>
/// Fetches the pinned archives, checks each one's size and SHA-256, and keeps only the DLLs the
/// pin names, each checked again, in <c>&lt;root&gt;/&lt;version&gt;</c>. The worker's CUDA build
/// loads them from <see cref="LibraryDirectory"/>.
/// </summary>
public sealed class NvidiaLibraryStore : INvidiaLibrarySource
{
    private readonly NvidiaLibraryDescriptor _descriptor;
    private readonly HttpClient _http;
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;

    public NvidiaLibraryStore(NvidiaLibraryDescriptor descriptor, string rootDirectory, HttpMessageHandler? handler = null)
    {
        _descriptor = descriptor;
        RootDirectory = rootDirectory;
        // No client timeout, because an archive download can run far longer than the default 100
        // seconds. Only Cancel stops it.
        _http = new HttpClient(handler ?? new SocketsHttpHandler()) { Timeout = Timeout.InfiniteTimeSpan };
    }

    public static string DefaultRootDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValneLio", "Live", "Nvidia");

    public string RootDirectory { get; }

    public string LibraryDirectory => Path.Combine(RootDirectory, _descriptor.Version);

    public long TotalBytes => _descriptor.TotalBytes;

    /// <summary>Every kept DLL is present at its pinned size.</summary>
    public bool IsInstalled => _descriptor.Archives.SelectMany(a => a.Files).All(f =>
        new FileInfo(Path.Combine(LibraryDirectory, f.Name)) is { Exists: true } i && i.Length == f.Bytes);

    public event Action<NvidiaLibraryStatus>? StatusChanged;

    public void Cancel()
    {
        // With no install running there is no source, and this does nothing.
        lock (_gate) _cts?.Cancel();
    }

    public async Task<string> EnsureInstalledAsync()
    {
        // This check looks at presence and size only, so an installed set is not hashed again.
        if (IsInstalled)
        {
            Set(new NvidiaLibraryStatus.Ready(LibraryDirectory));
            return LibraryDirectory;
        }
        using var cts = new CancellationTokenSource();
        // Published under the gate so that Cancel on another thread reaches this run.
        lock (_gate) _cts = cts;
        try
        {
            Directory.CreateDirectory(LibraryDirectory);
            // Free space must cover every archive plus every extracted DLL, even though each part
            // file is deleted after its own extraction.
            var required = _descriptor.TotalBytes + _descriptor.InstalledBytes;
            var available = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(RootDirectory))!).AvailableFreeSpace;
            if (available < required)
                throw new NvidiaLibraryException(NvidiaLibraryErrorKind.InsufficientDiskSpace, required, available);

            long done = 0;
            foreach (var archive in _descriptor.Archives)
            {
                // Named by the archive's hash, so each archive has its own part file. File.Create
                // truncates any part file left by an earlier run.
                var part = Path.Combine(RootDirectory, archive.Sha256 + ".part");
                await DownloadAsync(archive, part, done, cts.Token).ConfigureAwait(false);
                // Advanced by the pinned size. The check below either makes this equal to the
                // bytes received or ends the run.
                done += archive.Bytes;
                Set(new NvidiaLibraryStatus.Verifying());
                // DownloadAsync rejects only an overlong body, so a body that ends early is caught
                // here by the size check.
                if (new FileInfo(part).Length != archive.Bytes || !HashMatches(part, archive.Sha256))
                    throw new NvidiaLibraryException(NvidiaLibraryErrorKind.DescriptorInvalid, code: "archive_integrity");
                Set(new NvidiaLibraryStatus.Installing());
                Extract(part, archive);
                File.Delete(part);
            }
            Set(new NvidiaLibraryStatus.Ready(LibraryDirectory));
            return LibraryDirectory;
        }
        catch (OperationCanceledException)
        {
            Set(new NvidiaLibraryStatus.Failed(NvidiaLibraryErrorKind.Cancelled));
            throw new NvidiaLibraryException(NvidiaLibraryErrorKind.Cancelled);
        }
        catch (NvidiaLibraryException e)
        {
            Set(new NvidiaLibraryStatus.Failed(e.Kind));
            throw;
        }
        finally
        {
            // Cleared before the using disposes the source, so a later Cancel never reaches a
            // disposed one.
            lock (_gate) _cts = null;
        }
    }

    private async Task DownloadAsync(NvidiaLibraryArchive archive, string part, long before, CancellationToken ct)
    {
        using var response = await _http.GetAsync(archive.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"NVIDIA archive: HTTP {(int)response.StatusCode}");
        await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var file = File.Create(part);
        var buffer = new byte[81920];
        long got = 0;
        int n;
        while ((n = await body.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            got += n;
            // Checked before the write, so no more than the pinned size ever reaches the part
            // file.
            if (got > archive.Bytes)
                throw new NvidiaLibraryException(NvidiaLibraryErrorKind.DescriptorInvalid, code: "archive_size");
            await file.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
            Set(new NvidiaLibraryStatus.Downloading(before + got, TotalBytes));
        }
    }

    private void Extract(string archivePath, NvidiaLibraryArchive archive)
    {
        using var zip = ZipFile.OpenRead(archivePath);
        foreach (var f in archive.Files)
        {
            var entry = zip.GetEntry(f.Entry)
                ?? throw new NvidiaLibraryException(NvidiaLibraryErrorKind.DescriptorInvalid, code: "entry_missing");
            var target = Path.Combine(LibraryDirectory, f.Name);
            // The target is replaced only by a file that passed both checks. A failed file is
            // removed.
            var tmp = target + ".tmp";
            entry.ExtractToFile(tmp, overwrite: true);
            if (new FileInfo(tmp).Length != f.Bytes || !HashMatches(tmp, f.Sha256))
            {
                File.Delete(tmp);
                throw new NvidiaLibraryException(NvidiaLibraryErrorKind.DescriptorInvalid, code: "file_integrity");
            }
            File.Move(tmp, target, overwrite: true);
        }
    }

    private static bool HashMatches(string path, string sha256)
    {
        using var stream = File.OpenRead(path);
        // ToHexString yields upper case, so the pin may be written in either case.
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }

    private void Set(NvidiaLibraryStatus status) => StatusChanged?.Invoke(status);
}
