/*
 * Models live hotkey bindings as immutable records. LiveKeyCombo parses text into one key plus
 * modifiers and renders it for storage, display and narration. LiveHotkeySettings holds one combo
 * per action, with defaults, and conflict records say why a binding was refused. Settings are read
 * through the indexer and changed only by copying them through With or MigrateLineKeys. Combos
 * compare by value, so Parse puts key case into one form; the legacy check in MigrateLineKeys
 * needs "alt+up" and "Alt+Up" to give equal records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValneLio.Core.Models;

namespace ValneLio.Live.Session
{
    /// <summary>A key + the modifiers held with it — one real key, any combination of
    /// modifiers.</summary>
    public sealed record LiveKeyCombo(bool Control, bool Alt, bool Shift, bool Win, string Key)
    {
        /// <summary>The arrow keys.</summary>
        public static readonly string[] Arrows = ["Left", "Right", "Up", "Down"];

        /// <summary>
        /// The match is case-sensitive, so it relies on Parse having stored the arrow name in its
        /// Arrows spelling, such as "Up".
        /// </summary>
        public bool IsArrow => Arrows.Contains(Key);

        /// <summary>Stable lowercase wire form.</summary>
        public string Wire => string.Join(
            '+',
            Modifiers().Select(m => m.ToLowerInvariant()).Append(Key.ToLowerInvariant()));

        /// <summary>
        /// Modifiers always come first, in the order Ctrl, Alt, Shift, Win, and arrow names become
        /// glyphs: Ctrl+Alt+Up renders as "Ctrl+Alt+↑".
        /// </summary>
        public string Display => string.Join('+', Modifiers().Append(Key switch
        {
            "Left" => "←",
            "Right" => "→",
            "Up" => "↑",
            "Down" => "↓",
            _ => Key,
        }));

        /// <summary>The caps the UI renders as separate key-chips.</summary>
        public IReadOnlyList<string> Caps => Display.Split('+');

        /// <summary>What a narration should say when it names the key.</summary>
        public string Spoken =>
            string.Join(' ', Modifiers().Append(IsArrow ? $"{Key} arrow" : Key));

        /// <summary>
        /// The fixed order here makes Wire stable whatever order was typed: "shift+ctrl+a" and
        /// "ctrl+shift+a" both give the wire form "ctrl+shift+a".
        /// </summary>
        private IEnumerable<string> Modifiers()
        {
            if (Control) yield return "Ctrl";
            if (Alt) yield return "Alt";
            if (Shift) yield return "Shift";
            if (Win) yield return "Win";
        }

        /// <summary>Parses <c>ctrl+up</c> / <c>Control+Left</c> / <c>ctrl+alt+shift+win+a</c> —
        /// case-insensitive, modifiers in any order, the trigger key last (so the last token is
        /// the key). Returns <c>null</c> for anything unusable, which callers treat as "unbound".</summary>
        public static LiveKeyCombo Parse(string value)
        {
            // Tokens are trimmed and lowercased and empty ones are dropped, so "ctrl++a" and "
            // Ctrl + A " both yield ["ctrl","a"]; a null input is treated as empty.
            var parts = (value ?? "").Split('+')
                .Select(p => p.Trim().ToLowerInvariant())
                .Where(p => p.Length > 0)
                .ToArray();
            // Null, empty or all-separator input has no key at all, so the result is unbound.
            if (parts.Length == 0)
            {
                return null;
            }

            bool ctrl = false, alt = false, shift = false, win = false;
            // Every token but the last must be a modifier; repeating one just sets it again, and
            // any unknown token makes the whole combo unbound.
            foreach (var mod in parts[..^1])
            {
                switch (mod)
                {
                    case "ctrl" or "control": ctrl = true; break;
                    case "alt": alt = true; break;
                    case "shift": shift = true; break;
                    case "win" or "windows": win = true; break;
                    default: return null;
                }
            }

            // A lone modifier such as "ctrl" becomes the key here and is then rejected at the
            // single-character check.
            var key = parts[^1];
            // The token is already lowercase, so this lookup maps it back to the canonical
            // spelling: "control+left" gives Ctrl with Key "Left".
            var arrow = Arrows.FirstOrDefault(a => a.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (arrow is not null)
            {
                return new LiveKeyCombo(ctrl, alt, shift, win, arrow);
            }

            // Apart from arrows, only one ASCII letter or digit is accepted; "f1", "space" and "é"
            // all return null.
            if (key.Length != 1 || !char.IsAsciiLetterOrDigit(key[0]))
            {
                return null;
            }

            // Letters are uppercased so "a" and "A" give equal records.
            return new LiveKeyCombo(ctrl, alt, shift, win, key.ToUpperInvariant());
        }

        /// <summary>The capture shortcut as a combo, so the conflict check can compare like with
        /// like.</summary>
        public static LiveKeyCombo FromCaptureShortcut(HotKey h) =>
            new(h.Control, h.Alt, h.Shift, h.Win, (h.Key ?? "").ToUpperInvariant());

        /// <summary>
        /// Display is returned as the string form, so interpolating a combo shows the glyph
        /// version.
        /// </summary>
        public override string ToString() => Display;
    }

    /// <summary>The seven rebindable live hotkeys and their defaults.</summary>
    public sealed record LiveHotkeySettings
    {
        // Legacy unified ⌥↑/⌥↓ phrase binds — migrated away on load. Compared never stored.
        public static readonly LiveKeyCombo LegacyPreviousPhrase = new(false, true, false, false, "Up");
        public static readonly LiveKeyCombo LegacyNextPhrase = new(false, true, false, false, "Down");

        /// <summary>
        /// The instance initializers below supply every default, and MigrateLineKeys copies its
        /// replacement phrase keys from here.
        /// </summary>
        public static LiveHotkeySettings Defaults { get; } = new();

        /// <summary>
        /// The defaults: respond now is Ctrl+Alt+Shift+A, answers step with Alt+Left/Right, and
        /// phrases with Ctrl+Up/Down.
        /// </summary>
        public LiveKeyCombo AnswerNow { get; init; } = new(true, true, true, false, "A");
        public LiveKeyCombo NextAnswer { get; init; } = new(false, true, false, false, "Right");
        public LiveKeyCombo PreviousAnswer { get; init; } = new(false, true, false, false, "Left");
        public LiveKeyCombo PreviousPhrase { get; init; } = new(true, false, false, false, "Up");
        public LiveKeyCombo NextPhrase { get; init; } = new(true, false, false, false, "Down");

        /// <summary>⌥↑/⌥↓ were the historical unified binds for phrase nav.
        /// On load, move phrase nav to ⌃↑/⌃↓.</summary>
        public LiveHotkeySettings MigrateLineKeys() =>
            PreviousPhrase == LegacyPreviousPhrase && NextPhrase == LegacyNextPhrase
                ? this with { PreviousPhrase = Defaults.PreviousPhrase, NextPhrase = Defaults.NextPhrase }
                : this;

        /// <summary>
        /// With the defaults this reads "Ctrl+↑ Ctrl+↓ move lines".
        /// </summary>
        public string LineKeysHint => $"{PreviousPhrase.Display} {NextPhrase.Display} move lines";

        /// <summary>
        /// Hide and Pause add Alt to the Ctrl+Up/Down phrase keys, so by value they differ from the
        /// phrase defaults.
        /// </summary>
        public LiveKeyCombo Hide { get; init; } = new(true, true, false, false, "Up");
        public LiveKeyCombo Pause { get; init; } = new(true, true, false, false, "Down");

        /// <summary>
        /// The discard arm maps Pause and any undefined value to Pause, which matches the fallback
        /// in Label, WireName and With.
        /// </summary>
        public LiveKeyCombo this[LiveHotkeyAction a] => a switch
        {
            LiveHotkeyAction.AnswerNow => AnswerNow,
            LiveHotkeyAction.NextAnswer => NextAnswer,
            LiveHotkeyAction.PreviousAnswer => PreviousAnswer,
            LiveHotkeyAction.PreviousPhrase => PreviousPhrase,
            LiveHotkeyAction.NextPhrase => NextPhrase,
            LiveHotkeyAction.Hide => Hide,
            _ => Pause,
        };

        /// <summary>
        /// These camelCase names are fixed strings, separate from the enum identifiers, so renaming
        /// an enum member does not change them.
        /// </summary>
        public static string WireName(LiveHotkeyAction a) => a switch
        {
            LiveHotkeyAction.AnswerNow => "answerNow",
            LiveHotkeyAction.NextAnswer => "nextAnswer",
            LiveHotkeyAction.PreviousAnswer => "previousAnswer",
            LiveHotkeyAction.PreviousPhrase => "previousPhrase",
            LiveHotkeyAction.NextPhrase => "nextPhrase",
            LiveHotkeyAction.Hide => "hide",
            _ => "pause",
        };

        /// <summary>
        /// Each arm returns a copy with one property replaced and leaves the current instance as it
        /// was.
        /// </summary>
        public LiveHotkeySettings With(LiveHotkeyAction a, LiveKeyCombo c) => a switch
        {
            LiveHotkeyAction.AnswerNow => this with { AnswerNow = c },
            LiveHotkeyAction.NextAnswer => this with { NextAnswer = c },
            LiveHotkeyAction.PreviousAnswer => this with { PreviousAnswer = c },
            LiveHotkeyAction.PreviousPhrase => this with { PreviousPhrase = c },
            LiveHotkeyAction.NextPhrase => this with { NextPhrase = c },
            LiveHotkeyAction.Hide => this with { Hide = c },
            _ => this with { Pause = c },
        };
    }

    public enum LiveHotkeyConflictKind
    {
        /// <summary>
        /// Going by its message, Shift alone does not satisfy this rule; Ctrl, Alt or Win must be
        /// held.
        /// </summary>
        NeedsModifier,
        CaptureShortcut,
        OverlayDismiss,
        OverlayStep,
        AnswerNowShortcut,
        Duplicate,
        /// <summary>Another application holds it.</summary>
        TakenElsewhere,
    }

    /// <summary>Why a proposed binding can't be used.</summary>
    public sealed record LiveHotkeyConflict(
        LiveHotkeyConflictKind Kind,
        LiveHotkeyAction Action,
        LiveKeyCombo Combo,
        LiveHotkeyAction? With = null)
    {
        /// <summary>
        /// When With is null in a Duplicate conflict, the interpolated label is empty and the
        /// sentence ends after "used by". TakenElsewhere and any undefined kind fall to the final
        /// arm.
        /// </summary>
        public string Message => Kind switch
        {
            LiveHotkeyConflictKind.NeedsModifier =>
                $"{Action.Label()} ({Combo.Display}) needs Ctrl, Alt or Win.",
            LiveHotkeyConflictKind.CaptureShortcut =>
                $"{Action.Label()} ({Combo.Display}) is ValneLio’s capture shortcut. Choose other keys.",
            LiveHotkeyConflictKind.OverlayDismiss =>
                $"{Action.Label()} ({Combo.Display}) closes ValneLio’s answer overlay. Choose other keys.",
            LiveHotkeyConflictKind.OverlayStep =>
                $"{Action.Label()} ({Combo.Display}) scrolls ValneLio’s coding answer. Choose other keys.",
            LiveHotkeyConflictKind.AnswerNowShortcut =>
                $"{Action.Label()} ({Combo.Display}) is the respond-now hotkey. Choose other keys.",
            LiveHotkeyConflictKind.Duplicate =>
                $"{Action.Label()} ({Combo.Display}) is already used by {With?.Label()}.",
            _ =>
                $"{Action.Label()} ({Combo.Display}) is already used by Windows or another app.",
        };
    }

    /// <summary>Validation for a whole candidate <see cref="LiveHotkeySettings"/> at once.</summary>
    public sealed record LiveHotkeyPlan(
        IReadOnlyDictionary<LiveHotkeyAction, LiveKeyCombo> Bindings,
        IReadOnlyList<LiveHotkeyConflict> Conflicts);
}
