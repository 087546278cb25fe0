using ValneLio.Live.Presentation;

namespace ValneLio.Live.Session;

/// <summary>The state of the app that decides which global hotkeys are held.</summary>
/// <remarks>Kept in small facts: what state the app is in, whether the teleprompter is shown,
/// what the keys are bound to, whether there are answers to show, whether a shortcut is being
/// recorded, and the screen-analysis shortcut.</remarks>
public sealed record LiveHotkeyInputs(
    LiveStateKind State,
    bool ShowTeleprompter,
    LiveHotkeySettings Keys,
    bool HoldsAnswers,
    bool Recording,
    LiveKeyCombo CaptureShortcut);

/// <summary>Which shortcuts the app ought to hold, and which it may not.</summary>
/// <remarks>Shortcuts without Ctrl, Alt or Win are never held, nor the keys the overlay uses
/// itself (Escape, Shift+Up, Shift+Down), nor the screen-analysis shortcut. The teleprompter
/// shortcuts are held only while the teleprompter is shown and has answers.</remarks>
public static class LiveHotkeyPlanner
{
    /// <summary>Answer-now is held while listening and not recording a shortcut.</summary>
    public static bool AnswerNowActive(LiveHotkeyInputs i) =>
        i.State == LiveStateKind.Listening && !i.Recording;

    public static bool TeleprompterActive(LiveHotkeyInputs i) =>
        i.State == LiveStateKind.Listening && i.ShowTeleprompter && i.HoldsAnswers && !i.Recording;

    /// <summary>Which shortcuts ought to be held right now, and what they clash with.</summary>
    /// <remarks>Nothing is reserved while a shortcut is being recorded, so the recorder sees the
    /// user's own keys.</remarks>
    public static LiveHotkeyPlan Plan(LiveHotkeyInputs i)
    {
        var bindings = new Dictionary<LiveHotkeyAction, LiveKeyCombo>();
        var conflicts = new List<LiveHotkeyConflict>();
        var answer = i.Keys.AnswerNow;
        if (AnswerNowActive(i))
        {
            // Answer-now is checked only on its own; clashes with teleprompter keys are reported
            // against the teleprompter action instead.
            if (Problem(LiveHotkeyAction.AnswerNow, answer, i) is { } problem) conflicts.Add(problem);
            else bindings[LiveHotkeyAction.AnswerNow] = answer;
        }
        if (TeleprompterActive(i))
        {
            // The first action in LiveHotkeyActions.Teleprompter order keeps a shared combo; each
            // later one is reported as a Duplicate naming that first action.
            var taken = new Dictionary<LiveKeyCombo, LiveHotkeyAction>();
            foreach (var action in LiveHotkeyActions.Teleprompter)
            {
                var combo = i.Keys[action];
                // Checks run in this order, so an action reports only its first problem: overlay
                // or modifier or screen-analysis, then the answer-now clash, then a duplicate.
                if (Problem(action, combo, i) is { } problem) conflicts.Add(problem);
                else if (combo == answer)
                    conflicts.Add(new LiveHotkeyConflict(LiveHotkeyConflictKind.AnswerNowShortcut, action, combo));
                else if (taken.TryGetValue(combo, out var first))
                    conflicts.Add(new LiveHotkeyConflict(LiveHotkeyConflictKind.Duplicate, action, combo, first));
                else
                {
                    taken[combo] = action;
                    bindings[action] = combo;
                }
            }
        }
        return new LiveHotkeyPlan(bindings, conflicts);
    }

    /// <summary>Every conflict the given keys would have while all shortcuts are active.</summary>
    public static IReadOnlyList<LiveHotkeyConflict> Problems(LiveHotkeySettings keys, LiveKeyCombo captureShortcut) =>
        Plan(new LiveHotkeyInputs(LiveStateKind.Listening, true, keys, true, false, captureShortcut)).Conflicts;

    public static LiveKeyCombo ReservedAnswerCombo => LiveHotkeySettings.Defaults.AnswerNow;
    // Keys the overlay uses itself.
    private static readonly LiveKeyCombo OverlayEscape = new(false, false, false, false, "Escape");
    private static readonly LiveKeyCombo[] OverlayStep = [new(false, false, true, false, "Up"), new(false, false, true, false, "Down")];

    /// <summary>
    /// The overlay keys are checked before the modifier rule because they carry no Ctrl, Alt or Win
    /// and would otherwise be reported as NeedsModifier instead of as the overlay clash.
    /// </summary>
    private static LiveHotkeyConflict? Problem(LiveHotkeyAction action, LiveKeyCombo combo, LiveHotkeyInputs i)
    {
        if (combo == OverlayEscape) return new(LiveHotkeyConflictKind.OverlayDismiss, action, combo);
        if (OverlayStep.Contains(combo)) return new(LiveHotkeyConflictKind.OverlayStep, action, combo);
        if (!combo.Control && !combo.Alt && !combo.Win)
            return new(LiveHotkeyConflictKind.NeedsModifier, action, combo);
        if (i.CaptureShortcut == combo) return new(LiveHotkeyConflictKind.CaptureShortcut, action, combo);
        return null;
    }

    /// <summary>Why the recorder will not take <paramref name="combo"/> for an action, or null.</summary>
    /// <remarks>The recorder reports these instead of storing a shortcut that cannot be held.</remarks>
    public static string? RecorderProblem(LiveHotkeySettings keys, LiveHotkeyAction action,
        LiveKeyCombo combo, LiveKeyCombo? captureShortcut)
    {
        // The overlay keys need no separate check here because none of them has Ctrl, Alt or Win.
        if (action == LiveHotkeyAction.AnswerNow)
        {
            if (!HasModifier(combo)) return $"{combo.Display} needs Ctrl, Alt or Win";
            if (captureShortcut == combo) return $"{combo.Display} is the screen-analysis shortcut";
            foreach (var other in LiveHotkeyActions.Teleprompter)
                if (keys[other] == combo) return $"{combo.Display} is already {LiveHotkeyActions.Label(other)}";
            return null;
        }
        // The whole teleprompter set is checked after the substitution, so an existing clash
        // between two other actions also blocks this recording.
        var set = keys.With(action, combo);
        var bindings = LiveHotkeyActions.Teleprompter.Select(a => set[a]).ToArray();
        if (bindings.FirstOrDefault(c => !HasModifier(c)) is { } bare) return $"{bare.Display} needs Ctrl, Alt or Win";
        if (bindings.Distinct().Count() < bindings.Length) return "Two actions share the same keys";
        if (bindings.Contains(set.AnswerNow)) return $"{set.AnswerNow.Display} is the respond-now hotkey";
        // The default answer-now combo stays refused for teleprompter actions even after the user
        // has bound answer-now elsewhere.
        if (bindings.Contains(ReservedAnswerCombo)) return $"{ReservedAnswerCombo.Display} is reserved for answering";
        // With no screen-analysis shortcut given, this check is skipped.
        if (captureShortcut is not null && bindings.Contains(captureShortcut))
            return $"{captureShortcut.Display} is the screen-analysis shortcut";
        return null;
    }

    private static bool HasModifier(LiveKeyCombo c) => c.Control || c.Alt || c.Win;
}

/// <summary>What was pressed while a shortcut was being recorded.</summary>
public sealed record LiveRecordedKey(LiveRecordedKeyKind Kind, LiveKeyCombo? Combo = null);

/// <summary>Turns key presses into a recorded shortcut.</summary>
public static class LiveKeyRecorder
{
    public const string UnsupportedMessage = "Use a letter, a number or an arrow key, with Ctrl, Alt or Win.";
    public const string RecordingHelp = "Press the combination, or Esc to cancel";

    /// <summary>What a key press means while a shortcut is being recorded.</summary>
    /// <remarks>Esc cancels and a bare modifier asks for the rest of the chord; otherwise only
    /// letters, digits and the arrow keys make a combination.</remarks>
    public static LiveRecordedKey Interpret(int virtualKey, bool control, bool alt, bool shift, bool win)
    {
        if (virtualKey == 0x1B) return new(LiveRecordedKeyKind.Cancel);
        // A modifier pressed alone leaves recording open for the rest of the chord.
        if (virtualKey is >= 0x10 and <= 0x12 or 0x5B or 0x5C or (>= 0xA0 and <= 0xA5))
            return new(LiveRecordedKeyKind.ModifiersOnly);
        // Letter and digit virtual-key codes match their upper-case characters, so the cast gives
        // the key name.
        var name = virtualKey switch
        {
            >= 'A' and <= 'Z' or >= '0' and <= '9' => ((char)virtualKey).ToString(),
            0x25 => "Left",
            0x26 => "Up",
            0x27 => "Right",
            0x28 => "Down",
            _ => null
        };
        // Shift and missing modifiers pass through unchanged; RecorderProblem decides whether the
        // combo is usable.
        return name is null
            ? new(LiveRecordedKeyKind.Unsupported)
            : new(LiveRecordedKeyKind.Combo, new LiveKeyCombo(control, alt, shift, win, name));
    }
}

/// <summary>
/// Holds the global shortcuts. Registration stays the host's business: it supplies
/// <see cref="ILiveHotkeyRegistrar"/>, and this class decides what to register and keeps what is held.
/// </summary>
public sealed class LiveHotkeys(ILiveHotkeyRegistrar registrar,
                                System.Func<LiveHotkeyInputs> inputs,
                                System.Action<LiveHotkeyAction> perform) : System.IDisposable
{
    private readonly Dictionary<LiveHotkeyAction, (LiveKeyCombo Combo, System.IDisposable Registration)> _held = [];
    private LiveHotkeyInputs? _last;

    public event System.Action? ConflictsChanged;
    public IReadOnlyList<LiveHotkeyConflict> Conflicts { get; private set; } = System.Array.Empty<LiveHotkeyConflict>();
    /// <summary>What is held now, for the overlay's key labels.</summary>
    public IReadOnlyDictionary<LiveHotkeyAction, LiveKeyCombo> Held =>
        _held.ToDictionary(p => p.Key, p => p.Value.Combo);

    /// <summary>Keeps the held shortcuts in step with the app.</summary>
    public void Refresh()
    {
        var i = inputs();
        // Record equality skips re-planning, and any re-registering, when nothing has changed
        // since the last call.
        if (i == _last) return;
        _last = i;
        Apply(LiveHotkeyPlanner.Plan(i));
    }

    /// <summary>Holds exactly what the plan holds, releasing what changed and what has gone.</summary>
    /// <remarks>Held shortcuts the plan still names with the same keys are left untouched.</remarks>
    public void Apply(LiveHotkeyPlan plan)
    {
        // A snapshot is taken because entries are removed while iterating.
        foreach (var (action, held) in _held.ToArray())
        {
            // Changed shortcuts are released before any are registered, so keys moving from one
            // action to another are free when the new action claims them.
            if (!plan.Bindings.TryGetValue(action, out var wanted) || wanted != held.Combo)
            {
                held.Registration.Dispose();
                _held.Remove(action);
            }
        }
        var conflicts = plan.Conflicts.ToList();
        // Actions already held with the wanted combo are skipped, so their registrations survive.
        foreach (var action in System.Enum.GetValues<LiveHotkeyAction>())
        {
            if (!plan.Bindings.TryGetValue(action, out var combo) || _held.ContainsKey(action)) continue;
            var captured = action;
            // A null registration is reported as Unavailable and is not retried until the inputs
            // change, because Refresh skips unchanged inputs.
            var held = registrar.TryRegister(combo, () => perform(captured));
            if (held is not null) _held[action] = (combo, held);
            else conflicts.Add(new(LiveHotkeyConflictKind.TakenElsewhere, action, combo));
        }
        // Listeners hear of a change only when the list differs in content or order.
        if (!conflicts.SequenceEqual(Conflicts))
        {
            Conflicts = conflicts;
            ConflictsChanged?.Invoke();
        }
    }

    /// <summary>What an action does, against the live session.</summary>
    public static void Perform(LiveHotkeyAction action, LiveSessionController live)
    {
        var model = live.Teleprompter;
        // One timestamp is read so the model action sees a single moment.
        var now = PresentationClock.UptimeS();
        switch (action)
        {
            case LiveHotkeyAction.AnswerNow: live.AnswerNow(); break;
            case LiveHotkeyAction.NextAnswer: model.NextAnswer(now); break;
            case LiveHotkeyAction.PreviousAnswer: model.PreviousAnswer(now); break;
            case LiveHotkeyAction.PreviousPhrase: model.Previous(now); break;
            case LiveHotkeyAction.NextPhrase: model.Next(now); break;
            case LiveHotkeyAction.Hide: model.ToggleHidden(now); break;
            case LiveHotkeyAction.Pause: model.TogglePause(now); break;
        }
    }

    public void Dispose()
    {
        foreach (var (_, held) in _held) held.Registration.Dispose();
        _held.Clear();
        // Clearing the last inputs makes the next Refresh plan and register again.
        _last = null;
    }
}
