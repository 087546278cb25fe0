using System.Globalization;
using ValneLio.Core.Analysis;
using ValneLio.Core.CompanionService;
using ValneLio.Core.Models;
using ValneLio.Core.Platform;
using ValneLio.Core.Text;

namespace ValneLio.Core.Orchestration;

/// <summary>
/// Turns the screen into a request: the capture, what it reads, its size for the service's
/// budget, and the form of text the account sends. Both paths build on this one assembly.
/// </summary>
/// <remarks>
/// Recognition runs once per capture, alongside encoding. A failed reading sends the screenshot
/// alone and marks the text as unreadable.
/// </remarks>
internal sealed class AnalysisPipeline
{
    private readonly AppModelDependencies _d;

    /// <summary>The outgoing image's long edge, in pixels.</summary>
    public const int JpegLongEdge = 1024;

    /// <summary>JPEG quality of the outgoing image.</summary>
    public const double JpegQuality = 0.7;

    public AnalysisPipeline(AppModelDependencies dependencies) => _d = dependencies;

    /// <summary>The capture, then its account. The pair both callers always want; capture and
    /// composition are also separable so the capture can be taken straight after the gesture
    /// while the answer rate is counted from the keystroke.</summary>
    /// <param name="includeReasoning">Whether the model returns its reasoning text. When true the
    /// request carries <c>includeReasoning</c>; otherwise the request is unchanged.</param>
    public async Task<Prepared> PrepareAsync(
        MonitorId monitor,
        DeliveryMode delivery,
        bool ocrWarm,
        DateTimeOffset triggeredAt,
        CancellationToken ct,
        SpokenInput? spoken = null,
        bool includeReasoning = false)
    {
        var frame = await CaptureAsync(monitor, ocrWarm, ct);
        // This path captures and composes in one go, so the frame is never marked pre-captured.
        return Compose(frame, spoken, delivery, triggeredAt, includeReasoning, false);
    }

    /// <summary>The screen as an outgoing frame and its reading. Takes the monitor the gesture
    /// offered, so delivery never repeats membership selection.</summary>
    public async Task<PreparedCapture> CaptureAsync(
        MonitorId monitor, bool ocrWarm, CancellationToken ct)
    {
        // Capture time is counted from here, not from the trigger.
        var panelOpenedAt = _d.Clock.UtcNow;

        ICapturedImage image;
        // Cancellation and errors already in ValneLio form pass through. Anything else is logged
        // by type name only and becomes CaptureFailed.
        try { image = await _d.Capturer.CaptureAsync(monitor, cropToWorkArea: true, ct); }
        catch (Exception e) when (e is not OperationCanceledException and not ValneLioException)
        {
            _d.Log.Log(LogCategory.Capture, LogLevel.Error, $"Capture failed; errorType={e.GetType().Name}");
            throw new ValneLioException(new ValneLioError.CaptureFailed());
        }

        using (image)
        {
            var captureMs = Milliseconds(panelOpenedAt);

            // Checked before recognition and encoding start on the frame.
            ct.ThrowIfCancellationRequested();

            // Recognition and encoding are independent of one another, so they run together:
            // encoding can take the frame while recognition reads it, which only reads.
            var recognition = ReadTextAsync(image, ct);
            var encoding = EncodeAsync(image, ct);

            // Both tasks must finish before the image is disposed at the end of the using block,
            // so the combined wait is allowed to fault and each task is then awaited alone to
            // surface its own exception. Recognition is awaited first, so a caller cancellation
            // seen there surfaces before an encoding failure.
            try { await Task.WhenAll(recognition, encoding); } catch { /* surfaced per task below */ }

            var reading = await recognition;
            var encoded = await encoding;

            // Recognition rethrows only on a caller cancellation, so a cancellation that arrives
            // after both finish is caught here.
            ct.ThrowIfCancellationRequested();

            // Whitespace-only text counts as no text. The mode is then image-only and the
            // character count is 0.
            var screenText = reading.Text is { } r && !string.IsNullOrWhiteSpace(r.Text) ? r : null;
            var screenTextChars = screenText?.Signals.CharCount ?? 0;
            var mode = AnalysisInputModeExtensions.From(hasFrame: true, hasScreenText: screenText is not null);
            var timings = new AnalysisTimings
            {
                CaptureMs = captureMs,
                OcrMs = reading.Milliseconds,
                EncodeMs = encoded.Milliseconds,
                OcrFallback = false,
                OcrWarm = ocrWarm,
                ImagePixelWidth = encoded.Image.PixelWidth,
                ImagePixelHeight = encoded.Image.PixelHeight,
            };

            _d.Log.Log(LogCategory.Timing, LogLevel.Notice,
                string.Create(CultureInfo.InvariantCulture,
                    $"Capture completed; pixelWidth={encoded.Image.PixelWidth} pixelHeight={encoded.Image.PixelHeight} " +
                    $"jpegBytesBucket={LogBand.JpegBytes(encoded.Image.Jpeg.Length)} screenTextCharsBucket={LogBand.Chars(screenTextChars)} " +
                    $"sendsText={(mode.SendsText() ? "true" : "false")} ocrWarm={(ocrWarm ? "true" : "false")} " +
                    $"captureMS={timings.CaptureMs} ocrMS={timings.OcrMs} encodeMS={timings.EncodeMs}"));

            return new PreparedCapture(
                monitor,
                "data:image/jpeg;base64," + Convert.ToBase64String(encoded.Image.Jpeg),
                screenText?.Text,
                reading.Failed,
                timings,
                screenTextChars);
        }
    }

    /// <summary>The account sent with a frame: the parts both paths always send, and the
    /// breakdown a later (re)composition adjusts. The foreground timings, the service's
    /// readability view, the form of text, and the voice cannot change once the frame exists, so
    /// carrying this spares the continuation arm re-synthesising a value the first composition
    /// already produced.</summary>
    public sealed record Prepared(
        AnalyzeRequest Request,
        bool TextUnreadable,
        AnalysisTimings Timings,
        AnalysisInputMode Mode,
        int ScreenTextChars)
    {
        /// <summary>
        /// The request, with its image and screen text, is left out of the string form.
        /// </summary>
        public override string ToString() => $"Prepared {{ Mode = {Mode}, TextUnreadable = {TextUnreadable} }}";
    }

    /// <summary>Composes the outgoing request from a captured and read screen.</summary>
    public Prepared Compose(
        PreparedCapture? frame,
        SpokenInput? spoken,
        DeliveryMode delivery,
        DateTimeOffset triggeredAt,
        bool includeReasoning,
        bool preCaptured)
    {
        // Without a frame the request carries no image or text, and the timings start from
        // defaults.
        var timings = frame?.Timings ?? new AnalysisTimings();
        var request = new AnalyzeRequest(
            frame?.ImageDataUrl,
            frame?.ScreenText,
            _d.ClientVersion,
            (timings with { TotalMs = Milliseconds(triggeredAt) }).ToClientMetrics(),
            delivery,
            Stream: true,
            IncludeReasoning: includeReasoning).WithSpoken(spoken);
        // The spoken flags come from the finished request, so they show what was actually attached
        // rather than what was passed in.
        timings = timings with
        {
            Spoken = request.SpokenRequest is not null,
            SpokenContext = request.SpokenContext is not null,
            PreCaptured = frame is not null && preCaptured,
        };
        // A null frame gives a mode with no image and no text.
        var mode = AnalysisInputModeExtensions.From(hasFrame: frame is not null, hasScreenText: frame?.ScreenText is not null);
        return new Prepared(request, frame?.TextUnreadable ?? false, timings, mode, frame?.ScreenTextChars ?? 0);
    }

    /// <summary>A recognition result. A cancellation the caller did not ask for and an engine
    /// failure read the same way: no text, and a signal saying so.</summary>
    private readonly record struct Reading(ScreenText? Text, bool Failed, int Milliseconds);

    private async Task<Reading> ReadTextAsync(ICapturedImage image, CancellationToken ct)
    {
        var started = _d.Clock.UtcNow;
        try
        {
            var fragments = await _d.Ocr.RecognizeAsync(image, ct);
            return new Reading(ScreenTextLayout.Compose(fragments), false, Milliseconds(started));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception e)
        {
            _d.Log.Log(LogCategory.Capture, LogLevel.Error, $"Text recognition failed; sending the screenshot alone; errorType={e.GetType().Name}");
            return new Reading(null, true, Milliseconds(started));
        }
    }

    private async Task<(ReducedImage Image, int Milliseconds)> EncodeAsync(ICapturedImage image, CancellationToken ct)
    {
        var started = _d.Clock.UtcNow;
        try
        {
            var encoded = await _d.Encoder.EncodeAsync(image, JpegLongEdge, JpegQuality, ct);
            return (encoded, Milliseconds(started));
        }
        catch (Exception e) when (e is not OperationCanceledException and not ValneLioException)
        {
            _d.Log.Log(LogCategory.Capture, LogLevel.Error, $"Screenshot encoding failed; errorType={e.GetType().Name}");
            throw new ValneLioException(new ValneLioError.CaptureFailed());
        }
    }

    /// <summary>Whole milliseconds elapsed since the given instant, clamped to the range of an int.</summary>
    private int Milliseconds(DateTimeOffset since)
    {
        var elapsed = (_d.Clock.UtcNow - since).TotalMilliseconds;
        // A clock that reads the same or earlier gives 0. Fractions are truncated: 1500.7 ms logs
        // as 1500.
        if (elapsed <= 0) return 0;
        // Roughly 24.8 days or more saturates rather than overflowing the cast.
        if (elapsed >= int.MaxValue) return int.MaxValue;
        return (int)elapsed;
    }

    /// <summary>
    /// Sends the analysis request after arming the soft UX deadline and the log-once firstEvent diagnostic.
    ///
    /// <para>
    /// The soft deadline is armed when the request is sent and cancels only the local UX wait
    /// (spinner, display timeout). It never cancels the provider stream or the server-side overall
    /// budget. <paramref name="onSoftDeadline"/> is invoked when the soft deadline fires, before the
    /// local wait is cancelled; a missing callback is treated as doing nothing. The callback is not
    /// invoked when the guard is cancelled first (first stream event or cooperative caller cancellation).
    /// </para>
    ///
    /// <para>
    /// <see cref="AnalysisTelemetry.FirstEventMarker"/> is logged once per request: immediately before
    /// forwarding the first streamed delta or answer callback, or exactly once if the request completes
    /// without any streamed data. Exceptions preserve the cancellation/error type and never log before
    /// a stream event. The soft deadline is cancelled in a finally block after the request completes or faults.
    /// </para>
    /// </summary>
    public async Task<AnalysisOutcome> SendAsync(
        Prepared prepared,
        string accessToken,
        IAnalysisStreamObserver observer,
        DateTimeOffset triggeredAt,
        Action onSoftDeadline,
        CancellationToken ct)
    {
        // Each request arms a fresh deadline.
        var deadline = new SoftDeadline(_d.Clock, _d.SoftDeadline, _d.Delay);
        var sentAt = _d.Clock.UtcNow;
        var logged = 0;
        var flush = () =>
        {
            // The first streamed event and the completion path can both call this; the exchange
            // lets only the first caller log.
            if (Interlocked.Exchange(ref logged, 1) == 1) return;
            // Read before Cancel, so the timing line records whether the soft deadline fired
            // during the wait.
            var exceeded = deadline.Exceeded;
            deadline.Cancel();
            var t = prepared.Timings with { NetworkMs = Milliseconds(sentAt), TotalMs = Milliseconds(triggeredAt) };
            _d.Log.Log(LogCategory.Timing, LogLevel.Notice,
                AnalysisTelemetry.TimingLine(t, prepared.Mode, prepared.ScreenTextChars, exceeded));
        };
        try
        {
            // A null callback becomes a no-op, so the deadline always has something to invoke.
            deadline.Arm(onSoftDeadline ?? (() => { }));
            _d.Log.Log(LogCategory.Network, LogLevel.Notice, "Sending analysis request");
            var outcome = await _d.Analysis.AnalyzeAsync(
                prepared.Request, accessToken, new FirstEventObserver(observer, flush), ct);
            // Covers a request that completes without streamed data; after a first event this call
            // does nothing. A faulted or cancelled request never logs.
            flush();
            return outcome;
        }
        finally
        {
            // Reached on fault and on cancellation too, so the local wait never outlives the
            // request.
            deadline.Cancel();
        }
    }

    /// <summary>
    /// Sends the companion candidate analysis request after arming the soft UX deadline.
    ///
    /// <para>Reuses the same <see cref="ValneLio.Core.Analysis.SoftDeadline"/> and elapsed-time semantics as
    /// <see cref="SendAsync"/>. Companion responses are non-streaming; the timing line is logged once
    /// the response, direct or from the plain fallback, is available. The soft deadline is cancelled
    /// in a finally block on every path.</para>
    /// </summary>
    public async Task<CompanionAnalyzeResponse> SendCompanionAsync(
        Prepared prepared,
        string accessToken,
        CompanionAnalyzeFields companion,
        DateTimeOffset triggeredAt,
        Action onSoftDeadline,
        CancellationToken ct)
    {
        var deadline = new SoftDeadline(_d.Clock, _d.SoftDeadline, _d.Delay);
        var sentAt = _d.Clock.UtcNow;
        // The companion path does not stream, and reasoning is dropped from both the companion
        // request and its plain fallback.
        var request = prepared.Request with { Stream = false, IncludeReasoning = false };
        try
        {
            deadline.Arm(onSoftDeadline ?? (() => { }));
            _d.Log.Log(LogCategory.Network, LogLevel.Notice, "Sending companion analysis request");
            CompanionAnalyzeResponse response;
            try
            {
                response = await _d.Analysis.AnalyzeForCompanionAsync(request, companion, accessToken, ct);
            }
            catch (ValneLioException e) when (e.Error is ValneLioError.Service s
                && s.StatusCode == 422
                && s.Code == "invalid_request")
            {
                // The service refused companion delivery as malformed (HTTP 422 invalid_request):
                // re-send the request as the plain analysis and wrap its result as a companion
                // response. A second failure propagates to the normal error path.
                _d.Log.Log(LogCategory.Network, LogLevel.Notice,
                    "The service refused companion delivery; sending the plain request");
                // Shares the token, the deadline and sentAt with the refused attempt, so NetworkMs
                // covers both sends. No observer is passed, so nothing streams.
                var plain = await _d.Analysis.AnalyzeAsync(request, accessToken, null, ct);
                response = CompanionAnalyzeResponse.FromPlain(plain.Result);
            }
            // Read before Cancel, so the timing line reports whether the deadline fired across
            // both attempts.
            var exceeded = deadline.Exceeded;
            deadline.Cancel();
            var t = prepared.Timings with { NetworkMs = Milliseconds(sentAt), TotalMs = Milliseconds(triggeredAt) };
            _d.Log.Log(LogCategory.Timing, LogLevel.Notice,
                AnalysisTelemetry.TimingLine(t, prepared.Mode, prepared.ScreenTextChars, exceeded));
            return response;
        }
        finally
        {
            deadline.Cancel();
        }
    }

    /// <summary>
    /// Wraps the first-event callback around an existing Core observer. Log-once ensures the
    /// firstEvent marker is logged immediately before the first delegate invocation.
    /// </summary>
    private sealed class FirstEventObserver : IAnalysisStreamObserver
    {
        private readonly IAnalysisStreamObserver _inner;
        private readonly Action _first;

        public FirstEventObserver(IAnalysisStreamObserver inner, Action first)
        {
            _inner = inner;
            _first = first;
        }

        /// <summary>
        /// The flush runs before forwarding, so the timing line is logged ahead of the first delta
        /// or answer. Details never count as a first event.
        /// </summary>
        public void OnDelta(string text) { _first(); _inner.OnDelta(text); }
        public void OnAnswer(AnalysisResult answer) { _first(); _inner.OnAnswer(answer); }
        public void OnDetails(string json) => _inner.OnDetails(json);
    }
}
