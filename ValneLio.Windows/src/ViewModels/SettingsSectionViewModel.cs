using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ValneLio.Core.Models;
using ValneLio.Core.Orchestration;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.ViewModels;

/// <summary>
/// One section of Settings: the last persist failure for the error banner, and a way to drop subscriptions.
/// </summary>
public abstract class SettingsSectionViewModel : ObservableObject, IDisposable
{
    /// <summary>The message shown when a change fails for an unexpected reason.</summary>
    public const string GenericSaveFailed = "ValneLio couldn’t save that change. Try again.";

    private readonly ILogSink? _log;
    private string? _errorText;
    private bool _disposed;

    /// <summary>The sink to read and write through, and the shared log.</summary>
    protected SettingsSectionViewModel(ISettingsSink sink, ILogSink? log)
    {
        Sink = sink ?? throw new ArgumentNullException(nameof(sink));
        _log = log;
        // Every section rebuilds when the sink changes. Dispose removes this handler.
        Sink.Changed += OnSinkChanged;
    }

    /// <summary>What moves.</summary>
    protected ISettingsSink Sink { get; }

    /// <summary>What is shown, as it stands.</summary>
    protected AppSettings Settings => Sink.Current;

    /// <summary>The last refusal, shown under the header until a change persists.</summary>
    public string? ErrorText
    {
        get => _errorText;
        protected set => SetProperty(ref _errorText, value);
    }

    /// <summary>Whether there is an error text, so the banner shows and hides as one unit.</summary>
    public bool HasError => _errorText is not null;

    /// <summary>
    /// Whether the last <see cref="ApplyAsync"/> that reached the sink persisted.
    /// </summary>
    public event Action<bool>? Applied;

    /// <summary>
    /// Applies a change: sameness persists nothing, and a refusal becomes the error text.
    /// </summary>
    protected async Task<bool> ApplyAsync(Func<AppSettings, AppSettings> change)
    {
        if (_disposed)
        {
            return false;
        }

        // The change is computed once, from the value as it stands.
        var proposed = change(Settings);
        // An unchanged value writes nothing and reports success, leaving any error text as it is
        // and raising no Applied.
        if (proposed == Settings)
        {
            RaiseAll();
            return true;
        }

        bool applied;
        try
        {
            await Sink.ApplyAsync(proposed);
            // Only a persisted change clears the banner.
            ErrorText = null;
            applied = true;
        }
        catch (SettingsUpdateException ex)
        {
            // Update and validation refusals show their own message as is.
            ErrorText = ex.Message;
            applied = false;
        }
        catch (SettingsValidationException ex)
        {
            ErrorText = ex.Message;
            applied = false;
        }
        catch (Exception ex)
        {
            _log?.Log(LogCategory.Settings, LogLevel.Warning,
                "Settings change failed; errorType=" + ex.GetType().Name);
            // Unexpected failures log only their type and show the generic text.
            ErrorText = GenericSaveFailed;
            applied = false;
        }

        RaiseAll();
        // Applied fires only for attempts that reached the sink.
        Applied?.Invoke(applied);
        return applied;
    }

    /// <summary>Every bound property may depend on a setting, so all of them are announced.</summary>
    protected void RaiseAll()
    {
        if (_disposed)
        {
            return;
        }

        OnPropertyChanged(string.Empty);
    }

    /// <summary>Announces <see cref="HasError"/> along with <see cref="ErrorText"/>.</summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName == nameof(ErrorText))
        {
            // HasError is derived from ErrorText, so it is announced with it.
            base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(HasError)));
        }
    }

    /// <summary>
    /// Every section renders from <see cref="ISettingsSink.Current"/>, so every change rebuilds from there.
    /// </summary>
    private void OnSinkChanged() => RaiseAll();

    /// <summary>Drops the subscriptions.</summary>
    public virtual void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // After dispose, sink changes no longer reach this section.
        Sink.Changed -= OnSinkChanged;
    }
}
