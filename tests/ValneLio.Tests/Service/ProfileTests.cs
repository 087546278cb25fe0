using ValneLio.Core.Auth;
using ValneLio.Windows.ViewModels;

namespace ValneLio.Tests.Service;

public sealed class ProfileTests
{
    [Fact]
    public async Task Profile_edits_go_through_the_service_handle_check()
    {
        await using var service = await StandIn.StartAsync();
        // Another account on another computer claims "alan_t" first, so the desk's check finds it
        // taken.
        var other = new Computer(service, "OTHER-PC");
        await other.SignInAsync(login: "alan");
        await new ProfileService(other.Api, other.Auth).UpdateHandleAsync("alan_t", default);
        var desk = new Desk(service);
        // The view model exists before sign-in and has to pick up the profile when it happens.
        var profile = desk.Settings().Account.Profile;
        await desk.Computer.SignInAsync(login: "grace");
        Assert.Equal("Grace", profile.DisplayName);

        profile.HandleDraft = "alan_t";
        // The availability check runs asynchronously; each draft's result is awaited before
        // asserting.
        await profile.PendingCheck;
        Assert.Equal(ProfileFieldState.Taken, profile.HandleState);
        profile.HandleDraft = "grace_h";
        await profile.PendingCheck;
        Assert.Equal(ProfileFieldState.Available, profile.HandleState);
        await profile.SaveHandleCommand.ExecuteAsync(null);
        Assert.Equal("grace_h", profile.Handle);
        // After one save the handle can no longer be changed.
        Assert.False(profile.CanChangeHandle);

        profile.DisplayNameDraft = "Grace H";
        await profile.SaveDisplayNameCommand.ExecuteAsync(null);
        Assert.Equal("Grace H", profile.DisplayName);
        var token = await desk.Computer.Auth.ValidAccessTokenAsync(TimeSpan.FromMinutes(1), default);
        // Read back from the service, not the view model, to show both edits were stored.
        var saved = await desk.Computer.Api.MeAsync(token, default);
        Assert.Equal(("grace_h", "Grace H"), (saved.Handle, saved.DisplayName));
    }

    [Fact]
    public async Task Signup_by_invite_asks_for_a_code_checks_it_and_signs_in_with_it()
    {
        await using var service = await StandIn.StartAsync();
        // Only the listed invite is accepted while signup needs an invite.
        await service.SetAsync(new { signup_mode = "invite", invites = new[] { "TE-ABCD-2345" } });
        var desk = new Desk(service);
        var account = desk.Settings().Account;
        account.SetVisible(true);
        await account.SettleAsync();

        // Signing in without an invite ends on the invite step, with the provider tiles off.
        await desk.Computer.BrowseAsync(() => account.SignInWithoutInviteAsync(AuthProvider.Github));
        Assert.Equal(SignedOutView.Invite, account.SignedOutView);
        Assert.False(account.ProviderTilesEnabled);

        account.Invite.Code = "zzzz2345";
        await Computer.Until(() => account.Invite.Check is not (InviteCheckState.Idle or InviteCheckState.Checking));
        Assert.Equal(InviteCheckState.Invalid, account.Invite.Check);
        // Entered in lower case without prefix or dashes, it still matches "TE-ABCD-2345".
        account.Invite.Code = "abcd2345";
        await Computer.Until(() => account.Invite.Check is not (InviteCheckState.Idle or InviteCheckState.Checking));
        Assert.Equal(InviteCheckState.Valid, account.Invite.Check);

        await desk.Computer.BrowseAsync(() => account.SignInCommand.ExecuteAsync(AuthProvider.Github));
        Assert.Equal(AccountRoot.SignedIn, account.Root);
    }
}
