/*
 * Checks a configured base URL and accepts only a bare origin served over https, or over http to a
 * loopback host. It also compares two URIs by origin.
 */
namespace ValneLio.Core.Analysis;

public sealed class EndpointPolicyException : Exception
{
    public EndpointPolicyException(string message) : base(message) { }
}

public static class EndpointPolicy
{
    /// <summary>
    /// These are matched against the lowercased Uri.Host, which shows an IPv6 host in brackets.
    /// </summary>
    private static readonly string[] LoopbackHosts = ["127.0.0.1", "localhost", "[::1]"];

    public static Uri Validate(string baseUrl)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
            throw new EndpointPolicyException("Endpoint is not an absolute URL.");
        if (uri.UserInfo.Length > 0)
            throw new EndpointPolicyException("Endpoint must not contain credentials.");
        // Both the parsed parts and the raw text are checked, so any '?' or '#' in the input is
        // refused.
        if (uri.Query.Length > 0 || uri.Fragment.Length > 0 ||
            baseUrl.Contains('?') || baseUrl.Contains('#'))
        {
            throw new EndpointPolicyException("Endpoint must not contain a query or fragment.");
        }
        // A bare origin parses with the path "/", so any path segment fails.
        if (uri.AbsolutePath != "/")
            throw new EndpointPolicyException("Endpoint must not contain a path.");
        if (uri.Host.Length == 0)
            throw new EndpointPolicyException("Endpoint has no host.");

        var host = uri.Host.ToLowerInvariant();
        var isLoopback = Array.IndexOf(LoopbackHosts, host) >= 0;
        var https = uri.Scheme == Uri.UriSchemeHttps;
        var httpLoopback = uri.Scheme == Uri.UriSchemeHttp && isLoopback;

        if (!https && !httpLoopback)
            throw new EndpointPolicyException("Endpoint must be https, or http to loopback only.");

        return uri;
    }

    /// <summary>
    /// Uri.Port gives the scheme's default port when none is written, so an explicit default port
    /// matches an omitted one.
    /// </summary>
    public static bool SameOrigin(Uri a, Uri b) =>
        string.Equals(a.Scheme, b.Scheme, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase) &&
        a.Port == b.Port;
}
