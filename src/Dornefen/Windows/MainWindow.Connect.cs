/*
 * Starts the VPN in a fixed order of stages and lets the user clear the saved custom DNS setting.
 * StartVpnAsync first checks a guard built from flags shared with the rest of the window. It then
 * checks the tunnel service, the subscription profile, the selected region and the stored access
 * code, and validates the server with the catalog. After that it opens a session, starts the
 * TunnelRelay for the parsed import link, and starts XrayRunner and then SocksTunnelClient on
 * top of it, followed by health checks and a heartbeat. lastStage tracks progress so every failure
 * is logged with the stage it reached, and the finally block runs recovery whenever _vpnConnected
 * was never set. SaveDnsSettingsClick deletes the active DNS file and refreshes the DNS view.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using App.Faults;
using App.Pipes;
using App.Resources;
using App.Tunnel;

namespace Dornefen.Windows;

public partial class MainWindow
{
    async Task StartVpnAsync(bool silent)
    {
        // Any of these flags makes the call do nothing, so a second start while connecting,
        // connected or stopping, or while an update or exit is pending, returns at once.
        if (!_updatePolicy.CanStart || _vpnConnecting || _vpnConnected || _vpnStopping ||
            _updateRequired || _downloadingUpdate || _exitRequested)
        {
            return;
        }

        // _vpnConnecting is set before the first await, so repeated clicks hit the guard above.
        // The token source lives in a field where it can be reached to cancel the start, and the
        // finally block disposes and clears it.
        _vpnConnecting = true;
        _vpnStartCancel = new CancellationTokenSource();
        CancellationToken ct = _vpnStartCancel.Token;
        RefreshView();

        string? failureMessage = null;
        var failureIcon = MessageBoxImage.Warning;
        // lastStage is moved forward before each phase and appended to the log entry in every
        // catch block, so a failure reports the last phase entered.
        string lastStage = StringTable.GetString643();
        try
        {
            try
            {
                ReportError(StringTable.GetString644());
                await SocksTunnelClient.VerifyAsync(ct);
                lastStage = StringTable.GetString645();
                // The profile must be valid and Expires must lie strictly in the future; an expiry
                // equal to now counts as expired.
                if (_profile is not { IsValid: true } || _profile.Expires <= DateTimeOffset.UtcNow)
                {
                    throw new ClientException(StringTable.GetString646());
                }

                // The region box must hold a ComboBoxItem whose Tag is a boxed long of at least 1;
                // an int tag or a value of 0 fails the pattern and aborts the start.
                if (RegionSelector.SelectedItem is not ComboBoxItem selected ||
                    selected.Tag is not long serverId || serverId < 1)
                {
                    throw new ClientException(StringTable.GetString647());
                }

                // Only the two cached values are accepted for the saved region; any other value
                // aborts with a ClientException.
                string region = ReadSavedRegion();
                if (region != StringTable.CachedString315() && region != StringTable.CachedString68())
                {
                    throw new ClientException(StringTable.GetString648());
                }

                string? accessCode = ActivationStore.Load();
                if (string.IsNullOrWhiteSpace(accessCode))
                {
                    throw new ClientException(StringTable.GetString649());
                }

                _vpnAccessCode = accessCode;

                lastStage = StringTable.GetString650();
                ReportError($"{StringTable.GetString651()}{serverId.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                // The validation document is disposed right after the check, since JsonDocument
                // holds pooled buffers. The server is accepted only if ContainsInboundPort finds
                // serverId in the document.
                using (JsonDocument validationDocument = await CatalogClient.ValidateAsync(accessCode, ct))
                {
                    if (!JsonHelpers.ContainsInboundPort(validationDocument.RootElement, serverId))
                    {
                        ReportError($"{StringTable.GetString652()}{serverId.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                        throw new ClientException(StringTable.GetString653());
                    }
                }

                ReportError($"{StringTable.GetString654()}{serverId.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                lastStage = StringTable.GetString655();
                ReportError($"{StringTable.GetString656()}{serverId.ToString(System.Globalization.CultureInfo.InvariantCulture)}{StringTable.GetString657()}{region}");
                await WaitForUpdatePolicyAsync(ct);
                ServerConnection lease = await CatalogClient
                    .OpenVpnSessionAsync(accessCode, serverId, region, ct);
                // The lease is stored before later steps can fail, and its SessionId is what the
                // heartbeat uses once connected.
                _vpnLease = lease;
                ReportError($"{StringTable.GetString658()}{_vpnLease.ServerId}");

                ImportedConfig payload =
                    await ImportedConfig.ParseAsync(_vpnLease.ImportText, ct);
                // The relay is built from the parsed link and listens before anything else
                // starts. The same payload and relay go to XrayRunner, and that XrayRunner instance
                // is passed into SocksTunnelClient, so the transport must be started first.
                _tunnelRelay = new TunnelRelay(payload);
                _tunnelRelay.Start();
                ReportError(StringTable.GetString659());
                lastStage = StringTable.GetString660();
                ReportError(StringTable.GetString661());
                _xrayTransport = new XrayRunner();
                await _xrayTransport
                    .StartAsync(payload, _tunnelRelay, ct);
                ReportError(StringTable.GetString662());

                lastStage = StringTable.GetString614();
                ReportError(StringTable.GetString663());
                await WaitForUpdatePolicyAsync(ct);
                _tunnelClient = new SocksTunnelClient();
                // DNS status is reset on every attempt: _verifiedDns is set only after the probe
                // succeeds, and _dnsProbeFailed only when the probe throws without cancellation.
                _verifiedDns = null;
                _dnsProbeFailed = false;
                var dnsServer = ReadActiveDnsServer();
                await _tunnelClient.StartAsync(payload, _xrayTransport, ct, dnsServer);
                // With no active DNS server the probe is skipped and _verifiedDns stays null. A
                // probe failure while the token is still live becomes a ClientException, so it
                // reaches the validation handler with its message, while a cancelled probe falls
                // through to the cancellation handlers.
                if (dnsServer is not null)
                {
                    try
                    {
                        await ProbeDnsAsync(ct);
                        _verifiedDns = dnsServer;
                    }
                    catch (Exception exception) when (!ct.IsCancellationRequested)
                    {
                        _dnsProbeFailed = true;
                        ReportError(StringTable.GetString664() + exception.GetType().Name);
                        throw new ClientException(StringTable.GetString665());
                    }
                }

                ReportError(StringTable.GetString666());
                lastStage = StringTable.GetString667();
                await VerifyTunnelTrafficAsync(_tunnelRelay, _tunnelClient, ct);
                await WaitForUpdatePolicyAsync(ct);
                // From here on the finally block no longer runs RecoverConnectionAsync.
                _vpnConnected = true;
                _vpnHealthClient?.Dispose();
                // Any earlier health client is disposed and replaced. The new one skips the system
                // proxy, does not follow redirects, recycles pooled connections every 45 seconds
                // and abandons each request after 12 seconds.
                _vpnHealthClient = new HttpClient(new SocketsHttpHandler
                {
                    UseProxy = false,
                    AllowAutoRedirect = false,
                    PooledConnectionLifetime = TimeSpan.FromSeconds(45),
                })
                { Timeout = TimeSpan.FromSeconds(12) };
                ReportError($"{StringTable.GetString668()}{payload.NodeId}");
                _healthFailures = 0;
                // The failure count restarts at zero, and the first health check falls due 5
                // seconds after connecting.
                _nextHealthAt = DateTimeOffset.UtcNow.AddSeconds(5);
                _connectedNodeId = payload.NodeId;
                UpdateServerFlag();
                // The heartbeat has its own token source, separate from the start token that
                // finally disposes, so it outlives this method; its task is stored rather than
                // awaited.
                _vpnLifeCancel = new CancellationTokenSource();
                _vpnHeartbeat = KeepSessionAliveAsync(accessCode,
                    _vpnLease.SessionId, _vpnLifeCancel.Token);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation through the start token is only logged; silent starts also record a
                // status, and no dialog is prepared.
                ReportError(StringTable.GetString669() + lastStage);
                if (silent)
                {
                    WriteStartupStatus(StringTable.GetString670());
                }
            }
            catch (OperationCanceledException)
            {
                // An OperationCanceledException not caused by the start token, such as an
                // HttpClient timeout, produces dialog text in interactive mode.
                ReportError(StringTable.GetString671() + lastStage);
                if (silent)
                {
                    WriteStartupStatus(StringTable.GetString672());
                }
                else
                {
                    failureMessage = StringTable.GetString673();
                }
            }
            catch (ProtocolException)
            {
                // As in the catalog load, a refused version requires the next one.
                ReportError(StringTable.GetString687());
                await RequireUpdateAsync(20261054);
            }
            catch (ClientException validation)
            {
                // A message containing any of the four phrases also clears the desired-VPN flag
                // through SetVpnDesired(false); other validation failures leave it unchanged.
                // Interactive failures here use the Information icon.
                ReportError($"{StringTable.GetString674()}{lastStage}{StringTable.GetString675()}{validation.Message}");
                if (validation.Message.Contains(StringTable.GetString676(), StringComparison.OrdinalIgnoreCase) ||
                    validation.Message.Contains(StringTable.GetString677(), StringComparison.OrdinalIgnoreCase) ||
                    validation.Message.Contains(StringTable.GetString678(), StringComparison.OrdinalIgnoreCase) ||
                    validation.Message.Contains(StringTable.GetString679(), StringComparison.OrdinalIgnoreCase))
                {
                    SetVpnDesired(false);
                }

                if (silent)
                {
                    WriteStartupStatus(StringTable.GetString680() + validation.Message);
                }
                else
                {
                    failureMessage = validation.Message;
                    failureIcon = MessageBoxImage.Information;
                }
            }
            catch (Exception exception)
            {
                // Unexpected errors log only the exception type name and its HResult, formatted
                // with a format string from the table, and never the message.
                ReportError(StringTable.GetString681() + lastStage + StringTable.GetString682() + exception.GetType().Name +
                    StringTable.GetString683() + exception.HResult.ToString(StringTable.GetString684()));
                if (silent)
                {
                    WriteStartupStatus(StringTable.GetString685());
                }
                else
                {
                    failureMessage = StringTable.GetString686();
                }
            }
        }
        finally
        {
            // Every path that did not reach _vpnConnected, including cancellation, runs
            // RecoverConnectionAsync before the connecting flag is cleared.
            if (!_vpnConnected)
            {
                await RecoverConnectionAsync();
            }

            _vpnStartCancel?.Dispose();
            _vpnStartCancel = null;
            _vpnConnecting = false;
            RefreshView();
            // After a failed start the region list is reloaded unless the app is exiting or needs
            // an update; LoadRegionsAsync is started without being awaited.
            if (!_vpnConnected && !_exitRequested && !_updateRequired)
            {
                LoadRegionsAsync();
            }

            if (silent && _vpnConnected)
            {
                WriteStartupStatus(StringTable.GetString688());
            }
        }

        // If the VPN is still desired, the message goes to the subtitle and startup status instead
        // of a box. A message box appears only when the desired flag is off, for example after a
        // matching ClientException cleared it, and nothing connected.
        if (failureMessage is not null && !silent && _vpnDesired && !_exitRequested && !_updateRequired)
        {
            StatusSubtitle.Text = failureMessage + StringTable.GetString689();
            WriteStartupStatus(failureMessage);
        }
        else if (failureMessage is not null && !silent && !_vpnConnected && !_exitRequested)
        {
            System.Windows.MessageBox.Show(this, failureMessage, StringTable.GetString690(), MessageBoxButton.OK, failureIcon);
        }
    }

    async void SaveDnsSettingsClick(object sender, RoutedEventArgs _)
    {
        // Nothing happens unless an active DNS file exists and DnsCanChange allows a change.
        if (!HasActiveDnsFile() || !DnsCanChange)
        {
            return;
        }

        // Only IO and access errors are caught and shown as DNS feedback; any other exception
        // escapes this async void handler.
        try
        {
            File.Delete(DnsActiveFile);
            UpdateDnsView();
            DnsSaveFeedback.Visibility = Visibility.Collapsed;
            await RefreshDnsAsync();
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            ShowDnsFeedback(StringTable.GetString691(), Error);
        }
    }
}
