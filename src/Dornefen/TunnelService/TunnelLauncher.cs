/*
 * Brings one tunnel up for a profile and takes it down again. Start checks the profile's data,
 * holds on to the requesting process, proves the local SOCKS5 proxy takes the profile's
 * credentials, then creates the adapter, excludes the gateway from the tunnel, routes the rest
 * through it and hands its traffic to the proxy. The adapter and the route table are the host's
 * device (HostNetwork). A leftover adapter or route of an earlier session gives one of the two
 * InvalidOperationException messages the hosts retry on after ResetNetworkState.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using App.Resources;

namespace Dornefen.TunnelService;

internal sealed class TunnelLauncher(TunnelProfile profile, int ownerProcessId)
{
    private readonly List<string> routes = new();
    private Process? owner;
    private int adapter;

    /// <summary>
    /// False once Stop ran, the owner process exited or the adapter went away.
    /// </summary>
    public bool IsRunning
    {
        get
        {
            try { return owner is { HasExited: false } && HostNetwork.IsUp(adapter); }
            catch (InvalidOperationException) { return false; }
        }
    }

    public void Start()
    {
        if (!IPNetwork.TryParse(profile.GatewayRouteExclusion, out IPNetwork exclusion))
            throw new InvalidDataException(StringTable.GetString37());
        string? dnsServer = profile.DnsServer;
        // The DNS server must pass the same check as the app's DNS preference box.
        if (dnsServer is not null && !TunnelControl.EndpointValidator.TryParseEndpoint(dnsServer, out _, out _, out _, out _))
            throw new InvalidDataException(StringTable.GetString37());
        try { owner = Process.GetProcessById(ownerProcessId); }
        catch (ArgumentException) { throw new InvalidOperationException(StringTable.GetString36()); }

        IPEndPoint proxy = new(IPAddress.Loopback, profile.SocksPort);
        AuthenticateProxy(proxy);

        adapter = HostNetwork.CreateAdapter();
        if (adapter == 0) throw new InvalidOperationException(StringTable.GetString34());
        string defaultRoute = exclusion.BaseAddress.AddressFamily == AddressFamily.InterNetwork ? "0.0.0.0/0" : "::/0";
        foreach (string route in new[] { exclusion.ToString(), defaultRoute })
        {
            if (!HostNetwork.AddRoute(route)) throw new InvalidOperationException(StringTable.GetString35());
            routes.Add(route);
        }
        HostNetwork.Forward(adapter, proxy, profile.SocksUsername, profile.SocksPassword, dnsServer);
    }

    /// <summary>
    /// Removes only what this launcher added, so calling it twice or after a failed start is safe.
    /// </summary>
    public void Stop()
    {
        foreach (string route in routes) HostNetwork.RemoveRoute(route);
        routes.Clear();
        HostNetwork.RemoveAdapter(adapter);
        adapter = 0;
        owner?.Dispose();
        owner = null;
    }

    /// <summary>
    /// Clears an adapter and routes left behind by an earlier session.
    /// </summary>
    public static void ResetNetworkState() => HostNetwork.Reset();

    /// <summary>
    /// Appends one line to the log beside the executable that both hosts write. A failed write is
    /// dropped, because logging must not change a request's outcome.
    /// </summary>
    public static void AppendLog(string message)
    {
        try
        {
            File.AppendAllText(Path.Combine(AppContext.BaseDirectory, StringTable.GetString20()), DateTime.UtcNow.ToString(StringTable.GetString21()) + StringTable.GetString22() + message + Environment.NewLine);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Opens a SOCKS5 session with username and password authentication (RFC 1928 and 1929). A
    /// proxy that refuses the method or the credentials makes the profile unusable.
    /// </summary>
    private void AuthenticateProxy(IPEndPoint proxy)
    {
        using TcpClient client = new() { ReceiveTimeout = 5000, SendTimeout = 5000 };
        client.Connect(proxy);
        NetworkStream stream = client.GetStream();
        stream.Write([5, 1, 2]);
        if (ReadExactly(stream, 2) is not [5, 2]) throw new InvalidDataException(StringTable.GetString37());
        byte[] username = Encoding.UTF8.GetBytes(profile.SocksUsername);
        byte[] password = Encoding.UTF8.GetBytes(profile.SocksPassword);
        stream.Write([1, (byte)username.Length, .. username, (byte)password.Length, .. password]);
        if (ReadExactly(stream, 2) is not [1, 0]) throw new InvalidDataException(StringTable.GetString37());
    }

    private static byte[] ReadExactly(Stream stream, int count)
    {
        byte[] buffer = new byte[count];
        stream.ReadExactly(buffer);
        return buffer;
    }
}
