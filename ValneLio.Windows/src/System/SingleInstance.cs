/*
 * Claims a named mutex so that only the first process in a logon session becomes the instance.
 * That process runs a background loop that reads JSON string arrays from a named pipe and raises
 * ArgsReceived with each one. A later process that fails to get the mutex calls ForwardArgs to
 * send its arguments over the pipe. Release cancels the loop, frees the mutex and waits briefly
 * for the loop to end, and later calls do nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ValneLio.Windows.Startup;
using Windows.Win32;
using Windows.Win32.Foundation;

namespace ValneLio.Windows.System;

public sealed class SingleInstance : IInstanceLease
{
    public const string DefaultMutexName = @"Local\ValneLio.Instance";

    /// <summary>The pipe base name; the actual pipe name appends the session id.</summary>
    public const string PipeBaseName = "ValneLio.Activation";

    /// <summary>
    /// Caps one payload at 64 KiB for both sender and reader; a larger payload is rejected, not
    /// truncated.
    /// </summary>
    internal const int MaxPayloadBytes = 65536;
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(5);

    public static string DefaultPipeName { get; } = BuildDefaultPipeName();

    private static string BuildDefaultPipeName()
    {
        using var process = Process.GetCurrentProcess();
        // The session id keeps pipes of different logon sessions apart, matching the Local\ mutex
        // scope. For example, session 1 gives "ValneLio.Activation.1".
        return $"{PipeBaseName}.{process.SessionId}";
    }

    private readonly string _pipeName;
    private Mutex? _mutex;
    private readonly Task _loop;
    public event Action<string[]>? ArgsReceived;
    private readonly object _gate = new();
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(2);
    private readonly CancellationTokenSource _cts = new();

    private SingleInstance(Mutex mutex, string pipeName)
    {
        _mutex = mutex;
        _pipeName = pipeName;
        // The loop starts as soon as the mutex is won, so arguments can arrive before any handler
        // subscribes; Raise drops those.
        _loop = Task.Run(() => AcceptLoopAsync(_cts.Token));
    }

    public static SingleInstance? TryAcquire(string name = DefaultMutexName) =>
        TryAcquire(name, DefaultPipeName);

    internal static SingleInstance? TryAcquire(string name, string pipeName)
    {
        Mutex mutex;
        try
        {
            // If createdNew is false, another process already holds the name, so this handle is
            // closed and null is returned; an access-denied error also yields null.
            mutex = new Mutex(initiallyOwned: true, name, out bool createdNew);
            if (!createdNew)
            {
                mutex.Dispose();
                return null;
            }
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }

        return new SingleInstance(mutex, pipeName);
    }

    public static bool ForwardArgs(string[] args) => ForwardArgs(args, DefaultPipeName);

    internal static bool ForwardArgs(string[] args, string pipeName)
    {
        ArgumentNullException.ThrowIfNull(args);
        // For example, ["a","b c"] is sent as 11 UTF-8 bytes.
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(args);
        if (payload.Length > MaxPayloadBytes)
        {
            return false;
        }

        try
        {
            using var client = new NamedPipeClientStream(".", pipeName,
                PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // Waits up to 2 seconds for the server. Timeout, I/O and access errors return false,
            // so the caller knows the arguments were not delivered.
            client.Connect((int)ConnectTimeout.TotalMilliseconds);
            // Lets the pipe server's process set the foreground window so the running instance can
            // come forward; a false result is ignored.
            AllowServerForeground(client);
            client.Write(payload, 0, payload.Length);
            client.Flush();
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    internal static bool AllowServerForeground(NamedPipeClientStream client) =>
        ServerProcessId(client) is { } pid && PInvoke.AllowSetForegroundWindow(pid);

    internal static unsafe uint? ServerProcessId(NamedPipeClientStream client)
    {
        uint pid;
        if (!PInvoke.GetNamedPipeServerProcessId(new HANDLE(client.SafePipeHandle.DangerousGetHandle()), &pid))
        {
            return null;
        }

        return pid;
    }

    public bool Release()
    {
        Mutex? mutex;
        // Swapping the mutex out under the lock means only one caller does the teardown.
        lock (_gate)
        {
            mutex = _mutex;
            _mutex = null;
        }

        if (mutex is null)
        {
            return true; // already released
        }

        _cts.Cancel();
        try
        {
            // Throws ApplicationException when called from a thread other than the one that
            // acquired the mutex; that is swallowed, and the mutex is still disposed.
            mutex.ReleaseMutex();
        }
        catch (ApplicationException)
        {
            // The owning thread is already gone; disposing is still the right outcome.
        }

        mutex.Dispose();
        try
        {
            // Waits at most 2 seconds; a loop still running after that is abandoned.
            _loop.Wait(TimeSpan.FromSeconds(2));
        }
        catch (AggregateException)
        {
        }

        return true;
    }

    public void Dispose() => Release();

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var server = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Message,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // A client that connects but sends nothing is dropped after 5 seconds; that
                // cancels only this read, and the loop moves on to the next client.
                readCts.CancelAfter(ReadTimeout);
                string[]? args;
                try
                {
                    args = await ReadArgsAsync(server, readCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    args = null;
                }

                if (args is not null)
                {
                    Raise(args);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception)
            {
                try
                {
                    // Other errors pause 250 ms before the next pass so that a repeating failure
                    // does not spin.
                    await Task.Delay(TimeSpan.FromMilliseconds(250), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    private static async Task<string[]?> ReadArgsAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        var buffer = new byte[4096];
        do
        {
            int read = await server.ReadAsync(buffer, ct).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            ms.Write(buffer, 0, read);
            // Checked after each 4 KiB read, so at most one chunk past the cap is buffered before
            // giving up.
            if (ms.Length > MaxPayloadBytes)
            {
                return null;
            }
        } while (!server.IsMessageComplete);

        try
        {
            string json = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
            string[]? args = JsonSerializer.Deserialize<string[]>(json);
            // Malformed JSON, a JSON null, or an array holding any null returns null, so nothing
            // is raised.
            return args is not null && args.All(a => a is not null) ? args : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private void Raise(string[] args)
    {
        // The local copy keeps a concurrent unsubscribe from clearing the handler between the
        // check and the call.
        var handler = ArgsReceived;
        if (handler is null)
        {
            return;
        }

        try
        {
            handler(args);
        }
        catch (Exception)
        {
            // A broken subscriber must not tear down the accept loop.
        }
    }
}
