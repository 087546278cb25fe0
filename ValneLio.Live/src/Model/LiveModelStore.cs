using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ValneLio.Live.Model;

/// <summary>
/// Downloads, verifies, installs, and reports the live ASR model.
///
/// The store can be given a fake handler, hasher, or disk-space check. It exposes
/// <see cref="Status"/> for late observers, publishes transitions through
/// <see cref="StatusChanged"/>, and deduplicates recovery through <see cref="EnsureModelAsync"/>.
/// </summary>
public sealed class LiveModelStore : ILiveModelSource
{
    /// <summary>The exact installed GGUF filename.</summary>
    public const string ModelFileName = "asr.gguf";
    public const string VerifiedCacheFileName = "asr.verified.json";

    /// <summary>Maximum bytes read per integrity chunk.</summary>
    public const int HashChunkSize = 4 * 1024 * 1024;

    /// <summary>
    /// Progress is published about once per MiB received.
    /// </summary>
    private const long ReportEvery = 1024 * 1024;

    public static LiveModelStore CreateDefault(LiveModelSlot slot = LiveModelSlot.English) =>
        new(LiveModelManifest.Bundled(slot), DefaultRootDirectory(), slot: slot);

    /// <summary>
    /// Only a LiveModelException from construction becomes an unavailable source. Any other
    /// exception propagates.
    /// </summary>
    public static ILiveModelSource CreateDefaultOrUnavailable(LiveModelSlot slot)
    {
        try
        {
            return CreateDefault(slot);
        }
        catch (LiveModelException)
        {
            return new UnavailableLiveModelSource(slot);
        }
    }

    public static string DefaultRootDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ValneLio", "Live", "Models");

    /// <summary>
    /// The property naming is part of the on-disk format. Changing it makes existing sidecars stop
    /// matching, forcing a rehash or a fresh download.
    /// </summary>
    private static readonly JsonSerializerOptions SidecarJson =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private readonly object _gate = new();
    private readonly string _fileName;
    private readonly string _verifiedName;
    private readonly HttpClient _http;
    private readonly Func<string, CancellationToken, string> _hasher;
    private readonly Func<string, long?> _availableCapacity;
    private LiveModelStatus _status = new LiveModelStatus.NotDownloaded();
    private Task<string>? _inFlight;
    private CancellationTokenSource? _cts;
    private Task<string>? _draining;
    private int _generation;

    /// <param name="manifest">Repository, immutable revision, filename, byte count, and SHA-256.</param>
    /// <param name="rootDirectory">Local model directory.</param>
    /// <param name="handler">Optional HTTP handler injected by integration tests.</param>
    /// <param name="hasher">Optional injected SHA-256 implementation returning lowercase hex.</param>
    /// <param name="availableCapacity">
    /// Optional injected free-space source. Null means unknown and the preflight check passes.
    /// </param>
    public LiveModelStore(
        LiveModelManifest manifest,
        string rootDirectory,
        HttpMessageHandler? handler = null,
        Func<string, CancellationToken, string>? hasher = null,
        Func<string, long?>? availableCapacity = null,
        LiveModelSlot slot = LiveModelSlot.English,
        string? fileName = null)
    {
        Manifest = manifest;
        Slot = slot;
        RootDirectory = rootDirectory;
        // With a custom fileName, the verified sidecar is named after it, so the two stores never
        // share sidecars.
        _fileName = fileName ?? LiveModelSlots.ModelFileName(slot);
        _verifiedName = fileName is null
            ? LiveModelSlots.VerifiedCacheFileName(slot)
            : fileName + ".verified.json";
        // Decompression is off so the handler never alters the bytes that are counted and hashed.
        _http = new HttpClient(handler ?? new SocketsHttpHandler { UseCookies = false, AutomaticDecompression = DecompressionMethods.None })
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
        _hasher = hasher ?? Sha256Hex;
        _availableCapacity = availableCapacity ?? AvailableFreeSpace;
    }

    // MARK: Public surface

    public LiveModelManifest Manifest { get; }
    public LiveModelSlot Slot { get; }
    public string RootDirectory { get; }

    /// <summary>Verified installed model path.</summary>
    public string ModelPath => Path.Combine(RootDirectory, _fileName);
    /// <summary>Partial download path. Its length is the byte download offset.</summary>
    public string PartPath => ModelPath + ".part";
    /// <summary>Sidecar for resume validation of the matching partial file.</summary>
    public string ResumePath => ModelPath + ".resume";
    /// <summary>Sidecar for fast confirmation of a previously hashed installed model.</summary>
    public string VerifiedCachePath => Path.Combine(RootDirectory, _verifiedName);
    /// <summary>
    /// The installed model path only when its size and modification time match the
    /// verified sidecar and the sidecar's hash matches the manifest. Null means
    /// callers must restart model recovery rather than launch from disk.
    /// </summary>
    public string? InstalledModelPath => VerifiedModelPath(ModelPath, VerifiedCachePath, Manifest);

    /// <summary>
    /// Uses the slot's standard names, so it does not see a store built with a custom fileName.
    /// </summary>
    public static string? VerifiedModelPath(LiveModelSlot slot, LiveModelManifest manifest, string rootDirectory) =>
        VerifiedModelPath(Path.Combine(rootDirectory, LiveModelSlots.ModelFileName(slot)),
            Path.Combine(rootDirectory, LiveModelSlots.VerifiedCacheFileName(slot)),
            manifest);

    public static string? VerifiedModelPath(string model, string verifiedCachePath, LiveModelManifest manifest)
    {
        if (Attributes(model) is not var (length, attributesModified))
        {
            return null;
        }

        var cache = ReadVerifiedCache(verifiedCachePath);
        if (cache is null)
        {
            return null;
        }

        // Every condition must hold. A missing or unreadable sidecar, a size differing from the
        // manifest, a changed timestamp or a different hash all yield null.
        return length == manifest.Bytes && cache.Bytes == length
            && cache.Modified == attributesModified
            && cache.Sha256 == manifest.Sha256.ToLowerInvariant()
            ? model
            : null;
    }

    // MARK: ILiveModelSource

    /// <summary>
    /// Current status. Observers that attach after a transition can still render it
    /// immediately without having missed the event.
    /// </summary>
    public LiveModelStatus Status
    {
        get { lock (_gate) return _status; }
    }

    /// <summary>Raised only for the most recently started attempt.</summary>
    public event Action<LiveModelStatus>? StatusChanged;

    public override string ToString() => $"LiveModelStore {{ Status = {Status} }}";

    /// <summary>Returns the installed model, reusing or resuming an identical partial file.</summary>
    public async Task<string> EnsureModelAsync()
    {
        Task<string> task;
        while (true)
        {
            Task<string>? draining = null;
            lock (_gate)
            {
                // A Ready status counts only while the installed model still verifies.
                if (_status is LiveModelStatus.Ready ready && InstalledModelPath == ready.Path)
                {
                    return ready.Path;
                }
                // Join the running attempt rather than starting another.
                if (_inFlight is { } current) { task = current; break; }
                // A cancelled attempt may still be running. Hold this starter until
                // it has drained.
                if (_draining is { } previous) { draining = previous; }
                else
                {
                    // Bumping the generation here makes every publish from any older attempt a
                    // no-op.
                    _generation++;
                    var gen = _generation;
                    var cts = new CancellationTokenSource();
                    _cts = cts;
                    // _inFlight is set under the gate, so concurrent callers join this one task
                    // instead of starting a second download.
                    task = _inFlight = Task.Run(() => RunAsync(gen, cts.Token));
                    break;
                }
            }

            // Reached only when the loop did not break, so draining is set. After it finishes, the
            // loop checks again, because another caller may have started or finished an attempt in
            // the meantime.
            try { await draining!.ConfigureAwait(false); }
            catch (Exception) { }   // the drained attempt's outcome is unrelated to this start
            lock (_gate)
            {
                // Clear only if it is still the same task. A later Cancel may already have parked
                // a newer attempt here.
                if (_draining == draining) { _draining = null; }
            }
        }

        try
        {
            return await task.ConfigureAwait(false);
        }
        finally
        {
            lock (_gate)
            {
                // Another caller or a Cancel may already have replaced this slot with a newer
                // attempt. Clearing only our own task keeps that attempt visible to later callers.
                if (_inFlight == task) { _inFlight = null; _cts = null; }
            }
        }
    }

    /// <summary>
    /// Cancels and bumps the generation, so a cancelled attempt's trailing status
    /// can never overwrite the idle state. The token is also passed to every
    /// network and hash operation — generation filtering alone would let a
    /// multi-gigabyte transfer continue in the background. The attempt may stay
    /// alive briefly after a cancel while its transfer drains.
    /// </summary>
    public void Cancel()
    {
        lock (_gate)
        {
            if (_inFlight is not { } task) { return; }
            _cts?.Cancel();
            _draining = task;
            _inFlight = null;
            _cts = null;
            _generation++;
            // Published directly because the generation bump above will filter the cancelled
            // attempt's own rollback publish.
            SetStatusLocked(new LiveModelStatus.NotDownloaded());
        }
    }

    // MARK: Internals

    /// <summary>
    /// Publishes only if no <see cref="Cancel"/> or newer attempt has happened since
    /// this attempt began. Generation is read under the gate; event delivery
    /// receives an immutable snapshot on a background task.
    /// </summary>
    private void Publish(LiveModelStatus status, int gen)
    {
        // Example: an attempt started at generation 3 followed by one Cancel (generation 4) has
        // every later publish from that attempt dropped.
        lock (_gate) { if (_generation == gen) { SetStatusLocked(status); } }
    }

    private void SetStatusLocked(LiveModelStatus status)
    {
        // Replace immediately so polling and late observers are consistent without
        // waiting for the asynchronous event delivery.
        _status = status;
        if (StatusChanged is { } handler)
        {
            // Each status goes to the thread pool separately, so handlers run outside the gate and
            // may run concurrently or out of order. A handler that needs the latest state should
            // read Status.
            _ = Task.Run(() => handler(status));
        }
    }

    private async Task<string> RunAsync(int gen, CancellationToken ct)
    {
        try
        {
            var path = await PrepareAsync(gen, ct).ConfigureAwait(false);
            // A cancel that lands after preparation finishes still makes this caller see Cancelled
            // instead of a path.
            ct.ThrowIfCancellationRequested();
            Publish(new LiveModelStatus.Ready(path), gen);
            return path;
        }
        catch (Exception error)
        {
            var mapped = Map(error);
            // A cancelled token wins even when the error itself maps to something else, so a
            // cancel is always reported as Cancelled.
            if (ct.IsCancellationRequested || mapped.Kind == LiveModelErrorKind.Cancelled)
            {
                // Roll back to the true state. Cancel also guards this publish.
                Publish(new LiveModelStatus.NotDownloaded(), gen);
                throw new LiveModelException(LiveModelErrorKind.Cancelled);
            }
            Publish(new LiveModelStatus.Failed(mapped.Kind), gen);
            throw mapped;
        }
    }

    /// <summary>
    /// Reuse ladder from quick to expensive checks. The first blocking file and network
    /// work is already on <see cref="RunAsync"/>'s background worker.
    ///
    /// Resume bytes are valid only at the same repository, immutable revision, filename,
    /// byte count, and SHA-256.
    /// </summary>
    private async Task<string> PrepareAsync(int gen, CancellationToken ct)
    {
        Publish(new LiveModelStatus.CheckingDisk(), gen);
        CreateRootDirectory();

        // 1) An existing installed model must match the manifest size and either the
        // verified sidecar or a fresh content hash.
        var existing = await ExistingVerifiedModelAsync(gen, ct).ConfigureAwait(false);
        if (existing is not null) { return existing; }
        ct.ThrowIfCancellationRequested();

        // 2) A mismatched, oversized, or corrupt partial is removed. An exact resume sidecar is
        // required before any partial byte is reused.
        var resume = LoadResumeState();
        // Record equality compares all five fields by value. A missing or unreadable sidecar
        // (null) never matches, so any partial without an exact sidecar is discarded.
        if (resume != ResumeState.Of(Manifest))
        {
            RemoveIfPresent(PartPath);
            RemoveIfPresent(ResumePath);
        }

        long partSize = FileSize(PartPath) ?? 0;
        if (partSize > Manifest.Bytes)
        {
            RemoveIfPresent(PartPath);
            partSize = 0;
        }

        // A partial that is already full size skips the network and goes straight to hashing.
        if (partSize < Manifest.Bytes)
        {
            await DownloadPartAsync(partSize, gen, ct).ConfigureAwait(false);
        }

        // 3) Verify the complete/resumed partial before every terminal move.
        Publish(new LiveModelStatus.Verifying(), gen);
        var actual = await HashAsync(PartPath, ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        // The hasher must return lowercase hex. The manifest value is lowercased before comparing.
        if (actual != Manifest.Sha256.ToLowerInvariant())
        {
            RemoveIfPresent(PartPath);
            RemoveIfPresent(ResumePath);
            throw new LiveModelException(LiveModelErrorKind.IntegrityMismatch);
        }

        // Reached only after the partial's hash matched the manifest.
        Install();
        return ModelPath;
    }

    /// <summary>
    /// Verifies the installed file at its size and timestamp are unchanged since its most
    /// recent full-content hash to skip rehashing it. Treats any uncertainty about
    /// installed content as invalid and prefers a needless rehash over a model whose content
    /// does not match its target.
    /// </summary>
    private async Task<string?> ExistingVerifiedModelAsync(int gen, CancellationToken ct)
    {
        if (Attributes(ModelPath) is not var (length, modified))
        {
            return null;
        }
        // A wrong-size install is deleted without spending time hashing it.
        if (length != Manifest.Bytes)
        {
            RemoveIfPresent(ModelPath);
            RemoveIfPresent(VerifiedCachePath);
            return null;
        }

        if (LoadVerifiedCache() is { } cache && cache.Bytes == length && cache.Modified == modified
            && cache.Sha256 == Manifest.Sha256.ToLowerInvariant())
        {
            return ModelPath;
        }

        Publish(new LiveModelStatus.Verifying(), gen);
        var actual = await HashAsync(ModelPath, ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        if (actual != Manifest.Sha256.ToLowerInvariant())
        {
            RemoveIfPresent(ModelPath);
            RemoveIfPresent(VerifiedCachePath);
            return null;
        }

        // Recording the fresh hash lets later runs skip rehashing while size and timestamp stay
        // the same.
        WriteVerifiedCache();
        return ModelPath;
    }

    /// <summary>
    /// The single trust transition: moves a fully verified partial over the installed
    /// model. A move failure leaves the partial in place, so a later call resumes,
    /// hashes, and retries.
    /// </summary>
    private void Install()
    {
        try
        {
            // Overwriting replaces any stale installed model. The verified sidecar is written
            // after the move so it records the moved file's own size and timestamp.
            File.Move(PartPath, ModelPath, overwrite: true);
            RemoveIfPresent(ResumePath);
            WriteVerifiedCache();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new LiveModelException(LiveModelErrorKind.FileSystem);
        }
    }

    /// <summary>
    /// Finishes the partial file. A <see cref="RestartRequired"/> signal from the
    /// transfer triggers exactly one internal restart from offset zero; if that fails
    /// too, the partial and sidecar are cleaned and the result is
    /// <see cref="LiveModelErrorKind.UnexpectedStatus"/> — never a second restart.
    /// A body that ends short is a <see cref="LiveModelErrorKind.Network"/> error;
    /// a partial larger than the manifest size is
    /// <see cref="LiveModelErrorKind.SizeExceeded"/> and removes the partial and
    /// sidecar. An I/O or transport failure keeps the partial (the sidecar too when
    /// the partial still exists) for a later resume.
    /// </summary>
    private async Task DownloadPartAsync(long start, int gen, CancellationToken ct)
    {
        var requestedOffset = start;
        var restarted = false;
        while (true)
        {
            // After a restart start is zero, so the whole model plus the margin must fit again.
            CheckDiskSpace(start);

            // Identity cannot change between processes or immutable revisions without
            // invalidating a partial whose bytes came from another object.
            WriteResumeState();
            Publish(new LiveModelStatus.Downloading(Fraction(start), start), gen);

            try
            {
                await DownloadAsync(requestedOffset, gen, ct).ConfigureAwait(false);
            }
            catch (RestartRequired restart)
            {
                // The partial is dropped before the retry. A second restart signal fails the
                // attempt instead of looping.
                RemoveIfPresent(PartPath);   // sidecar stays: the restart fetches the same object
                if (restarted)
                {
                    RemoveIfPresent(ResumePath);
                    throw new LiveModelException(LiveModelErrorKind.UnexpectedStatus, status: restart.Status);
                }
                restarted = true;
                start = 0;
                requestedOffset = 0;
                ct.ThrowIfCancellationRequested();
                continue;
            }
            catch (LiveModelException error) when (error.Kind == LiveModelErrorKind.SizeMismatch)
            {
                // A size mismatch leaves nothing worth resuming.
                RemoveIfPresent(PartPath);
                RemoveIfPresent(ResumePath);
                throw;
            }
            catch (Exception)
            {
                // No partial is left, so a sidecar would describe nothing. When the partial
                // exists, both stay for a later resume.
                if (FileSize(PartPath) is null)
                {
                    RemoveIfPresent(ResumePath);
                }
                throw;
            }

            break;
        }

        ct.ThrowIfCancellationRequested();
        var partSize = FileSize(PartPath) ?? 0;
        if (partSize == Manifest.Bytes)
        {
            return;
        }

        if (partSize > Manifest.Bytes)
        {
            RemoveIfPresent(PartPath);
            RemoveIfPresent(ResumePath);
            throw new LiveModelException(LiveModelErrorKind.SizeExceeded, Manifest.Bytes, partSize);
        }

        throw new LiveModelException(LiveModelErrorKind.Network, reason: "early_end");
    }

    private void CheckDiskSpace(long partSize)
    {
        // Remaining model bytes plus a margin of 10% of the model size.
        var required = Manifest.Bytes - partSize + Manifest.Bytes / 10;
        // An unknown capacity (null) lets the download proceed.
        if (_availableCapacity(RootDirectory) is { } available && available < required)
        {
            throw new LiveModelException(LiveModelErrorKind.InsufficientDiskSpace, required, available);
        }
    }

    /// <summary>
    /// Appends one streamed response to the .part. A 200 rewrites the file from the
    /// start. A 206 with a missing, malformed, or unexpected Content-Range, and any 4xx
    /// to a nonzero range request, are <see cref="RestartRequired"/>; every other status
    /// is a terminal error. The file is cut back to the write position rather than
    /// blindly appending, and positioned there. Bytes beyond the manifest size abort as
    /// <see cref="LiveModelErrorKind.SizeExceeded"/>; the partial is never
    /// truncated to manifest size before hashing.
    /// </summary>
    private async Task DownloadAsync(long requestedOffset, int gen, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Manifest.DownloadUrl);

        // Identity encoding keeps the body byte-for-byte equal to the stored object, so byte
        // offsets and the manifest size refer to the same bytes.
        request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

        if (requestedOffset > 0)
        {
            // An open-ended range, asking for everything from the offset to the end.
            request.Headers.Range = new RangeHeaderValue(requestedOffset, null);
        }

        HttpResponseMessage response;
        try
        {
            // Headers-only completion streams the body instead of buffering gigabytes in memory.
            // The client has no timeout, so only the token stops a slow transfer.
            response = await _http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            throw new LiveModelException(LiveModelErrorKind.Network, reason: "connection_failed");
        }

        using (response)
        {
            long startPosition;
            switch ((int)response.StatusCode)
            {
                case 200:
                    // A full body replaces whatever the partial held.
                    startPosition = 0;
                    break;
                case 206:
                    // A partial response needs a complete Content-Range for this object.
                    if (response.Content.Headers.ContentRange is { From: { } from, To: { } to, Length: { } total }
                        && total == Manifest.Bytes && from <= to)
                    {
                        // The range must start at the requested offset or at the beginning.
                        if (from == requestedOffset)
                        {
                            startPosition = requestedOffset;
                        }
                        else if (from == 0)
                        {
                            startPosition = 0;
                        }
                        else
                        {
                            throw new RestartRequired(206);
                        }
                    }
                    else
                    {
                        throw new RestartRequired(206);
                    }
                    break;
                default:
                    var status = (int)response.StatusCode;
                    // Only a range request turns a 4xx (such as an unsatisfiable range) into a
                    // restart from zero. The same status at offset zero is terminal.
                    if (status >= 400 && status < 500 && requestedOffset > 0)
                    {
                        throw new RestartRequired(status);
                    }
                    throw new LiveModelException(LiveModelErrorKind.UnexpectedStatus, status: status);
            }

            FileStream file;
            try
            {
                // OpenOrCreate keeps the existing partial for a resume. FileShare.None keeps other
                // writers out during the transfer.
                file = new FileStream(PartPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
                // Cutting the file to the write position drops stale bytes past it. A 200 or a 206
                // starting at zero over a 5 MiB partial first empties the file, so old bytes can
                // never survive behind the new body.
                file.SetLength(startPosition);
                file.Position = startPosition;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                throw new LiveModelException(LiveModelErrorKind.FileSystem);
            }

            await using (file)
            {
                // Counts total file bytes, not bytes from this response, so progress and the size
                // limit cover the resumed prefix too.
                var received = startPosition;
                var lastReported = received;

                Stream body;
                try
                {
                    body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception)
                {
                    throw new LiveModelException(LiveModelErrorKind.Network, reason: "connection_failed");
                }

                var buffer = new byte[64 * 1024];
                while (true)
                {
                    int read;
                    try
                    {
                        read = await body.ReadAsync(buffer, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception)
                    {
                        throw new LiveModelException(LiveModelErrorKind.Network, reason: "connection_lost");
                    }

                    if (read == 0) { break; }

                    try
                    {
                        await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception)
                    {
                        throw new LiveModelException(LiveModelErrorKind.FileSystem);
                    }

                    received += read;
                    // Checked after the write, so the partial can end up to one buffer past the
                    // manifest size. The next run's size check removes such a partial.
                    if (received > Manifest.Bytes)
                    {
                        throw new LiveModelException(
                            LiveModelErrorKind.SizeExceeded, Manifest.Bytes, received);
                    }

                    // Reports at least every MiB, and always once at exactly full size, so the
                    // final progress reaches 1.
                    if (received - lastReported >= ReportEvery || received == Manifest.Bytes)
                    {
                        lastReported = received;
                        Publish(new LiveModelStatus.Downloading(Fraction(received), received), gen);
                    }
                }

                // Not cancellable, so bytes already written reach the file and count toward a
                // later resume.
                await file.FlushAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Restart signal consumed by the single internal restart loop.</summary>
    private sealed class RestartRequired(int status) : Exception
    {
        public int Status { get; } = status;
    }

    /// <summary>Offloads hashing to a background thread and forwards the token.</summary>
    private Task<string> HashAsync(string path, CancellationToken ct) =>
        Task.Run(() => _hasher(path, ct), ct);

    /// <summary>
    /// Default hasher using a fixed 4-MiB chunk and checking cancellation between chunks.
    /// Unexpected read/access exceptions surface to the caller because installed-model
    /// uncertainty is invalid, not known integrity failure.
    /// </summary>
    public static string Sha256Hex(string path, CancellationToken ct)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, HashChunkSize);
        using var algorithm = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[HashChunkSize];
        int read;
        while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Cancellation is noticed after each read, so it waits for at most one 4 MiB chunk.
            ct.ThrowIfCancellationRequested();
            algorithm.AppendData(buffer, 0, read);
        }
        // Lowercase hex so it compares equal to the lowercased manifest and sidecar values.
        return Convert.ToHexString(algorithm.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>Volume free bytes, or null when unknown.</summary>
    private static long? AvailableFreeSpace(string path)
    {
        try
        {
            // Any failure, such as a path with no root or an unready drive, yields null, and the
            // space check then passes.
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Sidecar decode treats missing or corrupt metadata as invalid.</summary>
    private ResumeState? LoadResumeState()
    {
        try
        {
            return JsonSerializer.Deserialize<ResumeState>(File.ReadAllBytes(ResumePath), SidecarJson);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void WriteResumeState() => WriteAtomic(
        ResumePath, JsonSerializer.SerializeToUtf8Bytes(ResumeState.Of(Manifest), SidecarJson));

    /// <summary>
    /// A record, so equality in the resume check is value-based across all fields.
    /// </summary>
    private sealed record ResumeState(string Repository, string Revision, string Filename, long Bytes, string Sha256)
    {
        public static ResumeState Of(LiveModelManifest m) =>
            new(m.Repository, m.Revision, m.Filename, m.Bytes, m.Sha256.ToLowerInvariant());
    }

    private VerifiedCache? LoadVerifiedCache() => ReadVerifiedCache(VerifiedCachePath);

    private static VerifiedCache? ReadVerifiedCache(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<VerifiedCache>(File.ReadAllBytes(path), SidecarJson);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void WriteVerifiedCache()
    {
        if (Attributes(ModelPath) is not var (length, modified))
        {
            throw new LiveModelException(LiveModelErrorKind.FileSystem);
        }
        WriteAtomic(
            VerifiedCachePath,
            JsonSerializer.SerializeToUtf8Bytes(
                new VerifiedCache(length, modified, Manifest.Sha256.ToLowerInvariant()),
                SidecarJson));
    }

    private sealed record VerifiedCache(long Bytes, double Modified, string Sha256);

    private static void WriteAtomic(string path, byte[] bytes)
    {
        try
        {
            var tmp = path + ".tmp";
            // Writing to a temp file and then moving it means readers see either the old sidecar
            // or the complete new one, never a half-written file.
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new LiveModelException(LiveModelErrorKind.FileSystem);
        }
    }

    private void CreateRootDirectory()
    {
        try
        {
            Directory.CreateDirectory(RootDirectory);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new LiveModelException(LiveModelErrorKind.FileSystem);
        }
    }

    /// <summary>
    /// File size plus the modification time in Unix seconds, rounded to six decimal
    /// places so it compares equal after a JSON round trip.
    /// </summary>
    private static (long Size, double Modified)? Attributes(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) { return null; }
            // Example: 12.3456789 seconds is stored as 12.345679. The JSON round trip then
            // compares exactly against a fresh reading.
            var seconds = (info.LastWriteTimeUtc - DateTime.UnixEpoch).TotalSeconds;
            return (info.Length, Math.Round(seconds, 6));
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static long? FileSize(string path) => Attributes(path)?.Size;

    private static void RemoveIfPresent(string path)
    {
        try
        {
            // Deletion errors are swallowed. Callers go on as if the file were gone.
            if (File.Exists(path)) { File.Delete(path); }
        }
        catch (Exception)
        {
            // Cleanup failure is non-fatal: a stale file re-verifies or gets
            // overwritten by the next download/install.
        }
    }

    /// <summary>Fraction (0...1) from byte counts, clamped for partial/corrupt stores.</summary>
    private double Fraction(long received) =>
        Manifest.Bytes > 0
            ? Math.Clamp((double)received / Manifest.Bytes, 0, 1)
            : 0;

    /// <summary>
    /// Typed errors pass through unchanged; cancellation maps to Cancelled, HTTP
    /// failures to Network, and anything else is reported as FileSystem rather than
    /// leaking the raw exception type.
    /// </summary>
    private static LiveModelException Map(Exception e) => e switch
    {
        LiveModelException liveError => liveError,
        OperationCanceledException => new LiveModelException(LiveModelErrorKind.Cancelled),
        HttpRequestException => new LiveModelException(LiveModelErrorKind.Network, reason: "connection_failed"),
        _ => new LiveModelException(LiveModelErrorKind.FileSystem),
    };
}
