using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ValneLio.Core.Models;
using ValneLio.Core.Orchestration;

namespace ValneLio.Windows.ViewModels;

/// <summary>
/// Where Settings reads and writes: <see cref="ModelSettingsSink"/> over the running model,
/// and a draft of the persisted value for the designer composition.
/// </summary>
public interface ISettingsSink
{
    /// <summary>What is shown, as it stands.</summary>
    AppSettings Current { get; }

    /// <summary>Moves to the proposed value through one seam, so sections never write a field.</summary>
    Task ApplyAsync(AppSettings proposed);

    /// <summary>Fires after <see cref="Current"/> has been replaced.</summary>
    event Action? Changed;
}

/// <summary>
/// The running model as the settings sink, forwarding <see cref="AppModel.Settings"/> changes.
/// </summary>
public sealed class ModelSettingsSink : ISettingsSink, IDisposable
{
    private readonly AppModel _model;

    /// <summary>The running model to move.</summary>
    public ModelSettingsSink(AppModel model)
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));
        // Dispose removes this handler.
        _model.PropertyChanged += OnModelChanged;
    }

    /// <inheritdoc />
    public AppSettings Current => _model.Settings;

    /// <inheritdoc />
    public Task ApplyAsync(AppSettings proposed) => _model.UpdateSettingsAsync(proposed);

    /// <inheritdoc />
    public event Action? Changed;

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty name means every property changed, so the settings may have changed too.
        if (e.PropertyName is "Settings" or null or "")
        {
            Changed?.Invoke();
        }
    }

    /// <summary>Drops the subscription.</summary>
    public void Dispose() => _model.PropertyChanged -= OnModelChanged;
}

/// <summary>
/// The designer composition's settings sink: edits land on a draft of the persisted value, so
/// the screens are reachable without a running model. Never what the product ships.
/// </summary>
public sealed class DraftSettingsSink : ISettingsSink
{
    /// <inheritdoc />
    public AppSettings Current { get; private set; }

    /// <inheritdoc />
    public Task ApplyAsync(AppSettings proposed)
    {
        ArgumentNullException.ThrowIfNull(proposed);
        // Current holds the validated form, not necessarily the value proposed.
        Current = proposed.Validated();
        // Changed fires only after Current has been replaced, as the interface promises.
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public event Action? Changed;
}
