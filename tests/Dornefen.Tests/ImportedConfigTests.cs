/*
 * Builds one complete vless link and checks ImportedConfig.ParseAsync against it. The tests cover
 * the parsed fields, the gateway route exclusion, and the Xray JSON that XrayRunner's private
 * BuildConfig makes from the result. Each Rejections row changes one part of the link and names
 * the VpnException message expected. Those messages are compared with LocalizedText values, not
 * fixed text.
 */
using System.Net;
using System.Reflection;
using System.Text.Json.Nodes;
using App.Pipes;
using App.Tunnel;
using Text = Text2.LocalizedText;

namespace Dornefen.Tests;

public class ImportedConfigTests
{
    private const string Uuid = "5c0a8d4e-3f8a-4c59-9d0b-2a51f0c7e6a1";
    // 32 bytes in unpadded URL-safe base64.
    private const string PublicKey = "AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh8";
    /// <summary>
    /// Spki is 64 hex digits. One rejection row cuts it to 62 to trip the length check.
    /// </summary>
    private const string Spki = "00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff";
    /// <summary>
    /// The link's own host and port are loopback and 17890. The relay itself is described by gw,
    /// gwport, gwsni and gwspki, while assignment and node carry numeric ids.
    /// </summary>
    private const string Link = "vless://" + Uuid + "@127.0.0.1:17890?profile=dornefen&encryption=none&security=reality&type=tcp"
        + "&flow=xtls-rprx-vision&sni=www.example.com&pbk=" + PublicKey + "&sid=0123abcd&fp=chrome&spx=%2F"
        + "&gw=203.0.113.10&gwport=443&gwsni=gw.example.net&gwspki=" + Spki + "&assignment=5&node=9";

    [Fact]
    public async Task ReadsTheLinkTheCatalogHandsOut()
    {
        // A trailing newline is tolerated, but two links on separate lines are refused in
        // Rejections.
        ImportedConfig config = await ImportedConfig.ParseAsync(Link + "\n", CancellationToken.None);
        Assert.Equal(Guid.Parse(Uuid), config.VlessUuid);
        Assert.Equal(IPAddress.Parse("203.0.113.10"), config.GatewayAddress);
        Assert.Equal((443, "gw.example.net", 5L, 9L), (config.GatewayPort, config.TlsServerName, config.AssignmentId, config.NodeId));
        Assert.Equal(("www.example.com", PublicKey, "0123abcd", "xtls-rprx-vision"), (config.RealitySni, config.RealityPublicKey, config.RealityShortId, config.VlessFlow));
        // The exclusion is the gateway address as a single-host route: /32 for IPv4, and /128 for
        // IPv6 once a copy is made with another address.
        Assert.Equal("203.0.113.10/32", config.GatewayRouteExclusion);
        Assert.Equal("2001:db8::1/128", (config with { GatewayAddress = IPAddress.Parse("2001:db8::1") }).GatewayRouteExclusion);
    }

    [Fact]
    public async Task XrayRunnerPointsXrayAtTheRelayWithTheLinksValues()
    {
        ImportedConfig config = await ImportedConfig.ParseAsync(Link, CancellationToken.None);
        // BuildConfig is private, so it is reached by reflection. Its arguments are the config,
        // the local SOCKS port, and the inbound's user and password.
        MethodInfo build = typeof(XrayRunner).GetMethod("BuildConfig", BindingFlags.NonPublic | BindingFlags.Static)!;
        JsonNode xray = JsonNode.Parse((string)build.Invoke(null, [config, 41000, "USER", "PASS"])!)!;
        JsonNode inbound = xray["inbounds"]![0]!;
        Assert.Equal(("127.0.0.1", 41000, "USER", "PASS"), ((string)inbound["listen"]!, (int)inbound["port"]!, (string)inbound["settings"]!["accounts"]![0]!["user"]!, (string)inbound["settings"]!["accounts"]![0]!["pass"]!));
        JsonNode vnext = xray["outbounds"]![0]!["settings"]!["vnext"]![0]!;
        // The outbound points at loopback on ImportedConfig.DefaultPort, not at the link's
        // gateway, while the uuid and flow come from the link.
        Assert.Equal(("127.0.0.1", ImportedConfig.DefaultPort, Uuid, "xtls-rprx-vision"), ((string)vnext["address"]!, (int)vnext["port"]!, (string)vnext["users"]![0]!["id"]!, (string)vnext["users"]![0]!["flow"]!));
        JsonNode reality = xray["outbounds"]![0]!["streamSettings"]!["realitySettings"]!;
        Assert.Equal(("www.example.com", "chrome", PublicKey, "0123abcd"), ((string)reality["serverName"]!, (string)reality["fingerprint"]!, (string)reality["publicKey"]!, (string)reality["shortId"]!));
    }

    /// <summary>
    /// The rows cover: a second line, another scheme, host or port, a bad uuid, a repeated key, a
    /// missing profile, another transport, missing Reality settings, bad Reality values, a
    /// shortened key, Reality off, a zero or signed port, a zero node, a short pin, a host name as
    /// gateway, an unknown key, and a loopback gateway.
    /// </summary>
    public static TheoryData<string, string> Rejections => new()
    {
        { Link + "\n" + Link, Text.Du() },
        { Link.Replace("vless://", "vmess://"), Text.DW() },
        { Link.Replace("@127.0.0.1:", "@127.0.0.2:"), Text.DW() },
        { Link.Replace(":17890?", ":17891?"), Text.DW() },
        { Link.Replace(Uuid, "not-a-uuid"), Text.DW() },
        { Link + "&node=9", Text.Dw() },
        { Link.Replace("profile=dornefen&", ""), Text.dc() },
        { Link.Replace("type=tcp", "type=ws"), Text.dc() },
        { Link.Replace("security=reality&", "").Replace("sni=www.example.com&pbk=" + PublicKey + "&sid=0123abcd&fp=chrome&spx=%2F&", ""), Text.dc() },
        { Link.Replace("sni=www.example.com", "sni=.example.com"), Text.dg() },
        { Link.Replace("sid=0123abcd", "sid=012"), Text.dg() },
        { Link.Replace("fp=chrome", "fp=firefox"), Text.dg() },
        { Link.Replace(PublicKey, PublicKey[..40]), Text.dH() },
        { Link.Replace("security=reality", "security=none").Replace("flow=xtls-rprx-vision&", ""), Text.dh() },
        { Link.Replace("gwport=443", "gwport=0"), Text.dL() },
        { Link.Replace("gwport=443", "gwport=+443"), Text.dL() },
        { Link.Replace("node=9", "node=0"), Text.dL() },
        { Link.Replace(Spki, Spki[..62]), Text.dL() },
        { Link.Replace("gw=203.0.113.10", "gw=Gateway.example"), Text.dL() },
        { Link + "&extra=1", Text.dl() },
        { Link.Replace("gw=203.0.113.10", "gw=127.0.0.9"), Text.dm() },
    };

    [Theory]
    [MemberData(nameof(Rejections))]
    public async Task RejectsEachPartOutsideTheFormat(string link, string message)
    {
        // Only the message is compared, and several rows share one message, so a row can pass even
        // if a different check with the same text refused it.
        var refusal = await Assert.ThrowsAsync<VpnException>(() => ImportedConfig.ParseAsync(link, CancellationToken.None));
        Assert.Equal(message, refusal.Message);
    }
}
