/*
 * Runs OpenVPN for one lease at a time and turns the messages from its management interface into
 * StatusChanged events. StartAsync stops any earlier process, writes the profile to a temporary
 * file, opens a loopback listener and launches OpenVPN. It then waits on a TaskCompletionSource
 * that PumpAsync completes on CONNECTED, or fails on a rejected login or an early exit. PumpAsync
 * owns the management connection and keeps _state current through Raise. StopAsync takes _process
 * atomically, asks OpenVPN to exit, waits for the pump and deletes the profile file.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ValroNo.Core;

/// <summary>
/// Runs OpenVPN Community and drives it through its management interface, so that the lease's
/// username and password pass over a loopback socket and never onto the command line or disk.
/// </summary>
public sealed class SecureOpenVpnEngine : IVpnEngine
{
    private static readonly string Executable = OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "OpenVPN", "bin", "openvpn.exe")
        : "/usr/sbin/openvpn";
    // On Windows OpenVPN 2.6 installs its DCO adapter driver, with tap-windows6 beside it.
    private static readonly string[] Drivers = OperatingSystem.IsWindows()
        ? [Path.Combine(Environment.SystemDirectory, "drivers", "ovpn-dco.sys"), Path.Combine(Environment.SystemDirectory, "drivers", "tap0901.sys")]
        : ["/dev/net/tun"];

    private Process? _process;
    /// <summary>
    /// Completed until the first start, then the pump of the latest process. StopAsync awaits it
    /// before raising its own disconnected.
    /// </summary>
    private Task _pump = Task.CompletedTask;
    /// <summary>
    /// Set by PumpAsync once OpenVPN connects back, and StopAsync writes SIGTERM through it.
    /// </summary>
    private StreamWriter? _management;
    private string? _config;
    /// <summary>
    /// The last state passed to Raise, read so that auth_failed is not overwritten and disconnected
    /// is not raised twice.
    /// </summary>
    private string _state = "disconnected";

    public event EventHandler<VpnStatus>? StatusChanged;
    public bool IsInstalled => File.Exists(Executable);

    /// <summary>
    /// The engine is checked before the drivers. Any one driver file is enough, though the message
    /// names only the first candidate.
    /// </summary>
    public VpnSetupIssue? SetupIssue =>
        !IsInstalled ? new(SetupComponent.Engine, $"Install OpenVPN Community: {Executable} is missing.")
        : !Drivers.Any(File.Exists) ? new(SetupComponent.NetworkDriver, $"Install OpenVPN's network adapter driver: {Drivers[0]} is missing.")
        : null;

    public async Task StartAsync(VpnLaunchRequest request, CancellationToken ct)
    {
        // Tears down the previous process and its profile file, so at most one process runs for
        // each engine.
        await StopAsync();
        _config = Path.GetTempFileName();
        await File.WriteAllTextAsync(_config, request.Profile, ct);
        // OpenVPN connects back to this listener, on a loopback port that the system picks.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the system choose a port, which is read back from LocalEndpoint for the
        // --management argument.
        listener.Start();
        // --management-hold keeps OpenVPN paused until the pump sends hold release.
        // --management-query-passwords makes it ask for the login over the socket. --auth-retry
        // none makes a rejected login end the process rather than ask again.
        var process = _process = Process.Start(new ProcessStartInfo(Executable,
            ["--config", _config, "--auth-user-pass", "--auth-retry", "none",
             "--management", "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port.ToString(),
             "--management-client", "--management-query-passwords", "--management-hold"])
        { RedirectStandardOutput = true })!;
        // Its log is drained so that a full pipe never blocks it.
        process.BeginOutputReadLine();
        Raise(new("starting", "Starting OpenVPN…"));
        // RunContinuationsAsynchronously keeps StartAsync's continuation from running inline on
        // the pump when the pump completes this source.
        var up = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _pump = PumpAsync(listener, process, request, up);
        // Only the wait can be cancelled, and a cancelled caller also stops the process. A
        // rejection or an early exit surfaces as the pump's InvalidOperationException.
        try { await up.Task.WaitAsync(ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { await StopAsync(); throw; }
    }

    private async Task PumpAsync(TcpListener listener, Process process, VpnLaunchRequest request, TaskCompletionSource up)
    {
        try
        {
            var accept = listener.AcceptTcpClientAsync();
            // If OpenVPN exits before it connects back, the pump returns at once and its finally
            // fails up.
            if (await Task.WhenAny(accept, process.WaitForExitAsync()) != accept) { return; }
            using var client = await accept;
            using var reader = new StreamReader(client.GetStream());
            var writer = _management = new StreamWriter(client.GetStream()) { AutoFlush = true };
            // Turns on live state messages and a byte count every 5 seconds, which feed the >STATE
            // and >BYTECOUNT branches.
            await writer.WriteAsync("state on\r\nbytecount 5\r\n");
            string? ip = null;
            while (await reader.ReadLineAsync() is { } line)
            {
                if (line.StartsWith(">HOLD:")) { await writer.WriteAsync("hold release\r\n"); }
                else if (line.StartsWith(">PASSWORD:Need 'Auth'"))
                {
                    await writer.WriteAsync($"username \"Auth\" {Quote(request.Username)}\r\npassword \"Auth\" {Quote(request.Password)}\r\n");
                }
                else if (line.StartsWith(">PASSWORD:Verification Failed"))
                {
                    Raise(new("auth_failed", "The VPN server rejected the login."));
                    // TrySet, because the finally also fails up once the process exits; whichever
                    // comes first wins.
                    up.TrySetException(new InvalidOperationException("The account was rejected. It is paused for administrator review."));
                }
                else if (line.StartsWith(">STATE:") && line.Split(',') is [_, var name, _, var address, ..])
                {
                    if (name == "CONNECTED") { ip = address; Raise(new("connected", "Connected.", AssignedIp: ip)); up.TrySetResult(); }
                    else if (name == "RECONNECTING") { Raise(new("network_error", "The tunnel dropped.")); }
                    else if (name != "EXITING" && _state != "auth_failed") { Raise(new("starting", $"Connecting ({name})…")); }
                }
                else if (line.StartsWith(">BYTECOUNT:") && _state == "connected" && line[11..].Split(',') is [var bytesIn, var bytesOut])
                {
                    // The text after the 11-character prefix splits into counts in and out, so
                    // >BYTECOUNT:1200,800 gives 1200 and 800 along with the last address.
                    Raise(new("connected", "Connected.", long.Parse(bytesIn), long.Parse(bytesOut), ip));
                }
            }
        }
        catch (IOException) { }
        finally
        {
            // Runs on every exit, including an IOException when the socket closes. Failing up here
            // does nothing if it already succeeded or failed.
            listener.Stop();
            await process.WaitForExitAsync();
            up.TrySetException(new InvalidOperationException("OpenVPN stopped before the connection came up."));
            // After a rejected login the state stays "auth_failed" until StopAsync, so that the caller can still see why.
            if (_state != "auth_failed") { Raise(new("disconnected", "Your VPN is disconnected.")); }
        }
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so a"b\c becomes "a\"b\\c" and no added
    /// backslash is doubled again.
    /// </summary>
    private static string Quote(string value) => $"\"{value.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"";

    /// <summary>
    /// _state is set before handlers run, so later checks in the pump and StopAsync see this
    /// status.
    /// </summary>
    private void Raise(VpnStatus status)
    {
        _state = status.State;
        StatusChanged?.Invoke(this, status);
    }

    public async Task StopAsync()
    {
        // The exchange makes repeated or concurrent stops act once, and only the caller that took
        // the process tears it down.
        var process = Interlocked.Exchange(ref _process, null);
        if (process is null) { return; }
        // SIGTERM lets OpenVPN take its adapter down; one that lingers is killed.
        try { await _management!.WriteAsync("signal SIGTERM\r\n"); } catch { }
        using var linger = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // OpenVPN gets 5 seconds to exit, then its whole process tree is killed.
        try { await process.WaitForExitAsync(linger.Token); } catch (OperationCanceledException) { process.Kill(true); }
        // Waiting for the pump lets its finally raise disconnected before the check below.
        await _pump;
        process.Dispose();
        File.Delete(_config!);
        // Raises disconnected only when the pump left another state, such as auth_failed.
        if (_state != "disconnected") { Raise(new("disconnected", "Your VPN is disconnected.")); }
    }

    public ValueTask DisposeAsync() => new(StopAsync());
}
