using ValneLio.Core.Analysis;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.Startup;

/// <summary>
/// Where this build believes the managed service is: a configured address that
/// passes the endpoint policy, the local development service in a debug build,
/// and nothing in a release build. Pure functions, so the policy is checkable
/// without a session.
/// </summary>
public static class ServiceEndpoint
{
    /// <summary>
    /// The metadata key under which the managed service's address is stored.
    /// </summary>
    public const string MetadataKey = "ValneLioApiBaseUrl";

    /// <summary>
    /// When the configured address is absent or refused by the policy, a debug
    /// build gets the local development endpoint and a release build gets
    /// nothing.
    /// </summary>
    public static global::System.Uri? Resolve(string? configured, bool debugBuild, ILogSink log)
    {
        global::System.ArgumentNullException.ThrowIfNull(log);

        // A whitespace-only value counts as not configured, the same as null or empty.
        if (string.IsNullOrWhiteSpace(configured))
        {
            return Fallback(debugBuild, log, "Service endpoint not configured");
        }

        try
        {
            // Trimmed so white space around a stored value does not fail the policy. Only
            // EndpointPolicyException becomes a fallback; any other exception reaches the caller.
            return EndpointPolicy.Validate(configured.Trim());
        }
        catch (EndpointPolicyException error)
        {
            // Only the exception type is logged, never the refused address.
            return Fallback(debugBuild, log, "Service endpoint refused by policy; errorType=" + error.GetType().Name);
        }
    }

    private static global::System.Uri? Fallback(bool debugBuild, ILogSink log, string reason)
    {
        if (debugBuild)
        {
            log.Log(LogCategory.Configuration, LogLevel.Information,
                reason + "; using the local development service");
            return DevelopmentDefault;
        }

        log.Log(LogCategory.Configuration, LogLevel.Warning,
            reason + "; the service is unavailable in this build");
        // A release build never falls back to the development endpoint. The caller gets null and
        // must treat the service as unavailable.
        return null;
    }

    /// <summary>
    /// The local development service debug builds talk to, over plain HTTP on
    /// the loopback address.
    /// </summary>
    public static readonly global::System.Uri DevelopmentDefault = new("http://127.0.0.1:8787/");
}
