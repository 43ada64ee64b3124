/*
 * Runs TunnelLauncher from the service assembly against a loopback TcpListener that serves as a
 * SOCKS5 proxy for one session at a time. The launcher counts as running only after the proxy
 * accepts its credentials, and it stops counting once its owner process exits. An adapter already
 * present is refused with the retryable message until ResetNetworkState is called. A refused
 * login, an unusable DNS server or a bad route exclusion throws InvalidDataException.
 */
extern alias service;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using service::Dornefen.TunnelService;
using ServiceText = service::App.Resources.StringTable;

namespace Dornefen.Tests;

/// <summary>
/// The adapter and routes are one per host, so these tests run one after another and each begins
/// from a clean network state.
/// </summary>
public class TunnelLauncherTests : IDisposable
{
    /// <summary>
    /// Port 0 lets the system choose a free port, which ProxyPort reads back.
    /// </summary>
    private readonly TcpListener _proxy = new(IPAddress.Loopback, 0);

    public TunnelLauncherTests()
    {
        // Resetting in both the constructor and Dispose means a failed test leaves no adapter or
        // routes behind for the next one.
        TunnelLauncher.ResetNetworkState();
        _proxy.Start();
    }

    public void Dispose()
    {
        _proxy.Stop();
        TunnelLauncher.ResetNetworkState();
    }

    private int ProxyPort => ((IPEndPoint)_proxy.LocalEndpoint).Port;

    /// <summary>
    /// Each test instance has its own listener and port, so profiles are built from this instance.
    /// </summary>
    private TunnelProfile Profile(string? dns = null) =>
        new("203.0.113.7/32", ProxyPort, TunnelProfileTests.User, TunnelProfileTests.Password, dns);

    /// <summary>A SOCKS5 proxy that takes one session and accepts or refuses its credentials.</summary>
    private Task AnswerOneSession(bool accept) => Task.Run(() =>
    {
        using TcpClient client = _proxy.AcceptTcpClient();
        // The exchange follows SOCKS5. The client sends a three-byte greeting of version, method
        // count and one method, and the reply selects method 2, username and password.
        NetworkStream stream = client.GetStream();
        byte[] greeting = new byte[3];
        stream.ReadExactly(greeting);
        stream.Write([5, 2]);
        // The auth request is version, username length and name, then password length and
        // password. The password is read and discarded.
        byte[] header = new byte[2];
        stream.ReadExactly(header);
        byte[] user = new byte[header[1]];
        stream.ReadExactly(user);
        int passwordLength = stream.ReadByte();
        stream.ReadExactly(new byte[passwordLength]);
        // Status 0 accepts and 1 refuses. A user name other than the expected one is refused even
        // when accept is true.
        stream.Write([1, (byte)(accept && System.Text.Encoding.UTF8.GetString(user) == TunnelProfileTests.User ? 0 : 1)]);
    });

    [Fact]
    public async Task StartsAfterTheProxyTakesTheCredentialsAndStops()
    {
        Task proxy = AnswerOneSession(accept: true);
        TunnelLauncher launcher = new(Profile("https://1.1.1.1"), Environment.ProcessId);
        launcher.Start();
        // Awaiting the proxy task surfaces any failure inside the proxy before IsRunning is
        // checked.
        await proxy;
        Assert.True(launcher.IsRunning);
        launcher.Stop();
        Assert.False(launcher.IsRunning);
    }

    [Fact]
    public async Task StopsCountingAsRunningOnceTheOwnerExits()
    {
        using Process owner = Process.Start("sleep", "30");
        Task proxy = AnswerOneSession(accept: true);
        TunnelLauncher launcher = new(Profile(), owner.Id);
        launcher.Start();
        await proxy;
        Assert.True(launcher.IsRunning);
        owner.Kill();
        owner.WaitForExit();
        // IsRunning turns false once the owner has exited, with no Stop call.
        Assert.False(launcher.IsRunning);
        launcher.Stop();
    }

    [Fact]
    public async Task RefusesALeftoverAdapterWithTheRetryableMessageUntilTheStateIsReset()
    {
        Task proxy = AnswerOneSession(accept: true);
        TunnelLauncher leftover = new(Profile(), Environment.ProcessId);
        leftover.Start();
        await proxy;

        proxy = AnswerOneSession(accept: true);
        TunnelLauncher next = new(Profile(), Environment.ProcessId);
        // The second launcher still connects to the proxy, so a session is answered for it. Its
        // refusal carries the first of the two messages the hosts retry on.
        var refusal = Assert.Throws<InvalidOperationException>(next.Start);
        await proxy;
        Assert.Equal(ServiceText.GetString34(), refusal.Message);
        next.Stop();

        // The reset clears the adapter the first launcher still holds. That ends its running state
        // and lets a new launcher start.
        TunnelLauncher.ResetNetworkState();
        Assert.False(leftover.IsRunning);
        proxy = AnswerOneSession(accept: true);
        next = new(Profile(), Environment.ProcessId);
        next.Start();
        await proxy;
        Assert.True(next.IsRunning);
    }

    [Fact]
    public async Task RefusedCredentialsAndAnUnusableDnsServerAreDataErrors()
    {
        Task proxy = AnswerOneSession(accept: false);
        // Credentials refused by the proxy give InvalidDataException. No session is served for the
        // next two launchers, so they must fail on their DNS server or route exclusion values
        // alone.
        Assert.Throws<InvalidDataException>(new TunnelLauncher(Profile(), Environment.ProcessId).Start);
        await proxy;
        Assert.Throws<InvalidDataException>(new TunnelLauncher(Profile("dns.example"), Environment.ProcessId).Start);
        Assert.Throws<InvalidDataException>(new TunnelLauncher(Profile() with { GatewayRouteExclusion = "gateway" }, Environment.ProcessId).Start);
    }

    [Fact]
    public void AnOwnerThatIsGoneIsNotRetried()
    {
        using Process owner = Process.Start("true");
        owner.WaitForExit();
        // An owner that has already exited gives GetString36, which is neither of the two messages
        // the hosts retry on.
        var failure = Assert.Throws<InvalidOperationException>(new TunnelLauncher(Profile(), owner.Id).Start);
        Assert.Equal(ServiceText.GetString36(), failure.Message);
    }

    [Fact]
    public void AppendsToTheLogBesideTheExecutable()
    {
        string line = "launcher test " + Guid.NewGuid();
        TunnelLauncher.AppendLog(line);
        // The log file, named by GetString20, sits beside the test executable, and each entry
        // follows the GetString22 text and ends with a newline.
        string log = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, ServiceText.GetString20()));
        Assert.EndsWith(ServiceText.GetString22() + line + Environment.NewLine, log);
    }
}
