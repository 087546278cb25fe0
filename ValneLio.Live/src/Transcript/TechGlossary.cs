namespace ValneLio.Live.Transcript;

using ValneLio.Live.Teleprompter;

/// <summary>
/// Tech/ML term list: shared by <see cref="TopicTracker"/> and by language
/// pinning, so a segment that mentions these is treated as English.
/// </summary>
public static class TechGlossary
{
    /// <summary>
    /// Entries are lower-case and multi-word ones use single spaces, because MentionsTech matches
    /// them against lower-cased tokens joined by one space.
    /// </summary>
    public static readonly IReadOnlyList<string> Terms = new[]
    {
        "api", "app service", "autoscaler", "azure", "azure functions", "blue green", "cache",
        "canary", "cap theorem", "ci/cd", "container", "container apps", "cuda", "deep learning",
        "deployment", "docker", "embeddings", "eventual consistency", "fine-tuning", "git",
        "github actions", "gpu", "graphql", "grpc", "helm", "http", "idempotency", "index",
        "inference", "ingress", "jwt", "kafka", "key vault", "kubernetes", "latency", "linux",
        "llm", "machine learning", "managed identity", "message queue", "microservices", "model",
        "model drift", "mysql", "nginx", "node.js", "oauth", "onnx", "openid connect", "pgbouncer",
        "pipeline", "pkce", "pod", "postgres", "postgresql", "python", "pytorch", "quantization",
        "query", "rag", "rate limiting", "redis", "rest", "reverse proxy", "rollback", "tensorflow",
        "terraform", "throughput", "tls", "token", "training", "typescript", "vector database",
    };

    /// <summary>
    /// Generic tech words (domain-agnostic): a segment that mentions any of
    /// these is treated as English regardless of the session glossary.
    /// </summary>
    internal static readonly HashSet<string> SkipBlockerWords = new(StringComparer.Ordinal)
    {
        "aws", "gcp", "s3", "ecs", "eks", "aks", "gke", "lambda", "ec2",
        "cloud", "serverless", "databricks", "spark", "snowflake", "bigquery",
        "cassandra", "mongodb", "dynamodb", "elasticsearch", "rabbitmq",
        "airflow", "dbt", "etl", "fastapi", "flask", "django", "react", "java",
        "golang", "rust", "sql", "nosql", "schema", "database", "databases",
        "server", "deploy", "deploying", "microservice", "embedding", "vector",
        "vectors", "retrieval", "langchain", "langgraph", "agent", "agents",
        "prompt", "llms", "models", "monitoring", "logging", "observability",
        "latency", "scale", "scaling", "shard", "sharding", "replication",
        "partition", "cluster", "yaml", "json", "terraform", "bicep", "ansible",
        "jenkins", "github", "gitlab", "repo", "branch", "merge",
        "kubernetes", "docker", "algorithm", "architecture", "backend",
        "frontend", "endpoint", "websocket", "theorem", "encryption", "auth",
        "authentication", "authorization", "feature", "pipeline", "pipelines",
    };

    /// <summary>
    /// Common abbreviations and acronyms that never count as a tech signal.
    /// </summary>
    internal static readonly HashSet<string> CommonCaps = new()
    {
        "OK", "AM", "PM", "US", "UK", "TV", "FYI", "ASAP", "EOD", "EOW", "OOO", "CEO", "HR",
    };

    /// <summary>
    /// True when the segment is an English tech discussion: a glossary term, a
    /// generic <see cref="SkipBlockerWords">skip-blocker</see> word, an acronym
    /// (all-caps, up to six characters), a CamelCase word, or a capitalized word
    /// that does not start a sentence. <see cref="CommonCaps"/> never count.
    /// </summary>
    public static bool MentionsTech(string text)
    {
        // Parallel arrays: raw[i] (trailing punctuation intact, for sentence-end
        // detection) and its trimmed form (for acronym/multi-word checks).
        string[] raw = TeleprompterText.Words(text);
        string[] tokens = raw.Select(w => w.Trim(".,;:!?\"()[]".ToCharArray())).ToArray();
        string[] low = tokens.Select(w => w.ToLowerInvariant()).ToArray();
        // Padding both ends makes every term match as whole words: "index" matches in "the index
        // is" but not in "indexes".
        string padded = " " + string.Join(' ', low) + " ";
        if (Terms.Any(t => padded.Contains(" " + t + " ", StringComparison.Ordinal))
            || low.Any(SkipBlockerWords.Contains))
        {
            return true;
        }

        // Starts true so a capitalized first word is read as a sentence start, not a brand.
        bool afterSentenceEnd = true;
        for (int i = 0; i < tokens.Length; i++)
        {
            string t = tokens[i];
            // Read before being overwritten: afterSentenceEnd describes the previous token.
            bool afterStart = afterSentenceEnd;
            // Only the last raw character is tested, so a word ending in a quote or bracket after
            // the stop does not end a sentence.
            afterSentenceEnd = raw[i].Length > 0 && ".?!".Contains(raw[i][^1]);
            char[] letters = t.Where(char.IsLetter).ToArray();
            // At least two letters are needed, so "I" and "A" never count; CommonCaps is
            // case-sensitive and sees the trimmed token.
            if (letters.Length >= 2 && !CommonCaps.Contains(t))
            {
                // Length counts every character, so "HTTP/2" (six) passes while "GRAPHQL" (seven)
                // does not.
                if (letters.All(char.IsUpper) && t.Length <= 6)
                {
                    return true; // acronym (RAG, LLM, API, ...)
                }

                if (t.Skip(1).Any(char.IsUpper) && t.Any(char.IsLower))
                {
                    return true; // CamelCase (LangChain, OpenAI, ...)
                }

                if (!afterStart && char.IsUpper(t[0]) && !t.StartsWith("I'", StringComparison.Ordinal))
                {
                    return true; // title/brand (TensorFlow, Docker, DLang, ...)
                }
            }
        }

        return false;
    }
}
