using System;
using System.Globalization;
using ValneLio.Core.Analysis;
using ValneLio.Core.Models;
using ValneLio.Core.Overlay;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.Overlay;

/// <summary>
/// The overlay's chrome copy and the pure rules behind it. Everything here is logic and text.
/// </summary>
public static class OverlayCopy
{
    /// How long the Copy button reads "Copied" before it settles back into "Copy".
    public static readonly TimeSpan CopiedFor = TimeSpan.FromSeconds(1.5);

    /// Header and card name.
    public const string AppTitle = "ValneLio";

    /// Visible working line while an answer is being made.
    public const string WorkingLabel = "Working";

    /// The fallback when a request runs long.
    public const string StillWorking = "Still working…";

    /// Toast shown over the overlay after a copy, so the click visibly did something.
    public const string CopiedToClipboard = "Copied to clipboard";

    /// <summary>
    /// The button shows Copy, switches to Copied for CopiedFor, then goes back to Copy.
    /// </summary>
    public const string Copy = "Copy";
    public const string Copied = "Copied";

    /// Tooltip for the close button; mentions Escape only when Escape closes the card.
    public static string CloseTooltip(bool escapeCloses) => escapeCloses ? $"{Close} (Esc)" : Close;
    /// <summary>
    /// CloseTooltip builds on this, giving "Close (Esc)" when Escape closes the card.
    /// </summary>
    public const string Close = "Close";

    /// Accessible names for the two square buttons.
    public const string CopyAnswer = "Copy the answer to the clipboard";
    public const string UseCloseButton = "Use the close button";

    /// What a screen reader says when a streaming LeetCode solution starts.
    public const string StreamingAnnouncement = "Writing the LeetCode solution";

    /// Announced while the wait runs on, with the code still unfinished.
    public const string StreamingProgressAnnouncement = "Still writing the LeetCode solution";

    /// How often the streaming progress is announced.
    public static readonly TimeSpan StreamingProgressEvery = TimeSpan.FromSeconds(15);

    /// Notice shown when a sign-in is required.
    public const string AuthNoticeLabel = "Login required";
    public const string AuthNoticeTitle = "Log in to ValneLio to analyze this screen.";

    /// <summary>
    /// Shown under AuthNoticeTitle, before anything is captured or sent.
    /// </summary>
    public const string AuthNoticeMessage = "Nothing was captured or sent.";
    public const string AuthNoticeButton = "Log in";

    /// Notice shown when the account signed in on another computer.
    public const string EvictedNoticeLabel = "Signed in elsewhere";
    public const string EvictedNoticeTitle = "You signed in on another computer.";

    public const string EvictedNoticeButton = "Log in again";

    /// Notice shown after a sign-out.
    public const string SignedOutNoticeLabel = "Signed out";

    /// <summary>
    /// Uses a typographic apostrophe, as HeaderLabel's "Couldn’t answer" does.
    /// </summary>
    public const string SignedOutNoticeTitle = "You’ve been signed out. Sign in again to keep using ValneLio.";

    public const string SignedOutNoticeButton = "OK";
    /// <summary>
    /// The secondary choice that goes with a notice button.
    /// </summary>
    public const string NotNow = "Not now";

    /// The reassurance that goes with an eviction, worded for where it was noticed.
    public static string EvictedReassurance(EvictedOrigin origin) => origin switch
    {
        EvictedOrigin.BeforeCapture => "Nothing was captured.",
        EvictedOrigin.AfterUpload => "The screenshot was not analysed and was not stored.",
        _ => throw new ArgumentOutOfRangeException(nameof(origin)),
    };

    /// The eviction dialog's body: what happened, then the reassurance.
    public static string EvictedMessage(EvictedOrigin origin) =>
        "ValneLio is signed in there now, so this computer has been signed out. Log in again here to move it back. "
        + EvictedReassurance(origin);

    /// "30s" reads as "30 seconds left" for a screen reader. Other readouts pass through untouched.
    public static string RemainingName(string readout)
    {
        ArgumentNullException.ThrowIfNull(readout);
        // NumberStyles.None rejects signs, spaces and separators, so "-5s", " 5s" and "1,000s"
        // pass through unchanged. The 's' check is case-sensitive.
        if (readout.EndsWith('s')
            && int.TryParse(readout[..^1], NumberStyles.None, CultureInfo.InvariantCulture, out int seconds))
        {
            // "1s" becomes "1 second left", "30s" becomes "30 seconds left". A bare "s", or a
            // number too large for int, fails the parse and is returned as given.
            return seconds == 1 ? "1 second left" : $"{seconds} seconds left";
        }
        return readout;
    }

    /// Navigation tooltips; the arrow is shown only when the arrow keys step the card.
    public static string PreviousTooltip(bool keys) => keys ? "Previous (←)" : "Previous";
    public static string NextTooltip(bool keys) => keys ? "Next (→)" : "Next";

    /// Header for a card. An error never claims a result kind.
    public static string HeaderTitle(ResultKind kind, bool isError = false)
        => isError ? AppTitle
        : kind switch
        {
            ResultKind.McAnswer or ResultKind.McPicture => "Multiple choice",
            ResultKind.Leetcode => "LeetCode solution",
            _ => AppTitle,
        };

    /// <summary>
    /// The spoken label comes from SpokenTitle, not HeaderTitle, so a Choices card shows "Multiple
    /// choice" but is labelled "Answers".
    /// </summary>
    public static string HeaderLabel(ResultKind kind, bool isError = false)
        => isError ? "Couldn’t answer" : SpokenTitle(kind);

    /// <summary>
    /// Kinds without a wording of their own are spoken as "Result".
    /// </summary>
    public static string SpokenTitle(ResultKind kind) => kind switch
    {
        ResultKind.McAnswer => "Answer",
        ResultKind.Leetcode => "LeetCode",
        ResultKind.McPicture => "Answers",
        _ => "Result",
    };

    /// <summary>
    /// A LeetCode announcement drops the text and only says how to step through it. Other kinds
    /// read "Title: text", e.g. "Answer: B".
    /// </summary>
    public static string Announcement(ResultKind kind, string text, bool arrowKeys = false) =>
        // The flag says whether the arrow keys reach the card, so the announcement never
        // promises keys the card doesn't hold.
        kind == ResultKind.Leetcode
            ? (arrowKeys
                ? "LeetCode solution ready. Use the arrow keys to move between its steps"
                : "LeetCode solution ready. Use the step buttons to move between its steps")
            : $"{SpokenTitle(kind)}: {text}";

    /// Errors are announced by their display text.
    public static string ErrorAnnouncement(AnalysisFailure failure) =>
        $"ValneLio error: {failure.DisplayText}";

    /// <summary>
    /// Any kind not listed falls back to a plain text card.
    /// </summary>
    public static OverlayKind KindFor(ResultKind kind) => kind switch
    {
        ResultKind.McAnswer => OverlayKind.Choice,
        ResultKind.McPicture => OverlayKind.Answers,
        ResultKind.Leetcode => OverlayKind.Leetcode,
        _ => OverlayKind.Text,
    };
}
