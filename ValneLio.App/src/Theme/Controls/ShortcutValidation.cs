using ValneLio.Core.Models;

namespace ValneLio.App.Theme.Controls;

/// <summary>
/// A typed shortcut checked: the parsed combination, or the error that rejected it; and a warning
/// that applies to an accepted combination.
/// </summary>
public sealed record ShortcutValidation(HotKey? HotKey, string? Error, string? Warning);
