using System;
using System.Security.Cryptography;

namespace ValneLio.Core.Companion
{
    /// <summary>A 32-byte X25519 private key plus its public key.</summary>
    public sealed class X25519KeyPair
    {
        public X25519KeyPair(byte[] privateKey, byte[] publicKey)
        {
            // The arrays are stored by reference, so Clear also zeroes the caller's private key
            // array.
            if (privateKey.Length != X25519.KeyLength || publicKey.Length != X25519.KeyLength)
                throw new ArgumentException("X25519 keys are 32 bytes.");
            PrivateKey = privateKey;
            PublicKey = publicKey;
        }

        public byte[] PrivateKey { get; }

        public byte[] PublicKey { get; }

        /// <summary>Zero the scalar once its shared secret has been extracted.</summary>
        public void Clear() => CryptographicOperations.ZeroMemory(PrivateKey);

        /// <summary>
        /// Keeps key material out of logs and debugger displays.
        /// </summary>
        public override string ToString() => "X25519KeyPair(<redacted>)";
    }

    /// <summary>
    /// X25519 key agreement with a contributory-behavior check: an all-zero secret is rejected
    /// rather than returned.
    /// </summary>
    public static class X25519
    {
        public const int KeyLength = 32;

        public static byte[] AgreeChecked(IX25519 x25519, ReadOnlySpan<byte> privateKey, ReadOnlySpan<byte> peerPublicKey)
        {
            if (privateKey.Length != KeyLength || peerPublicKey.Length != KeyLength)
                throw new CryptographicException("X25519 keys are 32 bytes.");
            // The lengths are checked on both sides of the call because the IX25519 implementation
            // is injected.
            byte[] secret = x25519.Agree(privateKey, peerPublicKey);
            if (secret.Length != KeyLength)
                throw new CryptographicException("X25519 produced a secret of the wrong length.");
            // OR-accumulates every byte with no early exit. An all-zero result comes from a
            // low-order peer point and does not depend on the private key.
            bool nonzero = false;
            foreach (byte b in secret)
                nonzero |= b != 0;
            if (!nonzero)
                throw new CryptographicException("X25519 produced an all-zero secret.");
            return secret;
        }
    }
}
