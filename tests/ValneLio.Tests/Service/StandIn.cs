// Test helper: the service stand-in (stubs/ValneLio.Server) hosted in this process on 127.0.0.1
// with a free port, the test-only control call that sets its state, and the browser leg of
// sign-in (the stand-in's provider page redirects to the app's callback URI).
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using ValneLio.Server;

namespace ValneLio.Tests.Service;

public sealed class StandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly HttpClient _http;

    private StandIn(WebApplication app, Uri baseUrl)
    {
        _app = app;
        BaseUrl = baseUrl;
        _http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false }) { BaseAddress = baseUrl };
    }

    /// <summary>Where the program's clients point, with the trailing slash their relative paths need.</summary>
    public Uri BaseUrl { get; }

    public static async Task<StandIn> StartAsync()
    {
        var app = ServerApp.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await app.StartAsync();
        return new StandIn(app, new Uri(app.Urls.First().TrimEnd('/') + "/"));
    }

    /// <summary>The test's own call to /test/state (subscription, maintenance, signup...).</summary>
    public async Task SetAsync(object state) =>
        (await _http.PostAsJsonAsync("test/state", state)).EnsureSuccessStatusCode();

    public async Task<T> PostAsync<T>(string path, object body)
    {
        var response = await _http.PostAsJsonAsync(path, body);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    public async Task<T> GetAsync<T>(string path) => (await _http.GetFromJsonAsync<T>(path))!;

    /// <summary>Opens the authorization page as the browser would and returns where it sends the browser.</summary>
    public async Task<Uri> FollowAsync(Uri authorizationUrl)
    {
        using var response = await _http.GetAsync(authorizationUrl);
        return response.Headers.Location ?? throw new InvalidOperationException($"No redirect: {(int)response.StatusCode}");
    }

    public async ValueTask DisposeAsync()
    {
        _http.Dispose();
        // Open sockets (the account WebSocket) are cut rather than waited for.
        using var quick = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        await _app.StopAsync(quick.Token);
        await _app.DisposeAsync();
    }
}
