using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using ValneLio.Core.Models;
using ValneLio.Live.Session;
using ValneLio.Windows.Startup;
using ValneLio.Windows.Tray;

namespace ValneLio.Windows.ViewModels;

/// <summary>
/// Builds the trigger rows, maps a chosen row back onto settings, and sizes and places the list
/// inside the popover.
/// </summary>
public static class PopoverDropdown
{
    public const string Title = "Code capture";

    public const string HotKeyId = "menuBarTriggerHotKey";

    /// <summary>
    /// A corner's id is this prefix plus its slug, and Apply matches the same concatenation, so the
    /// two must change together.
    /// </summary>
    public const string CornerIdPrefix = "menuBarTriggerCorner_";

    public const string HotCornerHeader = "Hot corner";

    public const string KeyboardShortcutHeader = "Keyboard shortcut";

    public const double Width = 172;

    public const double RowHeight = 26;

    public const double SectionHeaderHeight = 20;

    public const double VerticalPadding = 6;

    public const double CornerRadius = 8;

    public const double Gap = 4;

    public const double EdgeInset = 8;

    public const double ClosedScale = 0.94;

    public static readonly TimeSpan MotionDuration = TimeSpan.FromMilliseconds(280);

    public static readonly TimeSpan ReducedMotionDuration = TimeSpan.FromMilliseconds(160);

    /// <summary>
    /// The array order is the row order, and only the first entry gets the Hot corner header.
    /// </summary>
    private static readonly
        (ScreenCorner Corner, string Slug)[] Corners =
        {
            ( ScreenCorner.TopLeft, "topLeft" ),
            ( ScreenCorner.TopRight, "topRight" ),
            ( ScreenCorner.BottomLeft, "bottomLeft" ),
            ( ScreenCorner.BottomRight, "bottomRight" )
        };

    /// <summary>
    /// Four corner rows, then the shortcut row. ActivationMode decides which group can be selected,
    /// so at most one row is marked.
    /// </summary>
    public static IReadOnlyList<PopoverDropdownItem> TriggerItems(
        AppSettings settings )
    {
        ArgumentNullException.ThrowIfNull( settings );

        List<PopoverDropdownItem> items = new( Corners.Length + 1 );
        for( int index = 0; index < Corners.Length; index++ )
        {
            (ScreenCorner corner, string slug) = Corners[ index ];
            string name = TrayMenu.CornerLabel( corner );
            items.Add( new PopoverDropdownItem(
                CornerIdPrefix + slug,
                name,
                name,
                index == 0 ? HotCornerHeader : null,
                settings.ActivationMode == ActivationMode.HotCorner &&
                    settings.Corner == corner ) );
        }

        items.Add( new PopoverDropdownItem(
            HotKeyId,
            TrayMenu.ShortcutLabel( settings.HotKey ),
            SpokenShortcut( settings.HotKey ),
            KeyboardShortcutHeader,
            settings.ActivationMode == ActivationMode.Hotkey ) );
        return items;
    }

    /// <summary>
    /// Returns null for an id that matches no row. Choosing the shortcut changes only
    /// ActivationMode, so the stored Corner is kept for later.
    /// </summary>
    public static AppSettings? Apply(
        AppSettings settings,
        string id )
    {
        ArgumentNullException.ThrowIfNull( settings );

        if( id == HotKeyId )
        {
            return settings with { ActivationMode = ActivationMode.Hotkey };
        }

        foreach( (ScreenCorner corner, string slug) in Corners )
        {
            if( id == CornerIdPrefix + slug )
            {
                return settings with
                {
                    ActivationMode = ActivationMode.HotCorner,
                    Corner = corner
                };
            }
        }

        return null;
    }

    /// <summary>
    /// Modifiers always come in the order Control, Alt, Shift, Windows, then the key, so
    /// Control+Shift with "k" reads "Control Shift K".
    /// </summary>
    public static string SpokenShortcut( HotKey hotKey )
    {
        ArgumentNullException.ThrowIfNull( hotKey );

        // Room for four modifiers plus the key.
        List<string> words = new( 5 );

        if( hotKey.Control )
        {
            words.Add( "Control" );
        }

        if( hotKey.Alt )
        {
            words.Add( "Alt" );
        }

        if( hotKey.Shift )
        {
            words.Add( "Shift" );
        }

        if( hotKey.Win )
        {
            words.Add( "Windows" );
        }

        words.Add( (hotKey.Key ?? "").ToUpperInvariant() );
        return string.Join( ' ', words );
    }

    /// <summary>
    /// Five rows and two headers give 5 × 26 + 2 × 20 + 2 × 6 = 182.
    /// </summary>
    public static double ListHeight(
        IReadOnlyList<PopoverDropdownItem> items )
    {
        return items.Count * RowHeight +
            items.Count( i => i.SectionHeader != null ) * SectionHeaderHeight
            + 2 * VerticalPadding;
    }

    /// <summary>
    /// The list's right edge lines up with the trigger's right edge, and it opens Gap below the
    /// trigger. It is pulled up so its bottom stays EdgeInset inside the popover. Both axes are
    /// floored at EdgeInset, so when it cannot fit, the top or left inset wins. With a 300 × 300
    /// popover, a 182 list, and a trigger ending at (250, 150), the result is x = 78 and y =
    /// min(154, 110) = 110.
    /// </summary>
    public static (double X, double Y) Place(
        double triggerRight,
        double triggerBottom,
        double popoverWidth,
        double popoverHeight,
        double listHeight )
    {
        double maxY = Math.Max( EdgeInset, popoverHeight - EdgeInset - listHeight );
        double y = Math.Min( triggerBottom + Gap, maxY );
        double x = Math.Min(
            Math.Max( EdgeInset, triggerRight - Width ),
            Math.Max( EdgeInset, popoverWidth - EdgeInset - Width )
        );
        return (x, y);
    }

    /// <summary>
    /// At this height maxY in Place works out to exactly EdgeInset; 182 becomes 198.
    /// </summary>
    public static double MinimumPopoverHeight( double listHeight )
    {
        return listHeight + 2 * EdgeInset;
    }
}

/// <summary>
/// The open/closed, highlight, and keyboard logic for the popover's glass
/// dropdown, kept pure so the item order and edge-key behaviour are unit-tested.
/// </summary>
public sealed class PopoverDropdownController : ObservableObject
{
    private bool _isOpen;

    private int _highlighted;

    private int _count;

    private Action<int>? _commit;

    /// <summary>
    /// Whether the list is open.
    /// </summary>
    public bool IsOpen
    {
        get => _isOpen;
        private set => SetProperty( ref _isOpen, value );
    }

    /// <summary>
    /// Which item the keyboard currently highlights.
    /// </summary>
    public int Highlighted
    {
        get => _highlighted;
        private set => SetProperty( ref _highlighted, value );
    }

    /// <summary>
    /// Shows the list, or closes it when already open. The highlight resets to the
    /// selected item every time it opens, so a stale highlight never survives a
    /// close.
    /// </summary>
    public void Toggle(
        int itemCount,
        int selectedIndex,
        Action<int> commit )
    {
        ArgumentNullException.ThrowIfNull( commit );

        // While open, any call closes and ignores the new arguments.
        if( IsOpen )
        {
            Close();
            return;
        }

        // A negative count is treated as empty. Highlighted is then 0 with no row, and Commit
        // ignores it.
        _count = Math.Max( 0, itemCount );
        _commit = commit;
        Highlighted = _count == 0 ? 0 : Math.Clamp( selectedIndex, 0, _count - 1 );
        IsOpen = true;
    }

    /// <summary>
    /// Hides the list without choosing anything.
    /// </summary>
    public void Close()
    {
        if( !IsOpen )
        {
            return;
        }

        IsOpen = false;
        // Clearing the count and callback makes Highlight and Commit no-ops after close and drops
        // the reference to the caller's callback.
        _count = 0;
        _commit = null;
    }

    /// <summary>
    /// Moves the keyboard highlight to <paramref name="index"/>. Ignored while shut
    /// or out of range.
    /// </summary>
    public void Highlight( int index )
    {
        if( !IsOpen || index < 0 || index >= _count )
        {
            return;
        }

        Highlighted = index;
    }

    /// <summary>
    /// Chooses the item at <paramref name="index"/>: closes the list and reports the
    /// choice. Ignored while shut or out of range.
    /// </summary>
    public void Commit( int index )
    {
        if( !IsOpen || index < 0 || index >= _count )
        {
            return;
        }

        // Close clears _commit, so it is read first. The callback runs with the list already shut.
        Action<int>? commit = _commit;
        Close();
        commit?.Invoke( index );
    }

    /// <summary>
    /// A press landed in the popover's empty area: a dropdown must not linger there.
    /// </summary>
    public bool PressedInPopover( bool onList, bool onTrigger )
    {
        // Presses on the list or trigger are left alone. True only when this press closed the
        // list.
        if( !IsOpen || onList || onTrigger )
        {
            return false;
        }

        Close();
        return true;
    }

    /// <summary>
    /// Applies a key press while the list is open, returning whether the key was
    /// handled. Escape closes; the arrows and Home/End move; Enter and Space choose.
    /// </summary>
    public bool HandleKey( PopoverDropdownKey key )
    {
        if( !IsOpen )
        {
            return false;
        }

        // Returns true for every listed key, even when the move or choice it leads to is ignored.
        switch( key )
        {
            case PopoverDropdownKey.Escape:
                Close();
                break;
            case PopoverDropdownKey.Down:
                Move( 1 );
                break;
            case PopoverDropdownKey.Up:
                Move( -1 );
                break;
            case PopoverDropdownKey.Home:
                Highlight( 0 );
                break;
            case PopoverDropdownKey.End:
                // With no items this passes -1, which Highlight ignores.
                Highlight( _count - 1 );
                break;
            case PopoverDropdownKey.Enter:
            case PopoverDropdownKey.Space:
                Commit( Highlighted );
                break;
            default:
                return false;
        }

        return true;
    }

    private void Move( int delta )
    {
        if( _count == 0 )
        {
            return;
        }

        // The list wraps: Up from 0 of 5 gives (0 − 1 + 5) % 5 = 4. Adding _count keeps the
        // dividend non-negative, since C# % keeps its sign.
        Highlighted = (Highlighted + delta + _count) % _count;
    }
}
