/*
 * Checks through TunnelProfile.IsValid which route exclusions, ports and credentials a profile
 * accepts, reaching the service assembly through the extern alias.
 */
extern alias service;
using service::Dornefen.TunnelService;

namespace Dornefen.Tests;

public class TunnelProfileTests
{
    /// <summary>
    /// These valid credentials are shared by every case, so each rejection case changes only one
    /// input against them.
    /// </summary>
    internal const string User = "0123456789ABCDEF0123456789ABCDEF";
    internal const string Password = "0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF";

    [Fact]
    public void AcceptsTheProfileTheAppBuilds()
    {
        // Together these cover both address families and show that port 1024 is accepted.
        Assert.True(new TunnelProfile("203.0.113.7/32", 20000, User, Password).IsValid());
        Assert.True(new TunnelProfile("2001:db8::7/128", 1024, User, Password, "1.1.1.1").IsValid());
    }

    /// <summary>
    /// Each case breaks one rule: the prefix length belongs to the other family, the prefix is
    /// missing or doubled, the address is loopback or unspecified, or it is a host name.
    /// </summary>
    [Theory]
    [InlineData("203.0.113.7/128")]
    [InlineData("2001:db8::7/32")]
    [InlineData("203.0.113.7")]
    [InlineData("203.0.113.7/32/1")]
    [InlineData("127.0.0.1/32")]
    [InlineData("::1/128")]
    [InlineData("0.0.0.0/32")]
    [InlineData("::/128")]
    [InlineData("gateway.example/32")]
    public void RejectsARouteExclusionOtherThanOneUsableAddress(string exclusion) =>
        Assert.False(new TunnelProfile(exclusion, 20000, User, Password).IsValid());

    /// <summary>
    /// Ports 1023 and 65536 sit just outside the accepted range; the other cases swap in a
    /// lowercase user or a shorter password.
    /// </summary>
    [Theory]
    [InlineData(1023, User, Password)]
    [InlineData(65536, User, Password)]
    [InlineData(20000, "0123456789abcdef0123456789abcdef", Password)]
    [InlineData(20000, User, "0123456789ABCDEF")]
    public void RejectsAPortOrCredentialsOutsideTheirRules(int port, string user, string password) =>
        Assert.False(new TunnelProfile("203.0.113.7/32", port, user, password).IsValid());
}
