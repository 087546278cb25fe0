using ValneLio.Core.Companion;
using ValneLio.Core.CompanionService;
using ValneLio.Core.Models;
using ValneLio.Windows.ViewModels;

namespace ValneLio.Tests.Service;

public sealed class CompanionTests
{
    /// <summary>
    /// Configured and sending output to the phone, so analyses go to the companion rather than to
    /// the overlays.
    /// </summary>
    private static readonly AppSettings PhoneOutput = AppSettings.Defaults with { Configured = true, OutputTarget = OutputTarget.IPhone };

    [Fact]
    public async Task Pairing_card_pairs_by_code_refuses_a_wrong_one_and_disconnects()
    {
        await using var service = await StandIn.StartAsync();
        var desk = new Desk(service);
        var account = desk.Settings().Account;
        await desk.Computer.SignInAsync();
        account.SetVisible(true);
        var card = account.Companion!;
        // The card has to reach code entry before anything is typed into it.
        await card.SettleAsync();
        Assert.Equal(CompanionCardView.CodeEntry, card.View);
        using var phone = new Phone();
        var code = await phone.RequestCodeAsync(service);

        // Swaps the last character for '1' if it was '0', else for '0', so the wrong code always
        // differs in one place: "482910" becomes "482911".
        card.Code = code[..^1] + (code[^1] == '0' ? '1' : '0');
        await card.SubmitAsync();
        Assert.Equal("That code didn't work. Check your phone and try again.", card.CodeErrorText);

        card.Code = code;
        await card.SubmitAsync();
        Assert.Equal(CompanionCardView.Connected, card.View);
        Assert.Equal("Pixel", card.PhoneName);
        Assert.Equal("Pixel", Assert.Single(await desk.CompanionApi.DevicesAsync(default)).Name);
        Assert.True(desk.Model.CompanionPaired);

        card.RequestDisconnect();
        await card.ConfirmDisconnectAsync();
        // The service's device event may start a restore of its own; the card settles on code entry.
        await Computer.Until(() => card.View == CompanionCardView.CodeEntry);
        Assert.Empty(await desk.CompanionApi.DevicesAsync(default));
        Assert.False(desk.Model.CompanionPaired);
    }

    [Fact]
    public async Task Phone_output_reaches_the_service_as_companion_captures()
    {
        await using var service = await StandIn.StartAsync();
        var desk = new Desk(service, PhoneOutput);
        await desk.Computer.SignInAsync();
        using var phone = new Phone();
        await desk.PairAsync(await phone.RequestCodeAsync(service));
        desk.Ocr.Fragments = [new("Name a prime number.", 0.9, new(0.1, 0.1, 0.5, 0.04)), new("Seven is prime.", 0.9, new(0.1, 0.2, 0.3, 0.04))];

        // Unpaid, the phone is told the capture failed; paid, the service answers it.
        await AnalysisTests.Analyze(desk);
        // The service log is read only after the pump has finished, so both capture legs are in
        // it.
        await Computer.Until(() => desk.Companion.PumpTask is { IsCompleted: true });
        await service.SetAsync(new { paid = true });
        await AnalysisTests.Analyze(desk);
        await Computer.Until(() => desk.Companion.PumpTask is { IsCompleted: true });

        // Each entry is the route, a space, then the body; the unpaid run should log started then
        // failed, and the paid run should log one more start and one cloud analysis.
        var log = (await service.GetAsync<Dictionary<string, string[]>>("test/companion/log"))["entries"];
        Assert.Equal(["captures/started", "captures/failed"], log[..2].Select(e => e.Split(' ')[0]));
        Assert.Contains("\"code\":\"subscription_required\"", log[1]);
        Assert.Single(log[2..], e => e.StartsWith("captures/started "));
        Assert.Contains("\"delivery\":\"cloud\"", Assert.Single(log[2..], e => e.StartsWith("analyze ")));
        // With output on the phone, nothing is shown on this computer.
        Assert.Empty(desk.Overlays.Results);
    }

    [Fact]
    public async Task Local_link_handshakes_with_the_pinned_phone_and_carries_live_lines_and_results()
    {
        await using var service = await StandIn.StartAsync();
        await service.SetAsync(new { paid = true });
        var desk = new Desk(service, PhoneOutput);
        await desk.Computer.SignInAsync();
        using var phone = new Phone();
        await desk.PairAsync(await phone.RequestCodeAsync(service));
        // A nonzero port means the local link is listening.
        await Computer.Until(() => desk.Advertiser.Port != 0);

        var macId = (await desk.CompanionApi.PairingStatusAsync(default)).MacDeviceId!;
        // The phone pins the computer's identity key from the key store; the handshake succeeds
        // only against that key.
        await phone.HandshakeAsync(desk.Advertiser.Port, desk.Pairing.ConnectedPhone!.Id, macId, desk.Keys.Identity().PublicKey);
        // The link counts as up only once a first sealed message arrives after the handshake.
        await phone.WriteAsync(phone.Seal(CompanionMessageType.SyncRequest));
        await Computer.Until(() => desk.Companion.HasLocalLink);

        desk.Companion.SendLive(new LiveForwardEvent.Line("live-1", "line-1", 1, CompanionLiveSpeaker.Interviewer, "Tell me about yourself.", true));
        var line = CompanionLiveLineEvent.FromJsonValue((await phone.ReceiveAsync(CompanionMessageType.LiveLine)).P!);
        Assert.Equal("Tell me about yourself.", line.Line.Text);

        desk.Ocr.Fragments = [new("Name a prime number.", 0.9, new(0.1, 0.1, 0.5, 0.04)), new("Seven is prime.", 0.9, new(0.1, 0.2, 0.3, 0.04))];
        desk.Model.AnalyzeCurrentDisplay();
        await phone.ReceiveAsync(CompanionMessageType.CaptureStarted);
        var result = CompanionCaptureResult.FromJsonValue((await phone.ReceiveAsync(CompanionMessageType.CaptureResult)).P!);
        Assert.Equal(("Seven is prime.", "Name a prime number."), (result.Text, result.QuestionTitle));

        // A frame altered on the way ends the session as a channel error.
        var tampered = phone.Seal(CompanionMessageType.Ping);
        // One flipped bit in the sealed bytes must stop the frame from opening.
        tampered[^1] ^= 0x01;
        await phone.WriteAsync(tampered);
        // Drains frames until the computer closes the socket.
        while (await phone.ReadAsync() is not null) { }
        await Computer.Until(() => !desk.Companion.HasLocalLink);
        Assert.Contains("Local link session ended; reason=ChannelError", desk.Computer.Log.Lines);
    }
}
