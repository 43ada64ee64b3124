/*
 * Streams an installer to a new randomly named folder, hashing each chunk as it is written and
 * reporting throttled progress with a smoothed speed. A 45-minute overall deadline and a 40-second
 * per-read stall limit are tied to the caller's token through one linked source. Any failure
 * deletes the folder before rethrowing, so only a verified file is left. OpenVerified re-hashes
 * that file later and hands back an open stream, so it can be checked again when it is used.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using App.Tunnel;

namespace App.Pipes;

// Downloads a release installer into a fresh local folder, bounded to 2 GB, and
// checks its length and SHA-256 hash against the release before it is returned.
internal static class UpdateDownloader
{
    const long DownloadLimit = 2_000_000_000L;
    // No redirects and no decompression; deadlines are applied per download
    // instead of through the client timeout.
    static readonly HttpClient DownloadHttpClient = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.None
    })
    {
        Timeout = System.Threading.Timeout.InfiniteTimeSpan
    };

    internal static async Task<string> DownloadAsync(UpdateService.UpdateInfo package, IProgress<DownloadProgress> progress, CancellationToken cancellationToken)
    {
        // A new GUID folder per call keeps repeated downloads apart and lets cleanup remove
        // everything at once.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dornefen", "Updates", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var target = Path.Combine(root, "Dornefen-installer.exe");
        try
        {
            using var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            requestCancellation.CancelAfter(TimeSpan.FromMinutes(45));
            using var response = await DownloadHttpClient.GetAsync(package.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, requestCancellation.Token);
            response.EnsureSuccessStatusCode();
            // A missing Content-Length becomes 0 and fails the range check, so the server must
            // state the size up front.
            var advertised = response.Content.Headers.ContentLength.GetValueOrDefault();
            if (advertised is < 1 or > DownloadLimit) throw new InvalidDataException("Installer size is outside the promised bounded range.");

            await using var source = await response.Content.ReadAsStreamAsync(requestCancellation.Token);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[128 * 1024];
            long copied = 0, lastBytes = 0;
            double speed = 0;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            double lastReport = 0;
            // CreateNew throws rather than overwriting an existing file; the stream is flushed and
            // closed before the hash is compared.
            await using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, buffer.Length, FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                while (true)
                {
                    // Bound each read so a stalled connection fails without
                    // waiting for the overall deadline.
                    var read = await source.ReadAsync(buffer.AsMemory(), requestCancellation.Token).AsTask().WaitAsync(TimeSpan.FromSeconds(40), requestCancellation.Token);
                    if (read == 0) break;
                    copied += read;
                    // Checked per chunk, so an oversized body aborts as soon as it passes the
                    // advertised length; a short body is caught after the loop.
                    if (copied > advertised || copied > DownloadLimit) throw new InvalidDataException("Installer arrived larger than promised.");
                    await output.WriteAsync(buffer.AsMemory(0, read), requestCancellation.Token);
                    hash.AppendData(buffer, 0, read);
                    var now = clock.Elapsed.TotalSeconds;
                    if (now - lastReport >= 0.25)
                    {
                        var instant = (copied - lastBytes) / (now - lastReport);
                        // Exponential moving average, e.g. a previous 2 MB/s and 1 MB in 0.25 s (4
                        // MB/s) gives 2×0.7 + 4×0.3 = 2.6 MB/s; the first sample is used as is.
                        speed = speed <= 0 ? instant : speed * 0.7 + instant * 0.3;
                        lastReport = now;
                        lastBytes = copied;
                        progress.Report(new DownloadProgress(copied, advertised, speed, false));
                    }
                }
                await output.FlushAsync(requestCancellation.Token);
            }
            // FixedTimeEquals returns false when lengths differ; a non-hex expected string throws
            // FormatException, which also triggers cleanup.
            if (copied != advertised || !CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), Convert.FromHexString(package.Sha256)))
                throw new CryptographicException("Installer content does not match the signed activation response.");
            // Sent only after the length and hash match, with speed 0 and the flag set.
            progress.Report(new DownloadProgress(copied, advertised, 0, true));
            return target;
        }
        catch
        {
            // Only IO and access errors from cleanup are swallowed, so the original exception is
            // rethrown.
            try { Directory.Delete(root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    // Re-hashes the file at `path` and returns it rewound, open for reading.
    internal static FileStream OpenVerified(string path, string expectedSha256)
    {
        // FileShare.Read blocks writers while the returned stream is open; the caller owns and
        // must dispose it.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(stream), Convert.FromHexString(expectedSha256)))
                throw new CryptographicException("Installer content does not match the signed activation response.");
            stream.Position = 0;
            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Total is the advertised Content-Length; Verifying is true only in the final report.
    /// </summary>
    internal sealed record DownloadProgress(long Bytes, long Total, double BytesPerSecond, bool Verifying);
}
