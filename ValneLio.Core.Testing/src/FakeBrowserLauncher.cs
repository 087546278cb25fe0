using ValneLio.Core.Platform;

namespace ValneLio.Core.Testing.Fakes;

/// <summary>Records the URL the app asked the default browser to open (TS-022).</summary>
public sealed class FakeBrowserLauncher : IBrowserLauncher
{
    /// <summary>Every <c>AuthUrl</c> handed to the launcher, in order.</summary>
    public List<Uri> Opened { get; } = [];

    public Task OpenAsync(Uri url, CancellationToken ct)
    {
        // The Uri is stored as given and in call order. Nothing actually opens.
        Opened.Add(url);
        return Task.CompletedTask;
    }
}
