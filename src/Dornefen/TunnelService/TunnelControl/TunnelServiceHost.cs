/*
 * Runs as a Windows service that owns at most one tunnel and takes commands over a single-instance
 * named pipe. ServiceMain loads the allowed account SID from a file beside the executable.
 * ListenAsync then serves one client at a time until the control handler cancels the shared token.
 * Each client must be that account, running the expected executable under Program Files, and it
 * sends one JSON line and gets one JSON reply. All access to the current launcher goes through the
 * sync lock, which is also taken when the service stops.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using App.Resources;
using Dornefen.TunnelService;

namespace TunnelControl
{
    internal static class TunnelServiceHost
    {
        [DllImport("advapi32.dll", EntryPoint = "StartServiceCtrlDispatcher", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool StartServiceCtrlDispatcher([In] ServiceTableEntry[] serviceTable);

        [DllImport("advapi32.dll", EntryPoint = "RegisterServiceCtrlHandlerEx", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern nint RegisterServiceCtrlHandlerEx(string lpServiceName, ControlHandlerDelegate lpHandlerProc, nint lpContext);

        [DllImport("advapi32.dll", EntryPoint = "SetServiceStatus", SetLastError = true)]
        private static extern bool SetServiceStatus(nint hServiceStatus, ref ServiceStatus lpServiceStatus);

        [DllImport("kernel32.dll", EntryPoint = "GetNamedPipeClientProcessId", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(nint pipeHandle, out uint clientProcessId);

        /// <summary>
        /// Native callback shapes; instances are kept in static readonly fields so the garbage
        /// collector cannot free them while the service control manager still holds the function
        /// pointers.
        /// </summary>
        private delegate void ServiceMainDelegate(int argc, nint argv);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ServiceTableEntry
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Name;

            [MarshalAs(UnmanagedType.FunctionPtr)]
            public ServiceMainDelegate MainFunction;
        }

        private delegate int ControlHandlerDelegate(int control, int eventType, nint eventData, nint context);

        /// <summary>
        /// Field order matches the native SERVICE_STATUS structure passed to SetServiceStatus.
        /// </summary>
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

        private const string ServiceName = "DornefenTunnel";

        private const string PipeName = "DornefenTunnel-v1";

        /// <summary>
        /// Cancelled by ControlHandler on stop or shutdown; ListenAsync checks it between clients
        /// and while waiting for a connection.
        /// </summary>
        private static readonly System.Threading.CancellationTokenSource Cancellation = new System.Threading.CancellationTokenSource();

        private static readonly ServiceMainDelegate ServiceMainCallback = new ServiceMainDelegate(ServiceMain);

        private static readonly ControlHandlerDelegate ControlHandlerCallback = new ControlHandlerDelegate(ControlHandler);

        private static nint statusHandle;

        private static readonly object sync = new object();

        /// <summary>
        /// The single tunnel owned by the service; read and replaced only while sync is held.
        /// </summary>
        private static TunnelLauncher currentLauncher;

        /// <summary>
        /// Replaced in ServiceMain and in the console mode by the SID read from disk; every pipe client's SID must equal
        /// this exact string.
        /// </summary>
        private static string allowedUserSid = StringTable.GetString0();

        private sealed record ServiceRequest(string Action, Dornefen.TunnelService.TunnelProfile Profile);

        private sealed record ServiceReply(bool Ok, bool Running, string Error);

        public static int Main(string[] args)
        {
            // With the one matching argument, the listener runs in the console without the
            // dispatcher; statusHandle stays zero, so ReportStatus does nothing.
            if (args.Length == 1 && args[0] == StringTable.GetString15())
            {
                System.Console.WriteLine(StringTable.GetString16());
                allowedUserSid = System.IO.File.ReadAllText(path: System.IO.Path.Combine(path1: System.AppContext.BaseDirectory, path2: StringTable.GetString18())).Trim();
                ListenAsync().GetAwaiter().GetResult();
                return 0;
            }
            // The second entry stays default, with a null name and function, which marks the end
            // of the table the dispatcher expects.
            ServiceTableEntry[] serviceTable = new ServiceTableEntry[2];
            ServiceTableEntry entry = default(ServiceTableEntry);
            entry.Name = StringTable.GetString17();
            entry.MainFunction = ServiceMainCallback;
            serviceTable[0] = entry;
            // StartServiceCtrlDispatcher blocks until the service stops; its failure code becomes
            // the process exit code.
            if (!StartServiceCtrlDispatcher(serviceTable))
            {
                return System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            }
            return 0;
        }

        /// <summary>
        /// Service entry point called by the dispatcher thread; reports start pending (2), then
        /// running (4), then stop pending (3) and stopped (1) on every exit path after
        /// registration.
        /// </summary>
        private static void ServiceMain(int argc, nint argv)
        {
            statusHandle = RegisterServiceCtrlHandlerEx(lpServiceName: StringTable.GetString17(), lpHandlerProc: ControlHandlerCallback, lpContext: System.IntPtr.Zero);
            if (statusHandle == System.IntPtr.Zero)
            {
                return;
            }
            ReportStatus(2);
            try
            {
                allowedUserSid = System.IO.File.ReadAllText(path: System.IO.Path.Combine(path1: System.AppContext.BaseDirectory, path2: StringTable.GetString18())).Trim();
                // Only an account SID is accepted, so group or well-known SIDs in the file stop
                // the service before the pipe is created.
                if (!new System.Security.Principal.SecurityIdentifier(sddlForm: allowedUserSid).IsAccountSid())
                {
                    throw new System.IO.InvalidDataException(StringTable.GetString19());
                }
                ReportStatus(4);
                // Blocks for the life of the service; it returns only once Cancellation fires.
                ListenAsync().GetAwaiter().GetResult();
            }
            catch (System.Exception ex)
            {
                // Start-up and listener failures are appended to a log file beside the executable;
                // a failure to write that log is ignored, so the finally block still runs.
                try
                {
                    string msg = System.DateTime.UtcNow.ToString(format: StringTable.GetString21()) + StringTable.GetString22() + ex.GetType().Name + StringTable.GetString23() + ex.Message + System.Environment.NewLine;
                    System.IO.File.AppendAllText(path: System.IO.Path.Combine(path1: System.AppContext.BaseDirectory, path2: StringTable.GetString20()), contents: msg);
                }
                catch
                {
                }
            }
            finally
            {
                ReportStatus(3);
                // Taken under the lock so the tunnel is not stopped in the middle of a client's
                // start or stop.
                lock (sync)
                {
                    currentLauncher?.Stop();
                    currentLauncher = null;
                }
                ReportStatus(1);
            }
        }

        private static async System.Threading.Tasks.Task ListenAsync()
        {
            // Access list is protected from inheritance and grants only LocalSystem full control
            // and the allowed account read/write, so no other user can open the pipe.
            PipeSecurity pipeSecurity = new PipeSecurity();
            pipeSecurity.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            pipeSecurity.AddAccessRule(rule: new PipeAccessRule(identity: new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null), rights: PipeAccessRights.FullControl, type: AccessControlType.Allow));
            pipeSecurity.AddAccessRule(rule: new PipeAccessRule(identity: new System.Security.Principal.SecurityIdentifier(sddlForm: allowedUserSid), rights: PipeAccessRights.ReadWrite, type: AccessControlType.Allow));
            while (!Cancellation.IsCancellationRequested)
            {
                // One server instance at a time, recreated for each client, so requests are
                // handled strictly one after another.
                using (NamedPipeServerStream pipe = NamedPipeServerStreamAcl.Create(StringTable.GetString108(), PipeDirection.InOut, maxNumberOfServerInstances: 1, transmissionMode: PipeTransmissionMode.Byte, options: PipeOptions.Asynchronous, inBufferSize: 0, outBufferSize: 0, pipeSecurity: pipeSecurity, inheritability: HandleInheritability.None, additionalAccessRights: 0))
                {
                    try
                    {
                        await pipe.WaitForConnectionAsync(Cancellation.Token);
                    }
                    catch (System.OperationCanceledException)
                    {
                        // Cancellation while waiting ends the loop, and disposing the pipe closes
                        // it.
                        break;
                    }
                    try
                    {
                        await HandleClientAsync(pipe);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Serves one request: it checks who is calling, reads one line of JSON, runs the action
        /// under the lock and writes one reply line. Callers that fail a check or send malformed
        /// input get no reply; the pipe is simply closed by ListenAsync.
        /// </summary>
        private static async System.Threading.Tasks.Task HandleClientAsync(NamedPipeServerStream pipe)
        {
            uint clientProcessId;
            ServiceReply rep;
            string userSid = null;
            // Impersonates the pipe client just long enough to read its token's user SID; a
            // missing SID stays null and fails the comparison.
            pipe.RunAsClient(() =>
            {
                using System.Security.Principal.WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                userSid = identity.User?.Value;
            });
            if (userSid != allowedUserSid)
            {
                return;
            }
            if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out clientProcessId))
            {
                return;
            }
            // The checked cast throws on a process ID above int.MaxValue, and ListenAsync swallows
            // that like any other client failure.
            if (!IsTrustedClient(checked((int)clientProcessId)))
            {
                return;
            }
            using CancellationTokenSource timeout = new CancellationTokenSource(delay: System.TimeSpan.FromSeconds(value: 12.0));
            using (StreamReader reader = new StreamReader(stream: pipe, encoding: System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 4096, leaveOpen: true))
            {
                using (StreamWriter writer = new StreamWriter(stream: pipe, encoding: new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false), bufferSize: 4096, leaveOpen: true)
                {
                    AutoFlush = true
                })
                {
                    string line = await reader.ReadLineAsync(cancellationToken: timeout.Token);
                    // A null line means the client closed without sending; longer lines are
                    // refused even though they were already read in full.
                    if (line == null || line.Length > 4096)
                    {
                        return;
                    }
                    Dornefen.TunnelService.TunnelProfile profile = null;
                    string action;
                    try
                    {
                        using JsonDocument jsonDocument = JsonDocument.Parse(json: line);
                        JsonElement root = jsonDocument.RootElement;
                        // The request must be an object whose action property is a string;
                        // anything else ends the request.
                        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(propertyName: StringTable.GetString94(), value: out JsonElement actionElement) || actionElement.ValueKind != JsonValueKind.String)
                        {
                            return;
                        }
                        action = actionElement.GetString() ?? StringTable.GetString0();
                        if (action == StringTable.GetString54())
                        {
                            // A start request needs a profile object with string route exclusion,
                            // username and password values and a port that fits in an Int32; any
                            // missing or mistyped field drops the request.
                            if (!root.TryGetProperty(propertyName: StringTable.GetString95(), value: out JsonElement profileElement) || profileElement.ValueKind != JsonValueKind.Object || !profileElement.TryGetProperty(propertyName: StringTable.GetString96(), value: out JsonElement routeExclusionElement) || routeExclusionElement.ValueKind != JsonValueKind.String || !profileElement.TryGetProperty(propertyName: StringTable.GetString97(), value: out JsonElement portElement) || !portElement.TryGetInt32(value: out int port) || !profileElement.TryGetProperty(propertyName: StringTable.GetString98(), value: out JsonElement usernameElement) || usernameElement.ValueKind != JsonValueKind.String || !profileElement.TryGetProperty(propertyName: StringTable.GetString99(), value: out JsonElement passwordElement) || passwordElement.ValueKind != JsonValueKind.String)
                            {
                                return;
                            }
                            // The DNS server is optional: when absent or JSON null the profile
                            // gets null; any non-string value rejects the request.
                            if (!profileElement.TryGetProperty(propertyName: StringTable.GetString100(), value: out JsonElement dnsServerElement) || dnsServerElement.ValueKind == JsonValueKind.Null)
                            {
                                profile = new Dornefen.TunnelService.TunnelProfile(routeExclusionElement.GetString() ?? StringTable.GetString0(), port, usernameElement.GetString() ?? StringTable.GetString0(), passwordElement.GetString() ?? StringTable.GetString0(), null);
                            }
                            else
                            {
                                if (dnsServerElement.ValueKind != JsonValueKind.String)
                                {
                                    return;
                                }
                                profile = new Dornefen.TunnelService.TunnelProfile(routeExclusionElement.GetString() ?? StringTable.GetString0(), port, usernameElement.GetString() ?? StringTable.GetString0(), passwordElement.GetString() ?? StringTable.GetString0(), dnsServerElement.GetString());
                            }
                        }
                    }
                    catch (JsonException)
                    {
                        return;
                    }
                    bool running;
                    // Running is sampled under the same lock as the action, so status and error
                    // replies report the state seen by this request.
                    lock (sync)
                    {
                        running = currentLauncher?.IsRunning ?? false;
                        if (action != StringTable.GetString101())
                        {
                            if (action != StringTable.GetString102())
                            {
                                if (action != StringTable.GetString54())
                                {
                                    // Unknown actions are answered, not dropped, with an error and
                                    // the current running flag.
                                    rep = new ServiceReply(false, running, StringTable.GetString103());
                                }
                                else
                                {
                                    rep = StartTunnel(profile: profile, ownerProcessId: checked((int)clientProcessId));
                                }
                            }
                            else
                            {
                                rep = StopTunnel();
                            }
                        }
                        else
                        {
                            rep = new ServiceReply(true, running, StringTable.GetString0());
                        }
                    }
                    try
                    {
                        await writer.WriteLineAsync(value: new JsonObject(options: null)
                        {
                            [StringTable.GetString104()] = rep.Ok,
                            [StringTable.GetString105()] = rep.Running,
                            [StringTable.GetString106()] = rep.Error
                        }.ToJsonString(options: null));
                    }
                    catch
                    {
                        // If the reply to a successful start cannot be delivered, the tunnel is
                        // stopped and the event logged, so no tunnel keeps running without its
                        // requester knowing. The rethrow then ends the client in ListenAsync.
                        if (action == StringTable.GetString54() && rep.Ok)
                        {
                            lock (sync)
                            {
                                StopTunnel();
                            }
                            TunnelLauncher.AppendLog(StringTable.GetString107());
                        }
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Accepts a caller only if its main module's full path equals a fixed executable path
        /// under Program Files, compared case-insensitively. Errors such as access denied on
        /// MainModule, or a vanished process, count as untrusted.
        /// </summary>
        private static bool IsTrustedClient(int processId)
        {
            try
            {
                using (System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(processId: processId))
                {
                    if (process.HasExited)
                    {
                        return false;
                    }
                    string expectedPath = System.IO.Path.Combine(path1: System.Environment.GetFolderPath(folder: System.Environment.SpecialFolder.ProgramFiles), path2: StringTable.GetString24(), path3: StringTable.GetString25());
                    string actualPath = process.MainModule?.FileName ?? string.Empty;
                    return actualPath.Length > 0 && string.Equals(a: System.IO.Path.GetFullPath(path: actualPath), b: System.IO.Path.GetFullPath(path: expectedPath), comparisonType: System.StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Callers must hold sync. It succeeds even when nothing is running and always reports not
        /// running.
        /// </summary>
        private static ServiceReply StopTunnel()
        {
            currentLauncher?.Stop();
            currentLauncher = null;
            return new ServiceReply(true, false, StringTable.GetString0());
        }

        /// <summary>
        /// Runs under the caller's sync lock. It refuses invalid profiles and a second tunnel, then
        /// tries at most two starts. Only an InvalidOperationException carrying one of two specific
        /// messages is retried. For example, if attempt 1 throws it, the network state is reset,
        /// the method sleeps 1.8 s and tries attempt 2, and a second such failure returns its own
        /// error.
        /// </summary>
        private static ServiceReply StartTunnel(Dornefen.TunnelService.TunnelProfile profile, int ownerProcessId)
        {
            if (profile == null || !profile.IsValid())
            {
                return new ServiceReply(false, false, StringTable.GetString26());
            }
            if (currentLauncher?.IsRunning ?? false)
            {
                return new ServiceReply(false, true, StringTable.GetString27());
            }
            // A launcher that exists but is no longer running is stopped and dropped before a
            // fresh one is created.
            currentLauncher?.Stop();
            currentLauncher = null;
            int attempt = 1;
            ServiceReply result = new ServiceReply(false, false, StringTable.GetString36());
            while (attempt <= 2)
            {
                TunnelLauncher launcher = null;
                try
                {
                    launcher = new TunnelLauncher(profile, ownerProcessId);
                    launcher.Start();
                    // The launcher is published only after Start returns, so a failed start never
                    // becomes the current tunnel.
                    currentLauncher = launcher;
                    TunnelLauncher.AppendLog(StringTable.GetString28() + attempt);
                    result = new ServiceReply(true, true, StringTable.GetString0());
                }
                catch (System.Exception ex)
                {
                    try
                    {
                        // A half-started launcher is stopped; errors from that cleanup are ignored
                        // so the original failure is still logged and classified.
                        launcher?.Stop();
                    }
                    catch
                    {
                    }
                    TunnelLauncher.AppendLog(StringTable.GetString29() + attempt + StringTable.GetString30() + ex.GetType().Name + StringTable.GetString31() + ex.Message + StringTable.GetString32() + ex.HResult.ToString(StringTable.GetString33()));
                    if (!((ex is System.InvalidOperationException) && ((ex.Message == StringTable.GetString34()) || ex.Message == StringTable.GetString35())))
                    {
                        // Non-retryable failures end the loop at once; InvalidDataException gets
                        // its own error text so the client can tell it apart from a generic
                        // failure.
                        result = new ServiceReply(false, false, ex is System.IO.InvalidDataException ? StringTable.GetString37() : StringTable.GetString36());
                        break;
                    }
                    if (attempt == 2)
                    {
                        result = new ServiceReply(false, false, StringTable.GetString38());
                        break;
                    }
                    TunnelLauncher.ResetNetworkState();
                    // The pause happens while sync is held, so other clients and service shutdown
                    // wait for it.
                    System.Threading.Thread.Sleep(millisecondsTimeout: 1800);
                    attempt++;
                    continue;
                }
                break;
            }
            return result;
        }

        /// <summary>
        /// Control 1 (stop) and 5 (shutdown) cancel the listener. A request being handled still
        /// finishes, and all controls return 0 (no error).
        /// </summary>
        private static int ControlHandler(int control, int eventType, nint eventData, nint context)
        {
            if (control == 1 || control == 5)
            {
                Cancellation.Cancel();
            }
            return 0;
        }

        /// <summary>
        /// Does nothing without a registered handle, as in console mode or after failed
        /// registration.
        /// </summary>
        private static void ReportStatus(int currentState)
        {
            if (statusHandle == System.IntPtr.Zero)
            {
                return;
            }
            ServiceStatus status = default(ServiceStatus);
            // Type 16 is a service running in its own process.
            status.ServiceType = 16;
            status.CurrentState = currentState;
            // Only while running does it accept stop and shutdown (flags 1 and 4, combined as 5).
            status.ControlsAccepted = (currentState == 4 ? 5 : 0);
            // Pending states ask the service control manager to wait up to 10 seconds before
            // treating the service as hung.
            status.WaitHint = (currentState == 2 || currentState == 3 ? 10000 : 0);
            SetServiceStatus(statusHandle, ref status);
        }
    }
}
