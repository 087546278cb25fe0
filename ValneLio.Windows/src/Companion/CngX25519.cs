/*
 * Computes X25519 key pairs and shared secrets with the Windows CNG ECDH provider set to the
 * curve25519 curve, calling bcrypt.dll directly. Each operation opens its own provider through
 * Algorithm. It converts RFC 7748 byte strings to and from CNG ECC key blobs, using the injected
 * layout flags to choose byte order and clamping. CNG key and secret handles are released in
 * finally blocks, and the blobs carrying private material are zeroed once their contents are
 * copied out.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using ValneLio.Core.Companion;

namespace ValneLio.Windows.Companion;

/// <summary>X25519 via Windows CNG, through direct bcrypt.dll P/Invoke.</summary>
public sealed partial class CngX25519 : IX25519
{
    /// <summary>
    /// Magic values written little-endian into the first four bytes of the public and private key
    /// blobs.
    /// </summary>
    private const uint PublicMagic = 0x504B4345; // "ECKP"
    private const uint PrivateMagic = 0x564B4345; // "ECKV"
    private const int KeyLength = 32;
    /// <summary>
    /// Holds the flags that choose whether public keys, private keys and secrets are byte-reversed
    /// between RFC and CNG order, and whether private scalars are clamped before import.
    /// </summary>
    private readonly CngX25519Layout _layout;

    public CngX25519() : this(CngX25519Layout.Default)
    {
    }

    /// <summary>
    /// Lets a different layout be injected in place of the default.
    /// </summary>
    internal CngX25519(CngX25519Layout layout) => _layout = layout;

    public X25519KeyPair GenerateKeyPair()
    {
        using var algorithm = Algorithm.Open();
        // 255 is the curve25519 key size in bits; the key stays unusable until it is finalized on
        // the next step.
        Check(BCryptGenerateKeyPair(algorithm.Handle, out var key, 255, 0), "generate");
        try
        {
            Check(BCryptFinalizeKeyPair(key, 0), "finalize");
            // A private blob is an 8-byte header followed by three 32-byte fields (8 + 3 × 32 =
            // 104): the public coordinate at offset 8 and the private scalar at offset 72.
            var blob = Export(key, "ECCPRIVATEBLOB", 104);
            try
            {
                var publicKey = FromCng(blob.AsSpan(8, KeyLength), _layout.ReversePublic);
                var privateKey = FromCng(blob.AsSpan(72, KeyLength), _layout.ReversePrivate);
                return new X25519KeyPair(privateKey, publicKey);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(blob);
            }
        }
        finally
        {
            BCryptDestroyKey(key);
        }
    }

    public X25519KeyPair KeyPairFromPrivateKey(ReadOnlySpan<byte> privateKey)
    {
        var publicKey = new byte[KeyLength];
        // A u-coordinate of 9 is the RFC 7748 base point, so agreeing with it yields the public
        // key that belongs to this private key.
        publicKey[0] = 9;
        return new X25519KeyPair(privateKey.ToArray(), Agree(privateKey, publicKey));
    }

    public byte[] Agree(ReadOnlySpan<byte> privateKey, ReadOnlySpan<byte> peerPublicKey)
    {
        // Both inputs must be exactly 32 bytes; anything else is rejected before any CNG handle is
        // opened.
        if (privateKey.Length != KeyLength || peerPublicKey.Length != KeyLength)
        {
            throw new CryptographicException("X25519 keys are 32 bytes.");
        }

        using var algorithm = Algorithm.Open();
        var privateBlob = PrivateBlob(privateKey);
        var publicBlob = PublicBlob(peerPublicKey);
        // These start at zero so the finally block destroys only the handles that were actually
        // created.
        IntPtr privateCng = 0, publicCng = 0, secret = 0;
        try
        {
            Check(BCryptImportKeyPair(
                algorithm.Handle, 0, "ECCPRIVATEBLOB", out privateCng,
                privateBlob, privateBlob.Length, 0), "import private");
            Check(BCryptImportKeyPair(
                algorithm.Handle, 0, "ECCPUBLICBLOB", out publicCng,
                publicBlob, publicBlob.Length, 0), "import public");
            Check(BCryptSecretAgreement(privateCng, publicCng, out secret, 0), "agree");

            var derived = new byte[KeyLength];
            // TRUNCATE with no parameter list returns the raw agreed secret, and the length check
            // below rejects any output other than 32 bytes.
            Check(BCryptDeriveKey(secret, "TRUNCATE", 0, derived, derived.Length, out var produced, 0), "derive");
            if (produced != KeyLength)
            {
                throw new CryptographicException("X25519 produced a secret of the wrong length.");
            }
            var shared = FromCng(derived, _layout.ReverseSecret);
            CryptographicOperations.ZeroMemory(derived);
            // A low-order peer public key leads to an all-zero result, which RFC 7748 allows
            // callers to reject.
            if (shared.All(b => b == 0))
            {
                throw new CryptographicException("X25519 produced an all-zero secret.");
            }
            return shared;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(privateBlob);
            // The secret is destroyed before the two keys it was derived from.
            if (secret != 0) BCryptDestroySecret(secret);
            if (publicCng != 0) BCryptDestroyKey(publicCng);
            if (privateCng != 0) BCryptDestroyKey(privateCng);
        }
    }

    public override string ToString() => "CngX25519";

    private byte[] PrivateBlob(ReadOnlySpan<byte> privateKey)
    {
        // Working on a copy means that clamping never changes the caller's span.
        var raw = privateKey.ToArray();
        if (_layout.ClampPrivate)
        {
            // Clamp the scalar as RFC 7748 does, so the import yields the same shared secret
            // as the reference implementation.
            raw[0] &= 248;
            // For example, a first byte of 0xFF becomes 0xF8, and a last byte of 0x00 becomes 0x40
            // after both steps.
            raw[31] &= 127;
            raw[31] |= 64;
        }

        var blob = new byte[104];
        BinaryPrimitives.WriteUInt32LittleEndian(blob, PrivateMagic);
        BinaryPrimitives.WriteUInt32LittleEndian(blob.AsSpan(4), KeyLength);
        // The field at offsets 8 to 72 stays zero; only the scalar at 72 is filled in.
        ToCng(raw, _layout.ReversePrivate).CopyTo(blob, 72);
        CryptographicOperations.ZeroMemory(raw);
        return blob;
    }

    private byte[] PublicBlob(ReadOnlySpan<byte> publicKey)
    {
        var raw = publicKey.ToArray();
        // RFC 7748 ignores the most significant bit of the u-coordinate; clear it before import.
        raw[31] &= 0x7F;

        // A public blob is the 8-byte header plus two 32-byte coordinate fields; only the first
        // one, at offset 8, is filled in.
        var blob = new byte[72];
        BinaryPrimitives.WriteUInt32LittleEndian(blob, PublicMagic);
        BinaryPrimitives.WriteUInt32LittleEndian(blob.AsSpan(4), KeyLength);
        ToCng(raw, _layout.ReversePublic).CopyTo(blob, 8);
        return blob;
    }

    private static byte[] ToCng(byte[] rfc, bool reverse)
    {
        // The copy keeps the reversal from mutating the caller's array.
        var value = rfc.ToArray();
        if (reverse)
        {
            Array.Reverse(value);
        }
        return value;
    }

    private static byte[] FromCng(ReadOnlySpan<byte> cng, bool reverse)
    {
        var value = cng.ToArray();
        if (reverse)
        {
            Array.Reverse(value);
        }
        return value;
    }

    private static byte[] Export(IntPtr key, string type, int expected)
    {
        // The first call passes no buffer and only asks for the size the blob needs.
        Check(BCryptExportKey(key, 0, type, null!, 0, out var size, 0), "export size");
        var blob = new byte[size];
        Check(BCryptExportKey(key, 0, type, blob, blob.Length, out size, 0), "export");
        // A larger blob is accepted; only a blob too short to hold the offsets read by the caller
        // is rejected.
        if (size < expected)
        {
            throw new CryptographicException("Unexpected CNG key blob size.");
        }
        return blob;
    }

    private static void Check(int status, string step)
    {
        // Every bcrypt call here returns an NTSTATUS, and zero is success.
        if (status != 0)
        {
            throw new CryptographicException($"CNG X25519 {step} failed (0x{status:X8}).");
        }
    }

    /// <summary>
    /// Owns one ECDH provider handle set to curve25519; the handle is closed on dispose.
    /// </summary>
    private sealed class Algorithm : IDisposable
    {
        private Algorithm(IntPtr handle) => Handle = handle;
        public IntPtr Handle { get; }

        public static Algorithm Open()
        {
            Check(BCryptOpenAlgorithmProvider(out var handle, "ECDH", null!, 0), "open");
            var algorithm = new Algorithm(handle);
            try
            {
                // The curve name is encoded as UTF-16 with a terminating null, and the byte count
                // passed includes that terminator.
                var curve = global::System.Text.Encoding.Unicode.GetBytes("curve25519\0");
                Check(BCryptSetProperty(handle, "ECCCurveName", curve, curve.Length, 0), "curve");
                return algorithm;
            }
            catch
            {
                // If setting the curve fails, the provider that was just opened is closed before
                // the exception propagates.
                algorithm.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            BCryptCloseAlgorithmProvider(Handle, 0);
        }
    }

    [LibraryImport("bcrypt.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int BCryptOpenAlgorithmProvider(out IntPtr algorithm, string algId, string implementation, uint flags);

    [LibraryImport("bcrypt.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int BCryptSetProperty(IntPtr handle, string property, byte[] input, int inputLength, uint flags);

    [LibraryImport("bcrypt.dll")]
    private static partial int BCryptGenerateKeyPair(IntPtr algorithm, out IntPtr key, uint length, uint flags);

    [DllImport("bcrypt.dll", ExactSpelling = true)]
    private static extern int BCryptFinalizeKeyPair(IntPtr key, uint flags);

    [LibraryImport("bcrypt.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int BCryptExportKey(IntPtr key, IntPtr exportKey, string blobType, byte[] output, int outputLength, out int result, uint flags);

    [LibraryImport("bcrypt.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int BCryptImportKeyPair(IntPtr algorithm, IntPtr importKey, string blobType, out IntPtr key, byte[] input, int inputLength, uint flags);

    [LibraryImport("bcrypt.dll")]
    private static partial int BCryptSecretAgreement(IntPtr privateKey, IntPtr publicKey, out IntPtr secret, uint flags);

    [LibraryImport("bcrypt.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int BCryptDeriveKey(IntPtr secret, string kdf, IntPtr parameterList, byte[] derivedKey, int derivedKeyLength, out int result, uint flags);

    [DllImport("bcrypt.dll", ExactSpelling = true)]
    private static extern int BCryptDestroySecret(IntPtr secret);

    [DllImport("bcrypt.dll", ExactSpelling = true)]
    private static extern int BCryptDestroyKey(IntPtr key);

    [DllImport("bcrypt.dll", ExactSpelling = true)]
    private static extern int BCryptCloseAlgorithmProvider(IntPtr algorithm, uint flags);
}
