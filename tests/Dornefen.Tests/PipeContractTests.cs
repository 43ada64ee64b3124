/*
 * Uses reflection on the app's SocksTunnelClient and on the service assembly, reached through the
 * extern alias service, to check that both hosts agree with the client on the wire format.
 * ConfigModels.ServiceHost reads a client start request through its ControlRequest type, and the
 * TunnelControl host reads it key by key. Replies from either host deserialize into the client's
 * ProxyResponse. The pipe name, action words and retry messages are compared across the three
 * string tables.
 */
extern alias service;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using App.Tunnel;
using service::Dornefen.TunnelService;
using HostText = service::App.Text.StringTable;
using ServiceText = service::App.Resources.StringTable;

namespace Dornefen.Tests;

/// <summary>
/// The pipe between the app's SocksTunnelClient and either service host: the request the client
/// serializes, the replies the hosts write and the messages the hosts retry on.
/// </summary>
public class PipeContractTests
{
    /// <summary>
    /// The request and reply types are private nested types, so they are found by name. A renamed
    /// type yields null here, and the test that uses it fails.
    /// </summary>
    private static Type Nested(Type owner, string name) => owner.GetNestedType(name, BindingFlags.NonPublic)!;

    private static string StartRequest(string? dns)
    {
        Type client = typeof(SocksTunnelClient);
        // Constructor arguments are positional: route, proxy port, user, password and DNS server.
        object profile = Activator.CreateInstance(Nested(client, "ProxyProfile"), "203.0.113.7/32", 20000, TunnelProfileTests.User, TunnelProfileTests.Password, dns)!;
        Type request = Nested(client, "ProxyRequest");
        // Passing the runtime type to Serialize writes the nested type's own members rather than
        // those of object. The same et value is checked below against each host's action word.
        return JsonSerializer.Serialize(Activator.CreateInstance(request, Text2.LocalizedText.et(), profile), request);
    }

    [Fact]
    public void BothHostsReadTheClientsStartRequest()
    {
        string line = StartRequest("https://1.1.1.1");

        // The ConfigModels host deserializes the whole line.
        Type hostRequest = Nested(typeof(service::ConfigModels.ServiceHost), "ControlRequest");
        object request = JsonSerializer.Deserialize(line, hostRequest)!;
        Assert.Equal(HostText.GetString39(), hostRequest.GetProperty("Action")!.GetValue(request));
        var profile = (TunnelProfile)hostRequest.GetProperty("Profile")!.GetValue(request)!;
        // IsValid confirms that the bound profile also meets the host's own rules, not merely that
        // the JSON deserialized.
        Assert.True(profile.IsValid());
        Assert.Equal("https://1.1.1.1", profile.DnsServer);

        // The TunnelControl host reads the action and the profile's members by key.
        JsonElement root = JsonDocument.Parse(line).RootElement;
        // The keys are read from the service's string table, so a key renamed on either side fails
        // here.
        Assert.Equal(ServiceText.GetString54(), root.GetProperty(ServiceText.GetString94()).GetString());
        JsonElement sent = root.GetProperty(ServiceText.GetString95());
        Assert.Equal("203.0.113.7/32", sent.GetProperty(ServiceText.GetString96()).GetString());
        Assert.Equal(20000, sent.GetProperty(ServiceText.GetString97()).GetInt32());
        Assert.Equal(TunnelProfileTests.User, sent.GetProperty(ServiceText.GetString98()).GetString());
        Assert.Equal(TunnelProfileTests.Password, sent.GetProperty(ServiceText.GetString99()).GetString());
        Assert.Equal("https://1.1.1.1", sent.GetProperty(ServiceText.GetString100()).GetString());
        // A null DNS server must be written as an explicit JSON null, because GetProperty throws
        // on a missing key.
        Assert.Equal(JsonValueKind.Null, JsonDocument.Parse(StartRequest(null)).RootElement.GetProperty(ServiceText.GetString95()).GetProperty(ServiceText.GetString100()).ValueKind);
    }

    [Fact]
    public void TheClientUsesTheHostsPipeAndActionWords()
    {
        // The client's pipe name must equal the TunnelControl table's.
        Assert.Equal(ServiceText.GetString108(), Text2.LocalizedText.eu());
        // The three client words are compared in order against each host's table.
        Assert.Equal([ServiceText.GetString101(), ServiceText.GetString102(), ServiceText.GetString54()], [Text2.LocalizedText.eT(), Text2.LocalizedText.es(), Text2.LocalizedText.et()]);
        Assert.Equal([HostText.GetString81(), HostText.GetString82(), HostText.GetString39()], [Text2.LocalizedText.eT(), Text2.LocalizedText.es(), Text2.LocalizedText.et()]);
    }

    [Fact]
    public void TheClientReadsTheRepliesOfBothHosts()
    {
        Type response = Nested(typeof(SocksTunnelClient), "ProxyResponse");
        // The TunnelControl reply is built by hand from its table's keys, while the ConfigModels
        // reply is serialized from that host's own ControlResponse type.
        string tunnelControlReply = new JsonObject
        {
            [ServiceText.GetString104()] = false,
            [ServiceText.GetString105()] = true,
            [ServiceText.GetString106()] = ServiceText.GetString27()
        }.ToJsonString();
        Type hostReply = Nested(typeof(service::ConfigModels.ServiceHost), "ControlResponse");
        string configModelsReply = JsonSerializer.Serialize(Activator.CreateInstance(hostReply, false, true, HostText.GetString21()), hostReply);

        foreach (string line in new[] { tunnelControlReply, configModelsReply })
        {
            object reply = JsonSerializer.Deserialize(line, response)!;
            // Both reply shapes must give Ok false, Running true and the same English error text.
            Assert.False((bool)response.GetProperty("Ok")!.GetValue(reply)!);
            Assert.True((bool)response.GetProperty("Running")!.GetValue(reply)!);
            Assert.Equal("A tunnel is already running.", response.GetProperty("Error")!.GetValue(reply));
        }
    }

    [Fact]
    public void BothHostsRetryOnTheLaunchersTwoMessages()
    {
        // The launcher's two messages must read the same in both tables, so either host recognises
        // them.
        Assert.Equal(ServiceText.GetString34(), HostText.GetString22());
        Assert.Equal(ServiceText.GetString35(), HostText.GetString23());
        // GetString20 is also the log file name TunnelLauncher writes, as TunnelLauncherTests
        // shows.
        Assert.Equal(ServiceText.GetString20(), HostText.GetString13());
    }
}
