using ValneLio.Core.Notices;
using ValneLio.Windows.ViewModels;

namespace ValneLio.Tests.Service;

public sealed class AccountTests
{
    [Fact]
    public async Task Unpaid_shows_the_subscription_notice_and_paid_use_fills_the_usage_gauge()
    {
        await using var service = await StandIn.StartAsync();
        var desk = new Desk(service);
        var settings = desk.Settings();
        await desk.Computer.SignInAsync();
        await desk.Model.WhenIdleAsync();
        Assert.Equal(AccountRoot.SignedIn, settings.Account.Root);
        // Signed in but unpaid: the notice appears before any analysis runs.
        Assert.Contains(settings.Notifications.Notices, n => n.Kind == NoticeId.NoSubscription);

        // Unpaid, the service refuses the analysis.
        desk.Ocr.Fragments = [new("What is 2 + 2?", 0.9, new(0.1, 0.1, 0.5, 0.04)), new("4", 0.9, new(0.1, 0.2, 0.1, 0.04))];
        await AnalysisTests.Analyze(desk);
        Assert.Equal("subscription_required", Assert.Single(desk.Overlays.Failures).Failure.Code);

        // Paid by the test's own call: the analysis counts against today's budget, and the open pane reads it.
        await service.SetAsync(new { paid = true, daily_budget = 4 });
        await AnalysisTests.Analyze(desk);
        settings.Account.SetVisible(true);
        await Computer.Until(() => settings.Account.Usage.Percent == 25);
        Assert.StartsWith("Resets ", settings.Account.Usage.Footer);
    }
}
