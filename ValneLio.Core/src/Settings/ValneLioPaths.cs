using ValneLio.Core.Overlay;

namespace ValneLio.Core.Settings;

/// <summary>
/// Per-platform data directory. <c>ValneLio.Core</c> can use
/// <c>System.OperatingSystem</c> / <c>SpecialFolder</c> (BCL, not UI). Only this
/// class owns the policy — no other code hard-codes a path.
/// </summary>
public static class ValneLioPaths
{
    /// <summary>
    /// Computed once, when the class is first used; later changes to the user profile or
    /// environment are not picked up.
    /// </summary>
    public static string DataRoot { get; } = ComputeDataRoot();

    /// <summary>
    /// Every file and directory here sits under DataRoot, so deleting that root removes them all.
    /// </summary>
    public static string SettingsFile => Path.Combine(DataRoot, "settings.v1.json");

    public static string LegalFile => Path.Combine(DataRoot, "legal-acceptance.v1.json");

    public static string LogsDirectory => Path.Combine(DataRoot, "logs");

    /// <summary>The public stepping hint (constitution §6.4) — separate from the
    /// credential-bearing settings file.</summary>
    public const string OverlayHintsFileName = "overlay-hints.v1.json";

    public static string OverlayHintsFile =>
        Path.Combine(DataRoot, OverlayHintsFileName);

    /// <summary>The remembered card position (overlay-card-position.contract.md) — separate
    /// from the credential-bearing settings file (constitution §6.4).</summary>
    public const string OverlayCardPositionFileName = "overlay-card-position.v1.json";

    /// <summary>First-party announcement ledger — public state, never the
    /// settings/credential file.</summary>
    public const string NoticeLedgerFileName = "notices.v1.json";

    /// <summary>Persisted copy of the most recently accepted <c>maintenance-announcements.v1</c>
    /// document, separate from the credential-bearing settings file.</summary>
    public const string MaintenanceAnnouncementsFileName = "maintenance-announcements.v1.json";

    private static string ComputeDataRoot()
    {
        // Windows uses the per-user local, non-roaming app data folder; every other platform uses
        // a dot-folder in the home directory.
        if (OperatingSystem.IsWindows())
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ValneLio");
        }

        // Other platforms keep their data under ~/.valnelio-dev.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".valnelio-dev");
    }
}
