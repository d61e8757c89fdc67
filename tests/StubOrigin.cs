using System.Collections.Concurrent;

namespace ValroNo.Core.Tests;

/// <summary>
/// Sends ClientApi's requests to the API stand-in that stubs/run starts, and keeps each request's
/// path and body so that a test can see what the service was told.
/// </summary>
sealed class StubOrigin(bool tamperPassword = false) : DelegatingHandler(new HttpClientHandler())
{
    private static readonly Uri Origin = new("http://127.0.0.1:5080/");

    public ConcurrentQueue<string> Sent { get; } = new();
    // Requests whose path ends with this get no answer, so they run into ClientApi's deadline.
    public string? Stalled { get; set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        request.RequestUri = new Uri(Origin, request.RequestUri!.PathAndQuery);
        Sent.Enqueue($"{request.RequestUri.AbsolutePath} {(request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct))}");
        if (Stalled is { } stalled && request.RequestUri.AbsolutePath.EndsWith(stalled)) { await Task.Delay(Timeout.Infinite, ct); }
        var response = await base.SendAsync(request, ct);
        // A lease whose password no longer matches is one that the VPN server must reject.
        if (tamperPassword && request.RequestUri.AbsolutePath.EndsWith("/leases"))
        {
            response.Content = new StringContent((await response.Content.ReadAsStringAsync(ct)).Replace("\"password\":\"", "\"password\":\"x"));
        }
        return response;
    }
}
