/*
 * Publishes the companion service's port as a DNS-SD instance through dnsapi.dll and withdraws it
 * again. Advertise, Withdraw and Dispose serialize on _gate, and Advertise always deregisters the
 * current registration before starting another. Each Registration owns a native request block and
 * instance handle. It sits in a static map keyed by an id that Windows gets back as the query
 * context, so the static callback can find it. Native memory is released once every expected
 * callback has arrived or a call was refused. Dispose waits briefly for the last withdrawn
 * registration.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ValneLio.Core.CompanionService;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.Companion;

/// <summary>
/// Advertises the companion TCP service through <c>DnsServiceRegister</c> from <c>dnsapi.dll</c>.
/// This is the Microsoft DNS client API, not Bonjour or mDNSResponder. Requests are request-scoped: the
/// caller owns the DnsServiceConstructInstance result, passes it to DnsServiceRegister, and frees it after
/// the terminal callback.
///
/// Registration failure is reported through the log only.
/// </summary>
public sealed partial class DnsSdServiceAdvertiser : ICompanionServiceAdvertiser
{
    public const string InstanceName = "ValneLio";

    /// <summary>
    /// Static because the unmanaged callback has no instance; ids from _nextId are unique across
    /// all advertisers.
    /// </summary>
    private static readonly ConcurrentDictionary<nint, Registration> Registrations = new();
    private static long _nextId;
    private const uint DnsQueryRequestVersion1 = 1;
    private const uint DnsRequestPending = 9506;
    private readonly ILogSink? _log;
    private readonly Func<string> _hostName;
    private readonly object _gate = new();
    private Registration? _current;
    /// <summary>
    /// Only the latest withdrawn registration is kept here so Dispose can wait on it; earlier ones
    /// stay reachable through Registrations until freed.
    /// </summary>
    private Registration? _withdrawn;

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct RegisterRequest
    {
        public uint Version;
        public uint InterfaceIndex;
        public nint ServiceInstance;
        public nint Callback;
        public nint QueryContext;
        public nint Credentials;
        public int UnicastEnabled;
    }

    public DnsSdServiceAdvertiser(ILogSink? log = null)
        : this(log, DefaultHostName) { }

    internal DnsSdServiceAdvertiser(ILogSink? log, Func<string> hostName)
    {
        _log = log;
        _hostName = hostName;
    }

    public static string ServiceInstanceName => InstanceName + "._valnelio._tcp.local";
    internal bool IsRegistered
    {
        // Registered is set by the first callback, so this is true only after Windows reported
        // success and no withdrawal had begun.
        get { lock (_gate) return _current?.Registered == true; }
    }
    internal static int Outstanding => Registrations.Count;

    public void Advertise(int port)
    {
        lock (_gate)
        {
            // Windows has no in-place port change. Do not free the old request until its own terminal
            // callback arrives; Windows may still call it.
            WithdrawLocked();
            _current = Register(port);
        }
    }

    public void Withdraw()
    {
        lock (_gate) WithdrawLocked();
    }

    public void Dispose()
    {
        Registration? last;
        lock (_gate)
        {
            WithdrawLocked();
            last = _withdrawn;
            _withdrawn = null;
        }
        // The wait happens outside _gate and its result is ignored, so Dispose returns after two
        // seconds even if no callback arrives.
        last?.Done.Wait(TimeSpan.FromSeconds(2));
    }

    internal static string DefaultHostName()
    {
        var host = Dns.GetHostName();
        var dot = host.IndexOf('.', StringComparison.Ordinal);
        // A name like "box.lan" becomes "box.local"; a name starting with a dot is kept whole.
        if (dot > 0) host = host[..dot];
        return host + ".local";
    }

    private void WithdrawLocked()
    {
        var current = _current;
        _current = null;
        if (current == null) return;
        _withdrawn = current;
        current.Deregister();
    }

    /// <summary>
    /// Builds and starts one registration for <paramref name="port"/>. Null when Windows refuses it
    /// at once; the reason is logged and nothing is left behind.
    /// </summary>
    private unsafe Registration? Register(int port)
    {
        // No addresses, priority, weight or TXT properties are supplied, only name, host and port.
        var instance = DnsServiceConstructInstance(ServiceInstanceName, _hostName(), 0, 0, (ushort)port, 0, 0, 0, null, null);
        if (instance == 0)
        {
            Log(LogLevel.Warning, $"Local link advert not built; error={Marshal.GetLastPInvokeError()}");
            return null;
        }
        // The id doubles as QueryContext, which is how OnComplete finds this registration.
        var id = (nint)Interlocked.Increment(ref _nextId);
        var registration = new Registration(id, this) { Instance = instance };
        var request = (RegisterRequest*)NativeMemory.AllocZeroed((nuint)sizeof(RegisterRequest));
        request->Version = DnsQueryRequestVersion1;
        request->ServiceInstance = instance;
        // Address of the static UnmanagedCallersOnly method, valid for the process lifetime.
        request->Callback = (nint)(delegate* unmanaged[Stdcall]<uint, nint, nint, void>)&OnComplete;
        request->QueryContext = id;
        registration.Request = request;
        // Listed and counted before the call, since the callback can arrive before it returns.
        registration.PendingCallbacks = 1;
        Registrations[id] = registration;
        var status = DnsServiceRegister(request, 0);
        // Pending means Windows accepted the request and will call back; any other status means no
        // callback, so the count is cleared and everything is freed now.
        if (status != DnsRequestPending)
        {
            Log(LogLevel.Warning, $"Local link advert refused; status={status}");
            registration.PendingCallbacks = 0;
            registration.Free();
            return null;
        }
        return registration;
    }

    private void Log(LogLevel level, string message) =>
        _log?.Log(LogCategory.Companion, level, message);

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static void OnComplete(uint status, nint context, nint instance)
    {
        // Exceptions must not leave an UnmanagedCallersOnly method, which would end the process,
        // so all are swallowed.
        try
        {
            if (instance != 0) DnsServiceFreeInstance(instance);
            if (Registrations.TryGetValue(context, out var registration))
                registration.Completed(status);
        }
        catch (Exception) when (true) { }
    }

    [LibraryImport("dnsapi.dll")]
    private static partial void DnsServiceFreeInstance(nint instance);

    [LibraryImport("dnsapi.dll")]
    private static unsafe partial uint DnsServiceRegister(
        RegisterRequest* request,
        nint cancel);

    [LibraryImport("dnsapi.dll")]
    private static unsafe partial uint DnsServiceDeRegister(
        RegisterRequest* request,
        nint cancel);

    [LibraryImport("dnsapi.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static unsafe partial nint DnsServiceConstructInstance(
        string serviceName,
        string hostName,
        nint ip4,
        nint ip6,
        ushort port,
        ushort priority,
        ushort weight,
        uint propertyCount,
        nint* keys,
        nint* values);

    /// <summary>One registration. The native request and instance are freed only after Windows has been told not to use the callback.</summary>
    private sealed class Registration
    {
        private readonly nint _id;
        private readonly DnsSdServiceAdvertiser _owner;
        private readonly object _gate = new();
        private bool _deregistering;
        private bool _freed;
        private bool _registerReported;

        public unsafe RegisterRequest* Request;
        public nint Instance;
        /// <summary>
        /// Callbacks still expected: one for registration, plus one once deregistration is
        /// requested.
        /// </summary>
        public int PendingCallbacks;
        public bool Registered;

        public Registration(nint id, DnsSdServiceAdvertiser owner)
        {
            _id = id;
            _owner = owner;
            Done = new ManualResetEventSlim(false);
        }

        public ManualResetEventSlim Done { get; }

        /// <summary>
        /// The first callback carries the registration result, and any later one is the withdrawal.
        /// Memory is freed only after deregistration has started and no callbacks remain.
        /// </summary>
        public void Completed(uint status)
        {
            lock (_gate)
            {
                PendingCallbacks--;
                if (!_registerReported)
                {
                    _registerReported = true;
                    // If withdrawal began before the result arrived, Registered stays false even
                    // on success.
                    Registered = status == 0 && !_deregistering;
                    if (status != 0)
                    {
                        _owner.Log(LogLevel.Warning,
                            $"Local link advert failed; status={status}");
                    }
                    else
                    {
                        _owner.Log(LogLevel.Information, "Local link advert registered");
                    }
                }
                else
                {
                    _owner.Log(LogLevel.Information, "Local link advert withdrawn");
                }

                if (_deregistering && PendingCallbacks <= 0) FreeLocked();
            }
        }

        /// <summary>
        /// Windows deregistration is asynchronous. Keep request memory until its own terminal callback.
        /// </summary>
        public unsafe void Deregister()
        {
            lock (_gate)
            {
                // Repeated calls, or calls after freeing, do nothing.
                if (_deregistering || _freed) return;
                _deregistering = true;
                Registered = false;
                PendingCallbacks++;
            }

            // The lock is released during the native call so a callback arriving on another thread
            // can take it.
            var status = DnsServiceDeRegister(Request, 0);
            lock (_gate)
            {
                if (status != DnsRequestPending)
                {
                    _owner.Log(LogLevel.Warning,
                        $"Local link advert withdraw refused; status={status}");
                    PendingCallbacks--;
                    // If the register result had not arrived, a refused withdrawal drops that
                    // expected callback too: the count goes 2 to 1, then to 0, and the memory is
                    // freed below.
                    if (!_registerReported) PendingCallbacks = 0;
                }

                // When the withdrawal is pending, freeing is left to the matching Completed call.
                if (PendingCallbacks <= 0) FreeLocked();
            }
        }

        public void Free()
        {
            lock (_gate) FreeLocked();
        }

        private unsafe void FreeLocked()
        {
            if (_freed) return;
            _freed = true;
            // Removal comes first so a later callback lookup finds nothing; Done.Set then releases
            // Dispose's wait.
            Registrations.TryRemove(_id, out _);
            if (Instance != 0) DnsServiceFreeInstance(Instance);
            Instance = 0;
            if (Request != null) NativeMemory.Free(Request);
            Request = null;
            Done.Set();
        }
    }
}
