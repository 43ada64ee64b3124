/*
 * Starts an external proxy binary as a child process and exposes it as a local SOCKS5 endpoint
 * guarded by per-run random credentials. StartAsync checks the binary's SHA-256 and reserves a
 * loopback port. It then writes a JSON config built from the imported profile to a uniquely named
 * file, launches the process and sends one HTTP request through the new proxy to confirm traffic
 * reaches the relay. Any failure during start goes through DisposeAsync, which kills the process
 * tree and deletes the config file. The disposed flag is shared by both paths, so an instance can
 * be started at most once.
 */
namespace App.Tunnel;

using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Text2;

/// <summary>
/// VLESS Reality proxy runner behind a local authenticated SOCKS5 inbound.
/// </summary>
internal sealed class ProxyProcess : IAsyncDisposable
{
    private const string ExpectedBinaryHash = "c77a00eb84fb93ae044c2d771a1cabcc033b81e487253fbc35b12df6879c1e15";
    /// <summary>
    /// Child process handle; non-null only between a successful Process.Start and disposal, and
    /// while set it blocks a second StartAsync.
    /// </summary>
    private Process? process;
    /// <summary>
    /// Path of the config file written for this run, kept so DisposeAsync can delete it.
    /// </summary>
    private string? configPath;
    private static readonly string BinaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), LocalizedText.l(), LocalizedText.DT(), LocalizedText.Dt());
    /// <summary>
    /// 0 while usable, 1 after DisposeAsync; it is changed only with Interlocked.Exchange, so
    /// concurrent disposals run the cleanup once.
    /// </summary>
    private int disposed;

    /// <summary>
    /// Loopback port picked in StartAsync; zero before that.
    /// </summary>
    public int Port
    {
        get;
        private set;
    }

    public string Username
    {
        get;
        private set;
    } = LocalizedText.bU();

    public string Password
    {
        get;
        private set;
    } = LocalizedText.bU();

    public bool IsRunning
    {
        get
        {
            try
            {
                // Copies the field once so the null check and HasExited see the same object even
                // if DisposeAsync clears the field meanwhile; HasExited throws
                // InvalidOperationException on a handle not tied to a process, which is reported
                // as not running.
                Process? p = this.process;
                return p is not null && !p.HasExited;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }

    public async Task StartAsync(ImportedConfig profile, TunnelRelay stats, CancellationToken cancellationToken)
    {
        // Rejects reuse: a started instance still holds a process, and a failed or disposed one
        // has the flag set.
        if (this.process is not null || Volatile.Read(in this.disposed) != 0)
            throw new InvalidOperationException(LocalizedText.fl());
        // Hashes the whole binary and compares the hex text case-insensitively, since
        // Convert.ToHexString emits uppercase.
        if (!File.Exists(BinaryPath) || !Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(BinaryPath))).Equals(LocalizedText.fM(), StringComparison.OrdinalIgnoreCase))
            throw new VpnException(LocalizedText.fm());
        // Binding port 0 lets the OS choose a free loopback port; the listener is disposed before
        // launch so the child can bind that same port.
        using (var listener = new TcpListener(IPAddress.Loopback, 0))
        {
            listener.Start();
            this.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        // 16 random bytes give a 32-character hex user name and 24 bytes a 48-character password,
        // new for every start.
        this.Username = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        this.Password = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        string configDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LocalizedText.l(), LocalizedText.fN());
        Directory.CreateDirectory(configDirectory);
        // A fresh GUID in the file name keeps concurrent or leftover configs from colliding.
        this.configPath = Path.Combine(configDirectory, LocalizedText.fn() + Guid.NewGuid().ToString(LocalizedText.fO()) + LocalizedText.fo());
        // Passed as-is to JsonSerializer, so each anonymous member name becomes the JSON key
        // exactly as written.
        var config = new
        {
            log = new
            {
                loglevel = LocalizedText.fP(),
                access = LocalizedText.Dz()
            },
            inbounds = new[]
            {
                new
                {
                    tag = LocalizedText.fp(),
                    listen = LocalizedText.Dv(),
                    port = this.Port,
                    protocol = LocalizedText.fQ(),
                    settings = new
                    {
                        auth = LocalizedText.fq(),
                        udp = true,
                        ip = LocalizedText.Dv(),
                        accounts = new[]
                        {
                            new
                            {
                                // The inbound accepts only the credentials just generated, which
                                // the probe below also presents.
                                user = this.Username,
                                pass = this.Password
                            }
                        }
                    }
                }
            },
            outbounds = new[]
            {
                new
                {
                    protocol = LocalizedText.fR(),
                    tag = LocalizedText.DV(),
                    settings = new
                    {
                        vnext = new[]
                        {
                            new
                            {
                                address = LocalizedText.Dv(),
                                port = ImportedConfig.DefaultPort,
                                users = new[]
                                {
                                    new
                                    {
                                        id = profile.VlessUuid.ToString(LocalizedText.fr()),
                                        encryption = LocalizedText.Dz(),
                                        flow = profile.VlessFlow
                                    }
                                }
                            }
                        }
                    },
                    streamSettings = new
                    {
                        network = LocalizedText.dB(),
                        security = LocalizedText.dA(),
                        realitySettings = new
                        {
                            serverName = profile.RealitySni,
                            fingerprint = string.IsNullOrEmpty(profile.ClientFingerprint) ? LocalizedText.dF() : profile.ClientFingerprint,
                            publicKey = profile.RealityPublicKey,
                            shortId = profile.RealityShortId,
                            spiderX = LocalizedText.dG()
                        }
                    }
                }
            }
        };
        try
        {
            await File.WriteAllTextAsync(this.configPath, JsonSerializer.Serialize(config), new UTF8Encoding(false), cancellationToken);
            this.process = Process.Start(new ProcessStartInfo
            {
                FileName = BinaryPath,
                WorkingDirectory = Path.GetDirectoryName(BinaryPath),
                ArgumentList = { LocalizedText.fS(), LocalizedText.fs(), this.configPath },
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (this.process is null)
                throw new VpnException(LocalizedText.fT());
            // Gives the child time to read its config and bind the port; an early exit is caught
            // by the IsRunning check that follows.
            await Task.Delay(900, cancellationToken);
            if (!this.IsRunning)
                throw new VpnException(LocalizedText.ft());
            // Automatic redirects are off, so the status checked is that of the first response.
            using var handler = new HttpClientHandler
            {
                UseProxy = true,
                Proxy = new WebProxy(LocalizedText.fU() + this.Port)
                {
                    Credentials = new NetworkCredential(this.Username, this.Password)
                },
                AllowAutoRedirect = false
            };
            using var client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(10)
            };
            // The relay counter is read before the request; a success status alone is not enough,
            // and the counter must have risen, for example from 4 to at least 5.
            int connectionsBefore = stats.AuthorizedConnections;
            using var response = await client.GetAsync(LocalizedText.eI(), cancellationToken);
            if (!response.IsSuccessStatusCode || stats.AuthorizedConnections <= connectionsBefore)
                throw new VpnException(LocalizedText.fu());
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation still stops the helper and deletes the config, then rethrows so the
            // caller sees the cancellation. A probe timeout is a failed start, handled below.
            await this.DisposeAsync();
            throw;
        }
        catch (Exception ex)
        {
            await this.DisposeAsync();
            if (ex is VpnException)
                throw;
            // Failures that are not a VpnException are replaced by a generic VpnException so
            // callers catch one type; a VpnException keeps its own message.
            throw new VpnException(LocalizedText.fV());
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first caller gets 0 back and proceeds; later calls return at once.
        if (Interlocked.Exchange(ref this.disposed, 1) != 0)
            return;
        if (this.process is not null)
        {
            try
            {
                if (!this.process.HasExited)
                {
                    // Kill(true) ends the whole process tree; the wait is capped at 5 seconds, and
                    // its TimeoutException, like any kill error, is swallowed so disposal
                    // continues.
                    this.process.Kill(true);
                    await this.process.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5));
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs even if killing failed, so the handle is always released and IsRunning then
                // reports false.
                this.process.Dispose();
                this.process = null;
            }
        }
        if (this.configPath is not null)
        {
            try
            {
                // Delete errors are ignored and the path is cleared regardless, so a locked or
                // read-only file does not make disposal throw.
                File.Delete(this.configPath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            this.configPath = null;
        }
    }
}
