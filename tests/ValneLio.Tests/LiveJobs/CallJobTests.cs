/*
 * Checks how LiveCallCoordinator reacts when a watched meeting app is in a call. In Ask mode it
 * must raise one Start Live prompt, and accepting it starts a session. In automatic mode the
 * session starts and stops with the call. Both fake monitors run MeetingProcesses.AppsInCall over
 * the same table: Zoom.exe as pid 300 with child CptHost.exe as pid 301, and pid 301 in the
 * leading list while in a call. The coordinator is built and queried through rig.Ui.Run, and its
 * callbacks are posted back through rig.Ui.Post.
 */
using ValneLio.Live.Capture;
using ValneLio.Live.Config;
using ValneLio.Live.Session;

namespace ValneLio.Tests.LiveJobs;

/// <summary>
/// Sharing the xunit "Live" collection keeps these tests from running in parallel with others in
/// it.
/// </summary>
[Collection("Live")]
public sealed class CallJobTests
{
    /// <summary>The Windows monitor's decision over a process table the test gives: zoom.exe's child holds the microphone.</summary>
    private sealed class CapturingMonitor : IMeetingCallMonitor
    {
        /// <summary>
        /// The single report runs on a thread-pool thread via Task.Run, not inside Start, so the
        /// coordinator receives it off the UI thread.
        /// </summary>
        public void Start(IReadOnlyList<string> watched, Action<IReadOnlySet<string>> onChange) => Task.Run(() =>
            onChange(MeetingProcesses.AppsInCall([301],
                [new ProcessEntry(300, 1, "Zoom.exe"), new ProcessEntry(301, 300, "CptHost.exe")], watched, 42)));

        public void Stop() { }
    }

    /// <summary>A monitor the test drives: each report decides over the same process table, with or without zoom.exe's child on the microphone.</summary>
    private sealed class DrivenMonitor : IMeetingCallMonitor
    {
        private IReadOnlyList<string> _watched = [];
        private Action<IReadOnlySet<string>>? _onChange;

        /// <summary>
        /// Start only stores the watched list and callback; nothing is reported until Report is
        /// called.
        /// </summary>
        public void Start(IReadOnlyList<string> watched, Action<IReadOnlySet<string>> onChange) => (_watched, _onChange) = (watched, onChange);

        /// <summary>
        /// Clearing the callback makes any later Report a no-op.
        /// </summary>
        public void Stop() => _onChange = null;

        /// <summary>
        /// Out of a call, the leading list is empty over the same table.
        /// </summary>
        public void Report(bool inCall) => _onChange?.Invoke(MeetingProcesses.AppsInCall(inCall ? [301] : [],
            [new ProcessEntry(300, 1, "Zoom.exe"), new ProcessEntry(301, 300, "CptHost.exe")], _watched, 42));
    }

    [Fact(Timeout = 60_000)]
    public async Task A_meeting_app_in_a_call_prompts_and_accepting_starts_live()
    {
        await using var rig = await LiveRig.StartAsync(["Tell me about yourself"]);
        rig.Settings = LiveSettings.Defaults with { MeetingApps = ["zoom.exe"], OnCallStart = LiveOnCallStart.Ask };
        rig.Running.Add("Zoom.exe");
        // Counts PromptPresented raises; the test expects exactly one.
        var presented = 0;
        var calls = await rig.Ui.Run(() =>
        {
            // The last argument posts coordinator callbacks onto the rig's UI context. Refresh
            // runs only after PromptPresented is hooked, so the prompt is not missed.
            var c = new LiveCallCoordinator(rig.Live, new CapturingMonitor(), () => rig.Settings, () => true,
                _ => { }, () => { }, null, LiveCallCoordinator.AppName, action => rig.Ui.Post(_ => action(), null));
            c.PromptPresented += () => presented++;
            c.Refresh();
            return c;
        });

        await rig.Until(() => calls.Prompt is not null, 10);
        var prompt = await rig.Ui.Run(() => calls.Prompt!);
        Assert.Equal((LiveCallPromptKind.Start, "Start Live", 1), (prompt.Kind, prompt.PrimaryTitle, presented));

        await rig.Ui.Run(() => calls.Respond(primary: true));
        await rig.Listening();
        // The session's call app is the configured lower-case "zoom.exe", although the process is
        // named Zoom.exe.
        Assert.Equal("zoom.exe", await rig.Ui.Run(() => rig.Live.SessionOrigin?.CallApp));
        Assert.Equal(["zoom.exe"], await rig.Ui.Run(() => rig.Live.CapturedMeetingApps));
    }

    [Fact(Timeout = 60_000)]
    public async Task A_call_starts_live_automatically_and_its_end_stops_it()
    {
        await using var rig = await LiveRig.StartAsync(["Tell me about yourself"]);
        rig.Settings = LiveSettings.Defaults with { MeetingApps = ["zoom.exe"], OnCallStart = LiveOnCallStart.StartAutomatically };
        rig.Running.Add("Zoom.exe");
        var monitor = new DrivenMonitor();
        var calls = await rig.Ui.Run(() =>
        {
            var c = new LiveCallCoordinator(rig.Live, monitor, () => rig.Settings, () => true,
                _ => { }, () => { }, null, LiveCallCoordinator.AppName, action => rig.Ui.Post(_ => action(), null));
            c.Refresh();
            return c;
        });

        // Report runs on the test thread, not the UI one.
        monitor.Report(inCall: true);
        await rig.Listening();
        Assert.Equal("zoom.exe", await rig.Ui.Run(() => rig.Live.SessionOrigin?.CallApp));

        // Live stops AutoStopDelay after the call ends.
        monitor.Report(inCall: false);
        // Both conditions must hold: the coordinator no longer sees a call, and the live state has
        // returned to Off.
        await rig.Until(() => !calls.CallInProgress && rig.Live.State.Kind == LiveStateKind.Off, 15);
    }
}
