/*
 * Turns text into a unit-length float vector. Embed takes the lock and, on first use, Loaded
 * builds the tokenizer and ONNX session. The text is then encoded, and Run feeds the ids, an
 * all-ones mask and optional zero token types to the graph. MeanPoolNormalize then averages and
 * scales the last hidden state. A load failure sets a flag that is never cleared, so later calls
 * return null without retrying, and each path that cannot produce a vector returns null rather
 * than throwing. Dispose takes the same lock, so it cannot tear down the session while an Embed
 * call is running.
 */
using Microsoft.ML.OnnxRuntime;

namespace ValneLio.Live.Embedding;

/// <summary>
/// Sentence embedding over a fixed ONNX graph: tokenise, run,
/// mean-pool over the attention mask (kept out of the graph), L2-normalise
/// (spec §3.2). CPU execution provider only.
/// Every failure returns null so chunking/caption match degrades to
/// lexical gating (spec §3.4).
/// </summary>
public sealed class OnnxSentenceEmbedder : ISentenceEmbedder
{
    public const int Dimensions = 384;

    private readonly string _modelPath;
    private readonly string _vocabPath;
    private readonly int _threads;
    /// <summary>
    /// Serialises loading, embedding and disposal; the one session is only used while this is held,
    /// so Run calls never overlap.
    /// </summary>
    private readonly object _gate = new();

    private InferenceSession? _session;
    private WordPieceTokenizer? _tokenizer;
    private bool _hasTokenTypes;
    /// <summary>
    /// Once set it stays set for the life of the instance; Loaded checks it first and never tries
    /// to load again.
    /// </summary>
    private bool _failed;
    private bool _disposed;

    public OnnxSentenceEmbedder(string modelPath, string vocabPath, int intraOpThreads = 1)
    {
        _modelPath = modelPath;
        _vocabPath = vocabPath;
        // Values below one are raised to one, e.g. 0 or -4 become 1.
        _threads = Math.Max(1, intraOpThreads);
    }

    public bool Failed
    {
        get
        {
            lock (_gate)
            {
                return _failed;
            }
        }
    }

    public float[]? Embed(string text)
    {
        // Null, empty or whitespace-only text returns null before the lock or the model is
        // touched.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        lock (_gate)
        {
            if (!Loaded())
            {
                return null;
            }

            try
            {
                // The tokenizer is called with 128 as its second argument; a result of two or
                // fewer ids returns null without running the model.
                var ids = _tokenizer!.Encode(text, 128);
                return ids.Length <= 2 ? null : Run(_session!, ids, _hasTokenTypes);
            }
            catch (Exception)
            {
                // An exception during encoding or inference becomes null, but unlike a load
                // failure it does not set _failed, so the next call tries again.
                return null;
            }
        }
    }

    private bool Loaded()
    {
        if (_disposed || _failed)
        {
            return false;
        }

        // A non-null session means an earlier load succeeded; after Dispose it is null again, but
        // _disposed has already returned false above.
        if (_session is not null)
        {
            return true;
        }

        try
        {
            _tokenizer = WordPieceTokenizer.Load(_vocabPath);
            using var options = new SessionOptions
            {
                IntraOpNumThreads = _threads,
                InterOpNumThreads = 1,
                ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
                GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_FATAL,
            };

            var session = new InferenceSession(_modelPath, options);
            // The graph must declare these two inputs and this output by name; otherwise the
            // session is released and the embedder is marked failed for good.
            if (!session.InputMetadata.ContainsKey("input_ids")
                || !session.InputMetadata.ContainsKey("attention_mask")
                || !session.OutputMetadata.ContainsKey("last_hidden_state"))
            {
                session.Dispose();
                _failed = true;
                return false;
            }

            // token_type_ids is optional, and Run only sends it when the graph declares it.
            _hasTokenTypes = session.InputMetadata.ContainsKey("token_type_ids");
            _session = session;
            return true;
        }
        catch (Exception)
        {
            // Any load exception, such as a missing model or vocabulary file, marks the embedder
            // failed permanently.
            _tokenizer = null;
            _failed = true;
            return false;
        }
    }

    private static float[]? Run(InferenceSession session, int[] tokenIds, bool tokenTypes)
    {
        var tokens = tokenIds.Length;
        var shape = new long[] { 1, tokens };
        var ids = new long[tokens];
        var mask = new long[tokens];
        // Every mask entry is 1, so pooling averages over all tokens; the same mask array is
        // handed to MeanPoolNormalize after the run.
        for (var i = 0; i < tokens; i++)
        {
            ids[i] = tokenIds[i];
            mask[i] = 1;
        }

        var inputNames = new List<string> { "input_ids", "attention_mask" };
        using var idsValue = OrtValue.CreateTensorValueFromMemory(ids, shape);
        using var maskValue = OrtValue.CreateTensorValueFromMemory(mask, shape);
        using OrtValue? typesValue = tokenTypes
            ? OrtValue.CreateTensorValueFromMemory(new long[tokens], shape)
            : null;

        var values = new List<OrtValue> { idsValue, maskValue };
        // Token types are a fresh all-zero array, appended last so the names list and the values
        // list stay in matching order.
        if (typesValue is not null)
        {
            inputNames.Add("token_type_ids");
            values.Add(typesValue);
        }

        using var run = new RunOptions();
        using var results = session.Run(
            run,
            inputNames,
            values,
            new[] { "last_hidden_state" }
        );

        var hidden = results[0];
        var dims = hidden.GetTensorTypeAndShape().Shape;
        // The output must be [1, tokens, dims] with dims positive, and any other shape returns
        // null; this also ensures the flat span holds tokens*dims floats for the slicing in
        // MeanPoolNormalize.
        if (dims.Length != 3 || dims[0] != 1 || dims[1] != tokens || dims[2] <= 0)
        {
            return null;
        }

        return MeanPoolNormalize(hidden.GetTensorDataAsSpan<float>(), tokens, (int)dims[2], mask);
    }

    /// <summary>
    /// Masked mean pooling over [1, tokens, dims] followed by L2
    /// normalisation; null for an all-masked row or a degenerate norm
    /// (never NaN vectors in the store).
    /// </summary>
    internal static float[]? MeanPoolNormalize(
        ReadOnlySpan<float> hidden,
        int tokens,
        int dims,
        ReadOnlySpan<long> mask
    )
    {
        // Sums in double; hidden is read row-major, token t occupying floats t*dims up to
        // t*dims+dims-1. Example: tokens 2, dims 2, hidden [1,3,3,1], mask [1,1] gives sum [4,4],
        // count 2, mean [2,2], norm sqrt(8)≈2.828, result [0.7071,0.7071]; with mask [1,0] the
        // mean is [1,3] and the result is ≈[0.316,0.949].
        var sum = new double[dims];
        double count = 0;
        for (var t = 0; t < tokens; t++)
        {
            if (mask[t] == 0)
            {
                continue;
            }

            count++;
            var row = hidden.Slice(t * dims, dims);
            for (var i = 0; i < dims; i++)
            {
                sum[i] += row[i];
            }
        }

        if (count == 0)
        {
            return null;
        }

        double norm = 0;
        for (var i = 0; i < dims; i++)
        {
            sum[i] /= count;
            norm += sum[i] * sum[i];
        }

        norm = Math.Sqrt(norm);
        // A near-zero norm, or NaN from NaN inputs, returns null instead of dividing.
        if (norm <= 1e-12 || double.IsNaN(norm))
        {
            return null;
        }

        var result = new float[dims];
        for (var i = 0; i < dims; i++)
        {
            result[i] = (float)(sum[i] / norm);
        }

        return result;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Disposal is final: Loaded returns false from now on, so Embed returns null. Calling
            // Dispose twice does no further work because the session is already null.
            _disposed = true;
            _session?.Dispose();
            _session = null;
            _tokenizer = null;
        }
    }
}
