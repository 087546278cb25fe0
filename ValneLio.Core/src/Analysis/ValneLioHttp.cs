namespace ValneLio.Core.Analysis;

/// <summary>
/// The one place a client's <see cref="HttpClient"/> is constructed, so every consumer gets the
/// same transport configuration.
///
/// Rule 24: the connection runs on its own handler, with HTTP automatic content decoding
/// explicitly off, so base64 screenshot bytes are never silently rewritten. Rule 15:
/// total-operation timeout, not a per-attempt connect timeout.
/// </summary>
public static class ValneLioHttp
{
    public static HttpClient Create(Uri baseUrl, TimeSpan? totalTimeout)
    {
        // Each call makes a fresh handler, so each client owns its connection pool. Disposing the
        // client also disposes this handler.
        var client = new HttpClient(new SocketsHttpHandler
        {
            UseCookies = false, // Rule 22: the bearer token never travels in a cookie.
            AutomaticDecompression = System.Net.DecompressionMethods.None, // Rule 24: base64 bytes are byte-exact.
        })
        {
            // A null timeout means no limit at all, not the HttpClient default of 100 seconds.
            BaseAddress = baseUrl,
            Timeout = totalTimeout ?? System.Threading.Timeout.InfiniteTimeSpan,
        };
        return client;
    }
}
