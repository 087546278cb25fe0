using System.Globalization;
using System.Text;

namespace ValneLio.Core.Analysis;

/// <summary>
/// Curated per-service-code copy can't cover the paused-for-maintenance code, whose wording changes whenever the operator writes a fresh reason. This runs a server message through a presentation-side pass that collapses every run of Unicode whitespace (NBSP included) into a single space, removes control and format characters outright, caps the result to something sensible to show in a quiet popover or banner, and returns null when nothing usable is left,
/// which is a caller decision (fall back to the curated copy), not an error to throw.
/// </summary>
public static class AnalysisPausedMessage {
    /// <summary>
    /// Counted in UTF-16 chars after sanitizing, not in runes or visible characters.
    /// </summary>
    public const int MaximumLength = 200;

    /// <summary>Whitespace runs collapse to single spaces and control and format characters (zero-width, bidi marks) are dropped; the result
    /// is sanitized, capped at <see cref="MaximumLength"/> characters and trimmed. Returns null when the input is null, empty, or nothing is
    /// left — the caller falls back to the curated copy instead.</summary>
    public static string? Clean(string? raw) {
        // An empty or all-whitespace input gets past this and returns null at the end.
        if (raw is null) return null;

        var collapsed = new StringBuilder(raw.Length);
        var pendingSpace = false;
        foreach (var rune in raw.EnumerateRunes()) {
            if (Rune.IsWhiteSpace(rune)) {
                // Only a blank that follows visible text can become a space, and only once more visible text arrives.
                pendingSpace = collapsed.Length > 0;
                continue;
            }
            var category = Rune.GetUnicodeCategory(rune);
            if (category is UnicodeCategory.Control or UnicodeCategory.Format) continue;
            if (pendingSpace) {
                collapsed.Append(' ');
                pendingSpace = false;
            }
            collapsed.Append(rune.ToString());
        }

        // Run the shared sanitizer on the collapsed result.
        var resanitized = ValneLioError.Sanitize(collapsed.ToString());
        // The cap comes after the sanitizer because the sanitizer can change the length. The trim
        // after the cap can leave fewer than MaximumLength chars.
        var capped = resanitized.Length > MaximumLength ? resanitized[..MaximumLength] : resanitized;
        var trimmed = capped.Trim();
        // Null rather than an empty string, so the caller picks the curated copy.
        return trimmed.Length == 0 ? null : trimmed;
    }
}
