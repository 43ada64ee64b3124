/*
 * Provides LocalHttpServer, a loopback listener that other test classes use too, and checks
 * UpdateDownloader against it. A download whose SHA-256 matches is kept, and it ends with a
 * progress report marked as verifying. A download whose hash differs throws CryptographicException
 * and leaves no new folder behind in the per-user updates directory.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using App.Pipes;
using App.Tunnel;

namespace Dornefen.Tests;

/// <summary>
/// A local HTTP listener that answers every request with one status and body.
/// </summary>
internal sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LocalHttpServer(Func<HttpListenerRequest, (int Status, string Body)> answer)
    {
        // A TcpListener on port 0 gets a free port number from the system. It is released at the
        // end of the block so HttpListener can bind that same number.
        using (TcpListener probe = new(IPAddress.Loopback, 0))
        {
            probe.Start();
            Address = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        }
        _listener.Prefixes.Add(Address.ToString());
        _listener.Start();
        // The background loop serves one request at a time. GetContextAsync throws once Dispose
        // closes the listener, and that ends the task.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                (int status, string body) = answer(context.Request);
                // ContentLength64 is set from the encoded byte count, not the string length, so
                // non-ASCII bodies such as the Chinese message in ApiClientTests arrive whole.
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        });
    }

    public Uri Address { get; }

    public void Dispose() => _listener.Close();
}

public class DownloadTests
{
    private const string Installer = "installer bytes";

    /// <summary>
    /// The installer URL is resolved against the server's address, and the listener answers every
    /// path alike.
    /// </summary>
    private static UpdateService.UpdateInfo Release(Uri address, string sha256) =>
        new(20261099, "1.0.30", new Uri(address, "Dornefen-1.0.30.exe"), sha256, false);

    [Fact]
    public async Task KeepsAnInstallerWhoseHashMatchesAndReportsVerifying()
    {
        using LocalHttpServer server = new(_ => (200, Installer));
        // Convert.ToHexString returns uppercase hex, so this test also shows the downloader
        // accepts an uppercase hash.
        string sha256 = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Installer)));
        List<UpdateDownloader.DownloadProgress> reports = [];
        string path = await UpdateDownloader.DownloadAsync(Release(server.Address, sha256), new SynchronousProgress(reports.Add), CancellationToken.None);
        try
        {
            Assert.Equal(Installer, File.ReadAllText(path));
            // The last report carries the body length as both received and total, 0 for the third
            // value, and true for verifying.
            Assert.Equal(new UpdateDownloader.DownloadProgress(Installer.Length, Installer.Length, 0, true), reports.Last());
            using FileStream verified = UpdateDownloader.OpenVerified(path, sha256);
            // OpenVerified with the same hash returns a stream at position 0, ready to be read
            // from the start.
            Assert.Equal(0, verified.Position);
        }
        finally
        {
            // The downloaded file sits in a folder of its own, so the whole folder is removed.
            Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
        }
    }

    [Fact]
    public async Task DeletesAnInstallerWhoseHashDiffers()
    {
        using LocalHttpServer server = new(_ => (200, Installer));
        // This is the real per-user updates folder. Counting its subfolders before and after shows
        // that the failed download removed whatever folder it created.
        string updates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dornefen", "Updates");
        Directory.CreateDirectory(updates);
        int before = Directory.GetDirectories(updates).Length;
        // The expected hash differs from the body's, so DownloadAsync throws instead of returning
        // a path.
        await Assert.ThrowsAsync<CryptographicException>(() =>
            UpdateDownloader.DownloadAsync(Release(server.Address, new string('0', 64)), new SynchronousProgress(_ => { }), CancellationToken.None));
        Assert.Equal(before, Directory.GetDirectories(updates).Length);
    }

    /// <summary>
    /// Progress&lt;T&gt; would post reports through a synchronization context and could deliver
    /// them after DownloadAsync returns. Calling the action inline lets reports.Last() see every
    /// report.
    /// </summary>
    private sealed class SynchronousProgress(Action<UpdateDownloader.DownloadProgress> report) : IProgress<UpdateDownloader.DownloadProgress>
    {
        public void Report(UpdateDownloader.DownloadProgress value) => report(value);
    }
}
