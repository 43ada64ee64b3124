/*
 * Drives the licence client's input checks, then runs the catalog client against a LocalHttpServer
 * on loopback. CatalogClient.BaseAddress is set before each call, so every catalog request reaches
 * that listener. The catalog tests check the headers sent, how refusals become ClientException
 * messages, and that status 426 surfaces as a ProtocolException.
 */
using System.Text.Json;
using App.Faults;
using App.Pipes;
using App.Tunnel;

namespace Dornefen.Tests;

/// <summary>
/// The licence client's checks before anything is sent, and the catalog client's handling of
/// the API's answers, with the catalog API pointed at a listener on this machine.
/// </summary>
public class ApiClientTests
{
    [Fact]
    public async Task RefusesKeysOutsideTheirLengthsWithoutAsking()
    {
        // No listener exists in this test, so these calls must fail on their own checks.
        // Surrounding spaces and a 65-character key both fail. The expected text is read from
        // LocalizedText, so the assertion does not depend on which language the table holds.
        Assert.Equal(Text2.LocalizedText.FB(), (await ActivationClient.ActivateAsync(" abcd ")).Error);
        Assert.Equal(Text2.LocalizedText.FB(), (await ActivationClient.ActivateAsync(new string('A', 65))).Error);
        Assert.Equal(Text2.LocalizedText.ey(), (await ActivationClient.CheckLicenseAsync("   ")).Error);
        // ValidateAsync has its own length rule: six characters and 33 characters both give the
        // same error.
        Assert.Equal(Text2.LocalizedText.Fm(), (await ActivationClient.ValidateAsync("ABC-12")).Error);
        Assert.Equal(Text2.LocalizedText.Fm(), (await ActivationClient.ValidateAsync(new string('A', 33))).Error);
    }

    [Fact]
    public async Task ReadsTheCatalogAndOpensASessionForTheChosenServer()
    {
        string? authorization = null;
        List<string?> deviceIds = [];
        using LocalHttpServer server = new(request =>
        {
            // The handler runs once per request. It keeps only the last Authorization header, but
            // it records every device identifier so the final assertion can compare them all.
            authorization = request.Headers["Authorization"];
            deviceIds.Add(request.Headers["X-Device-Id"]);
            // Only the path decides the answer. /v1/servers gets a one-entry catalog for id 7, and
            // every other path gets a session for server 7, whatever id was asked for.
            return request.Url!.AbsolutePath == "/v1/servers"
                ? (200, """[{"id":7,"authorized":true,"payment_state":"active","name":"Tokyo, Japan"}]""")
                : (200, """{"server_id":7,"server_name":"Tokyo","import":"vless://link","session_id":"s-1"}""");
        });
        CatalogClient.BaseAddress = server.Address;
        using JsonDocument catalog = await CatalogClient.ValidateAsync("A-BCD-EF-GH-IJ-K", CancellationToken.None);
        // Id 7 is found because its entry is authorized with an active payment state.
        Assert.True(JsonHelpers.ContainsInboundPort(catalog.RootElement, 7));
        // The licence key is sent unchanged as a bearer token.
        Assert.Equal("Bearer A-BCD-EF-GH-IJ-K", authorization);
        Assert.Equal(new ServerConnection(7, "Tokyo", "vless://link", "s-1"), await CatalogClient.OpenVpnSessionAsync("A-BCD-EF-GH-IJ-K", 7, "russia", CancellationToken.None));
        // Asking for server 8 still receives the server_id 7 answer, and the client refuses the
        // mismatch with a ClientException.
        await Assert.ThrowsAsync<ClientException>(() => CatalogClient.OpenVpnSessionAsync("A-BCD-EF-GH-IJ-K", 8, "russia", CancellationToken.None));
        // The stored device identifier is read back, so every request names the same device.
        Assert.Single(deviceIds.Distinct());
    }

    [Theory]
    [InlineData(403, """{"message":"设备兑换额度已达上限"}""", "设备兑换额度已达上限")]
    [InlineData(502, "<html>bad gateway</html>", "Сервер каталога ответил ошибкой HTTP 502.")]
    public async Task RefusalsCarryTheServersMessage(int status, string body, string message)
    {
        using LocalHttpServer server = new(_ => (status, body));
        CatalogClient.BaseAddress = server.Address;
        // The expected message comes from the JSON body's message field when there is one. A body
        // that is not JSON is expected to give the client's own text for the status instead.
        var refusal = await Assert.ThrowsAsync<ClientException>(() => CatalogClient.HeartbeatAsync("code", "s-1", CancellationToken.None));
        Assert.Equal(message, refusal.Message);
    }

    [Fact]
    public async Task AnApiThatNoLongerServesThisVersionGivesAProtocolException()
    {
        using LocalHttpServer server = new(_ => (426, ""));
        CatalogClient.BaseAddress = server.Address;
        // 426 is HTTP Upgrade Required, and the client turns it into a ProtocolException rather
        // than a ClientException.
        await Assert.ThrowsAsync<ProtocolException>(() => CatalogClient.ValidateAsync("code", CancellationToken.None));
    }
}
