/*
 * Verifies a 64-byte ECDSA signature, the r and s values concatenated, over data hashed with
 * SHA-256 on the NIST P-256 curve. The public key is either 64 raw coordinate bytes or 65 bytes
 * starting with 0x04. Coordinates checks that each coordinate is below P and that the point
 * satisfies y² = x³ − 3x + B mod P before ECDsa sees the key. A malformed key or a verification
 * error yields false instead of throwing.
 */
using System.Numerics;
using System.Security.Cryptography;

namespace ValneLio.Core.Companion;

public static class CompanionIdentityVerifier
{
    /// <summary>
    /// Field modulus and curve constant used by the on-curve check in Coordinates, each parsed once
    /// as an unsigned big-endian number.
    /// </summary>
    static readonly BigInteger P = Parse("ffffffff00000001000000000000000000000000ffffffffffffffffffffffff");
    static readonly BigInteger B = Parse("5ac635d8aa3a93e7b3ebbd55769886bc651d06b0cc53b0f63bce3c3e27d2604b");

    public static bool IsValidSignature(ReadOnlySpan<byte> signature, ReadOnlySpan<byte> data, ReadOnlySpan<byte> publicKey)
    {
        if (signature.Length != 64 || Coordinates(publicKey) is not { } point) return false;
        try
        {
            using var ecdsa = ECDsa.Create(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = point,
            });
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException) { return false; }
    }

    static ECPoint? Coordinates(ReadOnlySpan<byte> key)
    {
        ReadOnlySpan<byte> raw;
        if (key.Length == 64) raw = key;
        else if (key.Length == 65 && key[0] == 0x04) raw = key[1..];
        else return null;

        var x = new BigInteger(raw[..32], isUnsigned: true, isBigEndian: true);
        var y = new BigInteger(raw[32..], isUnsigned: true, isBigEndian: true);
        if (x >= P || y >= P) return null;

        // C# % keeps the sign of the dividend, so subtracting 3x can leave a negative remainder;
        // adding P moves it into 0..P−1 before it is compared with y² mod P.
        var equation = (BigInteger.ModPow(x, 3, P) - 3 * x + B) % P;
        if (equation < 0) equation += P;
        if (BigInteger.ModPow(y, 2, P) != equation) return null;
        return new ECPoint { X = raw[..32].ToArray(), Y = raw[32..].ToArray() };
    }

    static BigInteger Parse(string hex) => new(Convert.FromHexString(hex), isUnsigned: true, isBigEndian: true);
}
