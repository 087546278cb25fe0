namespace ValneLio.Core.Auth;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Proof-key-for-code-exchange for the browser handoff: a fresh verifier per sign-in attempt, the S256
/// challenge sent to the authorize route, the verifier sent with the code redemption.
/// </summary>
public sealed record Pkce(string Verifier, string Challenge)
{
    public const string Method = "S256";

    public static Pkce Generate()
    {
        // 32 random bytes gives 43 base64url characters, comfortably inside the 43-128 range RFC 7636 allows.
        var bytes = RandomNumberGenerator.GetBytes(32);
        return FromVerifier(Base64Url(bytes));
    }

    /// <summary>Deterministic, for the unit test that pins the S256 transform.</summary>
    public static Pkce FromVerifier(string verifier)
    {
        // The verifier is base64url, so ASCII encodes it losslessly. The 32-byte hash yields a
        // 43-character challenge.
        var hash = SHA256.HashData(Encoding.ASCII.GetBytes(verifier));
        return new Pkce(verifier, Base64Url(hash));
    }

    /// <summary>Never prints the verifier or the challenge.</summary>
    public override string ToString() => $"Pkce {{ Method = {Method} }}";

    /// <summary>
    /// Unpadded base64url, the form both the verifier and the challenge use.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
