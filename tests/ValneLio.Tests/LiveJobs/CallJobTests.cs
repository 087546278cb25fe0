using ValneLio.Live.Capture;
using ValneLio.Live.Config;
using ValneLio.Live.Session;

namespace ValneLio.Tests.LiveJobs;

[Collection("Live")]
public sealed class CallJobTests
{
    /// <summary>The Windows monitor's decision over a process table the test gives: zoom.exe's child holds the microphone.</summary>
    private sealed class CapturingMonitor : IMeetingCallMonitor
    {
        /// <summary>
        /// Reports from a pool thread rather than the caller's. Process 301 is the child of 300
        /// (Zoom.exe) and is the one holding the microphone. The table spells Zoom.exe while the
        /// watched list has zoom.exe, and the asserts below expect the configured spelling back.
        /// </summary>
        public void Start(IReadOnlyList<string> watched, Action<IReadOnlySet<string>> onChange) => Task.Run(() =>
            onChange(MeetingProcesses.AppsInCall([301],
                [new ProcessEntry(300, 1, "Zoom.exe"), new ProcessEntry(301, 300, "CptHost.exe")], watched, 42)));

        public void Stop() { }
    }

    [Fact(Timeout = 60_000)]
    public async Task A_meeting_app_in_a_call_prompts_and_accepting_starts_live()
    {
        await using var rig = await LiveRig.StartAsync(["Tell me about yourself"]);
        rig.Settings = LiveSettings.Defaults with { MeetingApps = ["zoom.exe"], OnCallStart = LiveOnCallStart.Ask };
        rig.Running.Add("Zoom.exe");
        var presented = 0;
        var calls = await rig.Ui.Run(() =>
        {
            // The last argument posts the coordinator's work onto the rig's UI thread, so the
            // monitor's callback is handled there.
            var c = new LiveCallCoordinator(rig.Live, new CapturingMonitor(), () => rig.Settings, () => true,
                _ => { }, () => { }, null, LiveCallCoordinator.AppName, action => rig.Ui.Post(_ => action(), null));
            c.PromptPresented += () => presented++;
            c.Refresh();
            return c;
        });

        await rig.Until(() => calls.Prompt is not null, 10);
        var prompt = await rig.Ui.Run(() => calls.Prompt!);
        // The prompt must be presented exactly once for one detected call.
        Assert.Equal((LiveCallPromptKind.Start, "Start Live", 1), (prompt.Kind, prompt.PrimaryTitle, presented));

        await rig.Ui.Run(() => calls.Respond(primary: true));
        await rig.Listening();
        Assert.Equal("zoom.exe", await rig.Ui.Run(() => rig.Live.SessionOrigin?.CallApp));
        Assert.Equal(["zoom.exe"], await rig.Ui.Run(() => rig.Live.CapturedMeetingApps));
    }
}
