using ValneLio.Core.Platform;

namespace ValneLio.Core.Testing.Fakes;

/// <summary>Records every notification the app asked to show.</summary>
public sealed class FakeNotifier : INotifier
{
    /// <summary>Every (title, body) pair, in order.</summary>
    public List<(string Title, string Body)> Notifications { get; } = [];

    public Task NotifyAsync(string title, string body, CancellationToken ct)
    {
        // Recorded synchronously, so the pair is visible as soon as NotifyAsync returns.
        Notifications.Add((title, body));
        return Task.CompletedTask;
    }
}
