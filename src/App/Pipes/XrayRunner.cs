/*
 * Starts a local proxy core as a child process and proves it carries traffic before returning.
 * StartAsync checks the executable's SHA-256 against a fixed hash, picks a free loopback port,
 * generates random credentials, writes a generated JSON config, launches the core and sends one
 * HTTP request through it. Any failure disposes the instance. DisposeAsync kills the process tree
 * and deletes the config file, and it does this only once, so each instance can be used for a
 * single start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using App.Resources;
using App.Tunnel;

namespace App.Pipes;

internal sealed class XrayRunner : IAsyncDisposable
{
  private const string CoreSha256 = "c77a00eb84fb93ae044c2d771a1cabcc033b81e487253fbc35b12df6879c1e15";

  private static readonly string CorePath = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
    "Dornefen",
    "xray",
    "xray.exe");

  private Process? _process;
  private string? _configPath;
  private int _disposed;

  public int Port { get; private set; }
  public string Username { get; private set; } = "";
  public string Password { get; private set; } = "";

  public bool IsRunning
  {
    get
    {
      try { return _process is { HasExited: false }; }
      catch (InvalidOperationException) { return false; }
    }
  }

  public async Task StartAsync(
    ImportedConfig configuration,
    TunnelRelay relay,
    CancellationToken cancellation)
  {
    // A failed start also disposes the instance, so it can never be started a second time.
    if (_process is not null || Volatile.Read(ref _disposed) != 0)
    {
      throw new InvalidOperationException("The Xray instance is already initialized.");
    }

    if (!File.Exists(CorePath) ||
        !Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(CorePath))).Equals(CoreSha256, StringComparison.OrdinalIgnoreCase))
    {
      throw new ClientException("The installed Xray core failed integrity validation.");
    }

    // Binding port 0 lets the OS choose a free loopback port, and the listener is closed before
    // the core binds that port.
    using (var probe = new TcpListener(IPAddress.Loopback, 0))
    {
      probe.Start();
      Port = ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    // The 16 and 24 random bytes become 32- and 48-character hex strings.
    Username = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    Password = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dornefen", "xray");
    Directory.CreateDirectory(directory);
    _configPath = Path.Combine(directory, $"config-{Guid.NewGuid():N}.json");

    string configurationJson = BuildConfig(configuration, Port, Username, Password);

    try
    {
      await File.WriteAllTextAsync(_configPath, configurationJson, new UTF8Encoding(false), cancellation);

      _process = Process.Start(new ProcessStartInfo
      {
        FileName = CorePath,
        WorkingDirectory = Path.GetDirectoryName(CorePath),
        ArgumentList = { "run", "-c", _configPath },
        UseShellExecute = false,
        CreateNoWindow = true
      }) ?? throw new ClientException("The Dornefen Xray process could not be created.");

      // Waiting 900 ms lets an early exit show up here instead of as a failed request.
      await Task.Delay(900, cancellation);
      if (!IsRunning)
      {
        throw new ClientException("The Dornefen Xray process exited during startup.");
      }

      using var handler = new HttpClientHandler { UseProxy = true };
      handler.Proxy = new WebProxy($"http://127.0.0.1:{Port}")
      {
        Credentials = new NetworkCredential(Username, Password)
      };
      handler.AllowAutoRedirect = false;

      using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
      // Success needs both a 2xx response and a rise in AuthorizedConnections across the request,
      // so a 2xx alone is not enough.
      int before = relay.AuthorizedConnections;
      using var response = await http.GetAsync(
        new Uri("http://detectportal.firefox.com/canonical.html"),
        cancellation);

      if (!response.IsSuccessStatusCode || relay.AuthorizedConnections <= before)
      {
        throw new ClientException("Dornefen could not authorize traffic through the Xray SOCKS boundary.");
      }
    }
    catch (OperationCanceledException)
    {
      await DisposeAsync();
      throw;
    }
    catch (Exception exception)
    {
      // Cancellation is rethrown unchanged, a ClientException is kept as it is, and any other
      // error is wrapped in a generic ClientException.
      await DisposeAsync();
      if (exception is ClientException) throw;
      throw new ClientException("Dornefen could not start the managed Xray boundary.");
    }
  }

  /// <summary>
  /// Builds the Xray configuration for the local inbound port and its credentials.
  /// </summary>
  private static string BuildConfig(ImportedConfig configuration, int port, string user, string password)
  {
    // The template needs at least one inbound with an accounts list and one outbound with vnext
    // users and realitySettings, and only the fields below are overwritten.
    var config = JsonNode.Parse(StringTable.GetString528())!;

    config["inbounds"]![0]!["port"] = port;
    var socksAccount = config["inbounds"]![0]!["settings"]!["accounts"]![0]!;
    socksAccount["user"] = user;
    socksAccount["pass"] = password;

    var vnext = config["outbounds"]![0]!["settings"]!["vnext"]![0]!;
    // The outbound port is fixed here and is not taken from the options.
    vnext["port"] = ImportedConfig.DefaultPort;
    var vlessUser = vnext["users"]![0]!;
    vlessUser["id"] = configuration.VlessUuid.ToString("D");
    vlessUser["flow"] = configuration.VlessFlow;

    var reality = config["outbounds"]![0]!["streamSettings"]!["realitySettings"]!;
    reality["serverName"] = configuration.RealitySni;
    // A null or empty fingerprint falls back to "chrome".
    reality["fingerprint"] = string.IsNullOrEmpty(configuration.ClientFingerprint) ? "chrome" : configuration.ClientFingerprint;
    reality["publicKey"] = configuration.RealityPublicKey;
    reality["shortId"] = configuration.RealityShortId;

    return config.ToJsonString();
  }

  public async ValueTask DisposeAsync()
  {
    // The exchange makes repeated or concurrent calls return at once after the first call.
    if (Interlocked.Exchange(ref _disposed, 1) != 0)
    {
      return;
    }

    if (_process is not null)
    {
      try
      {
        if (!_process.HasExited)
        {
          _process.Kill(entireProcessTree: true);
          // A kill or wait failure, including the 5-second timeout, is swallowed so the config
          // file holding the credentials is still deleted.
          await _process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
        }
      }
      catch (Exception)
      {
        // Cleanup must still remove local material.
      }
      finally
      {
        _process.Dispose();
        _process = null;
      }
    }

    if (_configPath is not null)
    {
      try { File.Delete(_configPath); }
      catch (IOException) { }
      catch (UnauthorizedAccessException) { }
      _configPath = null;
    }
  }
}
