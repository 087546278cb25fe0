namespace ValneLio.Windows.ViewModels;

/// <summary>
/// How long ago something happened, in words: just now, 4 mins ago, 1 hour ago, 1 day ago.
/// </summary>
public static class RelativeAge
{
    /// <summary>
    /// How long ago an instant was, measured against when the screen was drawn rather than read.
    /// </summary>
    /// <param name="at">The instant that counts as ago.</param>
    /// <param name="now">The moment the screen is being drawn; an instant still in the future reads as just now.</param>
    public static string Text(DateTimeOffset at, DateTimeOffset now)
    {
        // A future instant gives negative seconds, which reads as "Just now".
        var seconds = (now - at).TotalSeconds;
        if (seconds < 60)
        {
            return "Just now";
        }

        // Each unit truncates. For example, 119 s reads "1 min ago".
        var minutes = (int)(seconds / 60);
        if (minutes < 60)
        {
            return minutes == 1 ? "1 min ago" : $"{minutes} mins ago";
        }

        // For example, 150 minutes gives 2, so it reads "2 hours ago".
        var hours = minutes / 60;
        if (hours < 24)
        {
            return hours == 1 ? "1 hour ago" : $"{hours} hours ago";
        }

        // Days are the largest unit. For example, 47 hours reads "1 day ago", and 400 days reads
        // "400 days ago".
        var days = hours / 24;
        return days == 1 ? "1 day ago" : $"{days} days ago";
    }

    /// <summary>The panel's eyebrow for a result that did not happen now, uppercase as the eyebrow is drawn.</summary>
    /// <param name="age">How long ago the result settled, as <see cref="Text"/> reads it.</param>
    public static string Eyebrow(string age) => $"Last result · {age}".ToUpperInvariant();
}
