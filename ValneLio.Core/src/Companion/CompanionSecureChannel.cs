/*
 * Wraps two ChaCha20-Poly1305 instances, one per direction and picked from the session keys by
 * role, into an ordered record layer. Seal writes the next send counter into the frame header,
 * encrypts into the rest of the frame and advances the counter only after encryption succeeds.
 * Open checks the length and the counter before decrypting and advances the receive counter only
 * once the tag verifies. Both directions use the same static nonce and associated-data builders,
 * so a frame sealed in one role is opened by a channel built with the other role over the same
 * keys. The envelope methods add JSON encoding on top of Seal and Open.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace ValneLio.Core.Companion
{
    /// <summary>
    /// Post-handshake record layer: each frame starts with a monotone per-direction counter,
    /// which also fills the last eight bytes of the 96-bit nonce, and the sender's direction
    /// label followed by the big-endian counter is the associated data. Frames must be
    /// handled strictly in order; any violation is fatal.
    ///
    /// Not thread-safe: callers serialize Seal and Open.
    /// </summary>
    public sealed class CompanionSecureChannel : IDisposable
    {
        /// <summary>
        /// The eight-byte counter prefix is also the width of the nonce tail that Nonce fills.
        /// </summary>
        private const int CounterLength = sizeof(ulong);
        /// <summary>
        /// The Poly1305 tag sits in the last 16 bytes of every frame.
        /// </summary>
        private const int TagLength = 16;

        /// <summary>
        /// The constructor swaps the two direction keys by role, so each side's send key is the
        /// peer's receive key.
        /// </summary>
        private readonly ChaCha20Poly1305 _send;
        private readonly ChaCha20Poly1305 _receive;
        private readonly byte[] _sendLabel;
        private readonly byte[] _receiveLabel;

        public CompanionSecureChannel(CompanionSessionKeys keys, CompanionChannelRole role)
            : this(keys, role, 0, 0)
        {
        }

        /// <summary>
        /// Lets a channel resume at given counters, while the public constructor starts both at
        /// zero; resuming at a counter already used with these keys would repeat a nonce.
        /// </summary>
        internal CompanionSecureChannel(
            CompanionSessionKeys keys,
            CompanionChannelRole role,
            ulong nextSendCounter,
            ulong nextReceiveCounter)
        {
            if (!IsSupported)
                throw new PlatformNotSupportedException("ChaCha20-Poly1305 is not available on this system.");
            Role = role;
            NextSendCounter = nextSendCounter;
            NextReceiveCounter = nextReceiveCounter;
            // Only Initiator sends with ClientToServer and the c2s label; any other role value
            // takes the responder side.
            bool initiator = role == CompanionChannelRole.Initiator;
            _send = new ChaCha20Poly1305(initiator ? keys.ClientToServer : keys.ServerToClient);
            _receive = new ChaCha20Poly1305(initiator ? keys.ServerToClient : keys.ClientToServer);
            _sendLabel = initiator ? C2sLabel : S2cLabel;
            _receiveLabel = initiator ? S2cLabel : C2sLabel;
        }

        public static bool IsSupported => ChaCha20Poly1305.IsSupported;

        public CompanionChannelRole Role { get; }

        public ulong NextSendCounter { get; private set; }

        public ulong NextReceiveCounter { get; private set; }

        public byte[] Seal(ReadOnlySpan<byte> plaintext)
        {
            ulong counter = NextSendCounter;
            // ulong.MaxValue is never sent, so the last usable counter is MaxValue - 1 and the
            // increment below cannot wrap.
            if (counter == ulong.MaxValue)
                throw new CompanionChannelException(CompanionChannelError.CounterExhausted, 0, 0, 0);
            // A 100-byte plaintext gives 8 + 100 + 16 = 124 bytes, and the whole frame must fit in
            // 262144 bytes.
            int length = CounterLength + plaintext.Length + TagLength;
            if (length > 262144)
                throw new CompanionChannelException(CompanionChannelError.FrameTooLarge, 0, 0, length);
            var frame = new byte[length];
            // Layout is the counter in big-endian order, then ciphertext as long as the plaintext,
            // then the tag; the literal 8 below equals CounterLength.
            BinaryPrimitives.WriteUInt64BigEndian(frame, counter);
            try
            {
                _send.Encrypt(Nonce(counter), plaintext, frame.AsSpan(8, plaintext.Length),
                    frame.AsSpan(8 + plaintext.Length), Aad(_sendLabel, counter));
            }
            catch (CryptographicException)
            {
                throw new CompanionChannelException(CompanionChannelError.SealFailed, 0, 0, 0);
            }
            // The counter moves only after a successful encryption, so a failed Seal leaves it
            // unchanged.
            NextSendCounter = counter + 1;
            return frame;
        }

        public byte[] Open(ReadOnlySpan<byte> sealedFrame)
        {
            // The shortest valid frame is 24 bytes, a counter and a tag around an empty
            // ciphertext.
            if (sealedFrame.Length < CounterLength + TagLength)
                throw new CompanionChannelException(CompanionChannelError.Truncated, 0, 0, 0);
            ulong counter = BinaryPrimitives.ReadUInt64BigEndian(sealedFrame);
            if (counter == ulong.MaxValue)
                throw new CompanionChannelException(CompanionChannelError.CounterExhausted, 0, 0, 0);
            // Duplicate, skipped or reordered frames are rejected before any decryption, and the
            // exception carries the expected and received counters.
            if (counter != NextReceiveCounter)
                throw new CompanionChannelException(CompanionChannelError.UnexpectedCounter,
                    NextReceiveCounter, counter, 0);
            // For a 124-byte frame the ciphertext is bytes 8 through 115, 100 bytes.
            ReadOnlySpan<byte> ciphertext = sealedFrame[CounterLength..^TagLength];
            var plaintext = new byte[ciphertext.Length];
            try
            {
                // The receive label equals the peer's send label, so a frame reflected back to its
                // own sender fails authentication.
                _receive.Decrypt(Nonce(counter), ciphertext, sealedFrame[^TagLength..], plaintext,
                    Aad(_receiveLabel, counter));
            }
            catch (CryptographicException)
            {
                // NextReceiveCounter is left alone, so the same counter is still expected next.
                throw new CompanionChannelException(CompanionChannelError.AuthenticationFailed, 0, 0, 0);
            }
            NextReceiveCounter = counter + 1;
            return plaintext;
        }

        /// <summary>Seals an envelope's encoded bytes into one frame.</summary>
        public byte[] Seal(CompanionEnvelope envelope) => Seal(envelope.Encode());

        /// <summary>Opens a frame and decodes its payload as an envelope.</summary>
        public CompanionEnvelope OpenEnvelope(ReadOnlySpan<byte> sealedFrame)
            => CompanionEnvelope.Decode(Open(sealedFrame));

        /// <summary>Opens a frame and decodes it when its type is one this build knows.
        /// Authenticated frames with an unknown type return null; malformed bytes and known
        /// types still throw.</summary>
        public CompanionEnvelope OpenEnvelopeIfKnown(ReadOnlySpan<byte> sealedFrame)
        {
            // Counter and tag errors propagate from Open, and the receive counter has already
            // advanced even if decoding later fails.
            byte[] payload = Open(sealedFrame);
            try
            {
                return CompanionEnvelope.Decode(payload);
            }
            catch (CompanionJsonException)
            {
                // The payload is parsed again as plain JSON to tell an unknown type from malformed
                // bytes; a parse failure leaves root null.
                CompanionJsonValue? root = null;
                try
                {
                    root = CompanionJson.Parse(payload);
                }
                catch (CompanionJsonException)
                {
                }
                // For example {"type":"future_kind"} returns null, while a missing or non-string
                // type, or a known type with bad fields, falls through.
                if (root is { Kind: CompanionJsonKind.Object }
                    && root.AsObject.TryGetValue("type", out CompanionJsonValue value)
                    && value.Kind == CompanionJsonKind.String
                    && !CompanionMessageTypes.TryParse(value.AsString, out _))
                {
                    return null;
                }
                // Rethrows the original decode exception, not one from the second parse.
                throw;
            }
        }

        public void Dispose()
        {
            _send.Dispose();
            _receive.Dispose();
        }

        /// <summary>
        /// Shows only the role and the counters, never key material.
        /// </summary>
        public override string ToString()
            => $"CompanionSecureChannel {{ Role = {Role}, NextSendCounter = {NextSendCounter}, NextReceiveCounter = {NextReceiveCounter} }}";

        private static byte[] Nonce(ulong counter)
        {
            // For counter 1 the nonce is eleven zero bytes followed by 01; the first four bytes
            // are always zero.
            var nonce = new byte[12];
            BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), counter);
            return nonce;
        }

        private static byte[] Aad(byte[] label, ulong counter)
        {
            var aad = new byte[label.Length + CounterLength];
            label.CopyTo(aad, 0);
            BinaryPrimitives.WriteUInt64BigEndian(aad.AsSpan(label.Length), counter);
            return aad;
        }

        /// <summary>
        /// The two labels differ only in their direction suffix.
        /// </summary>
        private static readonly byte[] C2sLabel = Encoding.UTF8.GetBytes("valnelio-companion v1 c2s");
        private static readonly byte[] S2cLabel = Encoding.UTF8.GetBytes("valnelio-companion v1 s2c");
    }
}
