/*
 * Wraps an HTTP client for a fixed service origin that exchanges snake_case JSON for device
 * enrollment, location listing, lease creation, heartbeats and outcome reports. Every public call
 * goes through SendAsync, which sets a per-request deadline linked to the caller's token, turns
 * failing status codes into user-facing messages in an ApiException, and reads bodies through
 * ReadBoundedAsync under a size cap. The bearer token lives in the client's default headers, so
 * setting Token affects every request sent afterwards. Disposing the instance disposes the
 * underlying HttpClient.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace ValroNo.Core;

public sealed class ClientApi : IDisposable
{
    public static readonly Uri ProductionOrigin = new("https://api.vpn-service.example/");
    /// <summary>
    /// Web defaults plus snake_case naming, so a property named LeaseId maps to lease_id, while
    /// anonymous bodies already written as location_id keep their names. Reads ignore case.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true
    };

    private readonly HttpClient _http;
    private readonly TimeSpan _requestTimeout;

    public ClientApi(HttpMessageHandler? handler = null) : this(handler, TimeSpan.FromSeconds(20))
    {
    }

    internal ClientApi(HttpMessageHandler? handler, TimeSpan requestTimeout)
    {
        if (requestTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(requestTimeout));
        _requestTimeout = requestTimeout;
        // Without a supplied handler, redirects are not followed, so a 3xx reaches SendAsync as a
        // non-success status and gets the default message. A supplied handler keeps its own
        // redirect behaviour.
        _http = handler is null ? new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false
        }) : new HttpClient(handler);
        // Relative paths such as "api/v1/enroll" resolve against this origin, and its trailing
        // slash makes them append rather than replace the last segment.
        _http.BaseAddress = ProductionOrigin;
        // Each request is bounded by its own deadline in SendAsync, so the
        // client-wide timeout is disabled.
        _http.Timeout = Timeout.InfiniteTimeSpan;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("ValroNo-Windows/0.1.2");
    }

    public string? Token
    {
        // Write-only. Null or empty removes the Authorization header for later requests.
        set => _http.DefaultRequestHeaders.Authorization = string.IsNullOrEmpty(value) ? null :
            new AuthenticationHeaderValue("Bearer", value);
    }

    public Task<Enrollment> EnrollAsync(string code, CancellationToken ct) =>
        SendAsync<Enrollment>(HttpMethod.Post, "api/v1/enroll", new { code, device_name = Environment.MachineName }, ct);

    public async Task<IReadOnlyList<LocationInfo>> LocationsAsync(CancellationToken ct)
    {
        var response = await SendAsync<LocationResponse>(HttpMethod.Get, "api/v1/locations", null, ct);
        return response.Locations;
    }

    public Task<LeaseResponse> LeaseAsync(string locationId, CancellationToken ct) => SendAsync<LeaseResponse>(
        HttpMethod.Post, "api/v1/leases", new { location_id = locationId }, ct);

    /// <summary>
    /// Escaping keeps a lease id containing "/" or other reserved characters inside one path
    /// segment. Any JSON reply is accepted and discarded.
    /// </summary>
    public Task HeartbeatAsync(string leaseId, string state, CancellationToken ct) => SendAsync<JsonElement>(
        HttpMethod.Post, $"api/v1/leases/{Uri.EscapeDataString(leaseId)}/heartbeat", new { state }, ct);

    public Task ReportAsync(string leaseId, string outcome, CancellationToken ct = default) => SendAsync<JsonElement>(
        HttpMethod.Post, $"api/v1/leases/{Uri.EscapeDataString(leaseId)}/report", new { outcome }, ct);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // The linked source cancels on the caller's token or after _requestTimeout (20 seconds by
        // default). That single deadline covers sending, reading error bodies and reading the
        // success body.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(_requestTimeout);
        var requestToken = deadline.Token;
        using var request = new HttpRequestMessage(method, path);
        if (body is not null) request.Content = JsonContent.Create(body, options: Json);
        // ResponseHeadersRead returns once headers arrive, so HttpClient does not buffer the body
        // itself; ReadBoundedAsync then reads it under its cap.
        using var response = await _http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, requestToken);
        if (!response.IsSuccessStatusCode)
        {
            var message = response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => "Your device access has expired or was revoked. Activate this device again.",
                HttpStatusCode.Forbidden => "Access is paused. Ask your administrator to review this device and its account.",
                HttpStatusCode.Conflict => "A session is already active or the selected location is busy. Try again shortly.",
                HttpStatusCode.TooManyRequests => "Too many requests. Please wait before trying again.",
                HttpStatusCode.ServiceUnavailable => "No healthy connection is available right now. Try another location or contact your administrator.",
                HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity =>
                    "Check the activation code or selected connection and try again.",
                _ => "The connection service is temporarily unavailable. Please try again."
            };
            // Only 409 bodies are inspected, capped at 4096 bytes. A string detail of
            // "admin_review_required" replaces the generic conflict message.
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                try
                {
                    var error = await ReadBoundedAsync(response.Content, 4096, requestToken);
                    using var document = JsonDocument.Parse(error);
                    if (document.RootElement.ValueKind == JsonValueKind.Object &&
                        document.RootElement.TryGetProperty("detail", out var detail) &&
                        detail.ValueKind == JsonValueKind.String &&
                        detail.GetString() == "admin_review_required")
                    {
                        message = "Access is paused after an authentication rejection. Ask your administrator to review this device and its account before reconnecting.";
                    }
                }
                catch (JsonException)
                {
                    // The status-specific message above remains safe and useful
                    // when the service omits or changes an optional detail code.
                }
                catch (InvalidDataException)
                {
                    // An oversized optional error body must not replace the
                    // status-specific message or leak transport details.
                }
            }
            // Cancellation and transport exceptions are not caught here and reach the caller
            // unchanged.
            throw new ApiException(response.StatusCode, message);
        }
        var payload = await ReadBoundedAsync(response.Content, 300000, requestToken);
        // An empty success body, such as a 204 reply, gives JsonElement callers an empty object.
        // Any other T would make Deserialize throw JsonException on empty input.
        if (payload.Length == 0 && typeof(T) == typeof(JsonElement))
            return (T)(object)JsonSerializer.SerializeToElement(new { });
        var value = JsonSerializer.Deserialize<T>(payload, Json);
        // A literal JSON null deserializes to null and becomes an InvalidDataException.
        return value ?? throw new InvalidDataException("The service returned an invalid response.");
    }

    private static async Task<byte[]> ReadBoundedAsync(HttpContent content, int maximum, CancellationToken ct)
    {
        // A declared oversize length fails before any read, and a missing length compares false.
        // The loop still checks actual bytes: with a maximum of 4096, chunks of 4000 then 200
        // throw because 4200 > 4096, before the second chunk is written.
        if (content.Headers.ContentLength > maximum)
            throw new InvalidDataException("The service response was too large.");
        await using var stream = await content.ReadAsStreamAsync(ct);
        using var bounded = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(buffer, ct)) > 0)
        {
            if (bounded.Length + read > maximum)
                throw new InvalidDataException("The service response was too large.");
            bounded.Write(buffer, 0, read);
        }
        return bounded.ToArray();
    }

    public void Dispose() => _http.Dispose();
}
