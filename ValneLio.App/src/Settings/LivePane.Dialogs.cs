/*
 * Builds and shows the Live pane's modal dialogs in code, and runs the system file picker for
 * context files. Every dialog is a ContentDialog bound to the pane's XamlRoot and current theme,
 * and is held in a field (_sheet or _confirm) only while it is open. Each flow awaits the dialog
 * or picker, logs any failure through the view model's log, and then clears its field in a finally
 * block. The confirmation answer and the picked files go back to the view model that was current
 * when the flow started, so a pane that switches view models mid-await does not receive a stale
 * result.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using ValneLio.App.Theme;
using ValneLio.Core.Platform;
using ValneLio.Live.Profile;
using ValneLio.Windows.ViewModels;

namespace ValneLio.App.Settings;

public sealed partial class LivePane : UserControl
{
    /// <summary>
    /// Opens the meeting apps sheet and returns when the user closes it. It does nothing if a sheet
    /// is already open or the pane is not attached to a XamlRoot, which also keeps repeated clicks
    /// from stacking sheets.
    /// </summary>
    async Task ShowMeetingAppsSheetAsync(LiveSettingsViewModel vm)
    {
        if (_sheet is not null || XamlRoot == null)
        {
            return;
        }

        // Fixed 98-pixel tiles and a limit of 5 per row give a fixed tile grid for the apps.
        var grid = new VariableSizedWrapGrid
        {
            Orientation = Orientation.Horizontal,
            ItemWidth = 98,
            ItemHeight = 98,
            MaximumRowsOrColumns = 5,
        };

        var empty = new TextBlock
        {
            Text = "No meeting apps or browsers found on this computer. Live will listen to your microphone.",
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 120,
            Foreground = ThemeBrushes.Get(this, "TextSecondaryBrush"),
        };
        AutomationProperties.SetAutomationId(empty, "liveModeMeetingAppsEmpty");

        // Fills the tile grid and the empty-state text from the view model before the dialog
        // exists, so the sheet opens with its content already in place.
        RenderMeetingApps(vm, grid, empty);

        var footer = new Grid { ColumnSpacing = 6 };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.Children.Add(new Image
        {
            Source = new SvgImageSource(new Uri("ms-appx:///Assets/Live/google-meet.svg")),
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Top,
        });
        var footerText = new TextBlock
        {
            Text = "A browser shares the sound of all its tabs, so mute other tabs that play audio during a call.",
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = ThemeBrushes.Get(this, "TextTertiaryBrush"),
        };
        Grid.SetColumn(footerText, 1);
        footer.Children.Add(footerText);

        var panel = new StackPanel { Spacing = 14, Width = 520 };
        panel.Children.Add(new TextBlock
        {
            Text = "Live hears the checked apps that are running when you press Start. Only apps on this computer are listed.",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = ThemeBrushes.Get(this, "TextSecondaryBrush"),
        });
        panel.Children.Add(empty);
        // The height cap makes long app lists scroll inside the sheet instead of growing the
        // dialog.
        panel.Children.Add(new ScrollViewer { Content = grid, MaxHeight = 330 });
        panel.Children.Add(footer);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = "Meeting apps",
            Content = panel,
            PrimaryButtonText = "Done",
            DefaultButton = ContentDialogButton.Primary,
        };
        // The field is set before ShowAsync, so the guard at the top rejects re-entry for the
        // whole time the sheet is open.
        _sheet = dialog;
        AutomationProperties.SetAutomationId(dialog, "liveModeMeetingAppsSheet");

        // A dialog has its own theme dictionary, so the accent resources must be supplied to its subtree as
        // well as to the Live pane.
        foreach (var (key, brushKey) in AccentButtonPalette)
        {
            dialog.Resources[key] = ThemeBrushes.Get(this, brushKey);
        }

        try
        {
            await dialog.ShowAsync();
        }
        catch (Exception ex)
        {
            // A failure to show the sheet is only logged, so the caller's task still completes
            // normally.
            vm.Log?.Log(LogCategory.Events, LogLevel.Warning, $"Meeting apps sheet could not be shown; errorType={ex.GetType().Name}");
        }
        finally
        {
            _sheet = null;
        }
    }

    /// <summary>
    /// Asks the user to approve replacing the personal context and reports the answer to the view
    /// model through exactly one of ConfirmReplace or CancelConfirmation. It reports neither when
    /// the view model changes while the dialog is open.
    /// </summary>
    private async Task ConfirmAndUseSharedAsync(LiveSettingsViewModel vm, LiveProfileConfirmation which)
    {
        // Set only by the Replace button; closing the dialog any other way leaves it false, and
        // that counts as a cancel.
        var replaced = false;
        var continueButton = new Button
        {
            Content = "Replace",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Style = (Style)Application.Current.Resources["ValneLioDialogDestructiveButtonStyle"],
        };
        var cancelButton = new Button
        {
            Content = vm.ConfirmationCancelTitle,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Style = (Style)Application.Current.Resources["ValneLioDialogSecondaryButtonStyle"],
        };
        AutomationProperties.SetAutomationId(continueButton, vm.ConfirmationConfirmId);
        AutomationProperties.SetAutomationId(cancelButton, vm.ConfirmationCancelId);

        var buttonGrid = new Grid
        {
            ColumnSpacing = 8,
            Margin = new Thickness(0, 24, 0, 0),
        };
        buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The destructive Replace button stays in the first column and Cancel takes the second,
        // each filling half the width.
        Grid.SetColumn(cancelButton, 1);
        buttonGrid.Children.Add(continueButton);
        buttonGrid.Children.Add(cancelButton);

        var messagePanel = new StackPanel
        {
            MaxWidth = 440,
            HorizontalAlignment = HorizontalAlignment.Left,
            Children =
            {
                new TextBlock
                {
                    Text = vm.ConfirmationMessage,
                    TextWrapping = TextWrapping.Wrap,
                    HorizontalAlignment = HorizontalAlignment.Left,
                },
                buttonGrid,
            },
        };

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = vm.ConfirmationTitle,
            Content = messagePanel,
            DefaultButton = ContentDialogButton.None,
        };
        _confirm = dialog;
        AutomationProperties.SetAutomationId(
            dialog,
            which == LiveProfileConfirmation.Regenerate
                ? "liveModeRegenerateConfirm"
                : "liveModeFilesChangedConfirm");
        dialog.PreviewKeyDown += SwallowEnter;

        continueButton.Click += (_, _) =>
        {
            replaced = true;
            // The flag is set before Hide, so it is already true when ShowAsync returns.
            dialog.Hide();
        };
        cancelButton.Click += (_, _) => dialog.Hide();

        try
        {
            await dialog.ShowAsync();
        }
        catch (Exception ex)
        {
            // A confirmation that could not be shown never counts as approval.
            vm.Log?.Log(LogCategory.Events, LogLevel.Warning, $"Personal context confirmation could not be shown; errorType={ex.GetType().Name}");
            vm.CancelConfirmation();
            // The finally block still clears _confirm before this return takes effect.
            return;
        }
        finally
        {
            _confirm = null;
        }

        // Compares against the pane's current view model after the await; if the pane has moved to
        // another one, the answer is dropped rather than applied to the wrong model.
        if (!ReferenceEquals(_vm, vm))
        {
            return;
        }

        // The answer is applied only while the pane still shows the same view model.
        if (replaced)
        {
            vm.ConfirmReplace();
            return;
        }

        vm.CancelConfirmation();
    }

    /// <summary>
    /// Lets the user choose several context files of the kind given and passes their paths to the
    /// view model. The view model is copied to a local first, so the files go to the model that was
    /// current when the picker opened.
    /// </summary>
    private async Task PickFilesAsync(ContextFileKind kind)
    {
        var vmLocal = _vm;
        // The _picking flag stops a second picker from opening while one is still awaiting a
        // choice.
        if (vmLocal is null || _picking)
        {
            return;
        }

        // The picker needs the window ID of the hosting app window; without it, the method returns
        // before setting any state.
        var appWindowId = XamlRoot?.ContentIslandEnvironment?.AppWindowId;
        if (appWindowId is null)
        {
            return;
        }

        _picking = true;
        // Apply runs right after _picking changes here and again in the finally block, so the pane
        // is refreshed both when picking starts and when it ends.
        Apply();
        try
        {
            var picker = new Microsoft.Windows.Storage.Pickers.FileOpenPicker(appWindowId.Value)
            {
                SuggestedStartLocation = Microsoft.Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
                CommitButtonText = "Add",
            };

            foreach (var type in LiveSettingsViewModel.FileTypes)
            {
                picker.FileTypeFilter.Add(type);
            }

            var files = await picker.PickMultipleFilesAsync();
            // A cancelled picker gives an empty or null list, and in that case AddFilesAsync is
            // not called.
            if (files is { Count: > 0 })
            {
                await vmLocal.AddFilesAsync(files.Select(f => f.Path).ToArray(), kind);
            }
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException or UnauthorizedAccessException)
        {
            vmLocal.Log?.Log(LogCategory.Events, LogLevel.Warning, $"Files picker failed; errorType={ex.GetType().Name}");
        }
        finally
        {
            _picking = false;
            Apply();
        }
    }

    private enum LiveAudioSourceShown
    {
        /// <summary>
        /// The explicit values fix the numbers 0 and 1 for the two sources.
        /// </summary>
        Meeting = 0,
        Practice = 1,
    }
}
