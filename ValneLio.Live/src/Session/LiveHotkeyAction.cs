/*
 * Defines the seven live shortcuts a user can rebind, the labels shown for them, and the fixed
 * subset used during a teleprompter trial. Other code uses the enum values as keys for settings,
 * wire names and conflict reports.
 */
using System.Collections.Generic;
using ValneLio.Core.Models;

namespace ValneLio.Live.Session
{
    /// <summary>One user-rebindable <c>/live</c> shortcut (no capture key — that is a settings
    /// <see cref="HotKey"/>).</summary>
    public enum LiveHotkeyAction
    {
        AnswerNow,
        NextAnswer,
        PreviousAnswer,
        PreviousPhrase,
        NextPhrase,
        Hide,
        Pause,
    }

    /// <summary>
    /// Label's discard arm catches Pause and also any undefined cast value, so every input gets
    /// some text and none throws.
    /// </summary>
    public static class LiveHotkeyActions
    {
        public static string Label(this LiveHotkeyAction a) => a switch
        {
            LiveHotkeyAction.AnswerNow => "Respond now",
            LiveHotkeyAction.NextAnswer => "Next answer",
            LiveHotkeyAction.PreviousAnswer => "Previous answer",
            LiveHotkeyAction.PreviousPhrase => "Previous phrase",
            LiveHotkeyAction.NextPhrase => "Next phrase",
            LiveHotkeyAction.Hide => "Hide / show",
            _ => "Pause / resume auto-advance",
        };

        /// <summary>The six actions enabled during a teleprompter trial.
        /// Answer-now stays off here.</summary>
        public static IReadOnlyList<LiveHotkeyAction> Teleprompter { get; } =
            [
                LiveHotkeyAction.NextAnswer,
                LiveHotkeyAction.PreviousAnswer,
                LiveHotkeyAction.PreviousPhrase,
                LiveHotkeyAction.NextPhrase,
                LiveHotkeyAction.Hide,
                LiveHotkeyAction.Pause,
            ];
    }
}
