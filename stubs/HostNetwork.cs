/*
 * Stand-in for the host's network device: the TUN adapter and the route table that the Windows
 * service drives through its adapter driver and the IP helper API. Neither is rebuilt here. This
 * class only keeps their state in memory, so that TunnelLauncher's own logic runs on any machine.
 */
namespace Dornefen.TunnelService;

internal static class HostNetwork
{
    private static readonly object Sync = new();
    private static readonly HashSet<string> Routes = new(StringComparer.Ordinal);
    private static int adapter;
    private static int lastAdapter;

    /// <summary>Creates the adapter and returns its handle, or 0 while one is already present.</summary>
    internal static int CreateAdapter()
    {
        lock (Sync)
        {
            if (adapter != 0) return 0;
            adapter = ++lastAdapter;
            return adapter;
        }
    }

    internal static bool IsUp(int handle)
    {
        lock (Sync) return handle != 0 && adapter == handle;
    }

    /// <summary>Adds a route; false when the same destination is already routed.</summary>
    internal static bool AddRoute(string destination)
    {
        lock (Sync) return Routes.Add(destination);
    }

    /// <summary>Hands the adapter's traffic to a SOCKS5 proxy, with the DNS server it resolves through.</summary>
    internal static void Forward(int handle, System.Net.IPEndPoint proxy, string username, string password, string? dnsServer)
    {
        lock (Sync)
        {
            if (adapter != handle) throw new IOException("The tunnel adapter is gone.");
        }
    }

    internal static void RemoveRoute(string destination)
    {
        lock (Sync) Routes.Remove(destination);
    }

    internal static void RemoveAdapter(int handle)
    {
        lock (Sync)
        {
            if (adapter == handle) adapter = 0;
        }
    }

    /// <summary>Removes any adapter and every route, whoever left them.</summary>
    internal static void Reset()
    {
        lock (Sync)
        {
            adapter = 0;
            Routes.Clear();
        }
    }
}
