using ValneLio.Core.Platform;

namespace ValneLio.Core.Testing.Fakes;

/// <summary>
/// Hand-rolled <see cref="IAccessibilitySettings"/> with mutable OS-style flags, so tests can
/// script changes mid-run.
/// </summary>
public sealed class FakeAccessibilitySettings : IAccessibilitySettings
{
    /// <summary>
    /// Both flags start false; tests may flip them at any point in a run.
    /// </summary>
    public bool ReduceMotion { get; set; }

    public bool ReduceTransparency { get; set; }
}
