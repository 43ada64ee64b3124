/*
 * Returns fixed texts by number, one method per text, with the endpoint words kept in the other
 * part of this partial class. TunnelLauncher takes the parts of its log lines and its exception
 * messages from here.
 */
namespace App.Resources;

/// <summary>
/// Texts of the TunnelControl host and TunnelLauncher; the endpoint words of EndpointValidator are
/// in StringTable.Endpoint.cs. The pipe name, the action words and the JSON keys are the ones the
/// app's SocksTunnelClient sends and reads.
/// </summary>
internal static partial class StringTable
{
    internal static string GetString0() => "";
    internal static string GetString15() => "--console";
    internal static string GetString16() => "DornefenTunnel is listening in console mode.";
    internal static string GetString17() => "DornefenTunnel";
    /// <summary>
    /// ServiceHost reads this file beside the executable, trims it and accepts its content only if
    /// it parses as an account SID.
    /// </summary>
    internal static string GetString18() => "allowed-user.sid";
    internal static string GetString19() => "The allowed user file does not hold an account SID.";
    internal static string GetString20() => "DornefenTunnel.log";
    /// <summary>
    /// TunnelLauncher.AppendLog formats UtcNow with this pattern, down to the millisecond, then
    /// adds GetString22 and the message.
    /// </summary>
    internal static string GetString21() => "yyyy-MM-dd HH:mm:ss.fff";
    internal static string GetString22() => " ";
    internal static string GetString23() => ": ";
    internal static string GetString24() => "Dornefen";
    internal static string GetString25() => "Dornefen.Windows.exe";
    internal static string GetString26() => "The tunnel profile is invalid.";
    internal static string GetString27() => "A tunnel is already running.";
    internal static string GetString28() => "Tunnel started on attempt ";
    internal static string GetString29() => "Tunnel start attempt ";
    internal static string GetString30() => " failed: ";
    internal static string GetString31() => ": ";
    internal static string GetString32() => " HRESULT=0x";
    /// <summary>
    /// X8 formats an integer as eight uppercase hex digits, so 255 gives 000000FF.
    /// </summary>
    internal static string GetString33() => "X8";
    /// <summary>
    /// TunnelLauncher throws this text and GetString35 when the adapter or a route cannot be added.
    /// ServiceHost compares them by exact text with App.Text.StringTable GetString22 and
    /// GetString23, so both tables must change together.
    /// </summary>
    internal static string GetString34() => "The tunnel adapter of an earlier session is still present.";
    internal static string GetString35() => "A route of an earlier session is still present.";
    internal static string GetString36() => "The tunnel could not be started.";
    internal static string GetString37() => "The tunnel profile holds data the service cannot use.";
    internal static string GetString38() => "The network stayed busy; try again later.";
    internal static string GetString54() => "start";
    /// <summary>
    /// ServiceHost deserializes with the default System.Text.Json options, which match property
    /// names case-sensitively, so these keys must equal the ControlRequest and TunnelProfile
    /// property names exactly.
    /// </summary>
    internal static string GetString94() => "Action";
    internal static string GetString95() => "Profile";
    internal static string GetString96() => "GatewayRouteExclusion";
    internal static string GetString97() => "SocksPort";
    internal static string GetString98() => "SocksUsername";
    internal static string GetString99() => "SocksPassword";
    internal static string GetString100() => "DnsServer";
    internal static string GetString101() => "status";
    internal static string GetString102() => "stop";
    internal static string GetString103() => "Unknown action.";
    internal static string GetString104() => "Ok";
    internal static string GetString105() => "Running";
    internal static string GetString106() => "Error";
    internal static string GetString107() => "The reply to a start was not delivered; the tunnel was stopped.";
    /// <summary>
    /// Equals ServiceHost.PipeName, so both hosts listen under the same pipe name.
    /// </summary>
    internal static string GetString108() => "DornefenTunnel-v1";
}
