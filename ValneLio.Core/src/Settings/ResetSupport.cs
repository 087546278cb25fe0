using System.Runtime.ExceptionServices;
using ValneLio.Core.Platform;

namespace ValneLio.Core.Settings;

/// <summary>
/// Core-owned cleanup support for product reset features. UI services still own
/// user-facing result copy; these helpers own deterministic data/credential
/// cleanup so boundary behavior stays testable without UI dialogs.
/// </summary>
public static class ResetSupport
{
    /// <summary>Credential keys used by the current platform secret-store implementations.</summary>
    public static IReadOnlyList<string> CredentialKeys { get; } =
        ["session", "device", "companion-identity", "companion-phone"];

    /// <summary>
    /// Deletes only <paramref name="root"/>. Callers should choose a root only
    /// through <see cref="ValneLioPaths"/>; this method accepts the root
    /// explicitly so tests can exercise cleanup without touching real user data.
    /// </summary>
    public static void DeleteDataRoot(string root)
    {
        if (Directory.Exists(root))
        {
            // A missing root is a no-op, so repeating a reset succeeds; otherwise the whole tree
            // is removed.
            Directory.Delete(root, recursive: true);
        }
    }

    /// <summary>
    /// Best-effort credential deletion plus data-directory deletion. The secret
    /// store remains the source of truth for credentials because data files may
    /// move or evolve by platform. Every step is attempted; the first failure is
    /// rethrown once all steps have run.
    /// </summary>
    public static void ResetUserData(string root, ISecretStore secrets)
    {
        ArgumentNullException.ThrowIfNull(secrets);

        List<Exception> failures = [];
        try
        {
            secrets.Delete("session");
            secrets.Delete("device");
        }
        catch (Exception ex)
        {
            failures.Add(ex);
        }

        // Each companion key has its own try, so one failure does not stop the other deletion.
        foreach (var key in new[] { "companion-identity", "companion-phone" })
        {
            try
            {
                secrets.Delete(key);
            }
            catch (Exception ex)
            {
                failures.Add(ex);
            }
        }

        try
        {
            // The data directory is removed even when credential deletion has failed.
            DeleteDataRoot(root);
        }
        catch (Exception ex)
        {
            failures.Add(ex);
        }

        if (failures.Count > 0)
        {
            // Only the first failure surfaces, with its original stack trace kept; later failures
            // are discarded.
            ExceptionDispatchInfo.Capture(failures[0]).Throw();
        }
    }
}
