// Stand-in for the VPN service API: only the calls that ValroNo.Core's ClientApi makes, on the
// loopback URL in appsettings.json, with devices and leases held in memory. A lease's credentials
// are written where the stand-in VPN server (stubs/vpn) accepts them, until the lease ends.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();
var settings = app.Configuration;
var codes = settings.GetSection("Codes").Get<string[]>()!;
var locations = settings.GetSection("Locations").Get<Location[]>()!;
// Leases live in memory, so the credentials of an earlier run's leases go with them.
var credentials = Path.GetFullPath(settings["CredentialsFolder"]!);
if (Directory.Exists(credentials)) { Directory.Delete(credentials, true); }
Directory.CreateDirectory(credentials);
// Every lease gets the same client profile for stubs/vpn; stubs/run makes its certificate before this starts.
var profile = $"client\ndev tun\nproto udp\nremote {settings["VpnRemote"]}\nnobind\nverb 3\n" +
    $"<ca>\n{File.ReadAllText(settings["VpnCertificate"]!)}</ca>\n";
// Device token to whether it is paused for administrator review.
var devices = new ConcurrentDictionary<string, bool>();
var leases = new ConcurrentDictionary<string, (string Device, string Username)>();

static string NewSecret() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
string Device(HttpContext http) =>
    http.Request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") ? header[7..] : "";

app.MapPost("api/v1/enroll", (EnrollRequest body) =>
{
    if (!codes.Contains(body.Code)) { return Results.UnprocessableEntity(); }
    var token = NewSecret();
    devices[token] = false;
    return Results.Ok(new { token });
});

var secured = app.MapGroup("api/v1").AddEndpointFilter(async (context, next) =>
    devices.ContainsKey(Device(context.HttpContext)) ? await next(context) : Results.Unauthorized());

secured.MapGet("locations", () => Results.Ok(new { locations }));

secured.MapPost("leases", (LeaseRequest body, HttpContext http) =>
{
    var device = Device(http);
    if (devices[device]) { return Results.Conflict(new { detail = "admin_review_required" }); }
    var location = locations.FirstOrDefault(l => l.Id == body.LocationId);
    if (location is null) { return Results.UnprocessableEntity(); }
    if (!location.Available) { return Results.StatusCode(StatusCodes.Status503ServiceUnavailable); }
    var lease = new Lease(NewSecret(), $"{location.Id}.stub", profile, "u" + NewSecret(), NewSecret());
    File.WriteAllText(Path.Combine(credentials, lease.Username), lease.Password);
    leases[lease.LeaseId] = (device, lease.Username);
    return Results.Ok(lease);
});

secured.MapPost("leases/{id}/heartbeat", (string id, HttpContext http) =>
    leases.TryGetValue(id, out var lease) && lease.Device == Device(http) ? Results.NoContent() : Results.NotFound());

secured.MapPost("leases/{id}/report", (string id, ReportRequest body, HttpContext http) =>
{
    if (!leases.TryGetValue(id, out var lease) || lease.Device != Device(http)) { return Results.NotFound(); }
    leases.TryRemove(id, out _);
    File.Delete(Path.Combine(credentials, lease.Username));
    if (body.Outcome == "auth_failed") { devices[lease.Device] = true; }
    return Results.NoContent();
});

app.Run();

record Location(string Id, string Name, string CountryCode, string City, bool Available);
record EnrollRequest(string Code, string DeviceName);
record LeaseRequest(string LocationId);
record ReportRequest(string Outcome);
record Lease(string LeaseId, string ServerName, string Profile, string Username, string Password);
