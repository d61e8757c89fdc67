/*
 * Runs ClientController end to end through StubOrigin and a real OpenVPN process. The tests cover
 * activation, token handling, connecting, disconnecting, rejection and reconnection, judged by the
 * requests sent and the last published snapshot. Activated enrolls a controller with a fresh token
 * file and only then starts recording snapshots into _last, and Until polls for outcomes that
 * arrive in the background.
 */
using System.Diagnostics;
using System.Net;

namespace ValroNo.Core.Tests;

// Tunnels come up one at a time, so that a test can tell its own openvpn process apart.
[Collection("tunnel")]
public class ClientControllerTests
{
    /// <summary>
    /// The 5-second API deadline is what the stalled lease request runs into.
    /// </summary>
    private static ClientController Controller(StubOrigin api, string store) =>
        new(new SecureOpenVpnEngine(), new ClientApi(api, TimeSpan.FromSeconds(5)), new CredentialStore(store));

    // xunit makes a new instance for each test, so this is the last snapshot of that test's controller.
    private ClientSnapshot? _last;

    private async Task<ClientController> Activated(StubOrigin api)
    {
        // GetTempFileName creates an empty file, which CredentialStore.Load treats as no token, so
        // each controller starts unactivated.
        var controller = Controller(api, Path.GetTempFileName());
        await controller.ActivateAsync("TEST-CODE");
        controller.Changed += (_, snapshot) => _last = snapshot;
        return controller;
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls every 100 ms up to 300 times, about 30 seconds, then asserts once more so that a
        // timeout fails the test.
        for (var i = 0; i < 300 && !done(); i++) { await Task.Delay(100); }
        Assert.True(done());
    }

    [Fact]
    public async Task Activation_outlives_the_controller_until_sign_out()
    {
        var api = new StubOrigin();
        var store = Path.GetTempFileName();
        await using var first = Controller(api, store);
        // A blank code is refused before any request, as the empty Sent queue shows.
        var refused = await Assert.ThrowsAsync<ClientOperationException>(() => first.ActivateAsync(" "));
        Assert.Equal("Enter a valid activation code from your administrator.", refused.Message);
        Assert.Empty(api.Sent);
        await first.ActivateAsync("TEST-CODE");

        // A second controller on the same file reads the saved token, so the activation outlives
        // the first controller.
        await using var second = Controller(new StubOrigin(), store);
        Assert.True(second.IsActivated);
        Assert.Contains(await second.GetLocationsAsync(), l => l is { Id: "fra", CountryCode: "DE", Available: true });
        await second.SignOutAsync();
        Assert.False(second.IsActivated);
        Assert.Null(new CredentialStore(store).Load());
    }

    [Fact]
    public async Task A_revoked_token_is_forgotten()
    {
        var store = new CredentialStore(Path.GetTempFileName());
        store.Save("revoked");
        await using var controller = new ClientController(new SecureOpenVpnEngine(), new ClientApi(new StubOrigin()), store);
        // The service rejects an unknown token with 401, and the controller then deletes it from
        // the store.
        var refused = await Assert.ThrowsAsync<ApiException>(() => controller.GetLocationsAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.False(controller.IsActivated);
        Assert.Null(store.Load());
    }

    [Fact]
    public async Task Connects_and_disconnects_reporting_the_lease()
    {
        var api = new StubOrigin();
        await using var controller = await Activated(api);
        api.Stalled = "/leases";
        // The lease request never answers, so ConnectAsync hits the API deadline and an error
        // snapshot is published.
        await Assert.ThrowsAsync<ClientOperationException>(() => controller.ConnectAsync("fra"));
        Assert.Equal("error", _last?.State);

        api.Stalled = null;
        await controller.ConnectAsync("fra");
        Assert.Equal(("connected", "fra.stub"), (_last?.State, _last?.ServerName));
        Assert.Matches(@"^10\.89\.0\.\d+$", _last?.AssignedIp);

        await controller.DisconnectAsync();
        Assert.Equal("disconnected", _last?.State);
        Assert.EndsWith("/report {\"outcome\":\"disconnected\"}", api.Sent.Last());
    }

    [Fact]
    public async Task A_rejected_login_reports_auth_failed()
    {
        // tamperPassword corrupts the password in the lease response, so the VPN server rejects
        // the login.
        var api = new StubOrigin(tamperPassword: true);
        await using var controller = await Activated(api);
        await Assert.ThrowsAsync<ClientOperationException>(() => controller.ConnectAsync("fra"));
        Assert.EndsWith("/report {\"outcome\":\"auth_failed\"}", api.Sent.Last());
    }

    [Fact]
    public async Task A_dropped_tunnel_reconnects_with_a_new_lease()
    {
        var api = new StubOrigin();
        await using var controller = await Activated(api);
        await controller.ConnectAsync("ams");
        // Kills OpenVPN, matched by its --management-client argument, without a clean exit, so the
        // controller sees the tunnel drop.
        Process.Start("pkill", "-KILL -f management-client").WaitForExit();

        // Reconnection shows as a second lease for ams followed by a connected snapshot.
        await Until(() => api.Sent.Count(r => r.EndsWith("/leases {\"location_id\":\"ams\"}")) == 2 && _last?.State == "connected");
        Assert.Contains(api.Sent, r => r.EndsWith("/report {\"outcome\":\"network_error\"}"));
    }
}
