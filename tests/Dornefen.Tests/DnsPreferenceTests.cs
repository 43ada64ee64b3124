/*
 * Checks TunnelControl.EndpointValidator.TryParseEndpoint. It accepts exactly one public DNS
 * server, either as a bare address or with a tls or https scheme, and refuses everything else.
 */
namespace Dornefen.Tests;

/// <summary>
/// The DNS preference box's check, MainWindow's ParseDnsResponse.
/// </summary>
public class DnsPreferenceTests
{
    [Theory]
    [InlineData(" 94.140.14.14 ", "94.140.14.14", "dns", null)]
    [InlineData("https://1.1.1.1", "https://1.1.1.1", "https", "cloudflare-dns.com")]
    [InlineData("TLS://8.8.4.4", "tls://8.8.4.4", "tls", "dns.google")]
    public void AcceptsOnePublicServer(string input, string endpoint, string scheme, string? name)
    {
        // The input is trimmed and the scheme lower-cased. A bare address gets the scheme dns and
        // a null name, while the tls and https forms come back with a server name.
        Assert.True(TunnelControl.EndpointValidator.TryParseEndpoint(input, out string parsed, out string parsedScheme, out _, out string parsedName));
        Assert.Equal((endpoint, scheme, name), (parsed, parsedScheme, parsedName));
    }

    /// <summary>
    /// Refused: private, shared and documentation ranges, a three-part address, IPv6, https on an
    /// address the accepted cases do not pair with a name, and a list of two servers.
    /// </summary>
    [Theory]
    [InlineData("192.168.1.1")]
    [InlineData("100.64.0.1")]
    [InlineData("203.0.113.5")]
    [InlineData("1.1.1")]
    [InlineData("2606:4700::1111")]
    [InlineData("https://94.140.14.14")]
    [InlineData("1.1.1.1, 8.8.8.8")]
    public void RejectsTheRest(string input) =>
        Assert.False(TunnelControl.EndpointValidator.TryParseEndpoint(input, out _, out _, out _, out _));
}
