using System.Numerics;
using System.Security.Cryptography;
namespace ValneLio.Windows.Companion;

/// <summary>Byte-order and clamping conventions for X25519 keys and secrets exchanged with CNG.</summary>
internal sealed record CngX25519Layout(
    bool ReversePrivate,
    bool ReversePublic,
    bool ReverseSecret,
    bool ClampPrivate)
{
    /// <summary>
    /// Default layout: only the shared secret is byte-reversed, and the private key is clamped.
    /// </summary>
    public static readonly CngX25519Layout Default =
        new(ReversePrivate: false, ReversePublic: false, ReverseSecret: true, ClampPrivate: true);
}
