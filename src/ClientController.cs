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
