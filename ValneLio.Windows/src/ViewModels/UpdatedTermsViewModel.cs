/*
 * Shows the updated-terms prompt: the user must tick agreement before AgreeAndContinue records
 * acceptance on the AppModel, and the view closes only when that record succeeds. LegalCopy holds
 * the prompt's texts and opens the terms and privacy pages in the browser without waiting, logging
 * any failure. Quitting asks the view to close and then quits the app.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ValneLio.Core.Orchestration;
using ValneLio.Core.Platform;
using ValneLio.Core.Settings;

namespace ValneLio.Windows.ViewModels;

public static class LegalCopy
{
    public const string AgreementText =
        "I have read and agree to the Terms of use and the Privacy policy. I’ll use ValneLio only for preparation and practice, never in a real interview, exam or assessment where outside help isn’t allowed.";
    public const string TermsLinkText = "Terms of use";
    public const string PrivacyLinkText = "Privacy policy";
    public const string UpdateSummary =
        "ValneLio, including Live, is for preparation and practice only, never for a real interview, exam or assessment where outside help isn’t allowed. You’re responsible for using it fairly, and for getting everyone’s consent before you use Live in a conversation.";
    public const string UpdatedTitle = "Updated terms";
    public const string UpdatedSubtitle = "Please read and agree to keep using ValneLio";
    public const string AgreeButton = "Agree and continue";
    public const string QuitButton = "Quit ValneLio";
    public const string SaveFailed = "ValneLio couldn’t record that you accepted the terms. Try again.";

    public static void Open(IBrowserLauncher browser, Uri url, ILogSink? log)
    {
        ArgumentNullException.ThrowIfNull(browser);
        // Runs in the background, so the caller isn't blocked and gets no error from the browser.
        _ = OpenAsync(browser, url, log);
    }

    private static async Task OpenAsync(IBrowserLauncher browser, Uri url, ILogSink? log)
    {
        try
        {
            await browser.OpenAsync(url, CancellationToken.None);
        }
        catch (Exception exception)
        {
            // Only the exception type name is logged, not its message.
            log?.Log(
                LogCategory.Settings,
                LogLevel.Warning,
                $"Opening a terms document failed; errorType={exception.GetType().Name}");
        }
    }
}

public sealed class UpdatedTermsViewModel : ObservableObject
{
    private readonly AppModel _model;
    private readonly IBrowserLauncher _browser;
    private readonly ILogSink? _log;
    private bool _agreed;
    private string? _errorText;

    public UpdatedTermsViewModel(AppModel model, IBrowserLauncher browser, ILogSink? log = null)
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));
        _browser = browser ?? throw new ArgumentNullException(nameof(browser));
        _log = log;
    }

    public bool Agreed
    {
        get => _agreed;
        set
        {
            if (SetProperty(ref _agreed, value))
            {
                // CanAgree mirrors Agreed, so its change is announced with each real change of
                // Agreed.
                OnPropertyChanged(nameof(CanAgree));
            }
        }
    }

    public bool CanAgree => _agreed;

    public string? ErrorText
    {
        get => _errorText;
        private set => SetProperty(ref _errorText, value);
    }

    public event Action? CloseRequested;

    public bool AgreeAndContinue()
    {
        // Without the tick, nothing is recorded and no error is shown.
        if (!_agreed)
        {
            return false;
        }

        // When acceptance can't be recorded, the dialog stays open with an error so the user can
        // try again.
        if (!_model.AcceptLegalTerms())
        {
            ErrorText = LegalCopy.SaveFailed;
            return false;
        }

        // A previous save error is cleared before the close request.
        ErrorText = null;
        CloseRequested?.Invoke();
        return true;
    }

    public void Quit()
    {
        // The view is asked to close before the model quits.
        CloseRequested?.Invoke();
        _model.Quit();
    }

    public void OpenTerms() => LegalCopy.Open(_browser, LegalAcceptance.TermsUrl, _log);

    public void OpenPrivacy() => LegalCopy.Open(_browser, LegalAcceptance.PrivacyUrl, _log);
}
