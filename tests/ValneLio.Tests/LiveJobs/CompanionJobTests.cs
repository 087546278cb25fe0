using ValneLio.Core.Companion;
using ValneLio.Core.CompanionService;
using ValneLio.Core.Models;
using ValneLio.Live.Answer;
using ValneLio.Live.Companion;
using ValneLio.Live.Config;

namespace ValneLio.Tests.LiveJobs;

[Collection("Live")]
public sealed class CompanionJobTests
{
    /// <summary>A paired phone's delivery channel: what it was handed.</summary>
    private sealed class PairedPhone : ICompanionDelivery
    {
        /// <summary>
        /// Filled by SendLive from whichever thread the binding sends on, so every read and write
        /// takes the list's lock.
        /// </summary>
        public readonly List<LiveForwardEvent> Live = [];
        public bool IsPaired => true;
        public bool HasLocalLink => true;
        /// <summary>
        /// These events have empty accessors, so handlers are dropped and never raised.
        /// </summary>
        public event Action? Changed { add { } remove { } }
        public event Action<string>? PhoneEndedPairing { add { } remove { } }
        public string NewTriggerId() => Guid.NewGuid().ToString("N");
        public void Activate() { }
        public void PairingDidChange(bool phoneConnected) { }
        public void OutputTargetDidChange(OutputTarget target) { }
        public void SendStarted(string triggerId, string preset) { }
        public void SendFailed(string triggerId, string code, string message) { }
        public void Forward(CompanionForwardPayload payload) { }
        public void SendLive(LiveForwardEvent liveEvent) { lock (Live) Live.Add(liveEvent); }
        public void LiveSessionEnded() { }
        public void Disconnect(CompanionPairingEndReason reason) { }
    }

    [Fact(Timeout = 60_000)]
    public async Task Live_lines_and_suggestions_reach_the_phone()
    {
        const string question = "How do you handle database migrations in production";
        await using var rig = await LiveRig.StartAsync([question]);
        rig.Settings = LiveSettings.Defaults with { MeetingApps = ["zoom.exe"] };
        rig.Running.Add("Zoom.exe");
        var phone = new PairedPhone();
        var model = await rig.ModelAsync(AppSettings.Defaults with { Configured = true, OutputTarget = OutputTarget.IPhone }, phone);
        // As CompositionRoot binds it.
        await rig.Ui.Run(() => CompanionLiveBinding.Bind(rig.Live, model, phone, () => "TEST-PC",
            CompanionLiveClock.Create(TimeProvider.System, rig.Ui)));

        await rig.Ui.Run(() => { rig.Live.CallInProgress = () => true; rig.Live.Activate(); });
        await rig.Listening();
        rig.Meeting.Speak(3);
        // Waits for an advanced phase to finish before checking what reached the phone.
        await rig.Until(() => rig.Live.Cards.Any(c => c.AdvancedStatus == PhaseState.Done), 30);

        // Copies under the lock so that enumerating cannot race a concurrent SendLive.
        LiveForwardEvent.Line[] Lines() { lock (phone.Live) return [.. phone.Live.OfType<LiveForwardEvent.Line>()]; }
        await rig.Until(() => Lines().Any(l => l is { Speaker: CompanionLiveSpeaker.Suggestion, IsFinal: true }));
        // The first event the phone gets must be Started, carrying the computer name given to
        // Bind.
        var started = Assert.IsType<LiveForwardEvent.Started>(phone.Live[0]);
        Assert.Equal("TEST-PC", started.ComputerName);
        Assert.Contains(Lines(), l => l is { Speaker: CompanionLiveSpeaker.Interviewer, IsFinal: true, Text: question });
        Assert.Contains(question, Lines().Last(l => l.Speaker == CompanionLiveSpeaker.Suggestion).Text);
    }
}
