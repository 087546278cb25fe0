using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using ValneLio.App.Theme.Controls;
using ValneLio.Core.Models;
using ValneLio.Live.Presentation;
using ValneLio.Live.Profile;
using ValneLio.Live.Session;
using ValneLio.Windows.System;
using ValneLio.Windows.ViewModels;
using Theme = Microsoft.UI.Xaml.ElementTheme;

namespace ValneLio.App.Settings;

/// <summary>
/// The Live mode pane. The sidebar mirrors the product’s privacy seams — Listening, Answers, About you,
/// Screen analysis, Show answers — and each tab is a page of the same height, headed by the status that
/// mode most needs to show. On Setup the tabs become that checklist. Managing the personal-context files
/// is always the About you tab, never a modal takeover. The shared frame (compact titlebar, hotkeys,
/// sidebar) stays applied over all of it.
/// </summary>
public sealed partial class LivePane
{
    private ValneLio.Live.Presentation.LiveSubTab RememberedArea
    {
        // With no settings attached, Overview is shown.
        get => _settings?.LiveSubTab ?? ValneLio.Live.Presentation.LiveSubTab.Audio;
        set
        {
            // With no settings attached, the value is dropped.
            if (_settings is { } settings)
            {
                settings.LiveSubTab = value;
            }
        }
    }

    private IReadOnlyList<ValneLio.Live.Presentation.LiveSubTab> VisibleAreas =>
        ValneLio.Live.Presentation.LivePaneLogic.VisibleSubTabs(_vm is not null);

    private ValneLio.Live.Presentation.LiveSubTab ShownArea =>
        ValneLio.Live.Presentation.LivePaneLogic.ShownSubTab(RememberedArea, VisibleAreas);

    // The shown page. A page of another tab stands by; hiding a whole group, Setup included, stands the
    // page by too.
    private ValneLio.Live.Presentation.LiveSubPage? ShownPage
    {
        get
        {
            // A sub-page whose tab isn't the shown one yields null.
            if (_subPage is not { } page || ValneLio.Live.Presentation.LiveSubPages.Area(page) != ShownArea)
            {
                return null;
            }
            // The advanced page stands by with the general controls it extends.
            if (page == ValneLio.Live.Presentation.LiveSubPage.ScreenAdvanced && _settings?.Analyse.ShowsAdvanced is not true)
            {
                return null;
            }
            // Info-group pages stand by while there is no live view model or the setup banner
            // replaces the tab.
            if (ValneLio.Live.Presentation.LiveSubTabs.Group(ValneLio.Live.Presentation.LiveSubPages.Area(page))
                    == ValneLio.Live.Presentation.LiveSubTabGroup.LiveMode
                && (_vm is null || _vm.SetupBannerReplacesTab))
            {
                return null;
            }
            return page;
        }
    }

    public void Attach(SettingsViewModel settings)
    {
        // Re-attaching the same settings returns early, so OnChanged is never subscribed twice to
        // one object.
        if (ReferenceEquals(_settings, settings))
        {
            return;
        }

        Detach();
        _settings = settings;
        // Each nested view model raises its own PropertyChanged, so each is subscribed separately,
        // all to the same handler.
        settings.PropertyChanged += OnChanged;
        settings.Analyse.PropertyChanged += OnChanged;
        settings.Analyse.Trigger.PropertyChanged += OnChanged;
        settings.Analyse.Advanced.PropertyChanged += OnChanged;
        settings.Output.PropertyChanged += OnChanged;
        settings.OutputDevice.PropertyChanged += OnChanged;
        _warmUpRow.Attach(settings.Analyse.WarmUpRow);

        if (settings.Live is { } vm)
        {
            AttachLive(vm);
        }

        // Apply runs last, after the live view model is attached, so the first render already sees
        // _vm.
        Apply();
    }

    private void AttachLive(LiveSettingsViewModel vm)
    {
        _vm = vm;

        vm.StartAudioOutput();
        // ??= keeps a Beep that is already set.
        vm.Beep ??= () => new SystemSoundPlayer().Beep();

        EnsureHotkeyRows();
        vm.PropertyChanged += OnChanged;
        _tilesKey = "";
        _areaTheme = null;
        _notesKey = "";
        _preparedKey = "";
        _jobKey = "";
        // Preloading comes after OnChanged is subscribed, so changes it raises reach the pane.
        vm.PreloadProfile();
    }
}
