using System.Globalization;
using ValneLio.Core.Analysis;
using ValneLio.Core.Models;
using ValneLio.Core.Orchestration;
using ValneLio.Core.Overlay;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.Startup;

/// <summary>
/// The bubbles a <c>card=</c> flag shows, standing alone with no service behind them:
/// the organiser's card types — a choice, an Answers batch, a text explanation, a
/// LeetCode solution, the live-coding confirmation — plus the wait, error and notice
/// cards. Each card takes its look from the live settings, so one flag screenshots it.
/// </summary>
public static class UiTestingCards
{
    public const string Choice = "B";

    /// <summary>The card's Answers batch: numbered responses as the service lays them out.</summary>
    public const string Answers = "1. B\n2. D\n3. A — both statements are true\n4. C";

    /// <summary>A paragraph's worth of text explaining the answer — enough to fill the card.</summary>
    public const string Text = "The time complexity is O(n log n): the sort dominates, and the single pass that follows it is linear.";

    /// <summary>The card's LeetCode solution in the service's section layout: a heading,
    /// a status line, a brute-force and an optimised option each with prose, a fenced
    /// Python block and complexity lines, and a closing comparison.</summary>
    public const string Leetcode =
        "# Two Sum\n" +
        "**Status:** Live / Unvalidated\n\n" +
        "## Brute force\n" +
        "I will check every pair of numbers. For each **index i**, scan every later index `j` and stop when the two values add up to the target.\n\n" +
        "### Code (Python 3)\n" +
        "```python\n" +
        "class Solution:\n" +
        "    def twoSum(self, nums, target):\n" +
        "        for i in range(len(nums)):\n" +
        "            for j in range(i + 1, len(nums)):\n" +
        "                if nums[i] + nums[j] == target:\n" +
        "                    return [i, j]\n" +
        "```\n\n" +
        "### Complexity\n" +
        "- Time: O(n^2) — every pair\n" +
        "- Space: O(1) — nothing stored\n\n" +
        "## Optimised (Hash map)\n" +
        "### Where I can optimise\n" +
        "I will remember each number's index as I pass it, so the partner `target - x` is one dictionary lookup away.\n\n" +
        "### Code (Python 3)\n" +
        "```python\n" +
        "class Solution:\n" +
        "    def twoSum(self, nums, target):\n" +
        "        seen = {}\n" +
        "        for i, x in enumerate(nums):\n" +
        "            if target - x in seen:\n" +
        "                return [seen[target - x], i]\n" +
        "            seen[x] = i\n" +
        "```\n\n" +
        "### Complexity\n" +
        "- Time: O(n) — one pass\n" +
        "- Space: O(n) — the map\n\n" +
        "### Why it beats brute force\n" +
        "One pass instead of every pair.";

    /// <summary>The solution with a wide code line, for the horizontal-scroll exhibit —
    /// the fence scrolls where the rest of the card wraps.</summary>
    public static string LeetcodeWide =>
        Leetcode.Replace(
            "        seen = {}\n",
            "        seen = {}  # value -> index of every number already passed, so the partner target - x is one lookup away\n",
            StringComparison.Ordinal);

    /// <summary>The canned Two Sum solution written in a non-default language — the
    /// service prompts in <c>body.language</c>, so a Java or Rust selection reaches here
    /// with that fence tag. <c>null</c> for the default Python.</summary>
    public static string? LeetcodeIn(string? language) =>
        language?.ToLowerInvariant() switch
        {
            "java" => WithCode(
                "java",
                // The brute-force block names its loop order.
                "class Solution {\n    // every pair, in order\n    public int[] twoSum(int[] nums, int target) {\n        for (int i = 0; i < nums.length; i++) {\n            for (int j = i + 1; j < nums.length; j++) {\n                if (nums[i] + nums[j] == target) return new int[] { i, j };\n            }\n        }\n        return new int[0]; /* no pair */\n    }\n}",
                "class Solution {\n    public int[] twoSum(int[] nums, int target) {\n        Map<Integer, Integer> seen = new HashMap<>();\n        for (int i = 0; i < nums.length; i++) {\n            Integer j = seen.get(target - nums[i]);\n            if (j != null) return new int[] { j, i };\n            seen.put(nums[i], i);\n        }\n        throw new IllegalArgumentException(\"no pair\");\n    }\n}"),
            "rust" => WithCode(
                "rust",
                // The brute-force block names its loop order; the optimised one quotes
                // lifetimes and chars so single quotes in code stay legible.
                "impl Solution {\n    // every pair, in order\n    pub fn two_sum(nums: Vec<i32>, target: i32) -> Vec<i32> {\n        for i in 0..nums.len() {\n            for j in (i + 1)..nums.len() {\n                if nums[i] + nums[j] == target { return vec![i as i32, j as i32]; }\n            }\n        }\n        vec![]\n    }\n}",
                "use std::collections::HashMap;\n\nimpl Solution {\n    pub fn two_sum(nums: Vec<i32>, target: i32) -> Vec<i32> {\n        let mut seen: HashMap<i32, usize> = HashMap::new();\n        for (i, &x) in nums.iter().enumerate() {\n            if let Some(&j) = seen.get(&(target - x)) { return vec![j as i32, i as i32]; }\n            seen.insert(x, i);\n        }\n        vec![] // 'a lifetimes and chars like 'x' stay legible\n    }\n}"),
            _ => null,
        };

    /// <summary>
    /// <see cref="Leetcode"/>'s two code blocks re-labelled with another language's fence
    /// tag and body, sections untouched.
    /// </summary>
    private static string WithCode(string tag, string brute, string optimised)
    {
        string Rest(string part) => part[part.IndexOf("```", StringComparison.Ordinal)..];
        var parts = Leetcode.Split("```python\n");
        return parts[0] + "```" + tag + "\n" + brute + "\n" + Rest(parts[1])
            + "```" + tag + "\n" + optimised + "\n" + Rest(parts[2]);
    }

    /// <summary>
    /// The card the scenario asks for with its <c>card=</c> flag, or <c>null</c> when
    /// none is named (or the name is not a card kind).
    /// </summary>
    public static OverlayKind? Requested(UiTestingOptions ui)
    {
        ArgumentNullException.ThrowIfNull(ui);

        var flag = ui.Flags.FirstOrDefault(f => f.StartsWith("card=", StringComparison.Ordinal));
        var name = flag is null ? null : flag["card=".Length..];
        return name is not null && Enum.TryParse(name, ignoreCase: true, out OverlayKind kind) && Enum.IsDefined(kind)
            ? kind
            : null;
    }

    /// <summary>
    /// Shows the card the scenario asks for with its <c>card=</c> flag — the result
    /// cards painted off the service's strict section set, so the organiser card type
    /// and the code syntax highlighting appear with no backend behind them.
    /// </summary>
    /// <param name="cutOff">
    /// With <see cref="OverlayKind.Leetcode"/>, a streaming card holding the
    /// opening of <see cref="Leetcode"/> that fails partway through.
    /// </param>
    /// <param name="longAnswer">
    /// A taller text answer, or a wider LeetCode solution, so the card overflows.
    /// </param>
    /// <param name="confirmAlone">
    /// The live-coding confirmation alone, without the canned solution that normally
    /// precedes it.
    /// </param>
    /// <param name="confirmExpires">
    /// The confirmation's expiry starts from the show, so it dismisses itself.
    /// </param>
    /// <param name="codeLanguage">
    /// The LeetCode result's answer language — the service prompts in
    /// <c>body.language</c>; <c>null</c> is Python.
    /// </param>
    public static void Show(
        OverlayKind kind,
        IOverlayPresenter overlays,
        AppSettings settings,
        MonitorId monitor,
        IClock clock,
        bool cutOff = false,
        bool longAnswer = false,
        bool confirmAlone = false,
        bool confirmExpires = false,
        string? codeLanguage = null)
    {
        ArgumentNullException.ThrowIfNull(overlays);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(clock);

        switch (kind)
        {
            case OverlayKind.Working:
                overlays.ShowStillWorking(monitor, settings, null);
                break;
            case OverlayKind.WarmingUp:
                overlays.ShowWarmingUp(monitor, settings, clock.UtcNow);
                break;
            case OverlayKind.Choice:
                overlays.ShowResult(monitor, Result(Choice, ResultKind.McAnswer), settings, copied: false);
                break;
            case OverlayKind.Answers:
                overlays.ShowResult(monitor, Result(Answers, ResultKind.McPicture), settings, copied: false);
                break;
            case OverlayKind.Text:
                overlays.ShowResult(
                    monitor, Result(longAnswer ? LongText : Text, ResultKind.Text), settings, copied: false);
                break;
            case OverlayKind.Leetcode:
                if (cutOff)
                {
                    // An open streaming card cut off partway: the body stops inside the
                    // first code fence and the stream fails with no message.
                    var streaming = overlays.BeginStreamingResult(monitor, settings);
                    streaming.Append(Leetcode[..CutOffLength]);
                    streaming.Fail("");
                }
                else
                {
                    overlays.ShowResult(
                        monitor,
                        new AnalysisResult("ui-testing", LeetcodeIn(codeLanguage) ?? (longAnswer ? LeetcodeWide : Leetcode), ResultKind.Leetcode, "Two Sum", null),
                        settings,
                        copied: false);
                }
                break;
            case OverlayKind.Error:
                overlays.ShowError(
                    monitor,
                    AnalysisFailure.Resolve(
                        new ValneLioError.ServiceUnavailable(), clock, TimeZoneInfo.Utc, CultureInfo.InvariantCulture, false),
                    settings);
                break;
            case OverlayKind.AuthNotice:
                overlays.ShowAuthenticationRequired(monitor, settings);
                break;
            case OverlayKind.EvictedNotice:
                overlays.ShowDeviceEvicted(monitor, settings, EvictedOrigin.BeforeCapture);
                break;
            case OverlayKind.SignedOutNotice:
                overlays.ShowSignedOutNotice(settings);
                break;
            case OverlayKind.CodingConfirm:
                if (!confirmAlone)
                {
                    // The solution stays up behind the confirmation.
                    overlays.ShowResult(
                        monitor,
                        new AnalysisResult("ui-testing", Leetcode, ResultKind.Leetcode, "Two Sum", null),
                        settings,
                        copied: false);
                }

                var context = global::System.Threading.SynchronizationContext.Current;
                var confirmation = new LiveCodingConfirmation(
                    ConfirmRequest,
                    post: context is null
                        ? null
                        : action => context.Post(_ => action(), null));
                overlays.ShowCodingConfirm(
                    confirmation, LiveCodingLane.ConfirmLifetime, monitor, settings);
                if (confirmExpires)
                {
                    confirmation.StartExpiry(LiveCodingLane.ConfirmLifetime);
                }

                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(kind));
        }
    }

    /// <summary>The raw question text the confirmation card quotes.</summary>
    public const string ConfirmRequest =
        "So we have an array of integers and a target, and we need two numbers that add up to the target. How would you solve this?";

    /// <summary>
    /// The <see cref="Leetcode"/> prefix a <see cref="OverlayKind.Leetcode"/> cut-off
    /// card holds: inside the brute-force code fence, before it closes.
    /// </summary>
    public const int CutOffLength = 420;

    private static AnalysisResult Result(string text, ResultKind kind) =>
        new("ui-testing", text, kind, null, null);

    /// <summary>Six paragraphs: tall enough that the card overflows and shows its
    /// scrollbar.</summary>
    public static readonly string LongText = string.Join(
        "\n\n",
        Enumerable.Repeat(
            Text + " Space is O(n) for the sorted copy; sorting in place would bring it down to O(1) extra.",
            6));
}
