/*
 * Feeds hand-written JSON through JsonHelpers, DeviceGroup and ServerNameResolver. The tests check
 * which catalog entries count as active and how a chosen id is looked up only among them. They
 * also check when a device inventory is refused as a whole, and how a country code is found from
 * an entry's fields or, failing that, from its descriptor text.
 */
using System.Text.Json;
using App.Pipes;
using App.Tunnel;

namespace Dornefen.Tests;

/// <summary>
/// What MainWindow reads from a catalog: which entries are listed, whether a chosen server is
/// still offered, the device inventory of a licence answer and the country of an entry.
/// </summary>
public class CatalogEntryTests
{
    /// <summary>
    /// The JsonDocument is never disposed, so the returned element stays readable for the rest of
    /// the test.
    /// </summary>
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Fact]
    public void ListsOnlyAuthorizedEntriesWithAConfirmedOrActivePayment()
    {
        // The payment state matches after trimming and without regard to case, but authorized must
        // be a JSON true, not the string "true".
        Assert.True(JsonHelpers.IsActiveEntry(Json("""{"authorized":true,"payment_state":" Active "}""")));
        Assert.True(JsonHelpers.IsActiveEntry(Json("""{"authorized":true,"payment_state":"confirmed"}""")));
        Assert.False(JsonHelpers.IsActiveEntry(Json("""{"authorized":"true","payment_state":"active"}""")));
        Assert.False(JsonHelpers.IsActiveEntry(Json("""{"authorized":true,"payment_state":"pending"}""")));
        // A missing payment_state counts as inactive even when the entry is authorized.
        Assert.False(JsonHelpers.IsActiveEntry(Json("""{"authorized":true}""")));
    }

    [Fact]
    public void FindsAChosenServerOnlyAmongActiveEntries()
    {
        JsonElement catalog = Json("""[{"id":4,"authorized":false,"payment_state":"active"},{"id":7,"authorized":true,"payment_state":"active"}]""");
        // Id 4 exists but is unauthorized, so only id 7 matches. An id that is absent, or 0, finds
        // nothing.
        Assert.True(JsonHelpers.ContainsInboundPort(catalog, 7));
        Assert.False(JsonHelpers.ContainsInboundPort(catalog, 4));
        Assert.False(JsonHelpers.ContainsInboundPort(catalog, 8));
        Assert.False(JsonHelpers.ContainsInboundPort(catalog, 0));
        // A root object instead of an array finds nothing, even when its own fields would match.
        Assert.False(JsonHelpers.ContainsInboundPort(Json("""{"id":7,"authorized":true,"payment_state":"active"}"""), 7));
    }

    [Fact]
    public void ReadsTheDeviceInventoryAndRefusesAnInconsistentOne()
    {
        // The first device's key is spelled Id and is still read, and usedDevices supplies Used.
        // Ids a and A are kept as two separate devices.
        DeviceGroup? group = DeviceGroup.Parse(Json("""{"usedDevices":2,"devices":[{"Id":"a","active":true},{"id":"A","active":false}]}"""), 2);
        Assert.NotNull(group);
        Assert.Equal(2, group.Used);
        Assert.Equal([true, false], group.Devices.Select(device => device.Active));
        // A used count of 3 against a limit of 2 is refused, even with no devices listed.
        Assert.Null(DeviceGroup.Parse(Json("""{"used":3,"devices":[]}"""), 2));
        Assert.Null(DeviceGroup.Parse(Json("""{"used":1,"devices":[{"id":"a","active":true},{"id":" a","active":true}]}"""), 2));
        // An active flag given as a string rather than a boolean makes the whole inventory null,
        // not just that device.
        Assert.Null(DeviceGroup.Parse(Json("""{"used":1,"devices":[{"id":"a","active":"yes"}]}"""), 2));
    }

    /// <summary>
    /// The cases show the fallbacks. An unusable country_code gives way to the country name without
    /// its trailing dot, and region is read as a name too. A two-letter code after a slash or comma
    /// in the descriptor is used, and a descriptor written in Chinese is recognised. An unknown
    /// country name falls back to the descriptor.
    /// </summary>
    [Theory]
    [InlineData("""{"country":"Japan.","country_code":"xx1"}""", "Tokyo", "JP")]
    [InlineData("""{"region":"United States"}""", "", "US")]
    [InlineData("""{}""", "Tokyo / jp", "JP")]
    [InlineData("""{}""", "波兰", "PL")]
    [InlineData("""{"country":"Atlantis"}""", "Oslo, no", "NO")]
    public void ResolvesTheCountryOfAnEntry(string entry, string descriptor, string code) =>
        Assert.Equal(code, ServerNameResolver.DisplayCountry(Json(entry), descriptor));

    [Fact]
    public void ResolvesNoCountryWhenNothingNamesOne() =>
        Assert.Null(ServerNameResolver.DisplayCountry(Json("""{"country":7}"""), "Somewhere far"));
}
