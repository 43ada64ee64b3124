namespace App.Resources;

/// <summary>
/// The endpoint words EndpointValidator reads. The app compiles this file with EndpointValidator,
/// so the DNS preference box and the service accept the same servers.
/// </summary>
internal static partial class StringTable
{
    internal static string GetString1() => "dns";
    internal static string GetString2() => "https://";
    internal static string GetString3() => "https";
    internal static string GetString4() => "tls://";
    internal static string GetString5() => "tls";
    internal static string GetString6() => "1.1.1.1";
    internal static string GetString7() => "1.0.0.1";
    internal static string GetString8() => "8.8.8.8";
    internal static string GetString9() => "8.8.4.4";
    internal static string GetString10() => "9.9.9.9";
    internal static string GetString11() => "149.112.112.112";
    internal static string GetString12() => "cloudflare-dns.com";
    internal static string GetString13() => "dns.google";
    internal static string GetString14() => "dns.quad9.net";
}
