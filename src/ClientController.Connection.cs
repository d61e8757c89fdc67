using System.Net;

namespace ValroNo.Core;

public sealed record VpnLaunchRequest(string Profile, string Username, string Password);
/// <summary>
/// State is lowercased before matching, so any casing works.
/// </summary>
public sealed record VpnStatus(
    string State,
    string Message,
    long BytesIn = 0,
    long BytesOut = 0,
    string? AssignedIp = null);

public sealed partial class ClientController
{
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    private async Task ConnectAttemptAsync(string locationId, CancellationToken ct)
    {
        var lease = _lease = await _api.LeaseAsync(locationId, ct);
        using var negotiating = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var heartbeat = NegotiationHeartbeatAsync(negotiating.Token);
        try { await _engine.StartAsync(new VpnLaunchRequest(lease.Profile, lease.Username, lease.Password), ct); }
        finally { negotiating.Cancel(); await heartbeat; }
    }

    private async Task MonitorAsync(string locationId, CancellationTokenSource session)
    {
        var ct = session.Token;
        // Released whenever the engine leaves "connected", so a drop is handled at once rather than
        // at the next beat; a stale release only makes the loop look at the state once more.
        var moved = new SemaphoreSlim(0);
        void Moved(object? sender, VpnStatus status) { if (_engineState != "connected") { moved.Release(); } }
        _engine.StatusChanged += Moved;
        var outcome = "disconnected";
        ClientSnapshot end;
        try
        {
            while (true)
            {
                try
                {
                    if (_engineState == "connected")
                    {
                        if (!await moved.WaitAsync(HeartbeatInterval, ct) && _lease is { } lease)
                        { await _api.HeartbeatAsync(lease.LeaseId, "connected", ct); }
                        continue;
                    }
                    ct.ThrowIfCancellationRequested();
                    // The account is paused for administrator review, so reconnecting would only be rejected again.
                    if (_engineState == "auth_failed")
                    {
                        outcome = "auth_failed";
                        end = new("error", "The account was rejected. It is paused for administrator review.");
                        break;
                    }
                    await ReleaseAsync("network_error");
                    if (!AutoReconnect) { end = new("disconnected", "The connection was interrupted. Your VPN is disconnected."); break; }
                    await ConnectAttemptAsync(locationId, ct);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    if (ex is ApiException { StatusCode: HttpStatusCode.Unauthorized })
                    {
                        ForgetToken();
                        end = new("error", Friendly(ex));
                        break;
                    }
                    // A failed heartbeat is sent again at the next beat; a failed reconnect is tried again after a pause.
                    if (_engineState is not ("connected" or "auth_failed")) { await Task.Delay(RetryDelay, ct); }
                }
            }
        }
        // DisconnectAsync cancelled the session and owns the teardown.
        catch when (ct.IsCancellationRequested) { return; }
        finally { _engine.StatusChanged -= Moved; }
        await ReleaseAsync(outcome);
        // The session ended on its own, so ConnectAsync may start a new one.
        _session = null; _monitor = null; session.Dispose();
        Publish(end);
    }
}
