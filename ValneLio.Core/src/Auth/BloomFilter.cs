namespace ValneLio.Core.Auth;

using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// The downloaded handle-reservation bloom filter, parsed.
/// </summary>
public sealed class BloomFilter
{
    /// <summary>
    /// Parse rejects any payload whose hash name differs from this exact string.
    /// </summary>
    public const string HashName = "sha256-double";

    /// <summary>The filter's version, sent back when asking for a newer one.</summary>
    public string Version { get; }
    /// <summary>bits in the array; always a power of two</summary>
    public int M { get; }
    /// <summary>hash functions per entry</summary>
    public int K { get; }

    private readonly byte[] _seed;
    private readonly byte[] _bits;

    private BloomFilter(string version, int m, int k, byte[] seed, byte[] bits)
    {
        Version = version;
        M = m;
        K = k;
        _seed = seed;
        _bits = bits;
    }

    /// <summary>
    /// Parses the meta endpoint's filter. Returns null when any part of it is not what this client knows how to
    /// interpret: an unknown hash or an empty version; parameters that describe no valid filter; a seed or a bit
    /// array that does not decode or is too short. The only honest answer to any of those is to know nothing at all.
    /// </summary>
    public static BloomFilter? Parse(HandleFilterPayload payload)
    {
        // An empty version is rejected too, because the version is sent back when asking for a
        // newer filter.
        if (payload.Hash != HashName || string.IsNullOrEmpty(payload.Version))
        {
            return null;
        }

        // M must be a power of two, because Indices reduces with a mask of M-1. For example, 1024
        // & 1023 is 0, so 1024 passes; 1000 & 999 is not 0, so 1000 fails.
        if (payload.K < 1 || payload.M < 8 || (payload.M & (payload.M - 1)) != 0)
        {
            return null;
        }

        var seed = DecodeHex(payload.Seed);
        var bits = DecodeBase64Url(payload.Bits);
        // The long cast keeps Length * 8 from overflowing int. A bit array longer than M/8 bytes
        // is accepted, and its extra bytes are never read.
        if (seed is null || seed.Length == 0 || bits is null || (long)bits.Length * 8 < payload.M)
        {
            return null;
        }

        return new BloomFilter(payload.Version, payload.M, payload.K, seed, bits);
    }

    /// <summary>
    /// Is this handle possibly reserved? False is definitive: the handle is free and the server need not be
    /// asked. True decides nothing - the filter has false positives by construction, and the server's
    /// answer is the one that counts. An empty handle answers true on purpose: "not known available" asks
    /// the server, never claims Available.
    /// </summary>
    public bool MightContain(string handle)
    {
        // The handle is normalised and then folded the same way for every lookup, so "@Chris" and
        // "chris" hash alike.
        var folded = Fold(HandleRules.Normalise(handle));
        if (folded.Length == 0)
        {
            return true;
        }

        foreach (var index in Indices(folded, _seed, M, K))
        {
            var byteIndex = index >> 3;
            // An index past the array answers "might contain", which sends the check to the server
            // instead of throwing.
            if (byteIndex >= _bits.Length)
            {
                return true;
            }

            // Bits are read least significant first within each byte. For example, index 13 is
            // byte 1, mask 0x20.
            if ((_bits[byteIndex] & (1 << (index & 7))) == 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Folds case locale-independently before the hash.</summary>
    internal static string Fold(string value) => value.ToLowerInvariant();

    /// <summary>
    /// The k bit indices one folded value hashes to: h1 = big-endian first eight bytes of
    /// SHA-256(seed || 0x00 || folded); h2 = big-endian next eight bytes, forced odd; position j =
    /// (h1 + j*h2) mod m, all arithmetic wrapping at 64 bits.
    /// </summary>
    public static int[] Indices(string folded, byte[] seed, int m, int k)
    {
        var foldedBytes = Encoding.UTF8.GetBytes(folded);
        // The separator byte between seed and handle stays 0x00 because new arrays are
        // zero-filled.
        var input = new byte[seed.Length + 1 + foldedBytes.Length];
        seed.CopyTo(input, 0);
        foldedBytes.CopyTo(input, seed.Length + 1);

        var digest = SHA256.HashData(input);
        var h1 = BinaryPrimitives.ReadUInt64BigEndian(digest.AsSpan(0, 8));
        // Forcing h2 odd makes it coprime with a power-of-two m, so the k positions are distinct
        // whenever k <= m.
        var h2 = BinaryPrimitives.ReadUInt64BigEndian(digest.AsSpan(8, 8)) | 1UL;

        var mask = (ulong)(m - 1); // m is a power of two, so wrapping mod m is one AND
        var indices = new int[k];
        for (var j = 0; j < k; j++)
        {
            // The ulong arithmetic wraps unchecked. The masked value is below m, so the int cast
            // cannot overflow.
            indices[j] = (int)((h1 + (ulong)j * h2) & mask);
        }

        return indices;
    }

    private static byte[]? DecodeHex(string value)
    {
        // Empty and odd-length strings are refused before Convert.FromHexString sees them.
        if (value.Length == 0 || value.Length % 2 != 0)
        {
            return null;
        }

        try
        {
            return Convert.FromHexString(value);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static byte[]? DecodeBase64Url(string value)
    {
        // Only the base64url alphabet passes. Convert.FromBase64String alone would also accept
        // '+', '/', '=' and whitespace.
        foreach (var character in value)
        {
            var valid = character is (>= 'A' and <= 'Z')
                or (>= 'a' and <= 'z')
                or (>= '0' and <= '9')
                or '-' or '_';
            if (!valid)
            {
                return null;
            }
        }

        var padded = value.Replace('-', '+').Replace('_', '/');
        // Restores the padding that base64url drops. For example, 6 characters is length 6 % 4 =
        // 2, so "==" is added, giving 8 characters that decode to 4 bytes.
        switch (padded.Length % 4)
        {
            case 2: padded += "=="; break;
            case 3: padded += "="; break;
            case 0: break;
            default: return null; // one leftover character carries six bits and no byte
        }

        try
        {
            return Convert.FromBase64String(padded);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
