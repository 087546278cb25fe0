// Stand-in for NetSparkleUpdater.SignatureVerifiers.Ed25519Checker (the package is not served
// here): Ed25519 signatures (base64, 64 bytes) over the raw bytes of a file or the UTF-8 bytes of
// a string, checked against a base64 32-byte public key with BouncyCastle.
using System.Text;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace NetSparkleUpdater.SignatureVerifiers;

public sealed class Ed25519Checker : ISignatureVerifier
{
    private readonly Ed25519PublicKeyParameters? _key;

    /// <summary>The one mode there is here checks every file and string it is given.</summary>
    public Ed25519Checker(SecurityMode mode, string? publicKey) => _key = Decode(publicKey);

    /// <summary>True when the public key decoded to 32 bytes.</summary>
    public bool HasValidKeyInformation() => _key is not null;

    private ValidationResult VerifySignature(string signature, byte[] dataToVerify)
    {
        if (_key is null || string.IsNullOrWhiteSpace(signature))
        {
            return ValidationResult.Invalid;
        }
        byte[] raw;
        try
        {
            raw = Convert.FromBase64String(signature.Trim());
        }
        catch (FormatException)
        {
            return ValidationResult.Invalid;
        }
        var signer = new Ed25519Signer();
        signer.Init(false, _key);
        signer.BlockUpdate(dataToVerify, 0, dataToVerify.Length);
        return raw.Length == Ed25519PrivateKeyParameters.SignatureSize && signer.VerifySignature(raw)
            ? ValidationResult.Valid
            : ValidationResult.Invalid;
    }

    public ValidationResult VerifySignatureOfFile(string signature, string binaryPath) =>
        VerifySignature(signature, File.ReadAllBytes(binaryPath));

    public ValidationResult VerifySignatureOfString(string signature, string data) =>
        VerifySignature(signature, Encoding.UTF8.GetBytes(data));

    private static Ed25519PublicKeyParameters? Decode(string? publicKey)
    {
        if (string.IsNullOrWhiteSpace(publicKey))
        {
            return null;
        }
        try
        {
            var bytes = Convert.FromBase64String(publicKey.Trim());
            return bytes.Length == Ed25519PublicKeyParameters.KeySize ? new Ed25519PublicKeyParameters(bytes) : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
