/*
 * Commits a pending subscription code in two steps, activating it and then fetching its profile,
 * and saves the code only after both succeed, showing progress and errors on the commit view. A
 * separate startup path checks the loaded profile, the consent and the saved region, and retries
 * region loading twice. It then confirms that the stored code is unchanged before starting a
 * connection. _commitBusy stops commits from overlapping, and _exitRequested ends the startup path
 * between waits.
 */
using App.Pipes;
using App.Resources;
using App.Tunnel;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Dornefen.Windows;

public partial class MainWindow : Window
{
    private async void OnCommitRetryClicked(object sender, RoutedEventArgs e)
    {
        await ProcessActivationAsync();
    }

    private async Task ProcessActivationAsync()
    {
        // Returns without doing anything when a commit is already running or no code is pending,
        // so a second click during the awaits below cannot start a duplicate activation.
        if (_commitBusy || string.IsNullOrWhiteSpace(_pendingCode))
        {
            return;
        }

        _commitBusy = true;
        // The code is captured once, so the same value is activated, fetched and saved even if
        // _pendingCode changes during the awaits.
        var code = _pendingCode;
        ShowCommitProgress();

        try
        {
            await Task.Yield();
            CommitProgressMessage.Text = StringTable.GetString632();
            var bind = await ActivationClient.ActivateAsync(code);
            if (!bind.IsValid)
            {
                ShowCommitError(bind.Error!);
                return;
            }

            CommitProgressMessage.Text = StringTable.GetString633();
            var fetch = await ActivationClient.CheckLicenseAsync(code);
            if (!fetch.IsValid)
            {
                ShowCommitError(StringTable.GetString634() + fetch.Error);
                return;
            }

            // Any failure above returns before this line, so the store keeps its previous code
            // unless both steps succeeded.
            ActivationStore.Save(code);
            _profile = fetch;
            UpdateSubscriptionView();
            ActivationCodeBox.Clear();
            _firstRunActivation = false;
            _pendingCode = null;
            // A first activation goes on into region setup; otherwise the page shown before
            // activation comes back.
            if (_pendingFirstActivation)
            {
                ResetRegionSetup();
                RouteAfterDisclosureCheck();
            }
            else
            {
                ShowPage(_pageBeforeActivation);
            }
        }
        catch (IOException)
        {
            ShowCommitError(StringTable.GetString635());
        }
        catch (UnauthorizedAccessException)
        {
            ShowCommitError(StringTable.GetString636());
        }
        catch (Exception)
        {
            ShowCommitError(StringTable.GetString637());
        }
        finally
        {
            // Cleared in finally, so early returns and caught errors never leave later commits
            // blocked.
            _commitBusy = false;
        }
    }

    private async Task ApplyRegionAsync(string storedCode)
    {
        if (_exitRequested)
        {
            return;
        }

        var profile = _profile;
        // Needs a valid profile with an expiry later than the current UTC time; a profile that
        // expired one second ago stops here.
        if (profile is null || !profile.IsValid || !_profile.Expires.HasValue || _profile.Expires.Value <= DateTimeOffset.UtcNow)
        {
            WriteStartupStatus(StringTable.GetString638());
            return;
        }

        if (!IsDisclosureAccepted() || ReadSavedRegion() is null)
        {
            WriteStartupStatus(StringTable.GetString639());
            return;
        }

        // A selection counts only if it is a ComboBoxItem whose Tag is a long greater than zero.
        if (RegionSelector.SelectedItem is not ComboBoxItem selectedRegion
            || selectedRegion.Tag is not long regionId
            || regionId <= 0)
        {
            // Waits 4 seconds and then 7, reloading regions after each wait, and stops early once
            // a valid selection appears; the retries take at most about 11 seconds plus load time.
            var retryDelays = new[] { 4, 7 };
            for (var index = 0; index < retryDelays.Length; index++)
            {
                await Task.Delay(TimeSpan.FromSeconds(retryDelays[index]));
                if (_exitRequested)
                {
                    return;
                }

                await LoadRegionsAsync();
                if (RegionSelector.SelectedItem is ComboBoxItem retryRegion
                    && retryRegion.Tag is long retryRegionId
                    && retryRegionId > 0)
                {
                    break;
                }
            }
        }

        if (RegionSelector.SelectedItem is not ComboBoxItem finalRegion
            || finalRegion.Tag is not long finalRegionId
            || finalRegionId <= 0)
        {
            WriteStartupStatus(StringTable.GetString640());
            return;
        }

        // A failed read leaves currentCode null, so it does not match any non-null storedCode.
        string? currentCode = null;
        try
        {
            currentCode = ActivationStore.Load();
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        // Stops here if the saved code was replaced or removed while the retries were waiting.
        if (currentCode != storedCode)
        {
            WriteStartupStatus(StringTable.GetString641());
            return;
        }

        WriteStartupStatus(StringTable.GetString642());
        // The status is written first, but no start happens while a manual connect is pending, the
        // VPN is not wanted, or it is already connecting or connected.
        if (_manualConnectPending || !_vpnDesired || _vpnConnecting || _vpnConnected)
        {
            return;
        }

        _vpnStartTask = StartVpnAsync(true);
        await _vpnStartTask;
    }

    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        RunStartupAsync();
    }
}
