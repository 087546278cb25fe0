using ValneLio.Windows.System;

namespace ValneLio.Windows.Startup;

/// <summary>
/// One set of the debugging overrides, kept together so the gates read the same
/// values and a fake panel can be built from the same rules.
/// </summary>
public sealed record UiTestingOptions(
    bool SignedIn,
    int? UsagePercent,
    string? InviteCode,
    global::System.Collections.Generic.IReadOnlyList<string> Flags)
{
    public static UiTestingOptions None { get; } =
        new(false, null, null, global::System.Array.Empty<string>());

    public bool Has(string flag)
    {
        // Ordinal comparison, so matching is case-sensitive: "Desktop" is not "desktop".
        return global::System.Linq.Enumerable.Contains(Flags, flag, global::System.StringComparer.Ordinal);
    }

    /// <summary>
    /// The flags a release build drops. The signed-in, usage and invite words
    /// and any flag outside this list are kept in every build.
    /// </summary>
    public static global::System.Collections.Generic.IReadOnlyList<string> DebugOnlyFlags { get; } =
        new[] { "desktop", "echo", "updates", "updates-check", "overlay-visible", "popover-visible", "usage-window=month", "privacy-coding" };

    /// <summary>
    /// The same options without the flags listed in DebugOnlyFlags.
    /// </summary>
    public UiTestingOptions WithoutDebugOnlyFlags()
    {
        // Kept flags stay in their order, and duplicates stay too. Only exact ordinal matches with
        // DebugOnlyFlags are removed.
        return this with
        {
            Flags = new global::System.Collections.Generic.List<string>(
                global::System.Linq.Enumerable.Where(Flags, f =>
                    !global::System.Linq.Enumerable.Contains(DebugOnlyFlags, f, global::System.StringComparer.Ordinal)))
        };
    }

    /// <summary>
    /// Record equality would compare the list by reference. This compares flag contents in order,
    /// so two parses of the same argument are equal.
    /// </summary>
    public bool Equals(UiTestingOptions? other)
    {
        return other is not null
            && SignedIn == other.SignedIn
            && UsagePercent == other.UsagePercent
            && InviteCode == other.InviteCode
            && global::System.Linq.Enumerable.SequenceEqual(Flags, other.Flags);
    }

    public override int GetHashCode()
    {
        // Hashing the count keeps the hash consistent with Equals, because equal sequences always
        // have equal counts.
        return global::System.HashCode.Combine(SignedIn, UsagePercent, InviteCode, Flags.Count);
    }
}

/// <summary>
/// What the command line asked for before anything else happens: the mode of
/// this launch and any overrides that can change what a first screen shows.
/// </summary>
public sealed record StartupArgs(
    bool LaunchedAtLogin,
    bool ResetSettings,
    bool UnregisterLoginItem,
    int? RelaunchWaitPid,
    UiTestingOptions? UiTesting,
    global::System.Uri? ProtocolCallback,
    // A debug-only control command for the Live connection (`start`, `stop` or
    // `settings`); a release build drops it in ForBuild.
    string? LiveDebugCommand = null)
{
    public const string LiveDebugFlag = "--live-debug=";
    /// <summary>
    /// Set by an operating-system automatic launch. A human launch of the
    /// signed application does not carry it, so a first run keeps its window.
    /// </summary>
    public const string LaunchedAtLoginFlag = "--launched-at-login";

    /// <summary>
    /// The clean start: removes the user data, then exits without opening a
    /// window.
    /// </summary>
    public const string ResetSettingsFlag = "--reset-settings";

    /// <summary>
    /// Clears the launch-at-sign-in entry and then exits.
    /// </summary>
    public const string UnregisterLoginItemFlag = "--unregister-login-item";

    /// <summary>
    /// Followed by the pid of a predecessor to wait for before acquiring the
    /// lease. Bounded by the caller.
    /// </summary>
    public const string RelaunchWaitFlag = "--relaunch-wait";

    /// <summary>
    /// The debugging overrides, for example
    /// `--ui-testing,signed-in,usage=62,invite=START`. In a release build
    /// ForBuild removes the flags listed in UiTestingOptions.DebugOnlyFlags.
    /// </summary>
    public const string UiTestingFlag = "--ui-testing";

    /// <summary>
    /// Whether `--ui-testing` puts the overlay surfaces into the frame a
    /// capture records.
    /// </summary>
    public bool OverlaysVisibleInCapture => UiTesting?.Has("overlay-visible") == true;

    /// <summary>
    /// The single debug-only gate, called once at startup: in a release build,
    /// drops the live-debug command and the debug-only testing flags.
    /// </summary>
    /// <param name="debugBuild">Whether this is a Debug-configuration build (DEBUG defined).</param>
    /// <param name="ignored">
    /// True exactly when, on a release build, debug-only testing flags were
    /// present and have been removed, so the caller can log it once.
    /// </param>
    public StartupArgs ForBuild(bool debugBuild, out bool ignored)
    {
        ignored = false;
        if (!debugBuild && LiveDebugCommand != null)
        {
            // The live-debug command is dropped first and the method runs once more. That pass
            // sees LiveDebugCommand null, so it does not recurse again. Dropping only a live-debug
            // command leaves ignored false.
            return (this with { LiveDebugCommand = null }).ForBuild(debugBuild, out ignored);
        }
        if (debugBuild || UiTesting is not { } testing)
        {
            return this;
        }
        var remaining = testing.WithoutDebugOnlyFlags();
        // A count comparison is enough because the filter only removes items. For example,
        // [desktop, foo] becomes [foo], so ignored is true.
        ignored = remaining.Flags.Count != testing.Flags.Count;
        // When nothing was removed, the same instance comes back.
        return ignored ? this with { UiTesting = remaining } : this;
    }

    public static StartupArgs Empty { get; } = new(false, false, false, null, null, null);

    public static StartupArgs Parse(global::System.Collections.Generic.IReadOnlyList<string> argv)
    {
        global::System.ArgumentNullException.ThrowIfNull(argv);
        // An activation that carries a protocol callback becomes a callback
        // launch and nothing else.
        var normalized = new global::System.Collections.Generic.List<string>();
        foreach (var item in argv)
        {
            // Null entries become "", so the protocol parser never sees a null.
            normalized.Add(item ?? "");
        }
        var callback = ProtocolRegistration.TryParseFromArgs(normalized.ToArray());
        if (callback != null)
        {
            // Every other flag is discarded for a callback launch, including reset and unregister.
            return Empty with { ProtocolCallback = callback };
        }
        var loginLaunch = false;
        var resetSettings = false;
        var unregisterLoginItem = false;
        int? relaunchWait = null;
        UiTestingOptions? uiTesting = null;
        string? liveDebug = null;
        // For repeated arguments, the last --ui-testing and the last --live-debug win, and a
        // switch seen twice is simply true.
        for (var index = 0; index < argv.Count; index++)
        {
            var arg = argv[index] ?? "";
            switch (arg)
            {
                case LaunchedAtLoginFlag:
                    loginLaunch = true;
                    break;
                case ResetSettingsFlag:
                    resetSettings = true;
                    break;
                case UnregisterLoginItemFlag:
                    unregisterLoginItem = true;
                    break;
                case RelaunchWaitFlag:
                    // The pid is consumed only when it is valid. Otherwise the next argument is
                    // read as a flag of its own, as in "--relaunch-wait --reset-settings".
                    if (index + 1 < argv.Count
                        && TryParsePid(argv[index + 1], out var pid))
                    {
                        relaunchWait = pid;
                        index++;
                    }
                    break;
                default:
                    if (arg == UiTestingFlag
                        || arg.StartsWith(UiTestingFlag + ",", global::System.StringComparison.Ordinal))
                    {
                        // A bare "--ui-testing" still yields non-null options with nothing set,
                        // which differs from no testing argument at all.
                        uiTesting = ParseUiTesting(arg);
                    }
                    else if (arg is "--live-debug=start" or "--live-debug=stop" or "--live-debug=settings")
                    {
                        // Keeps only the word after "=", for example "start".
                        liveDebug = arg[LiveDebugFlag.Length..];
                    }
                    break;
            }
        }
        return new StartupArgs(loginLaunch, resetSettings, unregisterLoginItem, relaunchWait, uiTesting, null, liveDebug);
    }

    /// <summary>
    /// A positive decimal pid with nothing around it. The default number style
    /// would also accept a sign and surrounding white space.
    /// </summary>
    private static bool TryParsePid(string value, out int pid)
    {
        // NumberStyles.None rejects "+12", " 12" and "-3". "0" parses but fails pid > 0, and
        // values past int.MaxValue fail the parse.
        return int.TryParse(
            value,
            global::System.Globalization.NumberStyles.None,
            global::System.Globalization.CultureInfo.InvariantCulture,
            out pid) && pid > 0;
    }

    private static UiTestingOptions ParseUiTesting(string arg)
    {
        bool signedIn = false;
        int? usage = null;
        string? invite = null;
        var flags = new global::System.Collections.Generic.List<string>();
        // Skip(1) drops the "--ui-testing" word itself.
        foreach (var part in global::System.Linq.Enumerable.Skip(arg.Split(','), 1))
        {
            var trimmed = part.Trim();
            if (trimmed.Length == 0) continue;
            if (trimmed == "signed-in") { signedIn = true; continue; }
            if (trimmed.StartsWith("usage=", global::System.StringComparison.Ordinal))
            {
                if (int.TryParse(
                    trimmed["usage=".Length..],
                    global::System.Globalization.NumberStyles.None,
                    global::System.Globalization.CultureInfo.InvariantCulture,
                    out var percent))
                {
                    // A sign is rejected by NumberStyles.None, so only the upper bound applies:
                    // "usage=150" gives 100. Non-numeric or overflowing values leave usage as it
                    // was, and a later usage= replaces an earlier one.
                    usage = global::System.Math.Clamp(percent, 0, 100);
                }
                continue;
            }
            if (trimmed.StartsWith("invite=", global::System.StringComparison.Ordinal))
            {
                var code = trimmed["invite=".Length..];
                // An empty "invite=" clears any earlier invite code.
                invite = code.Length == 0 ? null : code;
                continue;
            }
            // Any other word becomes a flag, including unknown words and repeats.
            flags.Add(trimmed);
        }
        return new UiTestingOptions(signedIn, usage, invite, flags);
    }
}
