/*
 * Drives SecureOpenVpnEngine directly with a lease from the API. A wrong password must end in
 * auth_failed, the right one must bring the tunnel up with an address, and stopping must leave no
 * extra openvpn process.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace ValroNo.Core.Tests;

[Collection("tunnel")]
public class SecureOpenVpnEngineTests
{
    [Fact]
    public async Task Logs_in_through_the_management_interface_and_stops()
    {
        using var api = new ClientApi(new StubOrigin());
        api.Token = (await api.EnrollAsync("TEST-CODE", default)).Token;
        var lease = await api.LeaseAsync("ams", default);
        await using var engine = new SecureOpenVpnEngine();
        var states = new ConcurrentQueue<VpnStatus>();
        engine.StatusChanged += (_, status) => states.Enqueue(status);
        // Counted first, so the final check ignores openvpn processes that were already running.
        var running = Process.GetProcessesByName("openvpn").Length;

        // The rejected login fails StartAsync, and the last state stays auth_failed rather than
        // disconnected.
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.StartAsync(new(lease.Profile, lease.Username, "wrong"), default));
        Assert.Equal("auth_failed", states.Last().State);

        // This start first stops the process left from the rejected attempt.
        await engine.StartAsync(new(lease.Profile, lease.Username, lease.Password), default);
        Assert.Matches(@"^10\.89\.0\.\d+$", states.Last(s => s.State == "connected").AssignedIp);

        await engine.StopAsync();
        Assert.Equal("disconnected", states.Last().State);
        Assert.Equal(running, Process.GetProcessesByName("openvpn").Length);
    }
}
