using ValneLio.Core.Models;
using ValneLio.Core.Settings;
using ValneLio.Windows.Startup;
using ValneLio.Windows.ViewModels;

namespace ValneLio.Tests.Desktop;

public sealed class SettingsAndTermsTests
{
    [Fact]
    public async Task The_output_trigger_and_advanced_sections_save_and_the_next_start_reads_them_back()
    {
        using var root = new DataRoot();
        using var composition = Composed.Build("signed-in");
        var deps = composition.Dependencies;
        // The view model is disposed before the settings are read back, so the check below covers
        // only what reached the file.
        using (var settings = new SettingsViewModel(Composed.Start(composition, root), deps.Updates, deps.Clock,
                   composition.Account, new Timers()))
        {
            Assert.True(await settings.Output.SetPositionAsync(OverlayPosition.TopLeft));
            Assert.True(await settings.Output.SetResultSecondsAsync(12));
            Assert.True(await settings.Analyse.Trigger.SetCornerAsync(ScreenCorner.TopRight));
            // Read back below as 0.7, not 0.74.
            Assert.True(await settings.Analyse.Trigger.SetDwellAsync(0.74));
            Assert.True(await settings.Analyse.Advanced.SetClickThroughAsync(false));
            Assert.True(await settings.Analyse.Advanced.SetDismissWithEscapeAsync(false));
            Assert.True(await settings.Analyse.Trigger.SetModeAsync(ActivationMode.Hotkey));
            Assert.True(await settings.Analyse.Trigger.SetHotKeyAsync(new HotKey("K", Alt: true)));
            // F5 is not a letter or digit, so it is refused with the error text shown. The earlier
            // Alt+K stays saved.
            Assert.False(await settings.Analyse.Trigger.SetHotKeyAsync(new HotKey("F5", Control: true)));
            Assert.Equal("Use one letter or digit with Ctrl, Alt, Shift or Win.", settings.Analyse.Trigger.ErrorText);
        }

        // A new model over the same root reads the saved file, as the next start would.
        var next = Composed.Start(composition, root).Settings;
        Assert.Equal((OverlayPosition.TopLeft, 12d, ScreenCorner.TopRight, 0.7, false, false, ActivationMode.Hotkey),
            (next.OverlayPosition, next.ResultSeconds, next.Corner, next.DwellSeconds, next.OverlayClickThrough, next.DismissWithEscape, next.ActivationMode));
        Assert.Equal(new HotKey("K", Alt: true), next.HotKey);
    }

    [Fact]
    public async Task Onboarding_steps_to_done_record_the_terms_and_save_configured()
    {
        using var root = new DataRoot();
        using var composition = Composed.Build("signed-in");
        var deps = composition.Dependencies;
        var model = Composed.Start(composition, root);
        // The 10-second cap makes a hung start fail the test instead of blocking it.
        await model.StartAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));
        using var onboarding = new OnboardingViewModel(model, new AccountViewModel(model, composition.Account, deps.Clock),
            composition.Browser, deps.Clock, new Timers());
        var closed = 0;
        onboarding.CloseRequested += () => closed++;

        Assert.True(onboarding.IsSignedIn);
        // Signed in, the first Advance shows the agreement; agreeing moves to the microphone test.
        await onboarding.AdvanceAsync();
        Assert.True(onboarding.AgreementShown);
        onboarding.Agree();
        Assert.Equal(OnboardingViewModel.MicrophoneTestStep, onboarding.Step);
        await onboarding.AdvanceAsync();
        onboarding.Done();

        // Done asks to close exactly once.
        Assert.Equal(1, closed);
        Assert.True(new LegalAcceptance(root.File(CompositionRoot.LegalFileName)).IsCurrent);
        Assert.True(new JsonFileSettingsStore(root.File(CompositionRoot.SettingsFileName)).Load().Configured);
        // A fresh model over the same files no longer asks for the terms.
        Assert.False(Composed.Start(composition, root).NeedsLegalAcceptance);
    }

    [Fact]
    public void Outdated_terms_are_agreed_to_and_become_current()
    {
        using var root = new DataRoot();
        // A legal file holding an older version makes the terms out of date.
        File.WriteAllText(root.File(CompositionRoot.LegalFileName), """{"version":"2025-01-01"}""");
        using var composition = Composed.Build("configured");
        var model = Composed.Start(composition, root);
        var terms = new UpdatedTermsViewModel(model, composition.Browser);

        Assert.True(model.NeedsLegalAcceptance);
        // Continuing is refused until the box is ticked.
        Assert.False(terms.AgreeAndContinue());
        terms.Agreed = true;
        Assert.True(terms.AgreeAndContinue());

        Assert.False(model.NeedsLegalAcceptance);
        Assert.False(Composed.Start(composition, root).NeedsLegalAcceptance);
    }
}
