using System.Runtime.CompilerServices;
using ValneLio.Core.Models;
using ValneLio.Live.Session;
using ValneLio.Windows.Startup;

namespace ValneLio.Windows.ViewModels;

/// <summary>
/// The Last result card as the screen shows it.
/// </summary>
/// <param name="Text">The body: the pasted code, still in its own type.</param>
/// <param name="Eyebrow">The type badge beside the Last result label.</param>
/// <param name="Age">How long ago the result landed, or "just now".</param>
public sealed record LastResultCard(
    string Text,
    string Eyebrow,
    string Age );
