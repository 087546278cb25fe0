// Test helper: one computer's sign-in parts joined as CompositionRoot.BuildReal joins them
// (AuthApiClient and AuthenticationService against the stand-in, the system clock), with the ValneLio.Core.Testing
// fakes where the Windows hosts stand (secret store, device info, browser, protocol callback).
using ValneLio.Core.Auth;
using ValneLio.Core.Platform;
using ValneLio.Core.Testing.Fakes;
using ValneLio.Windows.System;

namespace ValneLio.Tests.Service;

public sealed class Computer
{
    private readonly StandIn _service;

    public Computer(StandIn service, string machineName = "TEST-PC")
    {
        _service = service;
        Api = new AuthApiClient(service.BaseUrl);
        Auth = new AuthenticationService(Api, Secrets, new DeviceIdentity(Secrets, new FakeDeviceInfo { MachineName = machineName }),
            Browser, Callbacks, Clock, Log, baseUrl: service.BaseUrl);
    }

    public IClock Clock { get; } = SystemClock.Instance;
    public FakeSecretStore Secrets { get; } = new();
    public FakeBrowserLauncher Browser { get; } = new();
    public FakeProtocolCallbackSource Callbacks { get; } = new();
    public ConcurrentLog Log { get; } = new();
    public AuthApiClient Api { get; }
    public AuthenticationService Auth { get; }

    /// <summary>Signs in as the user would: the app opens the browser, the stand-in's provider page sends the
    /// browser to the callback URI, and the launch hands that URI back to the running app.</summary>
    public Task SignInAsync(AuthProvider provider = AuthProvider.Github, string? invite = null, string login = "user") =>
        BrowseAsync(() => Auth.SignInAsync(provider, invite, CancellationToken.None), login);

    /// <summary>Plays the browser for a sign-in the app has started: the provider page signs in as
    /// <paramref name="login"/> and its redirect is handed back as the launch URI.</summary>
    public async Task BrowseAsync(Func<Task> start, string login = "user")
    {
        var opened = Browser.Opened.Count;
        var signIn = start();
        await Until(() => Browser.Opened.Count > opened || signIn.IsCompleted);
        if (Browser.Opened.Count > opened)
        {
            Callbacks.Deliver(await _service.FollowAsync(new Uri(Browser.Opened[^1] + "&login=" + login)));
        }
        await signIn.WaitAsync(TimeSpan.FromSeconds(10));
    }

    public static async Task Until(Func<bool> condition, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The condition did not come true.");
            await Task.Delay(10);
        }
    }
}

/// <summary>A log sink safe for the threads the link and the clients log from.</summary>
public sealed class ConcurrentLog : ILogSink
{
    private readonly System.Collections.Concurrent.ConcurrentQueue<string> _lines = new();

    public IReadOnlyCollection<string> Lines => _lines;

    public void Log(LogCategory category, LogLevel level, string message) => _lines.Enqueue(message);
}
