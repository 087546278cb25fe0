using System.Security.Cryptography;

namespace ValneLio.Core.Companion;

/// <summary>
/// A persistent P-256 identity over <see cref="ECDsa"/>. One installation has exactly
/// one; ordinary transport and pairing sessions ride on it and mint their own IDs.
///
/// This default is the software key. The hardware-sealed <c>MacIdentityStore</c>
/// implementation (macOS Keychain, possibly Secure Enclave-backed) belongs to the app
/// that owns the operator identity, where the registry is persisted and pairing state
/// is shown. The core only signs with whatever sits behind this seam.
/// </summary>
public sealed class SoftwareCompanionIdentity : ICompanionIdentity, IDisposable
{
    private readonly ECDsa _key;

    /// <summary>
    /// Each call makes a fresh key, so the public key changes unless the scalar is exported and
    /// restored.
    /// </summary>
    public SoftwareCompanionIdentity()
        : this(ECDsa.Create(ECCurve.NamedCurves.nistP256))
    {
    }

    private SoftwareCompanionIdentity(ECDsa key)
    {
        _key = key;

        // Public key is X∥Y without a point-format prefix; for P-256 each coordinate is 32 bytes,
        // so 64 in all.
        ECParameters parameters = key.ExportParameters(false);
        byte[] x = parameters.Q.X!;
        byte[] y = parameters.Q.Y!;
        byte[] raw = new byte[x.Length + y.Length];
        x.CopyTo(raw.AsSpan(0, x.Length));
        y.CopyTo(raw.AsSpan(x.Length, y.Length));
        PublicKeyRaw = raw;
    }

    /// <summary>
    /// Restore an identity from its persisted private scalar — the inverse of
    /// <see cref="ExportPrivateKeyRaw"/> — so the Mac's public key, and therefore the
    /// pairing QR it signed into, survives a relaunch.
    /// </summary>
    public static SoftwareCompanionIdentity FromPrivateKeyRaw(ReadOnlySpan<byte> privateKey)
    {
        // Length is checked before anything is allocated or imported.
        if (privateKey.Length != 32)
        {
            throw new CryptographicException("A P-256 private key is 32 bytes.");
        }
        // Only D is supplied; the constructor then reads Q back from the imported key, so the
        // public key comes from the scalar alone.
        var key = ECDsa.Create();
        try
        {
            key.ImportParameters(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                D = privateKey.ToArray(),
            });
            return new SoftwareCompanionIdentity(key);
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    public byte[] PublicKeyRaw { get; }

    /// <summary>
    /// The raw 32-byte private scalar, for whatever trusted store owns persistence. It
    /// never crosses the transport and must never be logged — the one deliberate
    /// exception to the rule that secrets leave only through stores.
    /// </summary>
    public byte[] ExportPrivateKeyRaw() => _key.ExportParameters(true).D!;

    /// <summary>P1363 (raw r∥s) with SHA-256 — the form the pairing and handshake statements require.</summary>
    public byte[] Sign(ReadOnlySpan<byte> data) =>
        _key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    public void Dispose() => _key.Dispose();

    public override string ToString() => "SoftwareCompanionIdentity(<redacted>)";
}
