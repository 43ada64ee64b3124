/*
 * Parses a single-line import link into an immutable tunnel configuration, rejecting anything that
 * does not match the expected form. ParseAsync checks the link's scheme, host, port and user info,
 * then reads its query into a dictionary and validates the parameters in groups: the mode
 * switches, the settings of the optional security mode, and the gateway fields. Any unrecognised
 * key fails the import. Only after every check passes is the gateway host resolved through DNS.
 * The record's fields all come from one successful parse, and GatewayRouteExclusion derives a
 * route string from the resolved address.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace App.Tunnel;

internal sealed record ImportedConfig(
    Guid VlessUuid,
    string GatewayHost,
    int GatewayPort,
    string TlsServerName,
    string ServerSpkiSha256,
    long AssignmentId,
    long NodeId,
    IPAddress GatewayAddress,
    string RealitySni,
    string RealityPublicKey,
    string RealityShortId,
    string ClientFingerprint,
    string VlessFlow) {
    /// <summary>
    /// The link's port must equal this value exactly, or the link is refused.
    /// </summary>
    public const int DefaultPort = 17890;
    public static async Task<ImportedConfig> ParseAsync(string link, CancellationToken cancellationToken) {
        // Blank lines and surrounding whitespace are dropped first, so a trailing newline is
        // tolerated but a second real line is not.
        string[] lines = link.Split(["\r", "\n"], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length != 1) { throw new VpnException(Text2.LocalizedText.Du()); }

        // The user-info part of the URI must parse as a GUID, and scheme, host and port must each
        // match fixed values.
        if (!Uri.TryCreate(lines[0], UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Text2.LocalizedText.DV()
            || uri.Host != Text2.LocalizedText.Dv()
            || uri.Port != DefaultPort
            || !Guid.TryParse(uri.UserInfo, out Guid uuid)) {
            throw new VpnException(Text2.LocalizedText.DW());
        }

        Dictionary<string, string> query = new(StringComparer.Ordinal);
        // Empty segments are skipped, so "a=1&&b=2" yields two pairs; a segment without '='
        // becomes a key whose value is the same default a missing parameter gets.
        foreach (string pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)) {
            int separator = pair.IndexOf('=');
            string key = Uri.UnescapeDataString(separator < 0 ? pair : pair[..separator]);
            string value = Uri.UnescapeDataString(separator < 0 ? Text2.LocalizedText.bU() : pair[(separator + 1)..]);

            // Keys are compared after unescaping, so "a=1&%61=2" counts as a duplicate and fails
            // even though the raw keys differ.
            if (!query.TryAdd(key, value)) {
                throw new VpnException(Text2.LocalizedText.Dw());
            }
        }

        // Absent parameters read as a fixed default, so later checks cannot tell "missing" from
        // "given as that default".
        string Param(string name) => query.TryGetValue(name, out string? found) ? found : Text2.LocalizedText.bU();
        static bool IsEmptyOr(string value, string allowed) => value.Length == 0 || value == allowed;

        string security = Param(Text2.LocalizedText.DX());
        string flow = Param(Text2.LocalizedText.Dx());
        // A flow value other than the default is accepted only when security selects the mode
        // validated in the next block.
        if (Param(Text2.LocalizedText.DY()) != Text2.LocalizedText.Dy()
            || !IsEmptyOr(Param(Text2.LocalizedText.DZ()), Text2.LocalizedText.Dz())
            || (!IsEmptyOr(security, Text2.LocalizedText.Dz()) && security != Text2.LocalizedText.dA())
            || !IsEmptyOr(Param(Text2.LocalizedText.da()), Text2.LocalizedText.dB())
            || !IsEmptyOr(flow, Text2.LocalizedText.db())
            || !IsEmptyOr(Param(Text2.LocalizedText.dC()), Text2.LocalizedText.Dz())
            || (flow != Text2.LocalizedText.bU() && security != Text2.LocalizedText.dA())) {
            throw new VpnException(Text2.LocalizedText.dc());
        }

        // The SNI and short ID are lowercased before validation, so they are stored lowercase.
        string realitySni = Param(Text2.LocalizedText.dD()).ToLowerInvariant();
        string realityPublicKey = Param(Text2.LocalizedText.dd());
        string realityShortId = Param(Text2.LocalizedText.dE()).ToLowerInvariant();
        string clientFingerprint = Param(Text2.LocalizedText.de());
        if (security == Text2.LocalizedText.dA()) {
            // The short ID must be even-length hex of at most 16 characters: "ab12" passes, while
            // "abc" fails on length parity.
            if (!HostPattern.IsMatch(realitySni) || realitySni.StartsWith('.') || realitySni.EndsWith('.')
                || !IsEmptyOr(clientFingerprint, Text2.LocalizedText.dF())
                || realityShortId.Length > 16
                || realityShortId.Length % 2 != 0
                || realityShortId.Any(static digit => !Uri.IsHexDigit(digit))
                || !IsEmptyOr(Param(Text2.LocalizedText.df()), Text2.LocalizedText.dG())) {
                throw new VpnException(Text2.LocalizedText.dg());
            }

            try {
                // Accepts URL-safe base64 without padding: a 43-character key pads to (43+3)/4*4 =
                // 44 characters and must decode to exactly 32 bytes.
                if (Convert.FromBase64String(realityPublicKey.Replace('-', '+').Replace('_', '/').PadRight((realityPublicKey.Length + 3) / 4 * 4, '=')).Length != 32) {
                    throw new FormatException();
                }
            } catch (FormatException) {
                throw new VpnException(Text2.LocalizedText.dH());
            }
        } else if (realitySni.Length > 0 || realityPublicKey.Length > 0 || realityShortId.Length > 0 || clientFingerprint.Length > 0
                   || Param(Text2.LocalizedText.df()).Length > 0) {
            throw new VpnException(Text2.LocalizedText.dh());
        }

        // The TLS name and SPKI are lowercased, but the gateway host keeps its case.
        string gatewayHost = Param(Text2.LocalizedText.dI());
        string tlsServerName = Param(Text2.LocalizedText.di()).ToLowerInvariant();
        string serverSpki = Param(Text2.LocalizedText.dJ()).ToLowerInvariant();
        // NumberStyles.None rejects signs and whitespace, so "443" parses but "+443" does not; IDs
        // must also be strictly positive.
        if (!HostPattern.IsMatch(gatewayHost)
            || !HostPattern.IsMatch(tlsServerName)
            || gatewayHost.StartsWith('.')
            || gatewayHost.EndsWith('.')
            || tlsServerName.StartsWith('.')
            || tlsServerName.EndsWith('.')
            || !SpkiPattern.IsMatch(serverSpki)
            || !int.TryParse(Param(Text2.LocalizedText.dj()), NumberStyles.None, CultureInfo.InvariantCulture, out int gatewayPort)
            || (gatewayPort is < 1 or > 65535)
            || !long.TryParse(Param(Text2.LocalizedText.dK()), NumberStyles.None, CultureInfo.InvariantCulture, out long assignmentId)
            || assignmentId <= 0
            || !long.TryParse(Param(Text2.LocalizedText.dk()), NumberStyles.None, CultureInfo.InvariantCulture, out long nodeId)
            || nodeId <= 0) {
            throw new VpnException(Text2.LocalizedText.dL());
        }

        string[] knownKeys = [Text2.LocalizedText.DZ(), Text2.LocalizedText.DX(), Text2.LocalizedText.da(), Text2.LocalizedText.Dx(), Text2.LocalizedText.dC(), Text2.LocalizedText.dD(), Text2.LocalizedText.dd(), Text2.LocalizedText.dE(), Text2.LocalizedText.de(), Text2.LocalizedText.df(), Text2.LocalizedText.DY(), Text2.LocalizedText.dI(), Text2.LocalizedText.dj(), Text2.LocalizedText.di(), Text2.LocalizedText.dJ(), Text2.LocalizedText.dK(), Text2.LocalizedText.dk()];
        // Any key outside the known set, even with a harmless value, fails the whole import.
        if (query.Keys.Except(knownKeys, StringComparer.Ordinal).Any()) {
            throw new VpnException(Text2.LocalizedText.dl());
        }

        IPAddress? gatewayAddress;
        try {
            // Only SocketException is translated; cancellation through the token propagates
            // unchanged.
            IPAddress[] addresses = await Dns.GetHostAddressesAsync(gatewayHost, cancellationToken);
            gatewayAddress = addresses.FirstOrDefault(static address => address.AddressFamily == AddressFamily.InterNetwork)
                   ?? addresses.FirstOrDefault(static address => address.AddressFamily == AddressFamily.InterNetworkV6);
        } catch (SocketException) {
            throw new VpnException(Text2.LocalizedText.dM());
        }

        // An empty DNS answer leaves the address null and is rejected here, as are loopback and
        // wildcard addresses.
        if (gatewayAddress is null || IPAddress.IsLoopback(gatewayAddress) || gatewayAddress.Equals(IPAddress.Any) || gatewayAddress.Equals(IPAddress.IPv6Any)) {
            throw new VpnException(Text2.LocalizedText.dm());
        }

        return new(
            uuid,
            gatewayHost,
            gatewayPort,
            tlsServerName,
            serverSpki,
            assignmentId,
            nodeId,
            gatewayAddress,
            realitySni,
            realityPublicKey,
            realityShortId,
            clientFingerprint,
            flow);
    }

    /// <summary>
    /// Both patterns come from the text table and are built once per process.
    /// </summary>
    private static readonly Regex HostPattern = new(Text2.LocalizedText.bT(), RegexOptions.CultureInvariant);
    private static readonly Regex SpkiPattern = new(Text2.LocalizedText.bt(), RegexOptions.CultureInvariant);
    /// <summary>
    /// IPv4 addresses get one suffix appended, and any other family gets the other suffix.
    /// </summary>
    public string GatewayRouteExclusion => GatewayAddress.AddressFamily != AddressFamily.InterNetwork
        ? GatewayAddress + Text2.LocalizedText.bK()
        : GatewayAddress + Text2.LocalizedText.bk();
}
