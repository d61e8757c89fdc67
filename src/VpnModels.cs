namespace ValroNo.Core;

/// <summary>
/// A single component missing from the local PC environment.
/// </summary>
public sealed record VpnSetupIssue(SetupComponent Component, string Message);

public enum SetupComponent { Engine, NetworkDriver }

/// <summary>
/// Server location option.
/// </summary>
public sealed record LocationInfo(string Id, string Name, string CountryCode, string City, bool Available);

public sealed record LocationResponse(IReadOnlyList<LocationInfo> Locations);

public sealed record Enrollment(string Token);

public sealed record LeaseResponse(string LeaseId, string ServerName, string Profile, string Username, string Password);

/// <summary>
/// Snapshot of the client's current connection state.
/// </summary>
public sealed record ClientSnapshot(
    string State,
    string Message,
    string? ServerName = null,
    string? AssignedIp = null,
    long BytesIn = 0,
    long BytesOut = 0,
    DateTimeOffset? ConnectedAt = null);

/// <summary>
/// Message passed to the background connection engine; Type names its kind, and any field a message
/// leaves unset keeps its default of null, or 0 for ProcessId.
/// </summary>
internal sealed record EngineMessage(string Type, string? Nonce = null, VpnLaunchRequest? Request = null, VpnStatus? Status = null, int ProcessId = 0);
