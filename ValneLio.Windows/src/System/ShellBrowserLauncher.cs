/*
 * Hands an absolute http or https URL to the shell, which opens it with the default handler, and
 * returns a task that is already complete.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.System;

/// <summary>Opens http/https URLs in the user's default browser.</summary>
public sealed class ShellBrowserLauncher : IBrowserLauncher
{
    public Task OpenAsync(Uri url, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(url);
        if (!url.IsAbsoluteUri || (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException("Only http and https URLs can be opened", nameof(url));
        }

        // Cancellation is checked only before launch; the started process is never waited on, and
        // its handle is disposed at once.
        ct.ThrowIfCancellationRequested();
        using Process? process = Process.Start(new ProcessStartInfo(url.AbsoluteUri)
        {
            UseShellExecute = true,
        });
        return Task.CompletedTask;
    }
}
