using ValneLio.Core.Models;
using ValneLio.Core.Platform;

namespace ValneLio.Core.Overlay;

/// <summary>The pure layout math for a card — the window a <see cref="OverlayKind"/> gets, where a size is on a screen, and the per-kind timing policy. Kept free of any windowing so it runs under plain dotnet test.</summary>
public static class OverlayPlan
{
    /// <summary>How far in from a screen edge a corner or edge-centered card sits.</summary>
    public const double ScreenInset = 14;

    /// <summary>The shortest a long LeetCode auto-dismiss is ever shown, however short Result seconds is set.</summary>
    public static readonly TimeSpan LeetCodeMinimum = TimeSpan.FromSeconds(180);

    /// <summary>How long a keep-until-dismissed LeetCode card is bounded by, rather than kept forever.</summary>
    public static readonly TimeSpan LeetCodeMaximum = TimeSpan.FromSeconds(900);

    /// <summary>How long an error card stays on screen.</summary>
    public static readonly TimeSpan ErrorDuration = TimeSpan.FromSeconds(20);

    /// <summary>The fixed size a <see cref="OverlayKind"/> gets, in device-independent pixels.</summary>
    public static SizeD Size(OverlayKind kind) => kind switch
    {
        OverlayKind.Working => new SizeD(350, 112),
        OverlayKind.WarmingUp => new SizeD(350, 140),
        OverlayKind.Choice => new SizeD(350, 170),
        OverlayKind.Answers or OverlayKind.Text => new SizeD(350, 262),
        OverlayKind.Leetcode => new SizeD(700, 524),
        OverlayKind.Error => new SizeD(350, 240),
        OverlayKind.AuthNotice => new SizeD(350, 190),
        OverlayKind.EvictedNotice => new SizeD(350, 205),
        OverlayKind.SignedOutNotice => new SizeD(350, 170),
        OverlayKind.CodingConfirm => LiveCodingConfirmLayout.Size,
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>Where a card with a given size should sit inside the chosen screen's work area, inset from the edges and kept fully inside it. Returns absolute screen coordinates.</summary>
    public static RectD Place(OverlayPosition position, SizeD panel, RectI workArea)
    {
        // The 3×3 grid, row-major from the top-left: the column is index % 3 and the row is index / 3.
        var index = (int)position;
        // The integer work area is widened to double so that halving for the centred row and
        // column is not truncated.
        double originX = workArea.X, originY = workArea.Y, containerWidth = workArea.Width, containerHeight = workArea.Height;
        double x = (index % 3) switch
        {
            0 => originX + ScreenInset,
            1 => originX + containerWidth / 2 - panel.W / 2,
            _ => originX + containerWidth - panel.W - ScreenInset,
        };
        // For example, index 5 is column 2 and row 1: against the right edge and vertically
        // centred.
        double y = (index / 3) switch
        {
            0 => originY + ScreenInset,
            1 => originY + containerHeight / 2 - panel.H / 2,
            _ => originY + containerHeight - panel.H - ScreenInset,
        };

        // The inset alone can push a card past the opposite edge of a narrow area, so both axes
        // are clamped back inside. For example, a 700-wide LeetCode card at the right of a 1920
        // area lands at x = 1920 − 700 − 14 = 1206.
        x = Math.Min(Math.Max(x, originX), originX + containerWidth - panel.W);
        y = Math.Min(Math.Max(y, originY), originY + containerHeight - panel.H);
        return new RectD(x, y, panel.W, panel.H);
    }

    /// <summary>How long a kind stays up before dismissing itself, using the user's Result seconds — or null when it never self-dismisses, because keep-until-dismissed is on or the kind has no real result to wait for.</summary>
    public static TimeSpan? Duration(OverlayKind kind, AppSettings settings)
    {
        var resultSeconds = TimeSpan.FromSeconds(settings.ResultSeconds);
        // LeetCode never runs shorter than 180 s. For example, Result seconds 60 shows for 180 s
        // and 300 shows for 300 s. Keep-until-dismissed bounds it at 900 s instead of returning
        // null.
        return kind switch
        {
            OverlayKind.Choice or OverlayKind.Answers or OverlayKind.Text => settings.KeepUntilDismissed ? null : resultSeconds,
            OverlayKind.Leetcode => settings.KeepUntilDismissed ? LeetCodeMaximum : resultSeconds > LeetCodeMinimum ? resultSeconds : LeetCodeMinimum,
            OverlayKind.Error => ErrorDuration,
            _ => null,
        };
    }

    /// <summary>The leftover-time badge's text from a remaining duration — "8s" under a minute, "1:30" once a minute has gone by, and the literal "Until dismissed" when nothing is counting down. A pure string, so it is testable without a clock.</summary>
    public static string CountdownText(TimeSpan? remaining)
    {
        if (remaining is null) return "Until dismissed";
        // Rounding up keeps "1s" on screen until time has truly run out, for example 0.2 s left
        // reads "1s". A negative remainder reads "0s".
        int seconds = Math.Max(0, (int)Math.Ceiling(remaining.Value.TotalSeconds));
        // Seconds are zero-padded to two digits. For example, 65 reads "1:05" and 90.4 rounds to
        // 91, which reads "1:31".
        return seconds >= 60 ? $"{seconds / 60}:{seconds % 60:00}" : $"{seconds}s";
    }

    /// <summary>Whether Escape dismisses a card of this kind at all. The error card always takes the key; the answer cards only once the user has chosen to dismiss a card with Escape. A notice never takes it.</summary>
    public static bool GlobalEscape(OverlayKind kind, AppSettings settings) => kind switch
    {
        OverlayKind.Choice or OverlayKind.Answers or OverlayKind.Text or OverlayKind.Leetcode => settings.DismissWithEscape,
        OverlayKind.Error => true,
        _ => false,
    };

    /// <summary>Whether a click on a card of this kind dismisses it, rather than leaving the card up and the click reaching the app behind.</summary>
    public static bool ClickDismisses(OverlayKind kind, AppSettings settings) => kind switch
    {
        OverlayKind.Choice or OverlayKind.Answers or OverlayKind.Text => settings.DismissWithEscape && !settings.OverlayClickThrough,
        OverlayKind.Error => true,
        _ => false,
    };

    /// <summary>Whether a card of this kind shows the gray xmark close button.</summary>
    public static bool ShowsCloseButton(OverlayKind kind, AppSettings settings) => kind switch
    {
        OverlayKind.Choice or OverlayKind.Answers or OverlayKind.Text => !settings.DismissWithEscape,
        OverlayKind.Leetcode => true,
        _ => false,
    };

    /// <summary>The small gray line naming how a card of this kind goes away; empty for the kinds that say nothing.</summary>
    public static string DismissHint(OverlayKind kind, AppSettings settings) => kind switch
    {
        OverlayKind.Error => "Esc or click to dismiss",
        OverlayKind.Leetcode => "",
        OverlayKind.Choice or OverlayKind.Answers or OverlayKind.Text => !settings.DismissWithEscape
            ? "Use the close button"
            : settings.OverlayClickThrough ? "Esc to dismiss" : "Esc or click to dismiss",
        _ => "",
    };
}
