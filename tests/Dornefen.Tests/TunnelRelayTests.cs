/*
 * Runs a TunnelRelay against a loopback TcpListener acting as the gateway. It checks that the
 * relay holds the import port and a second relay cannot take it. It also checks that a session the
 * gateway drops before TLS is closed locally and recorded as unbound, and that disposal frees the
 * port.
 */
using System.Net;
using System.Net.Sockets;
using App.Tunnel;

namespace Dornefen.Tests;

public class TunnelRelayTests
{
    /// <summary>
    /// Only the gateway port varies, while every relay listens on ImportedConfig.DefaultPort, which
    /// is why two live relays clash.
    /// </summary>
    private static ImportedConfig Assignment(int gatewayPort) => new(
        Guid.NewGuid(), "gw.example.net", gatewayPort, "gw.example.net", new string('a', 64), 5, 9,
        IPAddress.Loopback, "www.example.com", "", "", "chrome", "xtls-rprx-vision");

    [Fact]
    public async Task ListensOnTheImportPortAndClosesASessionTheGatewayDrops()
    {
        using TcpListener gateway = new(IPAddress.Loopback, 0);
        // Port 0 lets the system pick a free port, which the assignment then reads back.
        gateway.Start();
        TunnelRelay relay = new(Assignment(((IPEndPoint)gateway.LocalEndpoint).Port));
        relay.Start();
        try
        {
            Assert.True(relay.IsListening);
            // Port 1 is never dialled; Start fails because the first relay already holds the
            // listening port.
            var busy = Assert.Throws<VpnException>(new TunnelRelay(Assignment(1)).Start);
            Assert.Equal(Text2.LocalizedText.RdpPortUnavailable(), busy.Message);

            using TcpClient local = new();
            await local.ConnectAsync(IPAddress.Loopback, ImportedConfig.DefaultPort);
            // The gateway ends the connection before any TLS, so the session fails unbound.
            using (TcpClient backend = await gateway.AcceptTcpClientAsync()) { }
            // A read of zero bytes means the relay closed the local side, and the ten-second limit
            // stops a hang from stalling the test.
            int read = await local.GetStream().ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(0, read);
            Assert.Equal(0, relay.AuthorizedConnections);
            Assert.Equal(Text2.LocalizedText.HostNotBound(), relay.LastError);
        }
        finally
        {
            await relay.DisposeAsync();
        }
        Assert.False(relay.IsListening);
        // Starting a fresh relay on the same port shows disposal released the listener.
        TunnelRelay next = new(Assignment(1));
        next.Start();
        await next.DisposeAsync();
    }
}
