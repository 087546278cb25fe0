using System;
using System.Security.Cryptography;
using System.Text;

namespace ValneLio.Core.Companion;

/// <summary>Directional AEAD keys plus the transcript hash they are bound to.</summary>
public sealed class CompanionSessionKeys
{
    /// <summary>
    /// Both peers must use exactly these strings. Changing either one derives a different key, and
    /// the two ends no longer agree.
    /// </summary>
    internal const string ClientToServerInfo = "valnelio-companion v1 c2s";
    internal const string ServerToClientInfo = "valnelio-companion v1 s2c";

    public CompanionSessionKeys(byte[] clientToServer, byte[] serverToClient, byte[] transcriptHash)
    {
        ClientToServer = clientToServer;
        ServerToClient = serverToClient;
        TranscriptHash = transcriptHash;
    }

    public byte[] ClientToServer { get; }
    public byte[] ServerToClient { get; }
    public byte[] TranscriptHash { get; }

    /// <summary>Splits one shared secret into two unrelated keys — no key is ever reused in both directions.</summary>
    internal static CompanionSessionKeys Derive(ReadOnlySpan<byte> sharedSecret, byte[] transcriptHash)
    {
        // This copy belongs to the method and is wiped in finally, even when derivation throws.
        // The caller's span is not wiped.
        byte[] ikm = sharedSecret.ToArray();

        // Same secret and transcript-hash salt, different info per direction: two independent
        // 32-byte keys, both bound to this handshake.
        byte[] Key(string info) => HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 32, transcriptHash, Encoding.UTF8.GetBytes(info));

        try
        {
            return new CompanionSessionKeys(Key(ClientToServerInfo), Key(ServerToClientInfo), transcriptHash);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(ikm);
        }
    }

    /// <summary>
    /// Fixed text keeps key bytes out of logs.
    /// </summary>
    public override string ToString() => "CompanionSessionKeys(<redacted>)";
}

/// <summary>A detected transport failure.</summary>
public sealed class CompanionChannelException(CompanionChannelError error, ulong expected = 0, ulong received = 0, int size = 0) : Exception($"Secure channel error: {error}.")
{
    public CompanionChannelError Error { get; } = error;

    /// <summary>The counter the receiver was waiting for.</summary>
    public ulong Expected { get; } = expected;

    /// <summary>The counter it received instead.</summary>
    public ulong Received { get; } = received;

    /// <summary>The offending frame length.</summary>
    public int Size { get; } = size;
}
