using ValneLio.Core.Auth;

namespace ValneLio.Windows.ViewModels;

/// <summary>
/// One row of the Linked accounts list (LINKED / NOT LINKED).
/// </summary>
public sealed record LinkedAccountRow(
    AuthProvider Provider,
    string Title,
    bool IsLinked,
    bool CanLink,
    bool CanUnlink,
    bool IsWaiting,
    string? UnlinkHelp,
    /// <summary>True when this linked row is the only provider.</summary>
    bool IsOnlyLogin = false)
{
    /// <summary>
    /// IsOnlyLogin matters only when IsLinked; an unlinked row reads "Not linked" whatever
    /// IsOnlyLogin holds.
    /// </summary>
    public string Status => IsLinked ? (IsOnlyLogin ? "Your only login" : "Linked") : "Not linked";

    /// <summary>
    /// Same wording as Status, prefixed by Title; change both together.
    /// </summary>
    public string AccessibilityLabel
        => IsLinked
            ? (IsOnlyLogin ? $"{Title}, linked, your only login" : $"{Title}, linked")
            : $"{Title}, not linked";
}
