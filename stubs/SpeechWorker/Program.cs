// A plain stand-in of the speech worker (the real one and its speech model cannot be had here).
// It speaks the worker's NDJSON protocol on stdin/stdout: `ready` after `load` (reporting the
// backend it was asked for), a prompt `ack` for every audio packet, speech found per source by
// frame energy under the load parameters (energy_threshold_db, min_speech_ms, hangover_ms,
// max_utterance_ms), `transcript` revisions (partial every chunk_ms of speech, then final) and
// `speech_end`, `finished` on finish/cancel, and `error` for bad input. Since nothing here can
// recognise speech, each detected utterance takes the next line of a script file the run names:
//   speech-worker [--script] <file>     or     VALNELIO_WORKER_SCRIPT=<file> speech-worker
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

var scriptPath = args.SkipWhile(a => a == "--script").FirstOrDefault()
    ?? Environment.GetEnvironmentVariable("VALNELIO_WORKER_SCRIPT");
var worker = new Worker(scriptPath, Console.OpenStandardOutput());
using var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
while (input.ReadLine() is { } line)
{
    if (line.Length == 0) continue;
    if (!worker.Handle(line)) break;
}

/// <summary>A session source's energy detector and its current utterance.</summary>
sealed class SourceState(string name)
{
    public string Name { get; } = name;
    public long Received;          // samples received so far: the next packet's first_sample
    public long VoicedRun;         // consecutive voiced samples while not yet in speech
    public long VoicedRunStart;
    public bool InSpeech;
    public long Start;             // first sample of the current utterance
    public long LastVoiced;        // end of the last voiced frame in it
    public long Silence;           // unvoiced samples since then
    public long NextPartial;       // sample at which the next partial revision is due
    public int Utterance = -1;
    public int Revision;
    public int Shown;              // words the last revision showed
    public string[] Words = [];
    public readonly List<float> Frame = [];
}

sealed class Worker(string? scriptPath, Stream output)
{
    private const int Rate = 16_000;
    private const int FrameSamples = Rate / 50; // 20 ms energy frames

    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly Queue<string> _script = new();
    private JsonElement _load;
    private bool _loaded;
    private string? _session;
    private Dictionary<string, SourceState> _sources = [];

    private int ChunkMs => _load.GetProperty("chunk_ms").GetInt32();
    private double ThresholdDb => _load.GetProperty("energy_threshold_db").GetDouble();
    private long Ms(string name) => (long)_load.GetProperty(name).GetInt32() * Rate / 1000;
    private ulong Now => (ulong)(_clock.Elapsed.Ticks * 100);

    /// <summary>Handles one command line; false once the worker should exit.</summary>
    public bool Handle(string line)
    {
        var received = Now;
        JsonElement command;
        try
        {
            using var document = JsonDocument.Parse(line);
            command = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            Error("protocol", "The line is not JSON.", "invalid_json", recoverable: true, sessionValid: true);
            return true;
        }
        var type = command.ValueKind == JsonValueKind.Object && command.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String
            ? t.GetString() : null;
        try
        {
            switch (type)
            {
                case "load": Load(command); break;
                case "start": Start(command); break;
                case "audio": Audio(command, received); break;
                case "finish": Finish(command, cancelled: false); break;
                case "cancel": Finish(command, cancelled: true); break;
                case "shutdown": return false;
                default: Error("protocol", "Unknown command type.", "unknown_command", recoverable: true, sessionValid: true); break;
            }
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            Error(type ?? "protocol", "A field is missing or has the wrong type.", "invalid_field", recoverable: true,
                sessionValid: type is not ("start" or "audio"), session: Str(command, "session"));
        }
        return true;
    }

    private void Load(JsonElement command)
    {
        var started = Now;
        if (command.GetProperty("v").GetInt32() != 1)
        {
            Error("load", "Unsupported protocol version.", "unsupported_version", recoverable: false, sessionValid: false);
            return;
        }
        var valid = command.GetProperty("chunk_ms").GetInt32() > 0 && command.GetProperty("hangover_ms").GetInt32() >= 0
            && double.IsFinite(command.GetProperty("energy_threshold_db").GetDouble())
            && command.GetProperty("min_speech_ms").GetInt32() >= 0 && command.GetProperty("max_utterance_ms").GetInt32() > 0
            && !string.IsNullOrWhiteSpace(command.GetProperty("asr_model").GetString())
            && !string.IsNullOrWhiteSpace(command.GetProperty("backend").GetString());
        if (!valid)
        {
            Error("load", "Invalid load parameters.", "invalid_parameters", recoverable: false, sessionValid: false);
            return;
        }
        if (scriptPath is null || !File.Exists(scriptPath))
        {
            Error("load", "No utterance script: pass --script <file> or set VALNELIO_WORKER_SCRIPT.", "script_missing", recoverable: false, sessionValid: false);
            return;
        }
        _script.Clear();
        foreach (var text in File.ReadAllLines(scriptPath).Select(l => l.Trim()).Where(l => l.Length > 0)) _script.Enqueue(text);
        _load = command;
        _loaded = true;
        Write(w =>
        {
            w.WriteString("type", "ready");
            w.WriteNumber("v", 1);
            w.WriteString("backend_requested", command.GetProperty("backend").GetString());
            w.WriteString("backend_observed", command.GetProperty("backend").GetString());
            w.WriteString("model_path", command.GetProperty("asr_model").GetString());
            w.WriteNumber("load_ms", (Now - started) / 1e6);
            w.WriteNumber("warmup_ms", 0);
            w.WriteString("runtime_version", "speech-worker-stand-in/1");
            w.WriteNumber("chunk_ms", ChunkMs);
            w.WriteStartObject("streaming_config");
            foreach (var name in new[] { "chunk_ms", "hangover_ms", "energy_threshold_db", "min_speech_ms", "max_utterance_ms", "runtime_endpointing" })
            {
                if (command.TryGetProperty(name, out var value))
                {
                    w.WritePropertyName(name);
                    value.WriteTo(w);
                }
            }
            w.WriteEndObject();
            w.WriteStartObject("speech_end_detector");
            w.WriteString("kind", "energy");
            w.WriteNumber("frame_ms", 1000 * FrameSamples / Rate);
            w.WriteEndObject();
        });
    }

    private void Start(JsonElement command)
    {
        var session = command.GetProperty("session").GetString();
        if (!_loaded)
        {
            Error("start", "start before load.", "not_loaded", recoverable: true, sessionValid: false, session);
            return;
        }
        if (string.IsNullOrWhiteSpace(session))
        {
            Error("start", "The session is empty.", "invalid_session", recoverable: true, sessionValid: false);
            return;
        }
        if (_session is not null && _session != session)
        {
            Error("start", "Another session is running.", "session_active", recoverable: true, sessionValid: false, session);
            return;
        }
        var sources = command.GetProperty("sources").EnumerateArray().Select(s => s.GetString() ?? "").ToList();
        if (sources.Count == 0 || sources.Distinct().Count() != sources.Count || sources.Any(s => s is not ("you" or "others")))
        {
            Error("start", "sources must be distinct and each \"you\" or \"others\".", "invalid_sources", recoverable: true, sessionValid: false, session);
            return;
        }
        if (command.TryGetProperty("speech_contexts", out var contexts)
            && (contexts.ValueKind != JsonValueKind.Array || contexts.GetArrayLength() > 100
                || contexts.EnumerateArray().Any(c => c.ValueKind != JsonValueKind.String || c.GetString()!.Length is 0 or > 64)))
        {
            Error("start", "speech_contexts must be up to 100 phrases of 1 to 64 characters.", "invalid_speech_contexts", recoverable: true, sessionValid: false, session);
            return;
        }
        _session = session;
        _sources = sources.ToDictionary(s => s, s => new SourceState(s));
    }

    private void Audio(JsonElement command, ulong received)
    {
        var session = command.GetProperty("session").GetString();
        if (session is null || session != _session)
        {
            Error("audio", "Audio for a session that is not running.", "unknown_session", recoverable: true, sessionValid: false, session);
            return;
        }
        var sourceName = command.GetProperty("source").GetString() ?? "";
        if (!_sources.TryGetValue(sourceName, out var source))
        {
            Error("audio", "Audio for a source the session did not start.", "invalid_source", recoverable: true, sessionValid: false, session);
            return;
        }
        var seq = command.GetProperty("seq").GetUInt64();
        var first = command.GetProperty("first_sample").GetInt64();
        var n = command.GetProperty("n").GetInt32();
        var pcm = command.GetProperty("pcm_f32_b64").GetBytesFromBase64();
        if (pcm.Length != n * sizeof(float))
        {
            Error("audio", "n does not match the samples sent.", "invalid_audio", recoverable: true, sessionValid: false, session);
            return;
        }
        if (first != source.Received)
        {
            Error("audio", "The packet does not start where the last one ended.", "discontinuous_audio", recoverable: true, sessionValid: false, session);
            return;
        }
        for (var i = 0; i < n; i++)
        {
            source.Frame.Add(BinaryPrimitives.ReadSingleLittleEndian(pcm.AsSpan(i * sizeof(float))));
            if (source.Frame.Count == FrameSamples) Detect(source, source.Received + i + 1);
        }
        source.Received += n;
        Write(w =>
        {
            w.WriteString("type", "ack");
            w.WriteString("session", session);
            w.WriteString("source", sourceName);
            w.WriteNumber("seq", seq);
            w.WriteNumber("first_sample", first);
            w.WriteNumber("n", n);
            w.WriteNumber("received_ns", received);
            w.WriteNumber("processed_ns", Now);
        });
    }

    /// <summary>One 20 ms frame: voiced when its RMS level reaches the threshold.</summary>
    private void Detect(SourceState s, long frameEnd)
    {
        double sum = 0;
        foreach (var x in s.Frame) sum += (double)x * x;
        var db = 10 * Math.Log10(sum / s.Frame.Count + 1e-20);
        var voiced = db >= ThresholdDb;
        var frameStart = frameEnd - FrameSamples;
        s.Frame.Clear();

        if (!s.InSpeech)
        {
            if (!voiced)
            {
                s.VoicedRun = 0;
                return;
            }
            if (s.VoicedRun == 0) s.VoicedRunStart = frameStart;
            s.VoicedRun += FrameSamples;
            if (s.VoicedRun < Math.Max(Ms("min_speech_ms"), 1)) return;
            s.InSpeech = true;
            s.Start = s.VoicedRunStart;
            s.LastVoiced = frameEnd;
            s.Silence = 0;
            s.Utterance++;
            s.Revision = 0;
            s.Shown = 0;
            s.Words = (_script.Count > 0 ? _script.Dequeue() : "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            s.NextPartial = s.Start + Ms("chunk_ms");
        }
        else if (voiced)
        {
            s.LastVoiced = frameEnd;
            s.Silence = 0;
        }
        else
        {
            s.Silence += FrameSamples;
        }

        if (s.Silence >= Ms("hangover_ms") || frameEnd - s.Start >= Ms("max_utterance_ms"))
        {
            End(s, voiced && s.Silence == 0 ? frameEnd : s.LastVoiced);
        }
        else if (frameEnd >= s.NextPartial)
        {
            // A partial reveals one more word of the line per chunk, never the whole line.
            s.NextPartial += Ms("chunk_ms");
            var shown = Math.Min(s.Shown + 1, s.Words.Length - 1);
            if (shown > s.Shown) Transcript(s, shown, final: false);
        }
    }

    private void End(SourceState s, long endSample)
    {
        Transcript(s, s.Words.Length, final: true, endSample);
        s.InSpeech = false;
        s.VoicedRun = 0;
        Write(w =>
        {
            w.WriteString("type", "speech_end");
            w.WriteString("session", _session);
            w.WriteString("source", s.Name);
            w.WriteNumber("sample", endSample);
            w.WriteNumber("emitted_ns", Now);
        });
    }

    /// <summary>The first <paramref name="count"/> words, spread evenly over the utterance so far.</summary>
    private void Transcript(SourceState s, int count, bool final, long? endSample = null)
    {
        s.Revision++;
        s.Shown = count;
        var startMs = s.Start * 1000 / Rate;
        var endMs = (endSample ?? s.LastVoiced) * 1000 / Rate;
        var step = Math.Max(1, (endMs - startMs) / Math.Max(s.Words.Length, 1));
        Write(w =>
        {
            w.WriteString("type", "transcript");
            w.WriteString("session", _session);
            w.WriteString("source", s.Name);
            w.WriteNumber("utterance", s.Utterance);
            w.WriteNumber("revision", s.Revision);
            w.WriteBoolean("final", final);
            w.WriteString("text", string.Join(' ', s.Words.Take(count)));
            w.WriteStartArray("words");
            for (var i = 0; i < count; i++)
            {
                w.WriteStartObject();
                w.WriteString("w", s.Words[i]);
                w.WriteNumber("s", startMs + i * step);
                w.WriteNumber("e", Math.Min(endMs, startMs + (i + 1) * step));
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteNumber("emitted_ns", Now);
        });
    }

    private void Finish(JsonElement command, bool cancelled)
    {
        var session = command.GetProperty("session").GetString();
        if (session is null || session != _session)
        {
            Error(cancelled ? "cancel" : "finish", "No such session is running.", "unknown_session", recoverable: true, sessionValid: false, session);
            return;
        }
        // A finish closes any utterance still open; a cancel drops it.
        foreach (var s in _sources.Values.Where(s => s.InSpeech && !cancelled)) End(s, s.LastVoiced);
        var sources = _sources;
        _session = null;
        _sources = [];
        Write(w =>
        {
            w.WriteString("type", "finished");
            w.WriteString("session", session);
            w.WriteBoolean("cancelled", cancelled);
            w.WriteStartObject("last_sample");
            foreach (var s in sources.Values) w.WriteNumber(s.Name, s.Received);
            w.WriteEndObject();
        });
    }

    private void Error(string stage, string message, string code, bool recoverable, bool sessionValid, string? session = null) => Write(w =>
    {
        w.WriteString("type", "error");
        w.WriteString("stage", stage);
        w.WriteString("message", message);
        w.WriteBoolean("recoverable", recoverable);
        w.WriteBoolean("session_valid", sessionValid);
        if (session is not null) w.WriteString("session", session);
        w.WriteString("code", code);
    });

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Writes one event as one line and flushes it.</summary>
    private void Write(Action<Utf8JsonWriter> body)
    {
        using var buffer = new MemoryStream();
        using (var w = new Utf8JsonWriter(buffer))
        {
            w.WriteStartObject();
            body(w);
            w.WriteEndObject();
        }
        buffer.WriteByte((byte)'\n');
        output.Write(buffer.GetBuffer(), 0, (int)buffer.Length);
        output.Flush();
    }
}
