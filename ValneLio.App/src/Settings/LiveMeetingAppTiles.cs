using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Storage;
using Windows.Storage.FileProperties;
using ValneLio.App.Theme;
using ValneLio.Windows.ViewModels;
using AutomationProperties = Microsoft.UI.Xaml.Automation.AutomationProperties;

namespace ValneLio.App.Settings;

/// <summary>App-tile visuals shared by the Settings strip and the Live-mode sheet (one source of geometry).</summary>
internal static class LiveMeetingAppTiles
{
    /// <summary>Tile square edge, device-independent pixels.</summary>
    public const double TileSize = 88;

    /// <summary>Icon edge within a tile, device-independent pixels.</summary>
    public const double TileIcon = 32;

    private const double TileRadius = 14;

    /// <summary>Real application-icon cache, keyed by path. Icons are fetched asynchronously by
    /// <see cref="LoadIconAsync"/> so opening the surface never waits for them.</summary>
    private static readonly Dictionary<string, ImageSource> s_icons = new(StringComparer.OrdinalIgnoreCase);

    private static Brush B(FrameworkElement host, string key) => ThemeBrushes.Get(host, key);

    /// <summary>One managed app tile. Browser tiles wear the Google Meet watermark.
    /// A non-null <paramref name="onRemove"/> mounts the hover-remove affordance; Settings passes
    /// null — removal there belongs to the chooser sheet, not to the tile.</summary>
    public static FrameworkElement Tile(FrameworkElement host, LiveMeetingApp app, Action? onRemove)
    {
        // Room for content is 88 − 2×8 padding − 2×1 border = 70 DIP square. Label trimming
        // happens at that width.
        var surface = new Border
        {
            Width = TileSize,
            Height = TileSize,
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(TileRadius),
            BorderThickness = new Thickness(1),
            Background = B(host, "SurfaceCardBrush"),
            BorderBrush = B(host, "SurfaceCardBorderBrush"),
            Child = TileContent(host, app, app.ShortName)
        };

        var root = new Grid { Width = TileSize, Height = TileSize, Children = { surface } };
        AutomationProperties.SetAutomationId(root, "liveModeAppTile_" + app.ImageName);
        AutomationProperties.SetName(root,
            app.Name + (app.IsBrowser ? ", Google Meet & web calls" : ""));

        // Without a remove callback the tile is static. It gets no hover handlers and no remove
        // button.
        if (onRemove is null)
        {
            return root;
        }

        // Hover (and keyboard focus) reveals a small remove button in the tile's corner.
        var remove = new Button
        {
            Width = 18,
            Height = 18,
            Padding = new Thickness(0),
            Margin = new Thickness(5),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(1),
            Background = B(host, "SurfaceControlBrush"),
            BorderBrush = B(host, "SurfaceControlBorderBrush"),
            Content = new FontIcon { Glyph = "\uE711", FontSize = 8, Foreground = B(host, "TextSecondaryBrush") },
            Opacity = 0
        };
        AutomationProperties.SetAutomationId(remove, "liveModeRemoveApp_" + app.ImageName);
        AutomationProperties.SetName(remove, "Remove " + app.Name);
        remove.Click += (_, _) => onRemove();
        // Opacity 0 hides the button but leaves it focusable and clickable, so keyboard focus
        // reveals it and losing focus hides it again.
        remove.GotFocus += (_, _) => remove.Opacity = 1;
        remove.LostFocus += (_, _) => remove.Opacity = 0;

        root.PointerEntered += (_, _) => { remove.Opacity = 1; surface.Background = B(host, "SurfaceControlHoverBrush"); };
        root.PointerExited += (_, _) =>
        {
            // Keep the button visible if it still holds keyboard focus when the pointer leaves.
            // LostFocus hides it later. The hover background is reset either way.
            if (remove.FocusState == FocusState.Unfocused)
            {
                remove.Opacity = 0;
            }

            surface.Background = B(host, "SurfaceCardBrush");
        };

        // Added after the surface so it draws above the tile's face and takes pointer input in
        // that corner.
        root.Children.Add(remove);
        return root;
    }

    /// <summary>The add slot: a dashed face with a centered plus. Disabled while capture is live; when locked,
    /// End Live is named in the tooltip instead of pretending the tile is interactive.</summary>
    public static FrameworkElement AddTile(FrameworkElement host, bool locked, Action onAdd)
    {
        var root = new Grid { Width = TileSize, Height = TileSize };

        var face = new Rectangle
        {
            RadiusX = TileRadius,
            RadiusY = TileRadius,
            Fill = new SolidColorBrush(Colors.Transparent),
            Stroke = B(host, "SurfaceControlBorderBrush"),
            StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 4, 3 }
        };
        root.Children.Add(face);

        // The locked state uses the tertiary brush so the icon and label read as dimmed, alongside
        // IsEnabled = false below.
        var primary = B(host, locked ? "TextTertiaryBrush" : "TextSecondaryBrush");

        root.Children.Add(new StackPanel
        {
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new FontIcon
                {
                    Glyph = "\uE710",
                    FontSize = 18,
                    Width = TileIcon,
                    Height = TileIcon,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = primary
                },
                new TextBlock
                {
                    Text = "Add app",
                    FontSize = 13,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = primary
                }
            }
        });

        var tile = new Button
        {
            Padding = new Thickness(0),
            IsEnabled = !locked,
            Style = (Style)Application.Current!.Resources["ValneLioBareButtonStyle"],
            Content = root
        };
        AutomationProperties.SetAutomationId(tile, "liveModeAddAppTile");
        AutomationProperties.SetName(tile, "Add a meeting app");
        if (locked)
        {
            ToolTipService.SetToolTip(tile, "End Live to change meeting apps");
        }

        tile.PointerEntered += (_, _) =>
        {
            // No hover fill while locked. The exit handler below always resets to transparent,
            // matching the face's initial Fill.
            if (!locked)
            {
                face.Fill = B(host, "SurfaceControlHoverBrush");
            }
        };
        tile.PointerExited += (_, _) => face.Fill = new SolidColorBrush(Colors.Transparent);
        tile.Click += (_, _) => onAdd();

        return tile;
    }

    /// <summary>One candidate in the Live-mode sheet's app grid: a full-size tile (option semantics, name + state)
    /// with the item-selection glyph in its corner.</summary>
    public static Button SheetOption(FrameworkElement host, LiveMeetingApp app, Action onToggle)
    {
        // Selection is read once, here and in the button below. Toggling does not restyle this
        // option, so the caller has to rebuild it to show the new app.Selected state.
        var root = new Grid { Children = { TileContent(host, app, app.ShortName) } };
        root.Children.Add(new FontIcon
        {
            Glyph = app.Selected ? "\uEC61" : "\uEA3A", // filled vs. outline circle — selected/not selected
            FontSize = TileRadius,
            Margin = new Thickness(0, -2, -2, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Foreground = B(host, app.Selected ? "AccentControlBrush" : "TextTertiaryBrush")
        });

        var option = new Button
        {
            Width = TileSize,
            Height = TileSize,
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(TileRadius),
            BorderThickness = new Thickness(app.Selected ? 1.5 : 1),
            Background = B(host, app.Selected ? "SelectFillBrush" : "SurfaceInsetBrush"),
            BorderBrush = B(host, app.Selected ? "AccentControlBrush" : "SurfaceInsetBorderBrush"),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Content = root
        };
        AutomationProperties.SetAutomationId(option, "liveModeMeetingAppOption_" + app.ImageName);
        AutomationProperties.SetName(option, app.Name + (app.IsBrowser ? ", Google Meet & web calls" : ""));
        AutomationProperties.SetItemStatus(option, app.Selected ? "Selected" : "Not selected");
        option.Click += (_, _) => onToggle();
        return option;
    }

    /// <summary>Tile glyphs: real application icons when their executable can be read; a fallback icon
    /// otherwise, so the strip is never half-empty.</summary>
    private static StackPanel TileContent(FrameworkElement host, LiveMeetingApp app, string name)
    {
        var column = new StackPanel { Spacing = 5, VerticalAlignment = VerticalAlignment.Center, Children = { Icon(host, app) } };

        // The labels use fixed line heights so the tile's content stays centered whatever the strip holds.
        // An app that is not installed says so instead of showing nothing.
        var faces = new StackPanel { Spacing = 1 };

        // A character ellipsis on a single line. Word wrapping is intentionally not used: long unspaced
        // product names would otherwise produce a wide token before trimming.
        faces.Children.Add(new TextBlock
        {
            Text = name,
            FontSize = 11.5,
            LineHeight = 14,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            FontWeight = FontWeights.Medium,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = B(host, app.IsInstalled ? "TextPrimaryBrush" : "TextTertiaryBrush")
        });

        // The browser tile always carries the web-calls line, installed or not. An installed
        // non-browser app gets no second line.
        string? state = app.IsBrowser
            ? "Google Meet & web calls"
            : app.IsInstalled ? null
            : "Not on this computer";

        if (state is not null)
        {
            faces.Children.Add(new TextBlock
            {
                Text = state,
                FontSize = 9.5,
                LineHeight = 11,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                MaxLines = 2,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = B(host, "TextTertiaryBrush")
            });
        }

        column.Children.Add(faces);
        return column;
    }

    private static FrameworkElement Icon(FrameworkElement host, LiveMeetingApp app)
    {
        var root = new Grid
        {
            Width = TileIcon,
            Height = TileIcon,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Decoration only: the tile's AutomationProperties.Name already carries the app name.
        AutomationProperties.SetAccessibilityView(root, AccessibilityView.Raw);

        var icon = new Image { Width = TileIcon, Height = TileIcon, Stretch = Stretch.Uniform };
        root.Children.Add(icon);

        if (app.IsBrowser)
        {
            // 14.4 is 0.45 × TileIcon (32).
            root.Children.Add(new Image
            {
                Source = new SvgImageSource(new Uri("ms-appx:///Assets/Live/google-meet.svg")),
                Width = 14.4,
                Height = 14.4,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                // Let the watermark overhang the icon's bottom-right corner.
                Margin = new Thickness(0, 0, -3, -3)
            });
        }

        // The load is not awaited. The tile shows an empty icon slot until the image is set.
        // LoadIconAsync handles its own load failures.
        _ = LoadIconAsync(app.Path, icon);
        return root;
    }

    /// <summary>Resolves and assigns the real application icon without blocking the opening UI thread.</summary>
    internal static async Task LoadIconAsync(string? appPath, Microsoft.UI.Xaml.Controls.Image image)
    {
        // A null path skips both the cache and the shell, so it goes straight to the fallback
        // icon.
        ImageSource? source = null;
        if (appPath is not null)
        {
            if (s_icons.TryGetValue(appPath, out var cached))
            {
                source = cached;
            }
            else
            {
                try
                {
                    // The shell thumbnail of an executable is the application's own icon.
                    var file = await StorageFile.GetFileFromPathAsync(appPath);
                    // 64 is twice TileIcon (32), so the icon stays sharp at 200% display scaling.
                    // The requested size is a hint, and the shell may return a different size.
                    using var thumbnail = await file.GetThumbnailAsync(ThumbnailMode.SingleItem, 64);
                    if (thumbnail is not null)
                    {
                        var bitmap = new BitmapImage();
                        await bitmap.SetSourceAsync(thumbnail);
                        source = bitmap;
                        // Keys compare case-insensitively, so two paths that differ only in letter
                        // case share one entry.
                        s_icons[appPath] = source;
                    }
                }
                catch (Exception)
                {
                    source = null;
                }
            }
        }

        // Every miss lands here: a null path, an unreadable file, a null thumbnail or any
        // exception. Only successful loads are cached, so a failed path is fetched again each time
        // a tile for it is built.
        image.Source = source ?? new SvgImageSource(new Uri("ms-appx:///Assets/Live/teams.svg"));
    }
}
