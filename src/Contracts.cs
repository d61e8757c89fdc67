using System.Net;

namespace ValroNo.Core;

/// <summary>What a desktop app calls: ClientController's public surface.</summary>
public interface IClientController : IAsyncDisposable
{
    bool AutoReconnect { get; set; }
    event EventHandler<ClientSnapshot>? Changed;
    bool IsActivated { get; }
    bool IsEngineInstalled { get; }
    VpnSetupIssue? SetupIssue { get; }
    Task ActivateAsync(string activationCode, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LocationInfo>> GetLocationsAsync(CancellationToken cancellationToken = default);
    Task ConnectAsync(string locationId, CancellationToken cancellationToken = default);
    Task DisconnectAsync();
    Task SignOutAsync();
}

public interface IVpnEngine : IAsyncDisposable
{
    bool IsInstalled { get; }
    /// <summary>The first missing component, or null when nothing is missing.</summary>
    VpnSetupIssue? SetupIssue { get; }
    event EventHandler<VpnStatus>? StatusChanged;
    /// <summary>Completes once the tunnel is up; throws when it can't come up.</summary>
    Task StartAsync(VpnLaunchRequest request, CancellationToken ct);
    Task StopAsync();
}

public interface ICredentialStore
{
    /// <summary>The device token, or null when there is none.</summary>
    string? Load();
    void Save(string token);
    void Delete();
}

public sealed class ApiException(HttpStatusCode statusCode, string message) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}

public sealed class ClientOperationException(string message) : Exception(message);
