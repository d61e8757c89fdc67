/*
 * Runs a VPN client session: it restores a stored device token at construction, enrolls a device
 * through the API, starts a connection with a monitor task, and tears down by stopping the engine
 * before it reports the lease outcome. Activation, connect and the locked part of disconnect are
 * serialized by one single-slot semaphore. While `_session` is set, a further ConnectAsync returns
 * without doing anything. Engine status events are mapped to user-facing snapshots raised through
 * Changed. An Unauthorized reply from the API deletes the stored token, so IsActivated turns
 * false.
 */
using System.Net;

namespace ValroNo.Core;

/// <summary>Owns API leases, VPN engine orchestration, lease monitoring, and teardown.</summary>
public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    private readonly IVpnEngine _engine;
    private readonly ClientApi _api;
    private readonly ICredentialStore _store;
    /// <summary>
    /// Single-slot lock taken by ActivateAsync, ConnectAsync and DisconnectAsync; GetLocationsAsync
    /// and EngineChanged run without it.
    /// </summary>
    private readonly SemaphoreSlim _operations = new(1, 1);
    /// <summary>
    /// Non-null while a connect attempt or its monitor is live; cancelling it is how
    /// DisconnectAsync retires that attempt.
    /// </summary>
    private CancellationTokenSource? _session;
    private Task? _monitor;
    private LeaseResponse? _lease;
    private string? _token;
    /// <summary>
    /// Lowercased last engine state; ConnectAsync's failure path reads it so the lease report says
    /// "auth_failed" rather than "disconnected".
    /// </summary>
    private string _engineState = "disconnected";
    /// <summary>
    /// Last published snapshot, read back by EngineChanged to carry AssignedIp and ConnectedAt
    /// across updates.
    /// </summary>
    private ClientSnapshot _snapshot = new("disconnected", "Your VPN is disconnected.");
    private bool _disposed;

    public bool AutoReconnect { get; set; } = true;
    public event EventHandler<ClientSnapshot>? Changed;
    public bool IsActivated => !string.IsNullOrEmpty(_token);
    public bool IsEngineInstalled => _engine.IsInstalled;
    public VpnSetupIssue? SetupIssue => _engine.SetupIssue;

    public ClientController(IVpnEngine engine, ClientApi api, ICredentialStore store)
    {
        _engine = engine;
        _api = api;
        _store = store;
        // A previously saved token is handed to the API here, so an enrolled device counts as
        // activated without a new code.
        _token = _store.Load();
        _api.Token = _token;
        _engine.StatusChanged += EngineChanged;
    }

    public ClientController() : this(new SecureOpenVpnEngine(), new ClientApi(), new CredentialStore())
    {
    }

    private void Publish(ClientSnapshot snapshot)
    {
        _snapshot = snapshot;
        // Handlers run synchronously on whichever thread publishes.
        Changed?.Invoke(this, snapshot);
    }

    private void EngineChanged(object? sender, VpnStatus status)
    {
        // For example, "starting" is shown as "connecting", "auth_failed" and "network_error" both
        // become "error" with fixed messages, and any other state passes through with the engine's
        // message.
        _engineState = status.State.ToLowerInvariant();
        // ConnectedAt keeps the earlier value while the state stays "connected", so byte-count
        // updates do not reset it; any other state clears it. A status without an IP keeps the
        // previous one.
        Publish(new ClientSnapshot(
            _engineState switch
            {
                "starting" => "connecting",
                "auth_failed" or "network_error" => "error",
                _ => _engineState,
            },
            _engineState switch
            {
                "auth_failed" => "The account was rejected. It is paused for administrator review.",
                "network_error" => "The connection was interrupted. Checking available connections…",
                _ => status.Message,
            },
            _lease?.ServerName,
            status.AssignedIp ?? _snapshot.AssignedIp,
            status.BytesIn,
            status.BytesOut,
            _engineState == "connected" ? _snapshot.ConnectedAt ?? DateTimeOffset.UtcNow : null));
    }

    public async Task ActivateAsync(string activationCode, CancellationToken cancellationToken = default)
    {
        await _operations.WaitAsync(cancellationToken);
        try
        {
            if (_session is not null) { throw new InvalidOperationException("Disconnect before changing device access."); }
            // The 150-character limit is checked before trimming, so surrounding whitespace counts
            // toward it.
            if (string.IsNullOrWhiteSpace(activationCode) || activationCode.Length > 150)
            { throw new ArgumentException("Enter a valid activation code from your administrator."); }
            Publish(new ClientSnapshot("activating", "Activating this Windows device…"));
            var enrollment = await _api.EnrollAsync(activationCode.Trim(), cancellationToken);
            // The token is persisted before it is used in memory, so a later restart restores this
            // enrollment.
            _store.Save(enrollment.Token);
            _token = enrollment.Token;
            _api.Token = _token;
            Publish(new ClientSnapshot("ready", "Device activated. Choose a location and connect."));
        }
        catch (Exception ex)
        {
            // Every failure, validation included, is published as an error and rethrown with the
            // friendly text only; the original exception is not attached.
            Publish(new ClientSnapshot("error", Friendly(ex)));
            throw new ClientOperationException(Friendly(ex));
        }
        finally
        {
            _operations.Release();
        }
    }

    public async Task<IReadOnlyList<LocationInfo>> GetLocationsAsync(CancellationToken cancellationToken = default)
    {
        // Without a token no request is made; an Unauthorized reply clears the token and rethrows
        // the original ApiException.
        if (!IsActivated) { return []; }
        try { return await _api.LocationsAsync(cancellationToken); }
        catch (ApiException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized) { ForgetToken(); throw; }
    }

    public async Task ConnectAsync(string locationId, CancellationToken cancellationToken = default)
    {
        await _operations.WaitAsync(cancellationToken);
        try
        {
            // A second connect while a session exists returns silently instead of failing.
            if (_session is not null) { return; } // An in-flight attempt/watchdog owns the session.
            if (!IsActivated) { throw new InvalidOperationException("Activate your device before connecting."); }
            if (SetupIssue is { } setupIssue) { throw new InvalidOperationException(setupIssue.Message); }
            if (!IsEngineInstalled) { throw new InvalidOperationException("Install the official OpenVPN Community driver and engine before connecting."); }
            // Linked so that either the caller's token or DisconnectAsync's Cancel stops the
            // attempt.
            _session = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            Publish(new ClientSnapshot("connecting", "Finding an available connection…"));
            await ConnectAttemptAsync(locationId, _session.Token);
            _monitor = MonitorAsync(locationId, _session);
        }
        // A request past ClientApi's deadline is cancelled too, but it is an error below, not a cancel.
        catch (OperationCanceledException) when (_session!.IsCancellationRequested)
        {
            // Reached only when the session itself was cancelled, by the caller or by
            // DisconnectAsync; the lease is released and no exception reaches the caller.
            await ReleaseAsync("disconnected");
            _session?.Dispose(); _session = null;
            Publish(new ClientSnapshot("disconnected", "Connection cancelled. Your VPN is disconnected."));
        }
        catch (Exception ex)
        {
            // If the engine last reported an authentication failure, the lease report carries that
            // outcome instead of a plain disconnect.
            await ReleaseAsync(_engineState == "auth_failed" ? "auth_failed" : "disconnected");
            _session?.Dispose(); _session = null;
            if (ex is ApiException { StatusCode: HttpStatusCode.Unauthorized }) { ForgetToken(); }
            Publish(new ClientSnapshot("error", Friendly(ex)));
            throw new ClientOperationException(Friendly(ex));
        }
        finally { _operations.Release(); }
    }

    /// <summary>
    /// Each HeartbeatInterval, while a lease exists, reports "connecting" for it. Cancellation
    /// through ct ends the loop quietly, and any other failure stops the engine.
    /// </summary>
    private async Task NegotiationHeartbeatAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(HeartbeatInterval, ct);
                if (_lease is { } lease) { await _api.HeartbeatAsync(lease.LeaseId, "connecting", ct); }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch { await _engine.StopAsync(); }
    }

    private async Task ReleaseAsync(string outcome)
    {
        // The lease is taken and cleared first, so a repeated ReleaseAsync finds null and sends no
        // second report.
        var lease = _lease; _lease = null;
        try { await _engine.StopAsync(); } catch { }
        if (lease is null) { return; }
        // The API may be the dead part of the VPN; tunnel teardown above is the
        // authoritative local cleanup. The bounded report tells administration
        // why the session ended.
        try
        {
            // The report is abandoned after eight seconds, and its failure is ignored.
            using var reportGiveUp = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            await _api.ReportAsync(lease.LeaseId, outcome, reportGiveUp.Token);
        }
        catch
        {
        }
    }

    public async Task DisconnectAsync()
    {
        // Retire the attempt before waiting for monitor/UI locks.
        try { _session?.Cancel(); } catch (ObjectDisposedException) { }
        // The tunnel is stopped before taking the lock, so it goes down even while ConnectAsync
        // still holds the semaphore.
        await _engine.StopAsync();
        await _operations.WaitAsync();
        try
        {
            // Monitor failures are swallowed because teardown must continue regardless.
            if (_monitor is not null) { try { await _monitor; } catch { } _monitor = null; }
            Publish(new ClientSnapshot("disconnecting", "Closing the VPN connection…"));
            // Local VPN teardown first so a hung HTTP report can never leave
            // the desktop wedged on a Disconnect button.
            await ReleaseAsync("disconnected"); _session?.Dispose(); _session = null;
            Publish(new ClientSnapshot("disconnected", "Your VPN is disconnected."));
        }
        finally { _operations.Release(); }
    }

    private void ForgetToken()
    {
        // Clears the token from the store, from this object and from the API client together.
        _store.Delete(); _token = null; _api.Token = null;
    }

    public async Task SignOutAsync()
    {
        // Disconnecting first lets the lease report still go out with the token before it is
        // forgotten.
        await DisconnectAsync(); ForgetToken();
        Publish(new ClientSnapshot("disconnected", "Device access removed from this PC. An administrator can revoke the device in the panel."));
    }

    /// <summary>
    /// An API message is shown as it is, and so are the argument and state messages this class
    /// raises. A TaskCanceledException from a timeout matches OperationCanceledException and gets
    /// the cancelled text.
    /// </summary>
    private static string Friendly(Exception ex) => ex switch
    {
        ApiException => ex.Message,
        HttpRequestException => "Cannot reach ValroNo. Check your internet connection and try again.",
        OperationCanceledException => "The request was cancelled or timed out. Please try again.",
        ArgumentException or InvalidOperationException => ex.Message,
        _ => "The connection could not be completed. Check OpenVPN installation and ask your administrator to review the endpoint.",
    };

    public async ValueTask DisposeAsync()
    {
        // The flag makes repeated disposal a no-op. The semaphore is disposed last because
        // DisconnectAsync still needs it.
        if (_disposed) { return; }
        _disposed = true;
        await DisconnectAsync();
        _engine.StatusChanged -= EngineChanged;
        await _engine.DisposeAsync();
        _api.Dispose();
        _operations.Dispose();
    }
}
