namespace ValneLio.Live.Embedding;

using ValneLio.Live.Model;

/// <summary>
/// Downloads and locates the sentence embedding model and its vocabulary.
/// </summary>
public sealed class SentenceModelStore
{
    public const string ModelFileName = "minilm-l6-v2.onnx";
    public const string VocabFileName = "minilm-l6-v2-vocab.txt";

    readonly LiveModelStore _model;
    readonly LiveModelStore _vocab;

    public SentenceModelStore(
        SentenceModelLock pin,
        string rootDirectory,
        HttpMessageHandler? handler = null,
        Func<string, long?>? availableCapacity = null)
    {
        Lock = pin;
        RootDirectory = rootDirectory;
        // Both stores share the root directory and slot and differ only in file name, so the model
        // and the vocabulary are tracked as separate files.
        _model = new LiveModelStore(pin.Model, rootDirectory, handler, null, availableCapacity, LiveModelSlot.English, ModelFileName);
        _vocab = new LiveModelStore(pin.Vocab, rootDirectory, handler, null, availableCapacity, LiveModelSlot.English, VocabFileName);
    }

    /// <summary>The store for the bundled pin, or null when it cannot be set up.</summary>
    public static SentenceModelStore? CreateDefault()
    {
        try
        {
            return new SentenceModelStore(SentenceModelLock.Bundled(), LiveModelStore.DefaultRootDirectory());
        }
        catch (LiveModelException)
        {
            // Only LiveModelException maps to null; any other exception from setup propagates.
            return null;
        }
    }

    public SentenceModelLock Lock { get; }

    public string RootDirectory { get; }

    public string ModelPath => _model.ModelPath;

    public string VocabPath => _vocab.ModelPath;

    public bool IsInstalled => _model.InstalledModelPath != null && _vocab.InstalledModelPath != null;

    /// <summary>Installs the vocabulary, then the model; false on failure.</summary>
    public async Task<bool> EnsureAsync()
    {
        try
        {
            // A vocabulary failure throws before the model download starts.
            await _vocab.EnsureModelAsync().ConfigureAwait(false);
            await _model.EnsureModelAsync().ConfigureAwait(false);
            // Reports whether both files are present rather than assuming success once both calls
            // return.
            return IsInstalled;
        }
        catch (LiveModelException)
        {
            // Other exception types are not caught here.
            return false;
        }
    }

    public void Cancel()
    {
        _vocab.Cancel();
        _model.Cancel();
    }

    /// <summary>An embedder over the installed files, or null when not installed.</summary>
    public OnnxSentenceEmbedder? CreateEmbedder()
    {
        if (!IsInstalled)
        {
            return null;
        }
        return new OnnxSentenceEmbedder(ModelPath, VocabPath, 1);
    }
}
