using System;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;

namespace ValneLio.Core.Companion
{
    /// <summary>
    /// Opaque Crockford-base32 correlation identity: 48 bits of millisecond timestamp, 80 bits
    /// of randomness. The timestamp is recoverable from the identifier alone; a derived
    /// identifier places the timestamp first and fills the remainder with the first ten bytes
    /// of SHA-256 of the caller's key.
    /// </summary>
    public sealed class CompanionTriggerId
        : IEquatable<CompanionTriggerId>,
          IComparable<CompanionTriggerId>,
          ICompanionJsonCodable<CompanionTriggerId>
    {
        /// <summary>
        /// 26 characters x 5 bits = 130 bits, which is 128 data bits plus two leading padding bits.
        /// </summary>
        private const int Length = 26;
        /// <summary>
        /// 2^48 - 1 = 281474976710655 ms, the largest timestamp the 48-bit prefix can hold.
        /// </summary>
        private const ulong MaxTimestamp = (1UL << 48) - 1;
        /// <summary>
        /// Ascending ASCII order, without I, L, O and U. The lookup is ordinal, so lowercase is
        /// rejected rather than folded.
        /// </summary>
        private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        private CompanionTriggerId(string rawValue)
        {
            RawValue = rawValue;
        }

        /// <summary>Canonical uppercase 26-character form.</summary>
        public string RawValue { get; }

        public static bool TryParse(string? rawValue, [NotNullWhen(true)] out CompanionTriggerId? id)
        {
            id = null;
            if (rawValue == null || rawValue.Length != Length)
                return false;
            foreach (char c in rawValue)
                if (Value(c) < 0)
                    return false;
            // 130 bits would leave the top character two bits of padding; a canonical ULID
            // never sets them.
            if (Value(rawValue[0]) > 7)
                return false;
            // Only uppercase alphabet characters get here, so the stored string is already the
            // canonical form.
            id = new CompanionTriggerId(rawValue);
            return true;
        }

        /// <summary>
        /// Returns null rather than throwing when the value is not canonical.
        /// </summary>
        public static CompanionTriggerId? Parse(string rawValue) => TryParse(rawValue, out var id) ? id : null;

        public static CompanionTriggerId Make(DateTimeOffset? now = null)
        {
            var bytes = new byte[16];
            // Bytes 0-5 hold the timestamp and bytes 6-15 hold 80 random bits.
            WriteTimestamp(bytes, Millis(now ?? DateTimeOffset.UtcNow));
            RandomNumberGenerator.Fill(bytes.AsSpan(6));
            return new CompanionTriggerId(Encode(bytes));
        }

        /// <summary>A well-formed ULID passes through unchanged; any other key yields
        /// timestamp + SHA-256 prefix, which is stable but not replay-protected.</summary>
        public static CompanionTriggerId Derived(string key, DateTimeOffset timestamp)
        {
            // A key that already parses is returned as is, and the timestamp argument is ignored.
            if (TryParse(key, out CompanionTriggerId? existing))
                return existing;
            var bytes = new byte[16];
            WriteTimestamp(bytes, Millis(timestamp));
            // The same key and the same millisecond always produce the same identifier.
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            hash.AsSpan(0, 10).CopyTo(bytes.AsSpan(6));
            return new CompanionTriggerId(Encode(bytes));
        }

        /// <summary>Millisecond timestamp recovered from the 48-bit prefix.</summary>
        public long TimestampMilliseconds
        {
            get
            {
                ulong value = 0;
                // The first ten characters carry 50 bits. TryParse keeps the top two bits zero, so
                // the result is exactly the 48-bit timestamp.
                for (int i = 0; i < 10; i++)
                    value = (value << 5) | (uint)Value(RawValue[i]);
                return (long)value;
            }
        }

        public DateTimeOffset Timestamp
        {
            get
            {
                // 2^48 - 1 ms is past DateTimeOffset.MaxValue (253402300799999 ms), so larger
                // values clamp instead of throwing.
                long ceiling = DateTimeOffset.MaxValue.ToUnixTimeMilliseconds();
                long milliseconds = TimestampMilliseconds;
                return milliseconds <= ceiling
                    ? DateTimeOffset.FromUnixTimeMilliseconds(milliseconds)
                    : DateTimeOffset.MaxValue;
            }
        }

        public override string ToString() => RawValue;

        public bool Equals(CompanionTriggerId other)
            => other is not null && string.Equals(RawValue, other.RawValue, StringComparison.Ordinal);

        public override bool Equals(object obj) => Equals(obj as CompanionTriggerId);

        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(RawValue);

        /// <summary>
        /// Fixed length and an ascending alphabet make ordinal order the same as timestamp order.
        /// Identifiers from the same millisecond are then ordered by their random part.
        /// </summary>
        public int CompareTo(CompanionTriggerId other)
            => other is null ? 1 : string.CompareOrdinal(RawValue, other.RawValue);

        public static bool operator ==(CompanionTriggerId a, CompanionTriggerId b)
            => a is null ? b is null : a.Equals(b);

        public static bool operator !=(CompanionTriggerId a, CompanionTriggerId b) => !(a == b);

        /// <summary>A ULID travels as a single JSON string.</summary>
        public CompanionJsonValue ToJsonValue() => CompanionJsonValue.FromString(RawValue);

        /// <summary>
        /// Only a JSON string holding a canonical value is accepted; anything else throws
        /// CompanionJsonException.
        /// </summary>
        public static CompanionTriggerId FromJsonValue(CompanionJsonValue value)
            => value.Kind == CompanionJsonKind.String && TryParse(value.AsString, out var id)
                ? id
                : throw new CompanionJsonException("Not a canonical ULID.");

        private static ulong Millis(DateTimeOffset time)
        {
            // Times at or before the epoch become 0, and times past 48 bits clamp to MaxTimestamp.
            long since = time.UtcTicks - DateTimeOffset.UnixEpoch.UtcTicks;
            if (since <= 0)
                return 0;
            // Integer division truncates: 1.9 ms after the epoch gives 1.
            return Math.Min((ulong)(since / TimeSpan.TicksPerMillisecond), MaxTimestamp);
        }

        private static void WriteTimestamp(byte[] bytes, ulong timestamp)
        {
            // Big-endian: byte 0 takes timestamp bits 40-47 and byte 5 takes bits 0-7.
            for (int i = 0; i < 6; i++)
                bytes[i] = (byte)(timestamp >> (8 * (5 - i)));
        }

        private static int Value(char c) => Alphabet.IndexOf(c, StringComparison.Ordinal);

        /// <summary>Crockford base32: the 128-bit big-endian value, preceded by two zero
        /// padding bits, gives five bits to each of the 26 characters.</summary>
        private static string Encode(byte[] bytes)
        {
            var chars = new char[Length];
            for (int i = 0; i < Length; i++)
            {
                int value = 0;
                for (int j = i * 5; j < i * 5 + 5; j++)
                {
                    // Output bit j maps to data bit j - 2. Character 0 is two padding zeros plus
                    // data bits 0-2, and character 1 is data bits 3-7.
                    int bitIndex = j - 2;
                    bool bit = bitIndex >= 0 && ((bytes[bitIndex / 8] >> (7 - bitIndex % 8)) & 1) == 1;
                    value = (value << 1) | (bit ? 1 : 0);
                }
                chars[i] = Alphabet[value];
            }
            return new string(chars);
        }
    }
}
