using ValneLio.Core.Platform;

namespace ValneLio.Core.Testing.Fakes;

/// <summary>
/// Main thread that runs everything synchronously and pretends it is the UI thread.
/// </summary>
public sealed class ImmediateMainThread : IMainThread
{
    public bool IsCurrent => true;

    /// <summary>
    /// Runs inline, so a throw reaches the caller of Post.
    /// </summary>
    public void Post(Action action) => action();

    /// <summary>
    /// Hands back the action's own task; a synchronous throw escapes RunAsync itself.
    /// </summary>
    public Task RunAsync(Func<Task> action) => action();
}
