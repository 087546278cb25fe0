using System.Security.Cryptography;
using System.Numerics;
using System.Globalization;
using System.Text.Json;
using ValneLio.Core.Companion;
using ValneLio.Core.Platform;

namespace ValneLio.Core.CompanionService;

/// <summary>
/// The one phone allowed to pair with this desktop — the single-pair rule. Pinning another
/// replaces it; removing clears it.
/// </summary>
public sealed record CompanionPinnedPhone(string CompanionId, byte[] PublicKey)
{
    /// <summary>
    /// Builds a pin from the phone's wire identity. This is structural validation and nothing
    /// more: the id must be present and the bytes must be a real, in-range P-256 point.
    /// </summary>
    public static CompanionPinnedPhone FromWire(string companionId, string phoneIdentityPubkey)
    {
        byte[] bytes;
        try { bytes = Convert.FromBase64String(phoneIdentityPubkey); }
        catch (FormatException) { throw new CompanionKeyStoreException(CompanionKeyStoreFailure.InvalidPublicKey); }

        // An empty id short-circuits before any key parsing, and it is reported as
        // InvalidPublicKey like a bad key.
        var raw = string.IsNullOrEmpty(companionId) ? null : CompanionIdentityKey.RawPublicKey(bytes);
        if (raw == null) throw new CompanionKeyStoreException(CompanionKeyStoreFailure.InvalidPublicKey);
        return new CompanionPinnedPhone(companionId, raw);
    }

    /// <summary>
    /// Key bytes are compared by content, because record equality on a byte[] would compare
    /// references.
    /// </summary>
    public bool Equals(CompanionPinnedPhone? other) =>
        other is not null
        && CompanionId == other.CompanionId
        && PublicKey.AsSpan().SequenceEqual(other.PublicKey);

    /// <summary>
    /// The hash uses only the id, which equal pins always share, so it agrees with Equals.
    /// </summary>
    public override int GetHashCode() => CompanionId.GetHashCode(StringComparison.Ordinal);

    public override string ToString() => "CompanionPinnedPhone { <redacted> }";
}

/// <summary>
/// Reports that the durable companion pairing could not be loaded or replaced.
/// </summary>
public sealed class CompanionKeyStoreException(CompanionKeyStoreFailure failure, Exception? error = null)
    : Exception(failure.ToString(), error)
{
    public CompanionKeyStoreFailure Failure { get; } = failure;

    public string LogKind => Failure switch
    {
        CompanionKeyStoreFailure.Store => $"keystore:{InnerException?.GetType().Name ?? "error"}",
        CompanionKeyStoreFailure.CorruptItem => "keystore:corrupt",
        _ => "invalid_public_key",
    };
}

/// <summary>
/// This desktop's permanent companion identity keypair (P-256), held in the platform
/// secret store.
/// </summary>
public sealed class CompanionIdentityKey
{
    private readonly byte[] _private;
    private readonly byte[] _public;

    private CompanionIdentityKey(byte[] privateKey, byte[] publicKey)
    {
        _private = privateKey;
        _public = publicKey;
    }

    /// <summary>The raw 32-byte P-256 scalar, fixed width (high-order zero bytes are kept).</summary>
    public byte[] PrivateKey => (byte[])_private.Clone();

    /// <summary>The raw 64-byte X||Y public point.</summary>
    public byte[] PublicKey => (byte[])_public.Clone();

    /// <summary>The standard Base64 of the raw public point.</summary>
    public string PublicKeyBase64 => Convert.ToBase64String(_public);

    public static CompanionIdentityKey Generate()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return FromParameters(ecdsa.ExportParameters(includePrivateParameters: true));
    }

    /// <summary>Restores the identity from its stored private scalar.</summary>
    public static CompanionIdentityKey FromPrivateKey(byte[] privateKey)
    {
        if (privateKey.Length != 32)
            throw new CryptographicException("Expected a 32-byte P-256 scalar.");

        // Only D is supplied, and the public point comes from the export below rather than from
        // storage.
        using var ecdsa = ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            D = privateKey,
        });
        return FromParameters(ecdsa.ExportParameters(includePrivateParameters: true));
    }

    private static CompanionIdentityKey FromParameters(ECParameters p)
    {
        // ExportParameters may trim leading zeros — normalise every value back to the fixed curve
        // width so the scalar is 32 octets and the public point exactly 64.
        var d = Pad(p.D!);
        var q = new byte[64];
        // The layout is X in bytes 0–31 and Y in bytes 32–63.
        Pad(p.Q.X!).CopyTo(q, 0);
        Pad(p.Q.Y!).CopyTo(q, 32);
        return new CompanionIdentityKey(d, q);
    }

    private static byte[] Pad(byte[] value)
    {
        if (value.Length == 32) return value;
        var fixedWidth = new byte[32];
        // A shorter value is right-aligned behind zero bytes; for example, 31 bytes land at offset
        // 1. A longer value keeps its last 32 bytes.
        value.AsSpan(Math.Max(0, value.Length - 32)).CopyTo(fixedWidth.AsSpan(Math.Max(0, 32 - value.Length)));
        return fixedWidth;
    }

    // ---- Validating a raw P-256 point received from the phone -------------------------------
    //
    // A point received over the wire must be checked before anything is derived from it: a
    // point off the curve, or on its twist, would yield ECDH output unrelated to the key the
    // sender holds (an invalid-curve attack).
    //
    // Three gates: the syntactic width check, the range check keeping both coordinates in
    // [0, P), and the on-curve test.

    // P-256 field prime p and curve constant b, big-endian hex.
    private static readonly BigInteger P = BigInteger.Parse(
        "0FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF", NumberStyles.HexNumber);
    /// <summary>
    /// The leading 0 in each hex literal stops a high first digit being read as a sign bit; without
    /// it, P would parse as negative.
    /// </summary>
    private static readonly BigInteger B = BigInteger.Parse(
        "05AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B", NumberStyles.HexNumber);

    /// <summary>
    /// Normalises a raw peer public key to the fixed-width 64-octet <c>X||Y</c> form —
    /// or <c>null</c> when it is malformed, out of range, or off the curve. Two wire forms are
    /// accepted: <c>X||Y</c> and the SEC1-uncompressed <c>0x04||X||Y</c>. A value that does not
    /// match one of the two forms, or whose coordinates are not below P, is rejected before any
    /// curve arithmetic.
    /// </summary>
    public static byte[]? RawPublicKey(ReadOnlySpan<byte> key)
    {
        // Only the 0x04-prefixed 65-byte form is unwrapped; every other length maps to an empty
        // span and is rejected below.
        var raw = key.Length switch
        {
            64 => key,
            65 when key[0] == 0x04 => key[1..],
            _ => [],
        };
        if (raw.Length != 64) return null;

        var x = new BigInteger(raw[..32], isUnsigned: true, isBigEndian: true);
        var y = new BigInteger(raw[32..], isUnsigned: true, isBigEndian: true);
        if (x >= P || y >= P) return null; // coordinates must be field elements

        // y² ≡ x³ − 3x + b (mod p). The right side can be negative before the final reduction,
        // so it is brought back into [0, p).
        var lhs = BigInteger.ModPow(y, 2, P);
        // C#'s % keeps the sign of the dividend, so this lies in (−P, P) until the next line
        // shifts it.
        var rhs = (BigInteger.ModPow(x, 3, P) - 3 * x + B) % P;
        rhs = (rhs + P) % P;

        // The accepted key is copied out with any 0x04 prefix dropped.
        return lhs == rhs ? raw.ToArray() : null;
    }

    /// <summary>
    /// Whether a raw peer public key is a valid on-curve P-256 point.
    /// </summary>
    public static bool IsValidPublicKey(ReadOnlySpan<byte> key) => RawPublicKey(key) != null;

    public override string ToString() => "CompanionIdentityKey { <redacted> }";
}

public interface ICompanionKeyStore
{
    /// <summary>
    /// The desktop's identity keypair, generated once and kept in the secret store.
    /// </summary>
    CompanionIdentityKey Identity();

    /// <summary>The pinned phone, or null when nothing has paired yet.</summary>
    CompanionPinnedPhone? PinnedPhone();

    /// <summary>
    /// Pin a phone, replacing any previous one — the single-pair rule.
    /// </summary>
    void PinPhone(CompanionPinnedPhone phone);

    /// <summary>Clear the pinned phone.</summary>
    void RemovePinnedPhone();

    /// <summary>
    /// The desktop public key, standard Base64 of the raw 64-octet <c>X||Y</c> point.
    /// </summary>
    public string IdentityPublicKeyBase64() => Identity().PublicKeyBase64;
}

/// <summary>
/// Device-local durable identity and pairing state in the platform secret store, under fixed
/// `companion-*` keys, each write replacing its complete item.
/// </summary>
public sealed class CompanionKeyStore : ICompanionKeyStore
{
    private ISecretStore _secrets;

    public const string IdentityKey = "companion-identity";
    public const string PhoneKey = "companion-phone";

    private readonly object _gate = new();

    public CompanionKeyStore(ISecretStore secrets) => _secrets = secrets;

    public CompanionIdentityKey Identity()
    {
        lock (_gate)
        {
            var stored = Read(IdentityKey);
            // A damaged stored identity throws CorruptItem rather than being regenerated, so it is
            // never silently replaced.
            if (stored != null)
            {
                try { return CompanionIdentityKey.FromPrivateKey(Convert.FromBase64String(stored)); }
                catch (Exception ex) when (ex is FormatException or CryptographicException)
                { throw new CompanionKeyStoreException(CompanionKeyStoreFailure.CorruptItem); }
            }

            // Generating and persisting under the lock means concurrent first calls on one
            // instance share one key.
            var key = CompanionIdentityKey.Generate();
            var value = key.PrivateKey;
            try
            {
                Write(IdentityKey, Convert.ToBase64String(value));
            }
            finally
            {
                // Only this Base64 source copy is zeroed; the returned key keeps its own bytes.
                CryptographicOperations.ZeroMemory(value);
            }
            return key;
        }
    }

    /// <summary>The pinned phone, read under the store's lock.</summary>
    public CompanionPinnedPhone? PinnedPhone()
    {
        lock (_gate)
        {
            var stored = Read(PhoneKey);
            if (stored == null) return null;
            try
            {
                using var json = JsonDocument.Parse(stored);
                var id = CompanionResponseJson.RequiredString(json.RootElement, "companion_id");
                var pubkey = CompanionResponseJson.RequiredString(json.RootElement, "phone_identity_pubkey");
                // The stored key is re-validated, and a point that fails is reported as
                // CorruptItem.
                return CompanionPinnedPhone.FromWire(id, pubkey);
            }
            catch (Exception ex) when (ex is JsonException or FormatException or CompanionKeyStoreException)
            { throw new CompanionKeyStoreException(CompanionKeyStoreFailure.CorruptItem); }
        }
    }

    public void PinPhone(CompanionPinnedPhone phone)
    {
        // Validation runs before encoding and before taking the lock, so a rejected pin never
        // touches the store.
        if (!CompanionIdentityKey.IsValidPublicKey(phone.PublicKey) || string.IsNullOrEmpty(phone.CompanionId))
            throw new CompanionKeyStoreException(CompanionKeyStoreFailure.InvalidPublicKey);

        var encodedPhone = CompanionWire.Encode(new CompanionJsonObjectBuilder()
            .Add("companion_id", phone.CompanionId)
            .Add("phone_identity_pubkey", Convert.ToBase64String(phone.PublicKey)));

        lock (_gate)
        {
            // One complete value replaces the previous pairing in a single secure-store write,
            // so no partial state can remain after a crash.
            Write(PhoneKey, encodedPhone);
        }
    }

    public void RemovePinnedPhone()
    {
        lock (_gate)
        {
            try { _secrets.Delete(PhoneKey); }
            catch (Exception ex) { throw new CompanionKeyStoreException(CompanionKeyStoreFailure.Store, ex); }
        }
    }

    private string? Read(string key)
    {
        try
        {
            var value = _secrets.Read(key);
            // An empty stored string counts as absent.
            return value is { Length: > 0 } ? value : null;
        }
        catch (Exception ex)
        {
            throw new CompanionKeyStoreException(CompanionKeyStoreFailure.Store, ex);
        }
    }

    private void Write(string key, string value)
    {
        try { _secrets.Write(key, value); }
        catch (Exception ex) { throw new CompanionKeyStoreException(CompanionKeyStoreFailure.Store, ex); }
    }
}
