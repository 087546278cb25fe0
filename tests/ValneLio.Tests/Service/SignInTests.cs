using ValneLio.Core.Auth;

namespace ValneLio.Tests.Service;

public sealed class SignInTests
{
    [Fact]
    public async Task Sign_in_then_device_takeover_then_sign_out()
    {
        await using var service = await StandIn.StartAsync();
        var desk = new Computer(service, "DESK-PC");
        await desk.SignInAsync(AuthProvider.Github);
        Assert.Equal("User", Assert.IsType<AuthenticationState.SignedIn>(desk.Auth.State).User.DisplayName);
        Assert.NotNull(desk.Secrets.Read(AuthenticationService.SessionKey));
        // Taken before the takeover, so its rejection afterwards can be shown.
        var deskToken = await desk.Auth.ValidAccessTokenAsync(TimeSpan.FromMinutes(1), default);

        // The same account on a second computer asks before moving the session there.
        var laptop = new Computer(service, "LAPTOP");
        await laptop.SignInAsync(AuthProvider.Github);
        var takeover = Assert.IsType<AuthenticationState.DeviceTakeover>(laptop.Auth.State);
        Assert.Equal("DESK-PC", takeover.Prompt.Device.Name);
        await laptop.Auth.ConfirmTakeoverAsync(default);
        Assert.IsType<AuthenticationState.SignedIn>(laptop.Auth.State);
        // The old computer's token now fails with device_evicted.
        var evicted = await Assert.ThrowsAsync<AuthApiException>(() => desk.Api.MeAsync(deskToken, default));
        Assert.Equal("device_evicted", evicted.Code);

        // Signing out ends the session on the service too, and forgets it here.
        var laptopToken = await laptop.Auth.ValidAccessTokenAsync(TimeSpan.FromMinutes(1), default);
        await laptop.Auth.SignOutAsync(default);
        Assert.IsType<AuthenticationState.SignedOut>(laptop.Auth.State);
        Assert.Null(laptop.Auth.ErrorMessage);
        Assert.Null(laptop.Secrets.Read(AuthenticationService.SessionKey));
        // Expected to be refused with 401 once signed out.
        Assert.Equal(401, (await Assert.ThrowsAsync<AuthApiException>(() => laptop.Api.MeAsync(laptopToken, default))).Status);
    }
}
