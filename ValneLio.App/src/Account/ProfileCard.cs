using System.Numerics;
using Windows.Foundation;
using Windows.System;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using ValneLio.App.Settings;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Core.Auth;
using ValneLio.Core.Settings;
using ValneLio.Windows.Presentation;
using ValneLio.Windows.ViewModels;
using Brush = Microsoft.UI.Xaml.Media.Brush;

namespace ValneLio.App.Account;

/// <summary>
/// The account card. It shows the ordinary account face, the back where the names
/// are edited, and the usage gauge. It does no network, clock, or routing work of its
/// own: it shows what its view-model says.
///
/// The watermark is clipped to the card's rounded corners.
/// </summary>
public sealed partial class ProfileCard : UserControl
{
    private const double GaugeHeight = 132;
    private const double MinimumGaugeDiameter = 48;

    private AccountViewModel? _vm;
    private bool _applying;
    private bool _showsBack;
    private bool _flipping;
    private bool _confirming;
    private Storyboard? _flip;

    public ProfileCard()
    {
        InitializeComponent();

        // These page words are static. They stay here, next to their use.
        Brand.Text = "ValneLio";
        EditText.Text = "Edit";
        AutomationProperties.SetName(EditButton, "Edit name and username");
        ToolTipService.SetToolTip(EditButton, "Change your username or name");
        EditButton.Style = SettingsControls.PlainButtonStyle;
        EditFace.Children.Add(HoverGlowLayer.Create(HoverGlowKind.ProgressiveButton, 8));
        BackTitle.Text = "Edit your pass";
        OnceOnlyText.Text = "Each can be changed once";
        HandleLabel.Text = "Username";
        NameLabel.Text = "Display name";
        AutomationProperties.SetName(HandleField, "Username");
        AutomationProperties.SetHelpText(HandleField, "You can change your username once. Your old one stays reserved.");
        AutomationProperties.SetName(NameField, "Display name");
        AutomationProperties.SetHelpText(NameField, "You can change your name once.");
        HandleLockedNote.Text = "You’ve already changed your username.";
        NameLockedNote.Text = "You’ve already changed your name.";

        CancelButton.Content = "Cancel";
        SaveButton.Content = "Save";

        // Enter is swallowed so the field does not type a newline; Escape on the back
        // leaves edit mode the way Cancel does.
        HandleField.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnFieldKeyDown), handledEventsToo: true);
        NameField.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnFieldKeyDown), handledEventsToo: true);
        Back.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnBackKeyDown), handledEventsToo: true);

        // Refit the gauge whenever it changes size or loads.
        Gauge.SizeChanged += (_, _) => FitGauge();
        Gauge.Loaded += (_, _) => FitGauge();
        Card.SizeChanged += (_, _) => ClipWatermark();
        // A theme change re-runs Apply so the mark and the theme brushes follow the new theme.
        ActualThemeChanged += (_, _) => Apply();
        Loaded += (_, _) =>
        {
            ClipWatermark();
            Apply();
        };

        // A tap on the back face's empty surface moves focus to the card, so no field
        // stays focused. The buttons and the fields still take their own taps.
        BlankClickFocus.Attach(Back);
    }

    /// <summary>
    /// Binds the card to the page's account view-model. A card has one view-model at
    /// a time; attaching a new one detaches the old one first.
    /// </summary>
    public void Attach(AccountViewModel vm)
    {
        // Attaching the same view-model again is a no-op, so its handlers are never subscribed
        // twice.
        if (ReferenceEquals(_vm, vm)) return;
        Detach();
        _vm = vm;
        vm.PropertyChanged += OnChanged;
        vm.Profile.PropertyChanged += OnChanged;
        Linked.Attach(vm);
        Apply();
    }

    public void Detach()
    {
        // A confirmation still open is cancelled, so its wait returns false and a save
        // that has not committed is not committed after the card is taken down.
        if (_confirming) ConfirmationCardHost.For(this)?.Cancel();
        Linked.Detach();
        // Linked is detached even when no view-model is bound.
        if (_vm is null) return;
        _vm.PropertyChanged -= OnChanged;
        _vm.Profile.PropertyChanged -= OnChanged;
        _vm = null;
    }

    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // PropertyChanged may be raised off the UI thread; controls are only touched on the
        // dispatcher thread.
        if (DispatcherQueue.HasThreadAccess)
        {
            Apply();
            return;
        }
        DispatcherQueue.TryEnqueue(Apply);
    }

    private static Visibility Show(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    private Brush B(string key) => ThemeBrushes.Get(this, key);

    private void Apply()
    {
        var vm = _vm;
        // The card only updates while the view-model's root is Feed; under any other root its
        // controls keep their last values.
        if (vm is null || vm.Root != AccountRoot.SignedIn) return;

        var profile = vm.Profile;

        // Turn the pass over when the view-model says so. A flip in flight follows it
        // once it lands.
        if (profile.PassShowsBack != _showsBack && !_flipping) Flip(profile.PassShowsBack);

        // Brand mark and brush lookups are skipped when no Application exists.
        if (Application.Current is not null)
        {
            var mark = BrandMark.For(ActualTheme);
            // The source is set only when it changed, so an unchanged mark is not reassigned on
            // every Apply.
            if (!ReferenceEquals(Mark.Source, mark)) Mark.Source = mark;
            if (!ReferenceEquals(Watermark.Source, mark)) Watermark.Source = mark;
        }

        ApplyFaceChrome();

        Initials.Text = profile.Initials;
        NameText.Text = profile.DisplayName;
        NameGroup.Value = profile.DisplayName;
        AutomationProperties.SetName(NameGroup, AccountPassCopy.DisplayNameSpoken(profile.DisplayName));
        HandleText.Text = "@" + profile.Handle;
        HandleGroup.Value = profile.Handle;
        AutomationProperties.SetName(HandleGroup, AccountPassCopy.UsernameSpoken(profile.Handle));
        EditButton.Visibility = Show(profile.OffersPassEdit);

        var usage = vm.Usage;
        Gauge.Percent = usage.Percent;
        Gauge.Warning = usage.Warning;
        Gauge.Limited = usage.Limited;
        Gauge.ResetText = usage.Footer;
        Gauge.AccessibilityText = usage.AccessibilityText;
        ToolTipService.SetToolTip(Gauge, usage.AccessibilityText);

        // The fields take the view-model's drafts. Writing the text back is guarded:
        // the fields fire TextChanged, and without the guard the echo would be written
        // back into the drafts.
        _applying = true;
        try
        {
            // The text is written only when it differs, so a draft that already matches is not
            // written back over what the user is typing.
            if (HandleField.Text != profile.HandleDraft) HandleField.Text = profile.HandleDraft;
            if (NameField.Text != profile.DisplayNameDraft) NameField.Text = profile.DisplayNameDraft;
        }
        finally
        {
            _applying = false;
        }

        ApplyField(profile.CanChangeHandle, HandleBox, HandleField, HandleStatus, HandleProgress,
            HandleGlyph, HandleLocked, HandleLockedNote, profile.HandleState,
            "@" + profile.Handle, "Username", detail: true);
        ApplyField(profile.CanChangeDisplayName, NameFieldBox, NameField, NameStatus, NameProgress,
            NameGlyph, NameLocked, NameLockedNote, profile.DisplayNameState,
            profile.DisplayName, "Display name", detail: false);

        // Saving disables Cancel; a pending confirmation disables Cancel and Save.
        var saving = profile.IsSavingProfile;
        CancelButton.IsEnabled = !saving && !_confirming;
        // Save follows the view-model's CanSaveProfile and is also held off while a confirmation
        // is open.
        SaveButton.IsEnabled = profile.CanSaveProfile && !_confirming;
    }

    private void ApplyFaceChrome()
    {
        PassWash.Visibility = Show(!_showsBack);
        WatermarkClip.Visibility = Show(!_showsBack);
        if (Application.Current is not null)
        {
            PassBorder.BorderBrush = B(_showsBack
                ? "SurfaceCardBorderBrush"
                : "AccentStatusBorderBrush");
        }

        AutomationProperties.SetName(Pass, AccountPassCopy.PassFaceLabel(_showsBack));
    }

    /// <summary>
    /// One name field and everything beside it. The status reads what is worth saying
    /// for this state on this field; a read-only field shows the value and the reason
    /// it is read-only instead of the edit box.
    /// </summary>
    private void ApplyField(
        bool canChange,
        Border box,
        SpokenTextBox field,
        TextBlock status,
        ProgressRing progress,
        FontIcon glyph,
        TextBlock locked,
        TextBlock lockedNote,
        ProfileFieldState state,
        string lockedValue,
        string title,
        bool detail)
    {
        box.Visibility = Show(canChange);
        status.Visibility = Show(canChange);
        locked.Visibility = Show(!canChange);
        lockedNote.Visibility = Show(!canChange);
        locked.Text = lockedValue;

        // The screen reader gets one name spelling out the field and its value.
        AutomationProperties.SetName(locked, title + " " + lockedValue);

        // Only the username field uses Detail. Either field falls back to Message, then to empty.
        var words = (detail ? state.Detail : null) ?? state.Message ?? "";
        status.Text = words;
        // An empty status is hidden from the accessibility tree so it is not read as a blank item.
        AutomationProperties.SetAccessibilityView(status,
            string.IsNullOrEmpty(words) ? AccessibilityView.Raw : AccessibilityView.Content);

        // The field names the state whether or not the status below it has something
        // to say.
        field.SpokenState = state.Word;

        progress.Visibility = Show(state.IsBusy);
        progress.IsActive = state.IsBusy;
        // The glyph shares a column with the ring, so it hides while busy, and it also hides when
        // there is no message to back it.
        glyph.Visibility = Show(!state.IsBusy && state.Message is not null);
        glyph.Glyph = state.Kind switch
        {
            ProfileFieldKind.Available or ProfileFieldKind.Saved => "\uE73E",
            ProfileFieldKind.Taken or ProfileFieldKind.Reserved => "\uE711",
            ProfileFieldKind.Checking => "\uE7A7",
            _ => "\uE7BA",
        };

        if (Application.Current is not null)
        {
            var tint = B(Tint(state));
            glyph.Foreground = tint;
            status.Foreground = tint;
            // An error border wins over focus. Focus changes reach here through OnFieldFocus, so
            // the accent border follows focus.
            box.BorderBrush = B(state.IsError
                ? "DestructiveBorderBrush"
                : field.FocusState != FocusState.Unfocused
                    ? "AccentStatusBorderBrush"
                    : "SurfaceControlBorderBrush");
        }
    }

    /// <summary>
    /// Available and saved read green. An error keeps the field red. Everything else
    /// reads muted; the glyph alone tells them apart.
    /// </summary>
    private static string Tint(ProfileFieldState state) =>
        state.Kind is ProfileFieldKind.Available or ProfileFieldKind.Saved
            ? "AccentStatusTextBrush"
            : state.IsError
                ? "DestructiveTextBrush"
                : "TextTertiaryBrush";

    /// <summary>
    /// The flip: one card, turned on its vertical axis to 90°, swapped while edge
    /// on, turned back so the new face lands facing the viewer. The swap is keyed at
    /// 90°, the one angle where neither face is seen.
    ///
    /// A card that is not loaded, has no width, or is not visible does not flip: it
    /// takes its new face at once.
    /// </summary>
    private void Flip(bool toBack)
    {
        // Stops any earlier storyboard and clears the projection so the new move starts from an
        // upright card.
        _flip?.Stop();
        _flip = null;
        Card.Projection = null;

        // The unloaded, zero-width or hidden case sets the faces directly and never sets
        // _flipping, so the next Apply is never blocked by a turn that cannot run.
        if (!IsLoaded || Card.ActualWidth <= 0 || Visibility != Visibility.Visible)
        {
            Front.Visibility = Show(!toBack);
            Back.Visibility = Show(toBack);
            // Both faces go back to full opacity in case a dissolve was stopped partway.
            Front.Opacity = Back.Opacity = 1;
            _showsBack = toBack;
            ApplyFaceChrome();
            return;
        }

        _flipping = true;

        // Reduced motion makes no turn: the card holds still while its two faces
        // dissolve into each other. The focus handoff runs where the turn's would.
        if (ValneLioTheme.ReduceMotion)
        {
            var from = toBack ? Front : Back;
            var to = toBack ? Back : Front;
            to.Opacity = 0;
            to.Visibility = Visibility.Visible;
            // The dissolve switches _showsBack and the face chrome at the start. The turn does it
            // only at 90°.
            _showsBack = toBack;
            ApplyFaceChrome();

            var dissolve = new Storyboard();
            dissolve.Children.Add(Fade(from, 1, 0, AccountPassMotion.ReducedFlipFade));
            dissolve.Children.Add(Fade(to, 0, 1, AccountPassMotion.ReducedFlipFade));
            dissolve.Completed += (_, _) =>
            {
                from.Visibility = Visibility.Collapsed;
                // The face that faded out is set back to opacity 1 so a later turn shows it at
                // full strength.
                from.Opacity = 1;
                to.Opacity = 1;
                FlipEnded();
            };
            _flip = dissolve;
            dissolve.Begin();
            return;
        }

        // Perspective on this card alone.
        var projection = new PlaneProjection();
        Card.Projection = projection;

        var half = Turn(projection, 0, toBack ? 90 : -90, AccountPassMotion.FlipHalf, AccountPassMotion.FlipHalfCurve);
        half.Completed += (_, _) =>
        {
            Front.Visibility = Show(!toBack);
            Back.Visibility = Show(toBack);
            _showsBack = toBack;
            ApplyFaceChrome();

            // The card restarts the turn from its other edge and brings the new face
            // round square: 90° either way is the same card, so nothing jumps.
            projection.RotationY = toBack ? -90 : 90;
            var settle = Turn(projection, projection.RotationY, 0,
                AccountPassMotion.FlipSettle, AccountPassMotion.FlipSettleCurve);
            settle.Completed += (_, _) =>
            {
                Card.Projection = null;
                FlipEnded();
            };
            _flip = settle;
            settle.Begin();
        };
        _flip = half;
        half.Begin();
    }

    private void FlipEnded()
    {
        _flipping = false;
        _flip = null;

        // The view-model changed its mind during the turn: turn again rather than
        // ending on a face it has already left.
        var vm = _vm;
        // Without this check a quick Edit then Escape could leave the card on the back while the
        // view-model is on the front, because Apply skips flipping while _flipping is set.
        if (vm is not null && vm.Profile.PassShowsBack != _showsBack)
        {
            Flip(vm.Profile.PassShowsBack);
            return;
        }

        Apply();

        // Focus moves once the turn has landed. On the back the first editable field
        // takes it.
        if (_showsBack)
        {
            // When neither name can be changed, focus is left where it is.
            var first = vm?.Profile.CanChangeHandle == true ? HandleField
                : vm?.Profile.CanChangeDisplayName == true ? NameField
                : null;
            first?.Focus(FocusState.Programmatic);
        }
        else if (EditButton.Visibility == Visibility.Visible && IsLoaded && XamlRoot is not null && FocusInBack())
        {
            // Back to the front: Edit takes focus, but only if focus is still in the
            // face that was turned away, or nowhere.
            EditButton.Focus(FocusState.Programmatic);
        }
    }

    /// <summary>
    /// True when focus is inside the back, or when nothing has focus.
    /// </summary>
    private bool FocusInBack()
    {
        // No XamlRoot or no focused element counts as "in the back", so Edit takes focus when
        // nothing else has it.
        if (XamlRoot is not { } root || FocusManager.GetFocusedElement(root) is not DependencyObject element) return true;
        for (DependencyObject? node = element; node is not null; node = VisualTreeHelper.GetParent(node))
            if (ReferenceEquals(node, Back)) return true;
        return false;
    }

    private static Storyboard Turn(
        PlaneProjection projection,
        double from,
        double to,
        TimeSpan duration,
        (double X1, double Y1, double X2, double Y2) curve)
    {
        // RotationY on a PlaneProjection is a dependent animation; without this flag the
        // storyboard does not animate it.
        var animation = new DoubleAnimationUsingKeyFrames { EnableDependentAnimation = true };
        // A discrete key at zero pins the start value, so the turn starts from the given angle
        // whatever RotationY held before.
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = TimeSpan.Zero, Value = from });
        animation.KeyFrames.Add(new SplineDoubleKeyFrame
        {
            KeyTime = duration,
            Value = to,

            // A cubic-bezier. A spline is two control points between the fixed
            // endpoints 0,0 and 1,1.
            KeySpline = new KeySpline
            {
                ControlPoint1 = new Point(curve.X1, curve.Y1),
                ControlPoint2 = new Point(curve.X2, curve.Y2),
            },
        });
        Storyboard.SetTarget(animation, projection);
        Storyboard.SetTargetProperty(animation, "RotationY");
        var storyboard = new Storyboard();
        storyboard.Children.Add(animation);
        return storyboard;
    }

    private static DoubleAnimation Fade(UIElement target, double from, double to, TimeSpan duration)
    {
        var animation = new DoubleAnimation { From = from, To = to, Duration = duration, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, "Opacity");
        return animation;
    }

    /// <summary>
    /// Clips the watermark layer to the card's rounded corners.
    /// </summary>
    private void ClipWatermark()
    {
        // A card with no width gets no clip yet; Loaded and SizeChanged call this again once it
        // has a size.
        if (Card.ActualWidth <= 0) return;

        var visual = ElementCompositionPreview.GetElementVisual(WatermarkClip);
        var compositor = visual.Compositor;
        var clip = compositor.CreateRoundedRectangleGeometry();
        clip.Size = new Vector2((float)Card.ActualWidth, (float)Card.ActualHeight);
        // 20 matches the CornerRadius on PassFill, PassWash and PassBorder in the markup.
        clip.CornerRadius = new Vector2(20f);
        visual.Clip = compositor.CreateGeometricClip(clip);
    }

    /// <summary>
    /// The flip itself starts when the view-model's PassShowsBack changes and Apply sees it.
    /// </summary>
    private void OnEdit(object sender, RoutedEventArgs e) => _vm?.Profile.BeginPassEdit();

    private void OnHandleChanged(object sender, TextChangedEventArgs e)
    {
        if (_applying || _vm is null) return;
        _vm.Profile.HandleDraft = HandleField.Text;
    }

    private void OnNameChanged(object sender, TextChangedEventArgs e)
    {
        if (_applying || _vm is null) return;
        _vm.Profile.DisplayNameDraft = NameField.Text;
    }

    private void OnFieldFocus(object sender, RoutedEventArgs e) => Apply();

    // A single-line field: Enter adds no line the view-model would only strip back
    // off. Captured, so the TextBox never sees the newline.
    private static void OnFieldKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter) e.Handled = true;
    }

    // Escape on the back leaves edit mode the way Cancel does, unless a save or a
    // confirmation is under way.
    private void OnBackKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Escape || !_showsBack) return;
        e.Handled = true;
        // Escape on the back is always marked handled. With no view-model, during a save or during
        // a confirmation it changes nothing.
        if (_confirming || (_vm?.Profile.IsSavingProfile ?? true)) return;
        _vm.Profile.EndPassEdit(revert: false);
    }

    /// <summary>
    /// Cancel. Leaves edit mode, so the card lands back on the names it was showing.
    /// It does nothing while a save is running or while a confirmation is being
    /// answered, so an edit that is about to commit is not thrown away.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e)
    {
        if (_confirming || (_vm?.Profile.IsSavingProfile ?? true)) return;
        _vm.Profile.EndPassEdit(revert: false);
    }

    /// <summary>
    /// Save. Nothing is written until the owner has been asked: one confirmation covers
    /// the username and the name together. Declined, the edit is untouched and the
    /// face stays as it was.
    ///
    /// If the card is detached or attached to another view-model while the
    /// confirmation is waiting, the answer is dropped rather than committed.
    /// </summary>
    private async void OnSave(object sender, RoutedEventArgs e)
    {
        var vm = _vm;
        // A second Save while one is being confirmed, or a Save with nothing pending, does
        // nothing.
        if (vm is null || _confirming || vm.Profile.PendingChange is not { } change) return;

        _confirming = true;
        // Runs before the await so Cancel and Save are already disabled while the confirmation is
        // open.
        Apply();
        bool confirmed;
        try
        {
            confirmed = await ConfirmationCardHost.ShowAsync(this, ConfirmationCopy.SaveProfile(change));
        }
        finally
        {
            // Cleared in finally, so a wait that throws or is cancelled by Detach still lets
            // Cancel, Save and Escape work again.
            _confirming = false;
        }

        // The card was rebound while it waited: the answer belongs to the view-model
        // the owner was asked about, not to the one on the card now.
        if (!ReferenceEquals(_vm, vm)) return;

        // The commit runs only if the pending change still equals the one the owner was shown. A
        // draft edited while the question was open drops the answer instead of saving something
        // that was not confirmed.
        if (confirmed && vm.Profile.PendingChange == change) await vm.Profile.CommitAsync(change);
        Apply();
    }

    private void FitGauge()
    {
        // The host grid is the column width the card gave the gauge; fall back to a
        // sane default until the first measure pass has it. The diameter takes the
        // footer's height out of the fixed outer height and never goes below the
        // minimum.
        var width = GaugeHost.ActualWidth > 0 ? GaugeHost.ActualWidth : 150;
        // Math.Clamp's upper bound is never below its lower bound, so it cannot throw. Example:
        // footer 30 → 132-30 = 102; a footer of 100 → 32, raised to 48; a host 40 wide gets the
        // upper bound 48.
        var fit = Math.Clamp(GaugeHeight - Gauge.FooterBlockHeight, MinimumGaugeDiameter, Math.Max(width, MinimumGaugeDiameter));
        // A half-pixel tolerance skips re-setting the diameter for sub-pixel differences. Each set
        // can resize the gauge and raise SizeChanged again.
        if (Math.Abs(Gauge.Diameter - fit) > 0.5) Gauge.Diameter = fit;
    }
}
