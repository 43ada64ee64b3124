/*
 * Defines the tunnel settings a client sends over the control pipe and validates them before a
 * launcher is built. IsValid checks the exclusion address, the port range and the credential
 * formats.
 */
using System.Net;
using System.Text.RegularExpressions;
using App.Text;

namespace Dornefen.TunnelService;

internal sealed record TunnelProfile(string GatewayRouteExclusion, int SocksPort, string SocksUsername, string SocksPassword, string? DnsServer = null)
{
    public bool IsValid() =>
        GatewayRouteExclusion is not null &&
        SocksUsername is not null &&
        SocksPassword is not null &&
        GatewayRouteExclusion.Split('/') is [{ } ip, { } prefix] &&
        IPAddress.TryParse(ip, out IPAddress? address) &&
        prefix == (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? StringTable.GetString28() : StringTable.GetString27()) &&
        IPAddress.IsLoopback(address) is false &&
        address.Equals(IPAddress.Any) is false &&
        address.Equals(IPAddress.IPv6Any) is false &&
        SocksPort is >= 1024 and <= 65535 &&
        Regex.IsMatch(SocksUsername, StringTable.GetString29()) &&
        Regex.IsMatch(SocksPassword, StringTable.GetString30());
}
