/*
 * Listens on a loopback port and, for each accepted local connection, opens TLS to the assigned
 * gateway, runs a two-message JSON handshake, then copies bytes both ways until either side ends.
 * Start launches AcceptLoopAsync, which starts one RunSessionAsync task per socket. The sockets
 * are kept in _clients and the tasks in _sessions so that DisposeAsync can close every socket and
 * wait for the work to drain. The TLS callback accepts a gateway only when platform validation
 * reports no errors and the SHA-256 of its RSA or ECDSA public key matches the configured pin.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace App.Tunnel;

/// <summary>
/// Loopback listener that relays each accepted local socket to the assigned
/// gateway over TLS after a binding handshake, and pins the gateway's SPKI in
/// addition to normal certificate validation.
/// </summary>
internal sealed class TunnelRelay : IAsyncDisposable
{
    /// <summary>
    /// Applies to each newline-terminated handshake message, in both directions.
    /// </summary>
    private const int MaxControlLineBytes = 8 * 1024;
    private readonly ImportedConfig _assignment;
    private TcpListener? _listener;
    private Task? _acceptLoop;
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Holds both local and gateway sockets and is used as a concurrent set; the stored value is
    /// always 0.
    /// </summary>
    private readonly ConcurrentDictionary<TcpClient, byte> _clients = new();
    /// <summary>
    /// Keyed by an incrementing id so that each finished session removes only its own entry.
    /// </summary>
    private readonly ConcurrentDictionary<int, Task> _sessions = new();
    private int _authorizedConnections;
    private int _nextSessionId;
    private string _lastError = Text2.LocalizedText.HostNotBound();

    public int AuthorizedConnections => Volatile.Read(ref _authorizedConnections);
    public string LastError => Volatile.Read(ref _lastError);
    public bool IsListening => _listener is not null && !_shutdown.IsCancellationRequested;

    public TunnelRelay(ImportedConfig assignment) => _assignment = assignment;

    public void Start()
    {
        // Once Start has succeeded, later calls do nothing.
        if (_listener is not null) return;
        try
        {
            // Binds to loopback only, with a backlog of 128; a port already in use surfaces as
            // VpnException instead of SocketException.
            var listener = new TcpListener(IPAddress.Loopback, ImportedConfig.DefaultPort);
            listener.Start(128);
            _listener = listener;
            _acceptLoop = AcceptLoopAsync(listener, _shutdown.Token);
        }
        catch (SocketException) { throw new VpnException(Text2.LocalizedText.RdpPortUnavailable()); }
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            // Cancellation, a disposed listener or a socket error during shutdown end the loop
            // quietly; any other failure records LastError and stops accepting.
            try { client = await listener.AcceptTcpClientAsync(token); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) when (token.IsCancellationRequested) { break; }
            catch (Exception) { _lastError = Text2.LocalizedText.RdpListenerFailed(); break; }
            // Tracked before the session starts so DisposeAsync can close it even in the middle of
            // the handshake.
            _clients.TryAdd(client, 0);
            var sessionId = Interlocked.Increment(ref _nextSessionId);
            var session = RunSessionAsync(client, token);
            _sessions[sessionId] = session;
            // Removes the entry however the session ends; passing CancellationToken.None lets the
            // removal run even after shutdown.
            _ = session.ContinueWith(_ => _sessions.TryRemove(sessionId, out _), CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }

    private async Task RunSessionAsync(TcpClient client, CancellationToken shutdown)
    {
        TcpClient? backend = null;
        SslStream? tls = null;
        JsonDocument? authOffer = null;
        JsonDocument? bindReply = null;
        CancellationTokenSource? sessionCancellation = null;
        NetworkStream? clientStream = null;
        Task? clientToBackend = null, backendToClient = null;
        try
        {
            // One 12-second budget covers connect, the TLS handshake and both control messages;
            // once relaying starts, only shutdown stops the session.
            using var authTimeout = CancellationTokenSource.CreateLinkedTokenSource(shutdown);
            authTimeout.CancelAfter(TimeSpan.FromSeconds(12));
            backend = new TcpClient(_assignment.GatewayAddress.AddressFamily);
            _clients.TryAdd(backend, 0);
            await backend.ConnectAsync(_assignment.GatewayAddress, _assignment.GatewayPort, authTimeout.Token);
            // With leaveInnerStreamOpen false, disposing tls also disposes the gateway's network
            // stream.
            tls = new SslStream(backend.GetStream(), leaveInnerStreamOpen: false, ValidateServerCertificate);
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = _assignment.TlsServerName,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.Online
            }, authTimeout.Token);

            authOffer = await ReadControlLineAsync(tls, authTimeout.Token);
            var offerRoot = authOffer.RootElement;
            // The offer must be an object with exactly three members, and RequiredString then
            // demands server_nonce and replay_token, so no extra member can be present.
            if (offerRoot.ValueKind != JsonValueKind.Object || offerRoot.EnumerateObject().Count() != 3 ||
                !offerRoot.TryGetProperty("type", out var offerType) || offerType.ValueKind != JsonValueKind.Number || offerType.GetInt32() != 1)
                throw new InvalidDataException(Text2.LocalizedText.RdpInvalidServerOffer());
            var serverNonce = RequiredString(offerRoot, "server_nonce");
            var offeredReplayToken = RequiredString(offerRoot, "replay_token");
            // NumberStyles.None allows digits only, with no sign or whitespace, and the value must
            // be Unix milliseconds within 30 s of the local clock. With a local time of 1,000,000
            // and a server value of 969,999 the difference is 30,001, so it is rejected; 970,000
            // passes. The replay token must be 16 to 128 characters.
            if (!long.TryParse(serverNonce, NumberStyles.None, CultureInfo.InvariantCulture, out var serverTimestamp) ||
                Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - serverTimestamp) > 30_000 ||
                offeredReplayToken.Length is < 16 or > 128) throw new InvalidDataException(Text2.LocalizedText.RdpInvalidServerOffer());

            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
            // 20 random bytes become 40 lowercase hex characters.
            var clientNonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
            var machineUid = DeviceIdentity.DeviceId;
            // Fields are joined with '\n' in a fixed order, so reordering or altering any field
            // changes the signed input.
            var bindingString = string.Join('\n',
                Text2.LocalizedText.BindingProtocol(),
                "assignment_id=" + _assignment.AssignmentId,
                "node_id=" + _assignment.NodeId,
                "sni=" + _assignment.TlsServerName,
                "spki_sha256=" + _assignment.ServerSpkiSha256,
                "machine_uid=" + machineUid,
                "server_nonce=" + serverNonce,
                "timestamp=" + timestamp,
                "replay_token=" + offeredReplayToken,
                "client_nonce=" + clientNonce);
            var computedBindingToken = DeviceIdentity.SignData2(bindingString).Signature;
            // The reply repeats every value from the signed string and adds the signature as
            // binding_token.
            var bindReplyLine = JsonSerializer.Serialize(new
            {
                type = 1,
                assignment_id = _assignment.AssignmentId,
                node_id = _assignment.NodeId,
                sni = _assignment.TlsServerName,
                spki_sha256 = _assignment.ServerSpkiSha256,
                machine_uid = machineUid,
                server_nonce = serverNonce,
                timestamp,
                replay_token = offeredReplayToken,
                client_nonce = clientNonce,
                binding_token = computedBindingToken,
                protocol = Text2.LocalizedText.BindingProtocol()
            });
            var bindReplyBytes = Encoding.UTF8.GetBytes(bindReplyLine + "\n");
            // Uses the same limit as reads, counting the trailing newline.
            if (bindReplyBytes.Length > MaxControlLineBytes) throw new InvalidDataException(Text2.LocalizedText.RdpControlMessageTooLarge());
            await tls.WriteAsync(bindReplyBytes, authTimeout.Token);
            await tls.FlushAsync(authTimeout.Token);

            bindReply = await ReadControlLineAsync(tls, authTimeout.Token);
            var replyRoot = bindReply.RootElement;
            // Only exactly {"ok": true} is accepted; false, another shape or any extra member
            // throws.
            if (replyRoot.ValueKind != JsonValueKind.Object || replyRoot.EnumerateObject().Count() != 1 ||
                !replyRoot.TryGetProperty("ok", out var okElement) || okElement.ValueKind != JsonValueKind.True)
                throw new InvalidDataException(Text2.LocalizedText.RdpBackendAuthRejected());

            // Counted only after the gateway accepts the binding.
            Interlocked.Increment(ref _authorizedConnections);
            sessionCancellation = CancellationTokenSource.CreateLinkedTokenSource(shutdown);
            clientStream = client.GetStream();
            clientToBackend = CopyAsync(clientStream, tls, sessionCancellation.Token);
            backendToClient = CopyAsync(tls, clientStream, sessionCancellation.Token);
            // When one direction ends, by end of stream or by error, both sockets are cancelled
            // and closed so the other copy unblocks. Both copies are then awaited, and their
            // expected exceptions are ignored.
            await Task.WhenAny(clientToBackend, backendToClient);
            sessionCancellation.Cancel();
            client.Close();
            backend.Close();
            try { await Task.WhenAll(clientToBackend, backendToClient); }
            catch (Exception) when (sessionCancellation.IsCancellationRequested) { }
        }
        catch (OperationCanceledException) when (shutdown.IsCancellationRequested) { }
        catch (Exception)
        {
            // Any failure other than cancellation during shutdown records HostNotBound, including
            // the 12-second timeout, a rejected offer or a failed pin. Shutdown leaves LastError
            // unchanged.
            Volatile.Write(ref _lastError, Text2.LocalizedText.HostNotBound());
        }
        finally
        {
            // Runs on every outcome, untracking both sockets before disposing them along with the
            // stream, TLS wrapper and parsed documents.
            clientStream?.Dispose();
            _clients.TryRemove(client, out _);
            if (backend is not null) _clients.TryRemove(backend, out _);
            client.Dispose();
            backend?.Dispose();
            tls?.Dispose();
            authOffer?.Dispose();
            bindReply?.Dispose();
            sessionCancellation?.Dispose();
        }
    }

    private bool ValidateServerSpki(X509Certificate? certificate, SslPolicyErrors errors)
    {
        // Any platform policy error, such as a name mismatch or a chain or revocation failure,
        // rejects the certificate before the pin is checked.
        if (certificate is null || errors != SslPolicyErrors.None) return false;
        try
        {
            using var serverCertificate = new X509Certificate2(certificate);
            byte[]? spki = null;
            // Tries the RSA key first, then ECDSA; certificates with any other key type yield no
            // SPKI and are rejected.
            using (var rsa = serverCertificate.GetRSAPublicKey())
            {
                if (rsa is not null) spki = rsa.ExportSubjectPublicKeyInfo();
            }
            if (spki is null)
            {
                using var ecdsa = serverCertificate.GetECDsaPublicKey();
                if (ecdsa is not null) spki = ecdsa.ExportSubjectPublicKeyInfo();
            }
            // Compares SHA-256 of the DER SubjectPublicKeyInfo with the hex pin from the
            // assignment; FixedTimeEquals returns false when the lengths differ.
            return spki is not null &&
                CryptographicOperations.FixedTimeEquals(SHA256.HashData(spki), Convert.FromHexString(_assignment.ServerSpkiSha256));
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// The chain argument is not consulted; the decision rests on the reported policy errors plus
    /// the pin.
    /// </summary>
    private bool ValidateServerCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors) =>
        ValidateServerSpki(certificate, errors);

    private static string RequiredString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
            throw new InvalidDataException(Text2.LocalizedText.RdpInvalidServerOffer());

        // JsonElement remains tied to its JsonDocument. The caller owns that
        // document and disposes it only after serializing the reply, so
        // copying the string here yields an independent value.
        return value.GetString() ?? Text2.LocalizedText.HostNotBound();
    }

    /// <summary>
    /// Cancels the token, stops the listener and disposes every tracked socket to break pending
    /// reads. It then waits at most 2 s for the accept loop and 2 s for the sessions, ignoring
    /// timeouts, before disposing the token source.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _shutdown.Cancel();
        _listener?.Stop();
        _listener = null;
        foreach (var client in _clients.Keys) client.Dispose();
        if (_acceptLoop is not null)
        {
            try { await _acceptLoop.WaitAsync(TimeSpan.FromSeconds(2)); } catch (Exception) { }
        }
        try { await Task.WhenAll(_sessions.Values).WaitAsync(TimeSpan.FromSeconds(2)); } catch (Exception) { }
        _shutdown.Dispose();
    }

    /// <summary>
    /// Reads one byte at a time so nothing past the newline is taken from the TLS stream, because
    /// the bytes that follow belong to the relayed traffic. The newline is not parsed, and an empty
    /// line fails parsing and becomes InvalidDataException.
    /// </summary>
    private static async Task<JsonDocument> ReadControlLineAsync(Stream stream, CancellationToken token)
    {
        using var buffer = new MemoryStream();
        var one = new byte[1];
        while (true)
        {
            if (await stream.ReadAsync(one, token) != 1) throw new EndOfStreamException();
            if (one[0] == (byte)'\n')
            {
                try { return JsonDocument.Parse(buffer.ToArray()); }
                catch (JsonException) { throw new InvalidDataException(Text2.LocalizedText.RdpInvalidControlMessage()); }
            }
            buffer.WriteByte(one[0]);
            // Content reaching 8192 bytes without a newline is rejected, so the longest accepted
            // message is 8191 bytes plus the newline.
            if (buffer.Length >= MaxControlLineBytes) throw new InvalidDataException(Text2.LocalizedText.RdpControlMessageTooLarge());
        }
    }

    private static async Task CopyAsync(Stream source, Stream destination, CancellationToken token)
    {
        // Copies with a 32 KiB buffer and flushes once the source reports end of stream.
        await source.CopyToAsync(destination, 32 * 1024, token);
        await destination.FlushAsync(token);
    }
}
