// Plays the desktop app: drives ClientController from commands on standard input. With an origin as
// its argument, every API request goes there instead of the production origin.
using ValroNo.Core;

// With no argument the controller builds its own defaults. With an argument, the engine, API
// client and credential store are built here so that every request passes through OriginHandler;
// await using disposes the controller when the loop ends or quit returns.
await using var controller = args.Length == 0 ? new ClientController() : new ClientController(
    new SecureOpenVpnEngine(), new ClientApi(new OriginHandler(new Uri(args[0]))), new CredentialStore());
if (controller.SetupIssue is { } issue) { Console.WriteLine($"setup issue: {issue.Message}"); }
controller.Changed += (_, s) => Console.WriteLine(
    $"[{s.State}] {s.Message} server={s.ServerName} ip={s.AssignedIp} in={s.BytesIn} out={s.BytesOut}");
Console.WriteLine("commands: activate CODE, locations, connect LOCATION, disconnect, signout, quit");
// Each line splits at its first space into a command and an optional argument. The loop ends when
// standard input closes, since ReadLine gives null. A blank line still yields one empty element,
// which reaches the default case.
while (Console.ReadLine()?.Split(' ', 2, StringSplitOptions.TrimEntries) is [var command, .. var rest])
{
    var argument = rest.FirstOrDefault() ?? "";
    try
    {
        switch (command)
        {
            case "activate": await controller.ActivateAsync(argument); break;
            case "locations":
                foreach (var l in await controller.GetLocationsAsync())
                { Console.WriteLine($"{l.Id}: {l.Name}, {l.City} ({l.CountryCode}){(l.Available ? "" : ", unavailable")}"); }
                break;
            case "connect": await controller.ConnectAsync(argument); break;
            case "disconnect": await controller.DisconnectAsync(); break;
            case "signout": await controller.SignOutAsync(); break;
            case "quit": return;
            default: Console.WriteLine("unknown command"); break;
        }
    }
    catch (Exception ex) { Console.WriteLine($"error: {ex.Message}"); }
}

sealed class OriginHandler(Uri origin) : DelegatingHandler(new HttpClientHandler())
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Only the path and query of the request survive; scheme, host and port come from origin.
        request.RequestUri = new Uri(origin, request.RequestUri!.PathAndQuery);
        return base.SendAsync(request, ct);
    }
}
