/*
 * Holds the user's preferences as an immutable record whose init-only properties carry their
 * defaults, and maps result kinds to prompt labels. Changes are made through with-expressions that
 * return new copies. Normalized clamps timing and overlay values to fixed ranges and forces
 * several options to set values. Validated runs Normalized first and then, only in hotkey
 * activation mode, passes the hotkey's display text through HotKey.Parse.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValneLio.Core.Models;

public static class ResultKindExtensions
{
    /// <summary>
    /// McAnswer and McPicture share one label; every kind not listed here, including new ones,
    /// falls through to "Result".
    /// </summary>
    public static string PromptLabel(this ResultKind kind) => kind switch
    {
        ResultKind.McAnswer or ResultKind.McPicture => "Multiple Choice",
        ResultKind.Leetcode => "LeetCode",
        _ => "Result",
    };
}

/// <summary>
/// One object of user-facing preferences.
/// </summary>
public sealed record AppSettings
{
    public bool Configured { get; init; }
    public bool Paused { get; init; }
    public ActivationMode ActivationMode { get; init; }
    public ScreenCorner Corner { get; init; } = ScreenCorner.BottomRight;
    public HotKey HotKey { get; init; } = HotKey.Default;
    public Preset Preset { get; init; } = Preset.Leetcode;

    // Integrations
    public bool LaunchAtLogin { get; init; } = true;
    public bool ShowInMenuBar { get; init; } = true;
    public bool UseDarkAppearance { get; init; } = true;
    public bool ShowProcessingOverlay { get; init; }

    public double CornerSize { get; init; } = 6d;

    /// <summary>
    /// Normalized clamps this to 0–2, so a stored 3.5 becomes 2.
    /// </summary>
    public double DwellSeconds { get; init; } = 0.4;

    public double PollSeconds { get; init; } = 0.1;

    public double RequestTimeoutSeconds { get; init; } = 20d;

    // On-screen overlay
    public DeliveryMode DeliveryMode { get; init; }
    public OverlayPosition OverlayPosition { get; init; } = OverlayPosition.BottomRight;

    /// <summary>
    /// Normalized clamps this to 1–20, so a stored 0.5 becomes 1.
    /// </summary>
    public double ResultSeconds { get; init; } = 6d;
    public bool KeepUntilDismissed { get; init; } = false;
    public bool ExtendOnHover { get; init; } = true;
    public OverlayBackgroundStyle OverlayBackground { get; init; }
    public double BackgroundOpacity { get; init; } = 90d;
    public OverlayTextColor OverlayTextColor { get; init; }
    public OverlayTextSize OverlayTextSize { get; init; } = OverlayTextSize.Medium;
    public double OverlayTextScale { get; init; } = 100d;
    public bool DismissWithEscape { get; init; } = true;
    public bool SoundWhenReady { get; init; }
    public bool IncludePromptWhenCopying { get; init; }
    public bool NotifyOnCopy { get; init; }
    public bool StreamText { get; init; }
    public AnalysisMode AnalysisMode { get; init; } = AnalysisMode.HyperAccurate;
    /// <summary>
    /// Stored as a raw JSON element, so its contents are kept without a fixed shape in this record.
    /// </summary>
    public JsonElement? Live { get; init; }
    public OutputTarget OutputTarget { get; init; }
    public bool CompanionFallbackToScreen { get; init; } = true;
    public bool OverlayClickThrough { get; init; } = true;

    /// <summary>
    /// Excluded from JSON because it is derived: true for every delivery mode except Overlay.
    /// </summary>
    [JsonIgnore]
    public bool CopiesToClipboard => this.DeliveryMode != DeliveryMode.Overlay;

    /// <summary>
    /// Turning copying on always selects Both, so a former Clipboard mode is not restored.
    /// </summary>
    public AppSettings WithCopiesToClipboard(bool on) =>
        this with { DeliveryMode = on ? DeliveryMode.Both : DeliveryMode.Overlay };

    /// <summary>
    /// Clamps timing and overlay values back to their valid ranges and resets
    /// the values that no longer have a control.
    /// </summary>
    public AppSettings Normalized() => this with
    {
        DwellSeconds = Math.Clamp(this.DwellSeconds, 0, 2),
        ResultSeconds = Math.Clamp(this.ResultSeconds, 1, 20),
        BackgroundOpacity = Math.Clamp(this.BackgroundOpacity, 0, 100),
        OverlayTextScale = OverlayTextScaling.Clamped(this.OverlayTextScale),
        StreamText = false,
        AnalysisMode = AnalysisMode.HyperAccurate,
        DeliveryMode = this.DeliveryMode == DeliveryMode.Clipboard ? DeliveryMode.Both : this.DeliveryMode, // legacy Clipboard migrates to Both
        SoundWhenReady = false,
        IncludePromptWhenCopying = false,
        NotifyOnCopy = false,
        ExtendOnHover = true,
    };

    public AppSettings Validated()
    {
        var normalized = this.Normalized();
        // The parsed hotkey is discarded; the call runs only for its effect on the display text.
        if (normalized.ActivationMode == ActivationMode.Hotkey) HotKey.Parse(normalized.HotKey.DisplayValue);
        return normalized;
    }

    /// <summary>
    /// One shared instance; because the record is immutable, callers cannot change it and get new
    /// copies through with-expressions.
    /// </summary>
    public static AppSettings Defaults { get; } = new();
}
