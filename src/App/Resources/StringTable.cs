namespace App.Resources;

/// <summary>
/// Texts of the App.Pipes classes and of the WPF program (StringTable.Window.cs); the endpoint
/// words come with EndpointValidator from the tunnel service.
/// </summary>
internal static partial class StringTable
{
    internal static string GetString0() => "";

    internal static string CachedString1() => "";
    internal static string CachedString200() => "usedDevices";
    internal static string GetString392() => "\r";
    internal static string GetString461() => "updater";
    internal static string GetString462() => "Dornefen.Updater.exe";
    internal static string GetString463() => "Помощник установки Dornefen не найден.";
    internal static string GetString464() => "--install";
    internal static string GetString465() => "Не удалось запустить помощник установки Dornefen.";
    internal static string GetString519() => ".tmp";
    internal static string GetString526() => "The stored update policy is malformed.";
    internal static string StringAt872() => "DornefenDesktop-install-v1";

    /// <summary>
    /// The Xray configuration that XrayRunner fills in: a SOCKS inbound on loopback with one
    /// account, and a VLESS Reality outbound to the relay at 127.0.0.1:17890.
    /// </summary>
    internal static string GetString528() => """
        {"log":{"loglevel":"warning","access":"none"},
         "inbounds":[{"tag":"socks-in","listen":"127.0.0.1","port":0,"protocol":"socks",
           "settings":{"auth":"password","udp":true,"ip":"127.0.0.1","accounts":[{"user":"","pass":""}]}}],
         "outbounds":[{"protocol":"vless","tag":"vless",
           "settings":{"vnext":[{"address":"127.0.0.1","port":17890,"users":[{"id":"","encryption":"none","flow":""}]}]},
           "streamSettings":{"network":"tcp","security":"reality",
             "realitySettings":{"serverName":"","fingerprint":"chrome","publicKey":"","shortId":"","spiderX":"/"}}}]}
        """;
}
