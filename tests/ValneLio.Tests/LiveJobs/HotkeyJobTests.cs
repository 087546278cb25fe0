using ValneLio.Core.Models;
using ValneLio.Live.Config;
using ValneLio.Live.Detection;
using ValneLio.Live.Presentation;
using ValneLio.Live.Session;

namespace ValneLio.Tests.LiveJobs;

[Collection("Live")]
public sealed class HotkeyJobTests
{
    /// <summary>The system's hotkey table: what is held, and the press of a held combo.</summary>
    private sealed class Registrar : ILiveHotkeyRegistrar
    {
        /// <summary>
        /// Registering a combo again replaces its action. Releasing removes by combo, whatever
        /// action is held then.
        /// </summary>
        public readonly Dictionary<LiveKeyCombo, Action> Held = [];

        public IDisposable? TryRegister(LiveKeyCombo combo, Action onPressed)
        {
            Held[combo] = onPressed;
            return new Release(() => Held.Remove(combo));
        }

        private sealed class Release(Action release) : IDisposable
        {
            public void Dispose() => release();
        }
    }

    [Fact(Timeout = 60_000)]
    public async Task Configured_combos_are_held_conflicts_reported_and_a_press_answers()
    {
        await using var rig = await LiveRig.StartAsync(["We moved the billing service to Kubernetes last year"]);
        var capture = new HotKey("L", Control: true, Shift: true);
        // AnswerNow is set to the same Ctrl+Shift+L combo as the capture shortcut, which forces a
        // conflict.
        var clash = LiveKeyCombo.FromCaptureShortcut(capture);
        rig.Settings = LiveSettings.Defaults with { ShowLiveTranscript = true, Hotkeys = LiveHotkeySettings.Defaults with { AnswerNow = clash } };
        var registrar = new Registrar();
        // As CompositionRoot joins them.
        var hotkeys = await rig.Ui.Run(() => new LiveHotkeys(registrar,
            () => new LiveHotkeyInputs(rig.Live.State.Kind, rig.Settings.ShowTeleprompter, rig.Settings.Hotkeys,
                rig.Live.Teleprompter.HoldsAnswers, false, LiveKeyCombo.FromCaptureShortcut(capture)),
            action => LiveHotkeys.Perform(action, rig.Live)));
        var heard = new List<string>();
        rig.Live.Caption += c => heard.Add(c.Text);

        await rig.Ui.Run(() => rig.Live.StartPractice());
        await rig.Listening();
        // The inputs lambda reads rig.Settings on every Refresh, so changing Settings and
        // refreshing again picks up the new hotkeys.
        await rig.Ui.Run(hotkeys.Refresh);
        var conflict = Assert.Single(hotkeys.Conflicts);
        Assert.Equal((LiveHotkeyConflictKind.CaptureShortcut, LiveHotkeyAction.AnswerNow), (conflict.Kind, conflict.Action));
        // While the clash is reported, the registrar holds nothing.
        Assert.Empty(registrar.Held);

        rig.Settings = rig.Settings with { Hotkeys = LiveHotkeySettings.Defaults };
        await rig.Ui.Run(hotkeys.Refresh);
        Assert.Empty(hotkeys.Conflicts);
        // After the reset, the default AnswerNow combo is held, and its stored action is what a
        // press would run.
        var press = Assert.Single(registrar.Held, h => h.Key == LiveHotkeySettings.Defaults.AnswerNow).Value;

        // A statement fires nothing by itself; the answer-now press answers it.
        rig.Mic.Speak(2.5);
        await rig.Until(() => heard.Any(t => t.Contains("Kubernetes")));
        // Gives a statement time to fire, if it were going to, before checking that no card
        // exists.
        await Task.Delay(1500);
        Assert.Empty(await rig.Ui.Run(() => rig.Live.Cards));
        // The press runs on the UI thread, where the test's other calls to the controller run.
        await rig.Ui.Run(press);
        await rig.Until(() => rig.Live.Cards.Any(c => c.Kind == TriggerKind.Hotkey && c.Express.Length > 0));
    }

    [Fact(Timeout = 60_000)]
    public async Task The_settings_recorder_saves_a_combo_pressed_one_key_at_a_time()
    {
        await using var rig = await LiveRig.StartAsync([]);
        var page = await rig.PageAsync();
        // As the Live pane's recorder button passes each key down: Ctrl, then Alt, then K.
        await rig.Ui.RunAsync(async () =>
        {
            page.BeginRecording(LiveHotkeyAction.AnswerNow);
            // 0x11 and 0x12 are the Windows virtual-key codes for Ctrl and Alt. Each later call
            // also reports the modifiers already held.
            await page.RecordKeyAsync(LiveKeyRecorder.Interpret(0x11, true, false, false, false));
            await page.RecordKeyAsync(LiveKeyRecorder.Interpret(0x12, true, true, false, false));
            await page.RecordKeyAsync(LiveKeyRecorder.Interpret('K', true, true, false, false));
        });
        Assert.Equal(new LiveKeyCombo(true, true, false, false, "K"), await rig.Ui.Run(() => page.CurrentLive.Hotkeys.AnswerNow));
    }
}
