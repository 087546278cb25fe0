using System.Text.Json.Serialization;

namespace ValneLio.Core.Models;

/// <summary>A settings value that fails validation; the message is shown to the person.</summary>
public sealed class SettingsValidationException : Exception
{
    public SettingsValidationException(string message) : base(message)
    {
    }
}

/// <summary>
/// The capture shortcut: modifiers plus one ASCII letter or digit, written "ctrl+alt+shift+win+K".
/// </summary>
public sealed record HotKey(string? Key, bool Control = false, bool Alt = false, bool Shift = false, bool Win = false)
{
    public static HotKey Default { get; } = new("L", Control: true, Shift: true);

    private const string Problem = "Use one letter or digit with Ctrl, Alt, Shift or Win.";

    /// <summary>Ctrl+Alt may act as AltGr on some keyboard layouts.</summary>
    [JsonIgnore]
    public bool IsAltGrProne => Control && Alt;

    /// <summary>The notation <see cref="Parse"/> reads: modifiers in ctrl, alt, shift, win order.</summary>
    [JsonIgnore]
    public string DisplayValue
    {
        get
        {
            var parts = new List<string>(5);
            if (Control) parts.Add("ctrl");
            if (Alt) parts.Add("alt");
            if (Shift) parts.Add("shift");
            if (Win) parts.Add("win");
            parts.Add(Key ?? "");
            return string.Join('+', parts);
        }
    }

    /// <summary>Needs at least one modifier and exactly one ASCII letter or digit.</summary>
    public static HotKey Parse(string value)
    {
        bool ctrl = false, alt = false, shift = false, win = false;
        string? key = null;
        foreach (var raw in (value ?? "").Split('+', StringSplitOptions.TrimEntries))
        {
            switch (raw.ToLowerInvariant())
            {
                case "ctrl" or "control": ctrl = true; break;
                case "alt": alt = true; break;
                case "shift": shift = true; break;
                case "win": win = true; break;
                default:
                    if (key is not null || raw is not [var one] || !char.IsAsciiLetterOrDigit(one))
                        throw new SettingsValidationException(Problem);
                    key = raw.ToUpperInvariant();
                    break;
            }
        }
        if (key is null || !(ctrl || alt || shift || win))
            throw new SettingsValidationException(Problem);
        return new HotKey(key, ctrl, alt, shift, win);
    }
}

/// <summary>The overlay text scale setting, in percent.</summary>
public static class OverlayTextScaling
{
    private const double Minimum = 80;
    private const double Maximum = 150;

    public static double Clamped(double percent) =>
        double.IsFinite(percent) ? Math.Clamp(Math.Round(percent), Minimum, Maximum) : 100;

    /// <summary>The multiplier the card applies to its base text size.</summary>
    public static double Factor(double percent) => Clamped(percent) / 100.0;

    public static string Label(double percent) => $"{Clamped(percent):0}%";
}
