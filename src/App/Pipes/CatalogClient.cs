/*
 * Client of the catalog API: the servers an activation code may use and the VPN sessions opened on
 * them. Every call carries the code as a bearer credential, the device id and the client version.
 * A refusal throws ClientException with the server's message, and 426 (the API no longer serves
 * this client's version) throws ProtocolException.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using App.Faults;

namespace App.Pipes;

internal static class CatalogClient
{
    /// <summary>
    /// The API's address: the host MainWindow's PingApiAsync pings, unless a test points it at
    /// this machine.
    /// </summary>
    internal static Uri BaseAddress { get; set; } = new("https://api.dornefen.example/");

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };

    /// <summary>
    /// The catalog of servers the code may use, a JSON array read by JsonHelpers.
    /// </summary>
    public static async Task<JsonDocument> ValidateAsync(string accessCode, CancellationToken cancellationToken) =>
        JsonDocument.Parse(await SendAsync(HttpMethod.Get, "v1/servers", accessCode, null, cancellationToken));

    public static async Task<ServerConnection> OpenVpnSessionAsync(string accessCode, long serverId, string region, CancellationToken cancellationToken)
    {
        using JsonDocument document = JsonDocument.Parse(await SendAsync(HttpMethod.Post, "v1/sessions", accessCode, new { server_id = serverId, region }, cancellationToken));
        JsonElement root = document.RootElement;
        // The session must name the server that was asked for and carry its import link.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("server_id", out JsonElement id) || !id.TryGetInt64(out long leasedId) || leasedId != serverId
            || DeviceGroup.GetStringProperty(root, "session_id", "sessionId") is not { Length: > 0 } sessionId
            || DeviceGroup.GetStringProperty(root, "import", "import_link") is not { Length: > 0 } importText)
        {
            throw new ClientException("Сервер каталога прислал неверный ответ о сеансе.");
        }
        return new ServerConnection(leasedId, DeviceGroup.GetStringProperty(root, "server_name", "name"), importText, sessionId);
    }

    public static Task CloseVpnSessionAsync(string accessCode, string sessionId, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Delete, "v1/sessions/" + Uri.EscapeDataString(sessionId), accessCode, null, cancellationToken);

    /// <summary>
    /// Tells the API the session is still in use; a session the API has ended is refused.
    /// </summary>
    public static Task HeartbeatAsync(string accessCode, string sessionId, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Post, "v1/sessions/" + Uri.EscapeDataString(sessionId) + "/heartbeat", accessCode, null, cancellationToken);

    private static async Task<string> SendAsync(HttpMethod method, string path, string accessCode, object? body, CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = new(method, new Uri(BaseAddress, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessCode);
        request.Headers.TryAddWithoutValidation("X-Device-Id", DeviceIdentity.DeviceId);
        request.Headers.TryAddWithoutValidation("X-Client-Version", VersionInfo.Version);
        if (body is not null) request.Content = JsonContent.Create(body);
        using HttpResponseMessage response = await Http.SendAsync(request, cancellationToken);
        if (response.StatusCode == HttpStatusCode.UpgradeRequired) throw new ProtocolException();
        string text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (response.IsSuccessStatusCode) return text;
        string message = "";
        try
        {
            using JsonDocument error = JsonDocument.Parse(text);
            message = DeviceGroup.GetStringProperty(error.RootElement, "message", "error");
        }
        catch (JsonException)
        {
        }
        throw new ClientException(message.Length > 0 ? message : $"Сервер каталога ответил ошибкой HTTP {(int)response.StatusCode}.");
    }
}
