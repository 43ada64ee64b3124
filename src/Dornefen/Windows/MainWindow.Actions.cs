/*
 * Drives the window's subscription, DNS and tunnel actions from UI events. Click handlers are
 * async void wrappers that await Task methods. Those methods block reentry with boolean fields
 * that are set before the first await and cleared in finally blocks. Device refresh and
 * subscription loading replace the shared _profile only when the returned PlanStatus is valid,
 * then redraw through UpdateSubscriptionView. Stopping the tunnel cancels its tokens, then
 * RecoverConnectionAsync disposes the tunnel client, transport and relay in that order before
 * closing the server session with the saved lease and access code.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using App.Pipes;
using App.Resources;
using App.Tunnel;

namespace Dornefen.Windows;

public partial class MainWindow
{
    private async void OnRefreshDeviceInfoClicked(object sender, RoutedEventArgs e)
    {
        await RefreshDevicesAsync();
    }

    private async Task RefreshDevicesAsync()
    {
        // A refresh already running, or a missing or invalid profile, makes the call do nothing,
        // so the button stays as it was.
        if (_refreshingDevices || _profile is null || !_profile.IsValid) return;
        _refreshingDevices = true;
        RefreshDeviceInfoButton.IsEnabled = false;
        DeviceRefreshFeedback.Text = StringTable.GetString723();
        try
        {
            var accessCode = ActivationStore.Load();
            if (string.IsNullOrWhiteSpace(accessCode))
                throw new InvalidOperationException();
            PlanStatus state = await ActivationClient.CheckLicenseAsync(accessCode);
            // If the stored code changed while the request ran, the result belongs to another
            // activation and is dropped; finally still clears the flag and resets the button.
            if (ActivationStore.Load() != accessCode) return;
            if (!state.IsValid)
            {
                // The clone lets the shown inventory be cleared without touching _profile, which
                // keeps its last valid data.
                var offlineState = _profile.Clone();
                offlineState.Inventory = null;
                UpdateDeviceInventory(offlineState);
                DeviceRefreshFeedback.Text = StringTable.GetString724();
                return;
            }
            _profile = state;
            UpdateSubscriptionView();
            DeviceRefreshFeedback.Text = state.Inventory is null ? StringTable.GetString725() : StringTable.CachedString1();
        }
        catch (Exception)
        {
            // Read once into a local so the check and the clone see the same instance.
            var current = _profile;
            if (current is not null && current.IsValid)
            {
                var offlineState = current.Clone();
                offlineState.Inventory = null;
                UpdateDeviceInventory(offlineState);
            }
            DeviceRefreshFeedback.Text = StringTable.GetString724();
        }
        finally
        {
            _refreshingDevices = false;
            // The button is re-enabled only while a valid profile exists; a null profile leaves it
            // disabled.
            RefreshDeviceInfoButton.IsEnabled = _profile?.IsValid == true;
        }
    }

    /// <summary>
    /// Unlike the device refresh, this has no reentry guard, and it reports failures in the expiry
    /// text instead of clearing the inventory. An empty or whitespace stored code does nothing.
    /// </summary>
    private async Task LoadSubscriptionAsync()
    {
        try
        {
            var accessCode = ActivationStore.Load();
            if (string.IsNullOrWhiteSpace(accessCode)) return;
            PlanStatus record = await ActivationClient.CheckLicenseAsync(accessCode);
            if (record.IsValid)
            {
                _profile = record;
                UpdateSubscriptionView();
            }
            else
            {
                SubscriptionExpiry.Text = record.Error;
            }
        }
        catch (Exception)
        {
            SubscriptionExpiry.Text = StringTable.GetString726();
        }
    }

    private async Task RecoverConnectionAsync()
    {
        // Each engine is disposed in its own try, so one failing disposal does not stop the rest,
        // and its field is cleared even when disposal throws.
        if (_tunnelClient is not null)
        {
            try { await _tunnelClient.DisposeAsync(); }
            catch (Exception) { }
            _tunnelClient = null;
        }

        if (_xrayTransport is not null)
        {
            try { await _xrayTransport.DisposeAsync(); }
            catch (Exception) { }
            _xrayTransport = null;
        }

        if (_tunnelRelay is not null)
        {
            try { await _tunnelRelay.DisposeAsync(); }
            catch (Exception) { }
            _tunnelRelay = null;
        }

        // Lease and code are captured and the fields cleared before the await, so a concurrent or
        // later call finds nothing left to close.
        ServerConnection lease = _vpnLease;
        var accessCode = _vpnAccessCode;
        _vpnLease = null;
        _vpnAccessCode = null;
        if (lease is null || string.IsNullOrWhiteSpace(accessCode)) return;
        try
        {
            // The 7-second token bounds the session close; a timeout or any other failure is
            // swallowed because local state is already cleared.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(7));
            await CatalogClient.CloseVpnSessionAsync(accessCode, lease.SessionId, timeout.Token);
        }
        catch (Exception)
        {
        }
    }

    private async void OnDnsPreferenceSaveClicked(object sender, RoutedEventArgs e)
    {
        if (!DnsCanChange) return;
        string? resolvedDns;
        // When an active DNS file exists, the other save path handles the click instead.
        if (HasActiveDnsFile())
        {
            SaveDnsSettingsClick(sender, e);
            return;
        }

        if (!ParseDnsResponse(DnsPreferenceInput.Text, out resolvedDns))
        {
            ShowDnsFeedback(StringTable.GetString727(), Error);
            return;
        }

        // The value goes to a temporary sibling that is then moved over DnsActiveFile with
        // overwrite, so the active file is replaced in one step and is never left partly written.
        var temporaryPath = DnsActiveFile + StringTable.GetString519();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DnsPreferenceFile));
            File.WriteAllText(DnsPreferenceFile, resolvedDns);
            File.WriteAllText(temporaryPath, resolvedDns);
            File.Move(temporaryPath, DnsActiveFile, true);
            DnsPreferenceInput.Text = resolvedDns;
            UpdateDnsView();
            DnsSaveFeedback.Visibility = Visibility.Collapsed;
            // The update check runs only after both files are written and the view refreshed.
            await RefreshDnsAsync();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            ShowDnsFeedback(StringTable.GetString728(), Error);
        }
        finally
        {
            // Runs on every path. After a successful Move the temporary file is gone, so this only
            // removes a leftover from a failed write or move.
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private async void OnSubmitActivationClicked(object sender, RoutedEventArgs e)
    {
        await SubmitActivationAsync();
    }

    private async Task RunCommitAsync()
    {
        if (_activationPending || _commitBusy) return;
        // The code is trimmed and uppercased before formatting, and its formatted length must be
        // from 7 to ActivationCellLimit inclusive.
        var typedCode = FormatActivationCode(ActivationCodeBox.Password.Trim().ToUpperInvariant());
        if (typedCode.Length < 7 || typedCode.Length > ActivationCellLimit)
        {
            ActivationFeedback.Text = StringTable.GetString729();
            ActivationFeedback.Foreground = Error;
            return;
        }

        _activationPending = true;
        SubmitActivationButton.IsEnabled = false;
        SubmitActivationButton.Content = StringTable.GetString730();
        ActivationFeedback.Text = StringTable.GetString731();
        ActivationFeedback.Foreground = Muted;
        try
        {
            var validationResult = await ActivationClient.ValidateAsync(typedCode);
            if (!validationResult.IsValid)
            {
                ActivationFeedback.Text = validationResult.Error;
                ActivationFeedback.Foreground = Error;
                return;
            }
            // The code and first-run flag are kept in fields for ProcessActivationAsync, which
            // runs after the Devices page is shown.
            _pendingCode = typedCode;
            _pendingFirstActivation = _firstRunActivation;
            ShowCommitProgress();
            ShowPage(ActivationStep.Devices);
            await ProcessActivationAsync();
        }
        catch (Exception)
        {
            // Any exception, including one from ProcessActivationAsync, sends the user back to the
            // activation page.
            ActivationFeedback.Text = StringTable.GetString732();
            ActivationFeedback.Foreground = Error;
            ShowPage(ActivationStep.Activation);
        }
        finally
        {
            _activationPending = false;
            SubmitActivationButton.IsEnabled = true;
            SubmitActivationButton.Content = StringTable.CachedString319();
        }
    }

    private async Task StopVpnAsync(string? message)
    {
        // A call made during a stop returns at once. Any message box appears only after the view
        // is redrawn, and only while the window is visible.
        if (_vpnStopping) return;
        _vpnStopping = true;
        RefreshView();
        try
        {
            // Both tokens are cancelled before any engine is disposed, so pending start and
            // lifetime work see cancellation first.
            _vpnStartCancel?.Cancel();
            _vpnLifeCancel?.Cancel();
            _vpnHealthClient?.Dispose();
            _vpnHealthClient = null;
            _vpnConnected = false;
            _verifiedDns = null;
            _connectedNodeId = 0;
            UpdateServerFlag();
            await RecoverConnectionAsync();
        }
        finally
        {
            _vpnLifeCancel?.Dispose();
            _vpnLifeCancel = null;
            _vpnHeartbeat = null;
            _vpnStopping = false;
            RefreshView();
            if (!string.IsNullOrWhiteSpace(message) && IsVisible) MessageBox.Show(this, message, StringTable.GetString690(), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void OnDevicesToggleClicked(object sender, RoutedEventArgs e)
    {
        // Collapsing only hides the details. Expanding also starts a device refresh, which its own
        // guard skips if one is already running.
        var expand = DevicesDetails.Visibility != Visibility.Visible;
        DevicesDetails.Visibility = expand ? Visibility.Visible : Visibility.Collapsed;
        DevicesToggleButton.Content = expand ? StringTable.GetString733() : StringTable.CachedString319();
        if (!expand) return;
        await RefreshDevicesAsync();
    }

    private async Task ToggleConnectionAsync()
    {
        if (_vpnStopping || _updateRequired || _downloadingUpdate) return;
        // A connect in progress is cancelled, a live tunnel is stopped, and otherwise a manual
        // connect begins.
        if (_vpnConnecting)
        {
            SetVpnDesired(false);
            _vpnStartCancel?.Cancel();
            return;
        }
        if (_vpnConnected)
        {
            SetVpnDesired(false);
            await StopVpnAsync(null);
            return;
        }
        if (_manualConnectPending || _exitRequested) return;
        _manualConnectPending = true;
        try
        {
            SetVpnDesired(true);
            await CheckForUpdatesAsync(false, true);
            // The loop reads Pending again on each pass, so it waits until the task current at the
            // check has completed, even if Pending was replaced during an await.
            while (!_updatePolicy.Pending.IsCompleted)
                await _updatePolicy.Pending;
            // State is checked again after the waits, since the user or an update may have changed
            // it in the meantime; any such change abandons the start.
            if (!_updatePolicy.CanStart || !_vpnDesired || _updateRequired || _downloadingUpdate || _exitRequested ||
                _vpnConnecting || _vpnConnected || _vpnStopping)
                return;
            // The task is stored so it can be awaited after finally has cleared the pending flag
            // and redrawn the view.
            _vpnStartTask = StartVpnAsync(false);
        }
        finally
        {
            _manualConnectPending = false;
            RefreshView();
        }
        await _vpnStartTask;
    }
}
