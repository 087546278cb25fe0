using ValneLio.Core.Models;
using ValneLio.Core.Overlay;

namespace ValneLio.Core.Settings;

/// <summary>Where AppSettings live (settings.v1.json in production).</summary>
public interface ISettingsStore
{
    AppSettings Load();
    void Save(AppSettings settings);
    void Reset();
}

/// <summary>The remembered position of the dragged answer card.</summary>
public interface IOverlayCardPositionStore
{
    OverlayCardAnchor? Anchor { get; }
    event Action? Changed;
    void Save(OverlayCardAnchor anchor);
    void Reset();
}

/// <summary>Whether the person has learned to step through a coding card, so the hint stops.</summary>
public interface IOverlayStepHintStore
{
    bool HasLearnedStepping { get; }
    void RecordLearnedStepping();
}

/// <summary>An input that can dismiss a confirmation card.</summary>
public enum ConfirmationInput
{
    None,
    Escape,
    ScrimClick,
    DefaultAction,
}

public enum ConfirmationAnswer
{
    None,
    Confirm,
    Cancel,
}

/// <summary>The areas of the General settings pane.</summary>
public enum GeneralArea
{
    Startup,
    Updates,
}
