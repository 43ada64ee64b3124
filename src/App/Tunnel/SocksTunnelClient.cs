/*
 * Drives a tunnel hosted by another process over a named pipe. Each request opens a fresh
 * connection, writes one JSON request line and reads one JSON response line. StartAsync sends the
 * xray port and credentials in a profile. It then starts a background loop that polls every 2.5
 * seconds and clears IsRunning once the other side stops reporting running or the pipe fails.
 * DisposeAsync cancels that loop and, only if a start reported running, sends one further action
 * whose failures are ignored.
 */
namespace App.Tunnel;

using System.IO;
using App.Pipes;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

internal sealed class SocksTunnelClient : IAsyncDisposable
{
    private const string PipeName = "DornefenTunnel-v1";
    /// <summary>
    /// Written by the background polling loop and read from other threads, hence volatile.
    /// </summary>
    private volatile bool isRunning;
    /// <summary>
    /// Set only when a start reports running, and decides whether DisposeAsync sends its closing
    /// action.
    /// </summary>
    private bool stopOnDispose;
    private CancellationTokenSource? monitor;

    public bool IsRunning => isRunning;

    /// <summary>
    /// Succeeds only when the pipe answers Ok. Pipe and parse failures become a VpnException, while
    /// cancellation passes through unchanged.
    /// </summary>
    public static async Task VerifyAsync(CancellationToken token)
    {
        try
        {
            ProxyResponse response = await ExchangeAsync(Text2.LocalizedText.eT(), null, token);
            if (!response.Ok) throw new VpnException(Text2.LocalizedText.ex());
        }
        catch (Exception ex) when (ex is not VpnException && ex is not OperationCanceledException)
        {
            throw new VpnException(Text2.LocalizedText.eY());
        }
    }

    public async Task StartAsync(ImportedConfig configuration, XrayRunner xray, CancellationToken token, string? dnsServer)
    {
        if (isRunning) throw new InvalidOperationException(Text2.LocalizedText.eW());
        if (!xray.IsRunning) throw new VpnException(Text2.LocalizedText.ew());

        ProxyProfile profile = new ProxyProfile(configuration.GatewayRouteExclusion, xray.Port, xray.Username, xray.Password, dnsServer);
        ProxyResponse response = await ExchangeAsync(Text2.LocalizedText.et(), profile, token);
        // A nonempty error from the other side is shown in preference to the generic message.
        if (!response.Ok) throw new VpnException(response.Error.Length > 0 ? response.Error : Text2.LocalizedText.eX());

        isRunning = response.Running;
        stopOnDispose = response.Running;
        // A polling loop left from an earlier start ends before the new one begins.
        monitor?.Cancel();
        monitor?.Dispose();
        monitor = new CancellationTokenSource();
        // The returned task is discarded, which is possible because MonitorAsync catches every
        // exception itself, so the task never faults.
        _ = MonitorAsync(monitor.Token);
    }

    private async Task MonitorAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                // The delay comes first, so the first check happens 2.5 seconds after a start.
                // Cancellation here lands in the empty catch and leaves isRunning as it is.
                await Task.Delay(2500, token);
                ProxyResponse status = await ExchangeAsync(Text2.LocalizedText.eT(), null, token);
                if (!status.Ok || !status.Running)
                {
                    isRunning = false;
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            isRunning = false;
        }
    }

    private static async Task<ProxyResponse> ExchangeAsync(string action, ProxyProfile? profile, CancellationToken token)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The action StartAsync sends gets 28 seconds to connect and reply, and every other action
        // gets 3, so a stalled peer holds up a status check for at most 3 seconds.
        timeout.CancelAfter(TimeSpan.FromSeconds(action == Text2.LocalizedText.et() ? 28 : 3));
        using NamedPipeClientStream pipe = new NamedPipeClientStream(Text2.LocalizedText.eU(), Text2.LocalizedText.eu(), PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Impersonation);
        await pipe.ConnectAsync(timeout.Token);
        using StreamWriter writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
        using StreamReader reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, true);
        await writer.WriteLineAsync(JsonSerializer.Serialize(new ProxyRequest(action, profile)));
        string? line = await reader.ReadLineAsync(timeout.Token);
        // Only one line is read per request, and a closed pipe or a line over 4096 characters is
        // rejected before JSON parsing.
        if (line is null || line.Length > 4096) throw new VpnException(Text2.LocalizedText.eV());
        return JsonSerializer.Deserialize<ProxyResponse>(line) ?? throw new VpnException(Text2.LocalizedText.ev());
    }

    public async ValueTask DisposeAsync()
    {
        monitor?.Cancel();
        monitor?.Dispose();
        monitor = null;
        if (stopOnDispose)
        {
            try
            {
                // With CancellationToken.None, only the 3-second timeout bounds this call, and any
                // error is swallowed so disposal still resets the flags.
                await ExchangeAsync(Text2.LocalizedText.es(), null, CancellationToken.None);
            }
            catch (Exception)
            {
            }
        }
        stopOnDispose = false;
        isRunning = false;
    }

    private sealed record ProxyProfile(string GatewayRouteExclusion, int SocksPort, string SocksUsername, string SocksPassword, string? DnsServer);

    private sealed record ProxyRequest(string Action, ProxyProfile? Profile);

    private sealed record ProxyResponse(bool Ok, bool Running, string Error);
}
