/*
 * Keeps one running copy per user session and lets later launches bring it forward. A launch that
 * did not create the per-user mutex signals the named event and exits. The first launch polls that
 * event on a background task and forwards each signal to the UI thread, and OnExit stops and wakes
 * that loop before releasing the handles.
 */
using System.Windows;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;

namespace Dornefen.Windows;

public partial class App : Application
{
    private Mutex? _instanceMutex;
    private EventWaitHandle? _activationSignal;
    private CancellationTokenSource? _listenerStop;
    private bool _activationPending;

    protected override void OnStartup(StartupEventArgs e)
    {
        // The user's SID, with hyphens turned into underscores, becomes part of the object names;
        // the user name is used only when no SID is available.
        var userToken = WindowsIdentity.GetCurrent().User?.Value?.Replace('-', '_')
                        ?? Environment.UserName;
        var scope = "Local\\" + EventNames.Prefix + userToken;
        bool isNew;
        try
        {
            _activationSignal = new EventWaitHandle(false, EventResetMode.AutoReset, scope + EventNames.Suffix);
            _instanceMutex = new Mutex(true, scope + EventNames.InstanceSuffix, out isNew);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or WaitHandleCannotBeOpenedException)
        {
            MessageBox.Show(Strings.IpcFailed, Strings.Title, MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        if (!isNew)
        {
            // A second launch given the activation argument exits without activating the running
            // instance.
            if (!e.Args.Any(static arg => string.Equals(arg, EventNames.ActivationArg, StringComparison.OrdinalIgnoreCase)))
            {
                try { _activationSignal.Set(); } catch (ObjectDisposedException) { }
            }
            _instanceMutex.Dispose();
            _instanceMutex = null;
            _activationSignal.Dispose();
            _activationSignal = null;
            Shutdown();
            return;
        }

        _listenerStop = new CancellationTokenSource();
        var stop = _listenerStop.Token;
        var signal = _activationSignal;
        _ = Task.Run(() =>
        {
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    // The 250 ms timeout lets the loop notice cancellation when no signal arrives,
                    // and the recheck after a wake drops the Set that OnExit issues.
                    if (!signal.WaitOne(250)) continue;
                    if (stop.IsCancellationRequested) break;
                    Dispatcher.BeginInvoke(() =>
                    {
                        // If the main window is not loaded yet, the request is parked in
                        // _activationPending.
                        if (MainWindow is MainWindow window && window.IsLoaded) window.OnTrayOpen();
                        else _activationPending = true;
                    });
                }
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }, stop);
        base.OnStartup(e);
    }

    /// <summary>
    /// Read-and-clear, so each parked request is reported once.
    /// </summary>
    internal bool ConsumePendingActivation()
    {
        var pending = _activationPending;
        _activationPending = false;
        return pending;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _listenerStop?.Cancel();
        // Setting the event after Cancel wakes a waiting listener at once, so it sees the stop and
        // ends.
        _activationSignal?.Set();
        _activationSignal?.Dispose();
        _listenerStop?.Dispose();
        if (_instanceMutex is not null)
        {
            // ReleaseMutex throws ApplicationException when the calling thread does not own the
            // mutex; that case is ignored so disposal still runs.
            try { _instanceMutex.ReleaseMutex(); } catch (ApplicationException) { }
            _instanceMutex.Dispose();
        }
        base.OnExit(e);
    }
}
