using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Core.Auth;
using ValneLio.Core.Settings;
using ValneLio.Windows.ViewModels;

namespace ValneLio.App.Account;

/// <summary>The linked-logins area: one stamp per provider. A linked login shows the provider's logo and, while hovered, a minus badge; selecting it asks for a confirmation before unlinking.
/// A provider that is not linked shows a faded logo inside a dashed outline with a plus badge; selecting it opens the browser to link it.</summary>
public sealed partial class LinkedAccounts : UserControl
{
    // A stamp is a 36px button; a linked login's logo nearly fills it, an unlinked one's sits smaller inside a dashed outline.
    private const double Stamp = 36;
    private const double StampRadius = 9;
    private const double LinkedLogo = 34;
    private const double UnlinkedLogo = 24;

    // The badge overhangs the stamp's top-right corner by five pixels.
    private const double Badge = 15;

    // Bound to whichever row the page is showing; detached when the page navigates away.
    private AccountViewModel? _vm;

    // True only while the confirmation card is on screen.
    private bool _confirming;

    // What the stamps last drew from, so only a change of the linked set or the theme rebuilds them.
    private string _stampsKey = "";

    public LinkedAccounts()
    {
        InitializeComponent();
        // The rule stretches to whatever width the control is given.
        Label.Text = "Signs in with";
        HintButton.Text = "Signing in with any service that uses your verified email links it here automatically, so unlinking one lasts only until you next sign in with it.";
        AutomationProperties.SetName(HintButton, "More information");
        AutomationProperties.SetName(Stamps, "Linked accounts");
        SizeChanged += (_, e) => Rule.X2 = e.NewSize.Width;
        ActualThemeChanged += (_, _) =>
        {
            // Emptying the key makes the next Build redraw whatever the rows are.
            _stampsKey = "";
            Apply();
        };
    }

    public void Attach(AccountViewModel vm)
    {
        // Re-attaching the same model returns early so OnChanged is not subscribed twice.
        if (_vm == vm)
        {
            return;
        }

        // Unsubscribes from the previous model first.
        Detach();
        _vm = vm;
        vm.PropertyChanged += OnChanged;
        Apply();
    }

    public void Detach()
    {
        if (_vm is null)
        {
            return;
        }

        _vm.PropertyChanged -= OnChanged;
        _vm = null;

        // Leaving the page mid-question: a card left open off-screen could come back with nobody to answer it.
        if (_confirming)
        {
            ConfirmationCardHost.For(this)?.Cancel();
        }
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (DispatcherQueue.HasThreadAccess)
        {
            Apply();
            return;
        }

        // Property changes can arrive off the UI thread; they are queued onto it rather than
        // touching elements from there.
        DispatcherQueue.TryEnqueue(Apply);
    }

    private void Apply()
    {
        AccountViewModel? vm = _vm;
        if (vm is null)
        {
            return;
        }

        // Outside this state the stamps keep what they last drew.
        if (vm.Root == AccountRoot.SignedIn)
        {
            Build(vm.LinkedAccounts);
        }

        // Apply runs on every property change, so a pending unlink can be seen many times; only
        // the first, while the control is in a visual tree, opens a card.
        if (vm.PendingUnlink is { } provider && !_confirming && XamlRoot is not null)
        {
            _ = ConfirmAsync(vm, provider);
        }
    }

    private async Task ConfirmAsync(AccountViewModel vm, AuthProvider provider)
    {
        // Set before the await so an Apply running while the card is open does not open a second
        // one; the finally clears it even if showing the card throws.
        _confirming = true;
        bool confirmed;
        try
        {
            confirmed = await ConfirmationCardHost.ShowAsync(this, ConfirmationCopy.Unlink(AccountCopy.Title(provider)));
        }
        finally
        {
            _confirming = false;
        }

        // The account can be reloaded under the question (sign-in on another device lands while it is open); a stale answer must not unlink whatever the page now shows.
        if (_vm != vm)
        {
            return;
        }

        if (confirmed)
        {
            await vm.ConfirmUnlinkCommand.ExecuteAsync(null);
        }
        else
        {
            vm.CancelUnlinkCommand.Execute(null);
        }
    }

    /// <summary>
    /// Marks Enter handled so it stops routing; other keys pass through.
    /// </summary>
    internal static void SwallowEnter(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == global::Windows.System.VirtualKey.Enter)
        {
            e.Handled = true;
        }
    }

    private void Build(IReadOnlyList<LinkedAccountRow> rows)
    {
        // string.Join uses each row's ToString, so a change that leaves that text the same does
        // not redraw. The theme is part of the key because logos and brushes are fixed when a
        // stamp is made.
        string key = string.Join(";", rows) + ActualTheme;
        if (key == _stampsKey)
        {
            return;
        }

        _stampsKey = key;

        Stamps.Children.Clear();
        foreach (LinkedAccountRow row in rows)
        {
            Stamps.Children.Add(row.IsLinked ? LinkedStamp(row) : NotLinkedStamp(row));
        }
    }

    private Brush Themed(string key) => ThemeBrushes.Get(this, key);

    /// <summary>The provider's own logo at a given pixel size, for the current theme.</summary>
    private Image Logo(AuthProvider provider, double size) => new()
    {
        Width = size,
        Height = size,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Source = ProviderLogo.For(provider, ActualTheme),
    };

    /// <summary>A small round badge overhanging the top-right of a stamp: a filled circle with one line through it -- a minus to say it unlinks, a plus to invite a link.</summary>
    private static Grid BadgeOf(Brush fill, Brush glyph, Brush? stroke, bool plus)
    {
        // The negative margin is the five-pixel overhang; with hit testing off, the badge, even
        // the part outside the stamp, never takes pointer input from the button.
        var badge = new Grid
        {
            Width = Badge,
            Height = Badge,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -5, -5, 0),
            IsHitTestVisible = false,
        };

        badge.Children.Add(new Ellipse { Fill = fill });

        // An optional outline rings the badge.
        if (stroke is not null)
        {
            badge.Children.Add(new Ellipse { Stroke = stroke, StrokeThickness = 1.25 });
        }

        // reach is 7.5, so each bar runs from 4 to 11, a 7px line centred in the 15px badge.
        const double reach = Badge / 2;
        var bars = new GeometryGroup();
        bars.Children.Add(new LineGeometry { StartPoint = new(reach - 3.5, reach), EndPoint = new(reach + 3.5, reach) });
        if (plus)
        {
            bars.Children.Add(new LineGeometry { StartPoint = new(reach, reach - 3.5), EndPoint = new(reach, reach + 3.5) });
        }

        badge.Children.Add(new Path
        {
            Data = bars,
            Stroke = glyph,
            StrokeThickness = 1.8,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Width = Badge,
            Height = Badge,
        });

        // Raw keeps the decorative badge out of the screen-reader tree; the button's own name
        // already says link or unlink.
        AutomationProperties.SetAccessibilityView(badge, AccessibilityView.Raw);
        return badge;
    }

    /// <summary>Gives a stamp a quiet pressed state: while the pointer is down the face dips by 6% (held off under Reduce motion) and dims.</summary>
    private static void WirePress(Button button, FrameworkElement face)
    {
        face.RenderTransformOrigin = new(0.5, 0.5);
        var scale = new ScaleTransform();
        face.RenderTransform = scale;

        void Set(bool down)
        {
            // 0.94 is the 6% dip.
            scale.ScaleX = scale.ScaleY = down && !ValneLioTheme.ReduceMotion ? 0.94 : 1;
            face.Opacity = down ? 0.8 : 1;
        }

        // The third argument asks for these events even once handled; Button handles pointer press
        // and release itself to raise Click, so a plain subscription would never see them.
        button.AddHandler(PointerPressedEvent, new PointerEventHandler((_, _) => Set(true)), true);
        button.AddHandler(PointerReleasedEvent, new PointerEventHandler((_, _) => Set(false)), true);
        // Losing pointer capture mid-press raises no release, so the face is reset here too.
        button.AddHandler(PointerCaptureLostEvent, new PointerEventHandler((_, _) => Set(false)), true);
        button.PointerExited += (_, _) => Set(false);
    }

    // Named for a screen reader, with the same words as the tooltip; the minus badge shows while the pointer is over an enabled stamp.
    private FrameworkElement LinkedStamp(LinkedAccountRow row)
    {
        Grid? minus = null;
        bool hovered = false;

        // A Transparent brush, unlike none, makes the group itself hit-testable for its tooltip.
        var group = new GroupGrid
        {
            Width = Stamp,
            Height = Stamp,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
        };

        AutomationProperties.SetAutomationId(group, "linkedProviderCard" + row.Title);
        AutomationProperties.SetName(group, row.AccessibilityLabel);
        string help = AccountPassCopy.UnlinkHelp(row.Title, row.IsOnlyLogin);
        ToolTipService.SetToolTip(group, help);

        var stack = new Grid();
        stack.Children.Add(Logo(row.Provider, LinkedLogo));
        minus = BadgeOf(Themed("SurfaceCardBrush"), Themed("DestructiveTextBrush"), Themed("DestructiveTextBrush"), false);
        minus.Visibility = Visibility.Collapsed;
        stack.Children.Add(minus);

        var unlink = new Button
        {
            Width = Stamp,
            Height = Stamp,
            IsEnabled = row.CanUnlink,
            Style = (Style)Resources["StampButtonStyle"],
            Content = stack,
            CornerRadius = new(StampRadius),
        };
        AutomationProperties.SetAutomationId(unlink, "unlink" + row.Title);
        AutomationProperties.SetName(unlink, AccountCopy.UnlinkLabel(row.Provider));
        AutomationProperties.SetHelpText(unlink, row.IsOnlyLogin ? "Your only login. Link another one first." : "Removes this login. You stay signed in with the others.");
        ToolTipService.SetToolTip(unlink, help);

        // A disabled stamp, one whose row cannot be unlinked, never shows the minus.
        void Refresh() => minus!.Visibility = hovered && unlink.IsEnabled ? Visibility.Visible : Visibility.Collapsed;

        unlink.PointerEntered += (_, _) =>
        {
            hovered = true;
            Refresh();
        };
        unlink.PointerExited += (_, _) =>
        {
            hovered = false;
            Refresh();
        };
        WirePress(unlink, stack);

        // The handler keeps only the provider, not the whole row.
        var provider = row.Provider;
        // _vm is read at click time, so a click after Detach does nothing.
        unlink.Click += (_, _) => _vm?.RequestUnlinkCommand.Execute(provider);

        group.Children.Add(unlink);
        return group;
    }

    // Named like the linked stamps; the dashed outline and the logo light up while the pointer is over an enabled stamp.
    private Button NotLinkedStamp(LinkedAccountRow row)
    {
        // Dash lengths count in stroke thicknesses: 8/3 × 1.5 gives 4px dashes and 2 × 1.5 gives
        // 3px gaps.
        var dash = new Rectangle { RadiusX = StampRadius, RadiusY = StampRadius, StrokeThickness = 1.5, StrokeDashArray = [8d / 3, 2], Stroke = Themed("AccentStatusBorderBrush") };

        var logo = Logo(row.Provider, UnlinkedLogo);
        logo.Opacity = 0.5;

        var stack = new Grid();
        stack.Children.Add(dash);
        stack.Children.Add(logo);
        stack.Children.Add(BadgeOf(Themed("AccentFillBrush"), Themed("AccentOnFillBrush"), null, true));

        bool hovered = false;

        var button = new Button { Width = Stamp, Height = Stamp, IsEnabled = row.CanLink, Style = (Style)Resources["StampButtonStyle"], Content = stack, CornerRadius = new(StampRadius) };
        AutomationProperties.SetAutomationId(button, "link" + row.Title);
        AutomationProperties.SetName(button, AccountCopy.LinkLabel(row.Provider));
        AutomationProperties.SetItemStatus(button, "Not linked");
        AutomationProperties.SetHelpText(button, "Opens your browser to add this login to your account");
        ToolTipService.SetToolTip(button, AccountPassCopy.LinkHelp(row.Title));

        void Refresh()
        {
            bool lit = hovered && button.IsEnabled;
            dash.Stroke = Themed(lit ? "AccentFillBrush" : "AccentStatusBorderBrush");
            logo.Opacity = lit ? 0.9 : 0.5;
        }

        button.PointerEntered += (_, _) =>
        {
            hovered = true;
            Refresh();
        };
        button.PointerExited += (_, _) =>
        {
            hovered = false;
            Refresh();
        };
        WirePress(button, stack);

        // The handler keeps only the provider, not the whole row.
        var provider = row.Provider;
        button.Click += (_, _) => _ = _vm?.LinkCommand.ExecuteAsync(provider);
        return button;
    }
}
