/*
 * Runs a tunnel control host, either as a service under the service control dispatcher or, when
 * given one matching argument, as a console process. Both paths load an account SID from a file
 * next to the executable. They then serve a single-instance named pipe whose ACL admits only
 * LocalSystem and that SID. Each pipe client is checked by its impersonated SID and its executable
 * path, then sends one JSON line whose action starts, stops or queries the single shared
 * TunnelLauncher. ProfileLock guards that launcher between pipe requests and service teardown, and
 * cancelling Cancel ends the pipe loop and with it the service.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using App.Text;
using Dornefen.TunnelService;

namespace ConfigModels;

internal static class ServiceHost
{
    private const string ServiceName = "DornefenTunnel";
    private const string PipeName = "DornefenTunnel-v1";
    /// <summary>
    /// Cancelled only by Handle; once cancelled, RunPipeAsync stops accepting clients, and it is
    /// never reset.
    /// </summary>
    private static readonly CancellationTokenSource Cancel = new();
    /// <summary>
    /// Native code keeps these callbacks after the calls return, so they are held in static fields
    /// to stop the delegates from being garbage collected.
    /// </summary>
    private static readonly ServiceMainDelegate MainProc = Run;
    private static readonly ServiceControlHandler Control = Handle;
    private static readonly object ProfileLock = new();
    /// <summary>
    /// Stays zero in console mode, which turns every SetStatus call into a no-op.
    /// </summary>
    private static nint statusHandle;
    private static TunnelLauncher? runtime;
    /// <summary>
    /// Holds the SID that pipe clients must run as. Both startup paths overwrite it from the SID
    /// file before the pipe ACL is built from it.
    /// </summary>
    private static string expectedSid = StringTable.GetString19();

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ServiceTableEntry
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string Name;
        [MarshalAs(UnmanagedType.FunctionPtr)] public ServiceMainDelegate ServiceMainProc;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        public int ServiceType;
        public int CurrentState;
        public int ControlsAccepted;
        public int Win32ExitCode;
        public int ServiceSpecificExitCode;
        public int CheckPoint;
        public int WaitHint;
    }

    private delegate void ServiceMainDelegate(int count, nint args);
    private delegate int ServiceControlHandler(int control, int data, nint data2, nint context);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool StartServiceCtrlDispatcher([In] ServiceTableEntry[] table);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint RegisterServiceCtrlHandlerEx(string name, ServiceControlHandler handler, nint context);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetServiceStatus(nint handle, ref ServiceStatus status);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(nint pipe, out uint processId);

    public static int Main(string[] args)
    {
        // Console mode skips the account-SID check that Run performs and reports no service
        // status.
        if (args.Length == 1 && args[0] == StringTable.GetString08())
        {
            Console.WriteLine(StringTable.GetString09());
            expectedSid = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, StringTable.GetString11())).Trim();
            RunPipeAsync().GetAwaiter().GetResult();
            return 0;
        }
        ServiceTableEntry[] table =
        [
            new() { Name = ServiceName, ServiceMainProc = MainProc },
            new()
        ];
        return StartServiceCtrlDispatcher(table) ? 0 : Marshal.GetLastWin32Error();
    }

    private static void Run(int count, nint args)
    {
        statusHandle = RegisterServiceCtrlHandlerEx(ServiceName, Control, nint.Zero);
        // If registration fails, no status can be reported, so the service returns without
        // starting.
        if (statusHandle == nint.Zero) return;
        SetStatus(2);
        try
        {
            expectedSid = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, StringTable.GetString11())).Trim();
            // Rejects well-formed SIDs that are not account SIDs, such as group SIDs, before the
            // pipe grants them access.
            if (new SecurityIdentifier(expectedSid).IsAccountSid() is false)
                throw new InvalidDataException(StringTable.GetString12());
            SetStatus(4);
            RunPipeAsync().GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            try
            {
                // Failures are appended to a log file as a timestamp, the exception type name and
                // its message. Logging errors are swallowed so that the finally block still runs.
                File.AppendAllText(Path.Combine(AppContext.BaseDirectory, StringTable.GetString13()), DateTime.UtcNow.ToString(StringTable.GetString14()) + StringTable.GetString15() + exception.GetType().Name + StringTable.GetString16() + exception.Message + Environment.NewLine);
            }
            catch
            {
            }
        }
        finally
        {
            SetStatus(3);
            // Taken so teardown cannot interleave with a pipe request that is starting or stopping
            // the launcher.
            lock (ProfileLock)
            {
                runtime?.Stop();
                runtime = null;
            }
            SetStatus(1);
        }
    }

    private static async Task RunPipeAsync()
    {
        PipeSecurity security = new();
        // Protects the DACL and drops inherited rules, so only the two rules added below apply.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(expectedSid), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        while (!Cancel.IsCancellationRequested)
        {
            // A new single-instance server is created for each client, so clients are served one
            // at a time and each handle is disposed after its request.
            using var server = NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
            try { await server.WaitForConnectionAsync(Cancel.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            // Exceptions from one client, including an OverflowException from the checked pid
            // cast, are discarded so the loop keeps serving.
            try { await HandleClientAsync(server).ConfigureAwait(false); }
            catch
            {
            }
        }
    }

    private static async Task HandleClientAsync(NamedPipeServerStream stream)
    {
        string? account = null;
        // Impersonates the client to read its user SID, which is the first of three checks, along
        // with the process id and the executable path.
        stream.RunAsClient(() =>
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            account = identity.User?.Value;
        });
        if (account != expectedSid || GetNamedPipeClientProcessId(stream.SafePipeHandle.DangerousGetHandle(), out uint pid) is false || IsExpectedClient(checked((int)pid)) is false)
            return;
        using CancellationTokenSource client = new(TimeSpan.FromSeconds(12));
        using StreamReader reader = new(stream, Encoding.UTF8, false, 4096, true);
        using StreamWriter writer = new(stream, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
        // The 12-second token limits how long a connected client can hold the single pipe instance
        // without sending a line.
        string? line = await reader.ReadLineAsync(client.Token).ConfigureAwait(false);
        if (line is null || line.Length > 4096) return;
        ControlRequest? request;
        try { request = JsonSerializer.Deserialize<ControlRequest>(line); }
        catch (JsonException) { return; }
        if (request is null) return;
        ControlResponse result;
        lock (ProfileLock)
        {
            bool connected = runtime?.IsRunning ?? false;
            string action = request.Action;
            // An unknown action yields Ok false and the current running state, and leaves the
            // launcher untouched.
            if (action == StringTable.GetString81())
                result = new(true, connected, StringTable.GetString19());
            else if (action == StringTable.GetString82())
                result = Disconnect();
            else if (action == StringTable.GetString39())
                result = Connect(request.Profile, checked((int)pid));
            else
                result = new(false, connected, StringTable.GetString83());
        }
        // The reader and writer are created with leaveOpen, so the pipe itself is disposed by the
        // using in RunPipeAsync.
        await writer.WriteLineAsync(JsonSerializer.Serialize(result)).ConfigureAwait(false);
    }

    private static ControlResponse Disconnect()
    {
        // Reports success even when no launcher exists, so repeated disconnects are harmless.
        runtime?.Stop();
        runtime = null;
        return new(true, false, StringTable.GetString19());
    }

    private static ControlResponse Connect(TunnelProfile? profile, int processId)
    {
        if (profile is null || profile.IsValid() is false) return new(false, false, StringTable.GetString20());
        // A running launcher is never replaced; the client must disconnect first. A launcher that
        // exists but is not running is stopped and discarded below.
        if (runtime?.IsRunning is true) return new(false, true, StringTable.GetString21());
        runtime?.Stop();
        runtime = null;
        TunnelLauncher? created = null;
        try { created = new(profile, processId); created.Start(); runtime = created; return new(true, true, StringTable.GetString19()); }
        catch (Exception exception)
        {
            // Stops a launcher that was constructed but failed in Start, so a partial start leaves
            // nothing behind.
            created?.Stop();
            // Maps failures to fixed strings: InvalidDataException gets one, two specific messages
            // share another, and everything else gets a generic one. The raw exception message is
            // never returned.
            return new(false, false, exception is InvalidDataException ? StringTable.GetString26() : exception.Message == StringTable.GetString22() || exception.Message == StringTable.GetString23() ? StringTable.GetString25() : StringTable.GetString24());
        }
    }

    private sealed record ControlRequest(string Action, TunnelProfile? Profile);
    private sealed record ControlResponse(bool Ok, bool Running, string Error);

    private static bool IsExpectedClient(int processId)
    {
        try
        {
            using Process process = Process.GetProcessById(processId);
            if (process.HasExited) return false;
            // The client must be this exact executable under Program Files, compared on full paths
            // without regard to case.
            string expected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), StringTable.GetString17(), StringTable.GetString18());
            string actual = process.MainModule?.FileName ?? string.Empty;
            return actual.Length > 0 && string.Equals(Path.GetFullPath(actual), Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // Covers an exited process, an unknown pid and a denied module read, all of which
            // reject the client.
            return false;
        }
    }

    private static int Handle(int control, int eventType, nint data, nint context)
    {
        // Codes 1 and 5 only cancel the pipe loop, and the actual shutdown happens in Run's
        // finally block. Every control returns 0.
        if (control is 1 or 5) Cancel.Cancel();
        return 0;
    }

    private static void SetStatus(int state)
    {
        if (statusHandle == nint.Zero) return;
        ServiceStatus status = new()
        {
            ServiceType = 16,
            CurrentState = state,
            ControlsAccepted = state == 4 ? 5 : 0,
            Win32ExitCode = 0,
            WaitHint = state is 2 or 3 ? 10000 : 0
        };
        SetServiceStatus(statusHandle, ref status);
    }
}
