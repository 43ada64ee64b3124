/*
 * Returns fixed texts by number for ServiceHost. These cover its console flag, the allowed-user
 * file, log formatting, the path of the client it accepts, the action words and the messages it
 * sends back. Connect picks among GetString24 to GetString26 by the type and message of the
 * exception.
 */
namespace App.Text;

/// <summary>
/// Texts of the ConfigModels host. The action words, the log name and the two retryable messages
/// are the ones App.Resources.StringTable gives the other host and TunnelLauncher.
/// </summary>
internal static class StringTable
{
    internal static string GetString08() => "--console";
    internal static string GetString09() => "DornefenTunnel is listening in console mode.";
    internal static string GetString11() => "allowed-user.sid";
    internal static string GetString12() => "The allowed user file does not hold an account SID.";
    internal static string GetString13() => "DornefenTunnel.log";
    internal static string GetString14() => "yyyy-MM-dd HH:mm:ss.fff";
    internal static string GetString15() => " ";
    internal static string GetString16() => ": ";
    /// <summary>
    /// IsExpectedClient joins these two under Program Files and accepts a pipe client only when the
    /// full path of its main module matches, ignoring case.
    /// </summary>
    internal static string GetString17() => "Dornefen";
    internal static string GetString18() => "Dornefen.Windows.exe";
    internal static string GetString19() => "";
    internal static string GetString20() => "The tunnel profile is invalid.";
    internal static string GetString21() => "A tunnel is already running.";
    /// <summary>
    /// Connect compares a failed start's message with these two texts by exact match and answers
    /// GetString25 on a hit, so they must stay identical to the texts TunnelLauncher throws.
    /// </summary>
    internal static string GetString22() => "The tunnel adapter of an earlier session is still present.";
    internal static string GetString23() => "A route of an earlier session is still present.";
    internal static string GetString24() => "The tunnel could not be started.";
    internal static string GetString25() => "The network is busy; try again.";
    internal static string GetString26() => "The tunnel profile holds data the service cannot use.";
    internal static string GetString27() => "128";
    internal static string GetString28() => "32";
    internal static string GetString29() => "^[0-9A-F]{32}$";
    internal static string GetString30() => "^[0-9A-F]{48}$";
    internal static string GetString39() => "start";
    internal static string GetString81() => "status";
    internal static string GetString82() => "stop";
    internal static string GetString83() => "Unknown action.";
}
