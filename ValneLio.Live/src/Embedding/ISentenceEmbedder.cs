namespace ValneLio.Live.Embedding;

/// <summary>Turns a sentence into a unit vector; null when it cannot.</summary>
public interface ISentenceEmbedder
{
    float[]? Embed(string text);
}

/// <summary>Hands out the sentence embedder once its model is on disk.</summary>
public interface ISentenceEmbedderSource
{
    /// <summary>The embedder, or null while the model is not ready.</summary>
    ISentenceEmbedder? Current { get; }

    /// <summary>Starts fetching and loading the model in the background.</summary>
    void Prepare();
}
