// Test helper: plays the phone companion. It asks the stand-in for a pairing code the way the
// phone app does (a test-only route), and speaks the local link over loopback TCP with the
// program's own handshake initiator, frame codec and secure channel.
using System.Net;
using System.Net.Sockets;
using ValneLio.Core.Companion;

namespace ValneLio.Tests.Service;

public sealed class Phone : IDisposable
{
    private readonly CompanionFrameDecoder _decoder = new(64 * 1024);
    private readonly Queue<byte[]> _frames = new();
    private readonly TcpClient _tcp = new();
    private NetworkStream? _stream;
    private string? _sid;

    public SoftwareCompanionIdentity Identity { get; } = new();
    public CompanionSecureChannel? Channel { get; private set; }

    public async Task<string> RequestCodeAsync(StandIn service) =>
        (await service.PostAsync<Dictionary<string, object>>("test/companion/pairing-requests",
            new { phone_identity_pubkey = Convert.ToBase64String(Identity.PublicKeyRaw), name = "Pixel" }))["code"].ToString()!;

    /// <summary>Connects to the computer's local link and completes the handshake against its pinned key.</summary>
    public async Task HandshakeAsync(int port, string phoneId, string macId, byte[] macPublicKey)
    {
        await _tcp.ConnectAsync(IPAddress.Loopback, port);
        _stream = _tcp.GetStream();
        var initiator = new CompanionHandshakeInitiator(Identity, phoneId, macId, macPublicKey, new BouncyX25519());
        await WriteAsync(initiator.MakeClientHello());
        await WriteAsync(initiator.ReceiveServerHello(await ReadAsync() ?? throw new IOException("closed")));
        var result = initiator.ReceiveAuthResult(await ReadAsync() ?? throw new IOException("closed"));
        (Channel, _sid) = (result.Channel, result.SessionId);
    }

    public byte[] Seal(CompanionMessageType type) =>
        Channel!.Seal(new CompanionEnvelope(Guid.NewGuid().ToString().ToUpperInvariant(), type, DateTimeOffset.UtcNow, _sid));

    public Task WriteAsync(byte[] payload) => _stream!.WriteAsync(CompanionFrameEncoder.Frame(payload, 64 * 1024)).AsTask();

    /// <summary>The next message of this type from the computer, skipping others (pings).</summary>
    public async Task<CompanionEnvelope> ReceiveAsync(CompanionMessageType type)
    {
        while (true)
        {
            var envelope = Channel!.OpenEnvelope(await ReadAsync() ?? throw new IOException("closed"));
            if (envelope.Type == type) return envelope;
        }
    }

    /// <summary>The next frame, or null once the computer closed the connection.</summary>
    public async Task<byte[]?> ReadAsync()
    {
        var buffer = new byte[64 * 1024];
        while (_frames.Count == 0)
        {
            int count;
            try
            {
                count = await _stream!.ReadAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
            }
            catch (IOException)
            {
                return null;
            }
            if (count == 0) return null;
            foreach (var frame in _decoder.Append(buffer.AsSpan(0, count))) _frames.Enqueue(frame);
        }
        return _frames.Dequeue();
    }

    public void Dispose()
    {
        _tcp.Dispose();
        Identity.Dispose();
    }
}
