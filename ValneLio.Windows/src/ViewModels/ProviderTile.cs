using ValneLio.Core.Auth;

namespace ValneLio.Windows.ViewModels;

/// <summary>
/// A pickable provider tile. Disabled tiles stay visible but cannot be chosen.
/// </summary>
public sealed record ProviderTile(
    AuthProvider Provider,
    string Title,
    bool Enabled,
    string Label,
    string Hint);
