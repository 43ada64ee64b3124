/*
 * Starts a bundled helper executable beside the app and separately sends a one-byte request over a
 * local named pipe, waiting for a one-byte confirmation. The two methods share no state and
 * neither calls the other.
 */
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using App.Resources;

namespace App.Pipes;

internal static class ServiceLauncher
{
    internal static void LaunchHelper()
    {
        var clientPath = Path.Combine(
            Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory),
            StringTable.GetString461(),
            StringTable.GetString462());
        // Fails early with FileNotFoundException instead of leaving a missing file to
        // Process.Start.
        if (!File.Exists(clientPath))
            throw new FileNotFoundException(StringTable.GetString463());

        // Only the process handle is disposed; the helper keeps running, and this method neither
        // waits for it nor reads its exit code.
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(clientPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            Arguments = StringTable.GetString464(),
            WorkingDirectory = Path.GetDirectoryName(clientPath)!
        }) ?? throw new IOException(StringTable.GetString465());
    }

    internal static async Task SendSignalAsync(CancellationToken ct = default)
    {
        using var pipe = new NamedPipeClientStream(
            ".",
            StringTable.StringAt872(),
            PipeDirection.InOut,
            PipeOptions.Asynchronous,
            TokenImpersonationLevel.Identification);

        try
        {
            await pipe.ConnectAsync(5000, ct);
        }
        catch (TimeoutException ex)
        {
            throw new IOException("Dornefen Desktop пока не запущен или не слушает команды.", ex);
        }

        await pipe.WriteAsync(new byte[] { 1 }, ct);
        await pipe.FlushAsync(ct);

        using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The read stops on caller cancellation or after 46 minutes, whichever comes first,
        // throwing OperationCanceledException.
        waitCts.CancelAfter(TimeSpan.FromMinutes(46));
        var response = new byte[1];
        var bytesRead = await pipe.ReadAsync(response, waitCts.Token);
        // Only a single byte equal to 1 confirms; a closed pipe (0 bytes read) or any other value
        // throws.
        if (bytesRead != 1 || response[0] != 1)
            throw new IOException("Dornefen Desktop не подтвердил запрос установки этой версии приложения.");
    }
}
