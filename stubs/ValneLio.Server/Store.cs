// A plain stand-in of the ValneLio service: its in-memory state (accounts, identities, sessions,
// sign-in transactions, usage, companion phones, live sessions) and the settings a test's own
// call may change (subscription, daily budget, maintenance, signup).
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;

namespace ValneLio.Server;

sealed class Account
{
    public required string Id { get; init; }
    public required string DisplayName { get; set; }
    public string? Email { get; set; }
    public string? Handle { get; set; }
    public int HandleChanges { get; set; }
    public int NameChanges { get; set; }
    public List<string> Providers { get; } = [];
    public List<DateTimeOffset> Analyses { get; } = [];
    public List<Phone> Phones { get; } = [];
}

sealed record Phone(string Id, string Name, string PublicKey, DateTimeOffset CreatedAt);

sealed record Device(string Id, string Name, string Kind, string Os);

sealed class Session
{
    public required Account Account { get; init; }
    public required Device Device { get; init; }
    public required string Access { get; set; }
    public required string Refresh { get; set; }
    public DateTimeOffset AccessExpires { get; set; }
    public DateTimeOffset RefreshExpires { get; set; }
    public DateTimeOffset LastSeen { get; set; }
    public bool Revoked { get; set; }
    public bool Evicted { get; set; }
    // The refresh that produced the current tokens, so a retried refresh gets the same answer.
    public string? PreviousRefresh { get; set; }
    public string? LastOperation { get; set; }

    /// <summary>The service's id for this computer: a safe path component, stable per account and device.</summary>
    public string MacDeviceId =>
        "mac_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Account.Id + "/" + Device.Id)))[..16].ToLowerInvariant();

    public bool Live(DateTimeOffset now) => !Revoked && !Evicted && RefreshExpires > now;
}

sealed class Transaction
{
    public required string Id { get; init; }
    public required string Provider { get; init; }
    public required string Intent { get; init; }
    public required string Challenge { get; init; }
    public string? Invite { get; init; }
    public Account? Linking { get; init; }
    public DateTimeOffset Expires { get; init; }
    public string? Subject { get; set; }
    public string? Handoff { get; set; }
    public bool Used { get; set; }
}

sealed record Ticket(string Id, Account Account, DateTimeOffset Expires);

sealed record PairingCode(string Code, string Name, string PublicKey, DateTimeOffset Expires);

sealed class LiveSession
{
    public required string Id { get; init; }
    public required Session Owner { get; init; }
    public bool Ended { get; set; }
    public List<Channel<(string Name, object Data)>> Listeners { get; } = [];
}

/// <summary>An open computer socket; sends are one at a time, as WebSocket requires.</summary>
sealed class MacSocket(Session session, WebSocket socket)
{
    private readonly SemaphoreSlim _send = new(1, 1);
    public Session Session { get; } = session;
    public WebSocket Socket { get; } = socket;

    public async Task Send(string json)
    {
        await _send.WaitAsync();
        try
        {
            if (Socket.State == WebSocketState.Open)
                await Socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException)
        {
        }
        finally
        {
            _send.Release();
        }
    }
}

sealed class Store
{
    public static readonly TimeSpan AccessLifetime = TimeSpan.FromHours(1);
    public static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(30);

    public readonly object Gate = new();
    public readonly Dictionary<string, Account> Identities = new(); // "provider:subject" → account
    public readonly Dictionary<string, Session> ByAccess = new();
    public readonly Dictionary<string, Session> ByRefresh = new();
    public readonly List<Session> Sessions = [];
    public readonly Dictionary<string, Transaction> Transactions = new();
    public readonly Dictionary<string, Ticket> Tickets = new();
    public readonly Dictionary<string, PairingCode> PairingCodes = new();
    public readonly Dictionary<string, LiveSession> LiveSessions = new();
    public readonly List<MacSocket> MacSockets = [];
    /// <summary>What reached the companion routes, in order: "&lt;route&gt; &lt;raw json&gt;".</summary>
    public readonly List<string> CompanionLog = [];

    // What a test's own call may set (POST /test/state). Unpaid and enforced until then.
    public bool Paid;
    public bool Enforced = true;
    public int DailyBudget = 20;
    public bool AnalysisPaused;
    public string? MaintenanceMessage;
    public DateTimeOffset? MaintenanceScheduledAt;
    public bool LeetcodeReady = true;
    public string SignupMode = "open";
    public readonly HashSet<string> Invites = new(StringComparer.Ordinal);

    public DateTimeOffset Now => DateTimeOffset.UtcNow;

    public bool CanAnalyze => Paid || !Enforced;

    /// <summary>The session an access token belongs to; <paramref name="code"/> says why there is none.</summary>
    public Session? SessionForAccess(string token, out string code)
    {
        lock (Gate)
        {
            code = "authentication_required";
            if (token.Length == 0 || !ByAccess.TryGetValue(token, out var session) || session.Revoked) return null;
            if (session.Evicted)
            {
                code = "device_evicted";
                return null;
            }
            if (session.AccessExpires <= Now) return null;
            session.LastSeen = Now;
            return session;
        }
    }

    /// <summary>A new session for the account on this device. Call under the gate.</summary>
    public Session Open(Account account, Device device)
    {
        var session = new Session
        {
            Account = account,
            Device = device,
            Access = Wire.Token(),
            Refresh = Wire.Token(),
            AccessExpires = Now + AccessLifetime,
            RefreshExpires = Now + RefreshLifetime,
            LastSeen = Now,
        };
        Sessions.Add(session);
        ByAccess[session.Access] = session;
        ByRefresh[session.Refresh] = session;
        return session;
    }

    /// <summary>Replaces the session's tokens. Call under the gate.</summary>
    public void Rotate(Session session, string operation)
    {
        ByAccess.Remove(session.Access);
        ByRefresh.Remove(session.Refresh);
        session.PreviousRefresh = session.Refresh;
        session.LastOperation = operation;
        session.Access = Wire.Token();
        session.Refresh = Wire.Token();
        session.AccessExpires = Now + AccessLifetime;
        session.RefreshExpires = Now + RefreshLifetime;
        ByAccess[session.Access] = session;
        ByRefresh[session.Refresh] = session;
    }

    /// <summary>Analyses the account made since the start of today (UTC).</summary>
    public int UsedToday(Account account) => account.Analyses.Count(at => at >= Now.UtcDateTime.Date);

    public DateTimeOffset ResetsAt => new(Now.UtcDateTime.Date.AddDays(1), TimeSpan.Zero);

    /// <summary>
    /// Why the account may not analyse or use Live right now, as the service refuses it: paused,
    /// no subscription, or past the day's budget; null when it may.
    /// </summary>
    public IResult? Refusal(Account account)
    {
        lock (Gate)
        {
            if (AnalysisPaused)
                return Wire.Error(503, "analysis_paused", MaintenanceMessage ?? "ValneLio is paused for maintenance.");
            if (!CanAnalyze)
                return Wire.Error(402, "subscription_required", "A ValneLio subscription is required.");
            if (UsedToday(account) >= DailyBudget)
                return Wire.Error(429, "daily_limit_reached", "Today's limit is reached.");
            return null;
        }
    }

    /// <summary>Hands an event to every listener of the account's (or one) live session.</summary>
    public int Publish(Func<LiveSession, bool> which, string name, object data)
    {
        var delivered = 0;
        lock (Gate)
        {
            foreach (var live in LiveSessions.Values.Where(l => !l.Ended && which(l)))
            {
                foreach (var listener in live.Listeners)
                {
                    if (listener.Writer.TryWrite((name, data))) delivered++;
                }
            }
        }
        return delivered;
    }

    /// <summary>Tells the account's open computer sockets that its companion list changed.</summary>
    public void CompanionChanged(Account account)
    {
        List<MacSocket> sockets;
        lock (Gate) sockets = MacSockets.Where(s => s.Session.Account == account).ToList();
        foreach (var socket in sockets) _ = socket.Send("{\"type\":\"companion_changed\"}");
    }
}
