/*
 * Computes the cosine similarity of two float vectors, accumulating in double.
 */
namespace ValneLio.Live.Embedding;

public static class SentenceVectors
{
    public static double Cosine(
        ReadOnlySpan<float> a,
        ReadOnlySpan<float> b
    )
    {
        if (a.Length != b.Length || a.Length == 0)
        {
            return 0.0;
        }

        double dot = 0;
        double na = 0;
        double nb = 0;
        for (var i = 0; i < a.Length; i++)
        {
            dot += (double)a[i] * b[i];
            na += (double)a[i] * a[i];
            nb += (double)b[i] * b[i];
        }

        // Different or zero lengths give 0.0, as does a zero vector; e.g. [1,0] against [1,1]
        // gives 1/√2 ≈ 0.707.
        return na > 0 && nb > 0 ? dot / (Math.Sqrt(na) * Math.Sqrt(nb)) : 0.0;
    }
}
