using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using ValneLio.Core.Platform;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Security.Credentials;

namespace ValneLio.Windows.Secrets;

/// <summary>
/// An <see cref="ISecretStore"/> backed by the Windows Credential Manager (<c>CredReadW</c> /
/// <c>CredWriteW</c> / <c>CredDeleteW</c>): secrets live in the OS credential store. Targets one generic credential
/// each, named <c>&lt;Prefix&gt;/&lt;key&gt;</c>. May be used from any thread.
/// </summary>
/// <remarks>
/// <para>
/// <b>Threading: unlike macOS Keychain, no per-item prompt.</b> <see cref="Read"/> is a plain
/// synchronous <c>CredReadW</c> call — it never displays UI, and never throws a timeout. A
/// credential that does not exist reads as <see langword="null"/>, same as on macOS.
/// </para>
/// <para>
/// <b>Credential blob size.</b> <c>CRED_TYPE_GENERIC</c> caps <c>CredentialBlobSize</c> at
/// <c>CRED_MAX_CREDENTIAL_BLOB_SIZE</c> — 2560 bytes (<see cref="MaxBlobBytes"/>).
/// </para>
/// <para>
/// <b>Encoding.</b> Windows cleartext credential blobs are UTF-16, so the token string is decoded
/// with <see cref="Encoding.Unicode"/>.
/// </para>
/// </remarks>
public sealed class CredentialManagerSecretStore : ISecretStore
{
    /// <summary><c>CRED_MAX_CREDENTIAL_BLOB_SIZE</c> — the hard per-credential size ceiling, in bytes.</summary>
    public const int MaxBlobBytes = 2560;
    private readonly string prefix;

    /// <summary>Namespaces every service's entries under its own prefix, exactly as the macOS store does.</summary>
    public CredentialManagerSecretStore(string prefix = "ValneLio") => this.prefix = prefix;

    /// <summary>
    /// A null or empty key throws before any OS call. Example: the key "token" targets
    /// "ValneLio/token" under the default prefix.
    /// </summary>
    private string Target(string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        return $"{prefix}/{key}";
    }

    public unsafe string? Read(string key)
    {
        CREDENTIALW* credential;

        if (!PInvoke.CredRead(Target(key), CRED_TYPE.CRED_TYPE_GENERIC, out credential))
        {
            // Fetched immediately after the failed call, before another call can overwrite the
            // thread's last error.
            var error = Marshal.GetLastWin32Error();
            // A missing credential reads as null, matching the store contract; any other failure
            // throws.
            if (error == (int)WIN32_ERROR.ERROR_NOT_FOUND)
            {
                return null;
            }

            throw new Win32Exception(error);
        }

        try
        {
            var blobSize = (int)credential->CredentialBlobSize;
            // An empty blob reads as an empty string, not null, so a stored empty value stays
            // distinct from a missing one.
            if (blobSize == 0 || credential->CredentialBlob == null)
            {
                return string.Empty;
            }

            // blobSize counts bytes. UTF-16 uses two bytes per char, so a 2560-byte blob decodes
            // to at most 1280 chars.
            return Encoding.Unicode.GetString(credential->CredentialBlob, blobSize);
        }
        finally
        {
            // `CREDENTIALW.CredentialBlob` points into memory allocated by CredRead itself;
            // `CredFree` releases it along with the whole credential structure.
            PInvoke.CredFree(credential);
        }
    }

    /// <summary>
    /// Creates or replaces the credential, persisted for this user on this machine. A value over
    /// <see cref="MaxBlobBytes"/> once encoded throws before any OS call.
    /// </summary>
    public unsafe void Write(string key, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var target = Target(key);
        var blob = Encoding.Unicode.GetBytes(value);
        if (blob.Length > MaxBlobBytes)
        {
            throw new ArgumentException($"The value is {blob.Length} bytes; a credential holds at most {MaxBlobBytes}.", nameof(value));
        }

        fixed (char* targetName = target)
        fixed (byte* data = blob)
        {
            var credential = new CREDENTIALW
            {
                Type = CRED_TYPE.CRED_TYPE_GENERIC,
                TargetName = targetName,
                CredentialBlobSize = (uint)blob.Length,
                CredentialBlob = data,
                Persist = CRED_PERSIST.CRED_PERSIST_LOCAL_MACHINE,
            };
            if (!PInvoke.CredWrite(in credential, 0))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
    }

    public void Delete(string key)
    {
        // Deleting a credential that does not exist is not an error, so repeated deletes are
        // harmless.
        if (PInvoke.CredDelete(Target(key), CRED_TYPE.CRED_TYPE_GENERIC))
        {
            return;
        }

        var error = Marshal.GetLastWin32Error();
        if (error != (int)WIN32_ERROR.ERROR_NOT_FOUND)
        {
            throw new Win32Exception(error);
        }
    }
}
