using System.Windows;

namespace Dornefen.Windows;

/// <summary>
/// Names of the per-user activation event and single-instance mutex, and the argument of a logon
/// start, which is the one the auto-start shortcut passes.
/// </summary>
internal static class EventNames
{
    internal const string Prefix = "Dornefen.Windows.";
    internal const string Suffix = ".Activate";
    internal const string InstanceSuffix = ".Instance";
    internal const string ActivationArg = "--startup";
}

internal static class Strings
{
    internal const string Title = "Dornefen";
    internal const string IpcFailed = "无法与正在运行的 Dornefen 通信，请重新启动电脑后再试。";
}

public partial class App
{
    /// <summary>
    /// Set when Windows ends the session, so the main window closes instead of hiding to the tray.
    /// </summary>
    internal bool WindowsSessionEnding { get; private set; }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        WindowsSessionEnding = true;
        base.OnSessionEnding(e);
    }
}
