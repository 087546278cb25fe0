/*
 * Mirrors one WarmUpRowViewModel into a row of visuals. Attach subscribes to the model's
 * PropertyChanged, and every notification, whatever the property, re-applies visibility, spinner,
 * texts, accessible name and progress width. Detach must be called before the row is dropped or
 * reused, because the subscription ties the row to the model.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using ValneLio.Windows.ViewModels;

namespace ValneLio.App.Theme.Controls
{
    /// <summary>Binds a warm-up row to its view model.</summary>
    public sealed partial class WarmUpRow : Microsoft.UI.Xaml.Controls.UserControl
    {
        private WarmUpRowViewModel? _vm;

        public WarmUpRow() => InitializeComponent();

        public string AutomationIdentifier
        {
            get => AutomationProperties.GetAutomationId(Root);
            set => AutomationProperties.SetAutomationId(Root, value ?? "");
        }

        public void Attach(WarmUpRowViewModel vm)
        {
            // Attaching the same model again does nothing, while a different model first releases
            // the previous one. A null argument still detaches the current model before it throws.
            if (ReferenceEquals(_vm, vm)) return;
            Detach();
            _vm = vm ?? throw new ArgumentNullException(nameof(vm));
            vm.PropertyChanged += OnChanged;
            Apply();
        }

        public void Detach()
        {
            if (_vm is null) return;
            _vm.PropertyChanged -= OnChanged;
            _vm = null;
            // Stops the spinner but leaves the last texts, name and fill width in place.
            Spinner.IsActive = false;
        }

        private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Apply();

        private void OnTrackSizeChanged(object sender, SizeChangedEventArgs e) => ApplyProgress();

        private void Apply()
        {
            WarmUpRowViewModel? vm = _vm;
            if (vm is null) return;
            bool visible = vm.IsVisible;
            Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            Spinner.IsActive = visible;
            TitleText.Text = vm.Title;
            TimeText.Text = vm.TimeLeft;
            // A hidden row gets an empty name so that it is not announced.
            AutomationProperties.SetName(Root, visible ? vm.AccessibleName : string.Empty);
            ApplyProgress();
        }

        private void ApplyProgress()
        {
            WarmUpRowViewModel? vm = _vm;
            if (vm is null) return;
            // Progress is a fraction of the track, so a 200-wide track at 0.25 gives a width of
            // 50. It is recomputed on track resizes because it depends on ActualWidth.
            Fill.Width = Math.Max(0, Track.ActualWidth * vm.Progress);
        }
    }
}
