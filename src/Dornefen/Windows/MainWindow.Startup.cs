/*
 * Fills the region selector from a catalog response, runs the startup sequence that decides which
 * setup page to show, re-checks an activation code a limited number of times, and performs one
 * guarded reconnection pass. RunStartupAsync starts LoadRegionsAsync and LoadSubscriptionAsync
 * together, then picks the activation, disclosure, region setup or home page from the
 * stored key and _profile. RunRecoveryPassAsync may call LoadRegionsAsync again when no server is
 * active or the last load is older than 12 seconds. The _loadingRegions and _recoveryBusy flags
 * keep overlapping runs out, while _profile, _vpnConnected and _nextRecoveryAt carry state between
 * the methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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

public partial class MainWindow : Window
{
    /// <summary>
    /// Makes at most two attempts, and only an unclassified exception on the first attempt leads to
    /// a second one, 1.5 seconds later. Every other outcome ends the method.
    /// </summary>
    private async Task LoadRegionsAsync()
    {
        // Skipped while another load runs or a connection is up or starting, so the selector is
        // never replaced under an active connection.
        if (_updateRequired || _loadingRegions || _vpnConnected || _vpnConnecting)
        {
            return;
        }
        // Reset in the finally block, so every early return inside the loop also releases the
        // flag.
        _loadingRegions = true;
        try
        {
            // A positive long Tag on the current selection wins; otherwise the saved server id is
            // the target. For example, a selected item tagged 42 stays selected after the reload.
            long targetTag = (RegionSelector.SelectedItem is ComboBoxItem { Tag: long result } && result > 0L) ? result : ReadSavedServerId();
            if (!HasActiveServer)
            {
                // The placeholder is shown only when no server is active, so an existing list
                // stays visible during a refresh.
                ShowRegionPlaceholder(StringTable.GetString705());
            }
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    using CancellationTokenSource timeoutSource = new CancellationTokenSource(TimeSpan.FromSeconds(9.0));
                    // Each attempt rereads the stored key and gets its own 9-second timeout, so
                    // the second attempt starts with a full time budget.
                    string text = ActivationStore.Load();
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        ShowRegionPlaceholder(StringTable.GetString706());
                        return;
                    }
                    using JsonDocument jsonDocument = await CatalogClient.ValidateAsync(text, timeoutSource.Token);
                    // A non-array root becomes a JsonException, which reaches the general catch
                    // and is therefore retried once.
                    if (jsonDocument.RootElement.ValueKind != JsonValueKind.Array)
                    {
                        throw new JsonException(StringTable.GetString707());
                    }
                    List<ComboBoxItem> items = new List<ComboBoxItem>();
                    foreach (JsonElement current in jsonDocument.RootElement.EnumerateArray())
                    {
                        if (current.ValueKind != JsonValueKind.Object || !JsonHelpers.IsActiveEntry(current))
                        {
                            continue;
                        }
                        // The name comes from up to three properties, and the first non-empty one
                        // is used.
                        string serverName = GetJsonString(current, StringTable.GetString708());
                        if (serverName.Length == 0)
                        {
                            serverName = GetJsonString(current, StringTable.GetString709());
                        }
                        if (serverName.Length == 0)
                        {
                            serverName = GetJsonString(current, StringTable.GetString710());
                        }
                        // An entry is kept only when it has a name and an integer id of at least
                        // 1. The id becomes the item's Tag, which the selection below matches
                        // against targetTag.
                        if (serverName.Length != 0 && current.TryGetProperty(StringTable.GetString522(), out var value) && value.TryGetInt64(out var serverId) && serverId >= 1)
                        {
                            // When the resolver returns null, the item gets the same cached id
                            // that the second selection fallback compares against.
                            string regionId = ServerNameResolver.DisplayCountry(current, serverName) ?? StringTable.CachedString1();
                            RegionDisplay regionDisplay = DisplayForRegion(serverName, regionId);
                            items.Add(new ComboBoxItem
                            {
                                Content = regionDisplay.City,
                                DataContext = regionDisplay,
                                Tag = serverId,
                                IsEnabled = true,
                                Uid = regionId
                            });
                        }
                    }
                    // This runs even when every entry was filtered out, so an empty catalog still
                    // counts as a fresh load for the 12-second check in RunRecoveryPassAsync.
                    SetServiceStatus(true);
                    _lastCatalogLoad = DateTimeOffset.UtcNow;
                    RegionSelector.Items.Clear();
                    if (items.Count == 0)
                    {
                        ShowRegionPlaceholder(StringTable.GetString711());
                    }
                    else
                    {
                        foreach (ComboBoxItem item in items)
                        {
                            RegionSelector.Items.Add(item);
                        }
                        // The selection tries, in order, the item whose Tag equals targetTag, then
                        // the item whose Uid matches the cached id ignoring case, then the first
                        // item. Tag is parsed through ToString because it is stored as an object.
                        ComboBoxItem selectedItem = items.FirstOrDefault((ComboBoxItem region) => long.TryParse(region.Tag?.ToString(), out var tagId) && tagId == targetTag) ?? items.FirstOrDefault((ComboBoxItem region) => string.Equals(region.Uid, StringTable.CachedString1(), StringComparison.OrdinalIgnoreCase)) ?? items[0];
                        RegionSelector.SelectedItem = selectedItem;
                        RefreshView();
                        // The region page is rebuilt only while it is on screen.
                        if (RegionPickerView.Visibility == Visibility.Visible)
                        {
                            RebuildRegionPage();
                        }
                    }
                    return;
                }
                catch (ProtocolException)
                {
                    // This ends the load without a retry and hands off to RequireUpdateAsync, whose
                    // task is not awaited here.
                    RequireUpdateAsync(20261054);
                    return;
                }
                catch (ClientException ex)
                {
                    // A ClientException shows its own message and is not retried.
                    SetServiceStatus(false);
                    ShowRegionPlaceholder(ex.Message);
                    return;
                }
                catch (Exception)
                {
                    // After a failed second attempt, the service is marked down and the loop ends.
                    if (attempt == 0)
                    {
                        await Task.Delay(1500);
                    }
                    else
                    {
                        SetServiceStatus(false);
                        ShowRegionPlaceholder(StringTable.GetString712());
                    }
                }
            }
        }
        finally
        {
            _loadingRegions = false;
        }
    }

    /// <summary>
    /// Declared async void, so callers cannot await it. Only logon starts hide the window and write
    /// status lines at each step.
    /// </summary>
    private async void RunStartupAsync()
    {
        if (IsWindowsLogonStartup)
        {
            WriteStartupStatus(StringTable.GetString713());
        }
        EnsureTrayIcon();
        if (IsWindowsLogonStartup)
        {
            HideWindow();
            WriteStartupStatus(StringTable.GetString714());
        }
        StartMonitoring();
        InitializeVpnState();
        ShowPage(ActivationStep.Loading);
        LoadDnsPreference();
        // The timer tick is wired up before the first await, so catalog refreshes can fire while
        // startup is still waiting.
        _serviceTimer.Tick += OnRefreshCatalogClicked;
        _serviceTimer.Start();
        if (_updatePolicy.Required)
        {
            // When an update is required, startup waits for RequireUpdateAsync with the policy's
            // minimum before going on.
            await RequireUpdateAsync(_updatePolicy.Minimum);
        }
        if (Application.Current is App app && app.ConsumePendingActivation())
        {
            OnTrayOpen();
        }
        else
        {
            CheckForUpdatesAsync(false, false);
        }
        // Nothing past this point runs until the update policy's pending task finishes, and an
        // exit request during that wait ends startup.
        await _updatePolicy.Pending;
        if (_exitRequested)
        {
            return;
        }
        // Both tasks start here, so they run during the 850 ms delay below.
        Task allTasks = Task.WhenAll(LoadRegionsAsync(), LoadSubscriptionAsync());
        if (IsWindowsLogonStartup)
        {
            WriteStartupStatus(StringTable.GetString715());
        }
        await Task.Delay(850);
        if (IsWindowsLogonStartup)
        {
            WriteStartupStatus(StringTable.GetString716());
        }
        // A key that cannot be read because of an IO or access error is treated as missing, which
        // leads to first-run activation.
        string storedKey;
        try
        {
            storedKey = ActivationStore.Load();
        }
        catch (IOException)
        {
            storedKey = null;
        }
        catch (UnauthorizedAccessException)
        {
            storedKey = null;
        }
        _firstRunActivation = string.IsNullOrWhiteSpace(storedKey);
        if (_firstRunActivation)
        {
            ShowPage(ActivationStep.Activation);
            if (IsWindowsLogonStartup)
            {
                WriteStartupStatus(StringTable.GetString717());
                return;
            }
            // A manual start still waits for the loads. A logon start returns and leaves them
            // running, and _recoveryReady stays unset on this path.
            await allTasks;
            return;
        }
        if (IsWindowsLogonStartup)
        {
            // A logon start gives the loads 22 seconds. On timeout it shows activation and marks
            // recovery ready without checking the profile.
            Task finished = await Task.WhenAny(allTasks, Task.Delay(TimeSpan.FromSeconds(22.0)));
            if (!ReferenceEquals(finished, allTasks))
            {
                WriteStartupStatus(StringTable.GetString718());
                ShowPage(ActivationStep.Activation);
                _recoveryReady = true;
                return;
            }
        }
        else
        {
            await allTasks;
        }
        if (IsWindowsLogonStartup && storedKey != null)
        {
            await ConnectAsync(storedKey);
        }
        // Page choice, in order: an invalid or missing profile shows activation with an error,
        // then an unaccepted disclosure, then no saved region, and otherwise home.
        PlanStatus profile = _profile;
        if (profile == null || !profile.IsValid)
        {
            _firstRunActivation = true;
            ActivationFeedback.Text = StringTable.GetString719();
            ActivationFeedback.Foreground = Error;
            ShowPage(ActivationStep.Activation);
            if (IsWindowsLogonStartup)
            {
                WriteStartupStatus(StringTable.GetString638());
            }
        }
        else if (!IsDisclosureAccepted())
        {
            ShowPage(ActivationStep.Disclosure);
            if (IsWindowsLogonStartup)
            {
                WriteStartupStatus(StringTable.GetString720());
            }
        }
        else if (ReadSavedRegion() == null)
        {
            ShowPage(ActivationStep.RegionSetup);
            if (IsWindowsLogonStartup)
            {
                WriteStartupStatus(StringTable.GetString721());
            }
        }
        else
        {
            ShowPage(ActivationStep.Home);
            if (IsWindowsLogonStartup && storedKey != null && _vpnDesired)
            {
                await ApplyRegionAsync(storedKey);
            }
        }
        // Set only after a page is chosen; RunRecoveryPassAsync passes this flag to
        // RetryPolicy.CanAttempt.
        _recoveryReady = true;
        if (_vpnDesired)
        {
            // Started without awaiting, so startup finishes while the reconnection pass runs.
            RunRecoveryPassAsync();
        }
    }

    /// <summary>
    /// Returns at once when the profile is already valid or the shown text fails IsVpnRelatedName.
    /// Otherwise it waits 4 seconds, checks, then waits 7 seconds and checks again.
    /// </summary>
    private async Task ConnectAsync(string activationCode)
    {
        if (_profile?.IsValid == true || !IsVpnRelatedName(SubscriptionExpiry.Text))
        {
            return;
        }
        int[] retryDelays = new int[2] { 4, 7 };
        for (int retryIndex = 0; retryIndex < retryDelays.Length; retryIndex++)
        {
            await Task.Delay(TimeSpan.FromSeconds(retryDelays[retryIndex]));
            if (_exitRequested)
            {
                return;
            }
            PlanStatus result3 = await ActivationClient.CheckLicenseAsync(activationCode);
            // The error text is shown either way. Only an error that passes IsVpnRelatedName
            // allows another try, and after the second one the loop simply ends.
            if (!result3.IsValid)
            {
                SubscriptionExpiry.Text = result3.Error;
                if (IsVpnRelatedName(result3.Error))
                {
                    continue;
                }
                return;
            }
            DateTimeOffset? expires = result3.Expires;
            DateTimeOffset dateTimeOffset = DateTimeOffset.UtcNow;
            // The profile is stored only when an expiry is present and later than now. A valid
            // result with no expiry, or one that expired an hour ago, is dropped but still ends
            // the retries.
            if (expires.HasValue && !(expires.GetValueOrDefault() <= dateTimeOffset))
            {
                _profile = result3;
                UpdateSubscriptionView();
            }
            return;
        }
    }

    /// <summary>
    /// When connected, this may start a health poll. Otherwise, once the backoff time has passed,
    /// it revalidates the subscription, refreshes the catalog if needed and starts the VPN.
    /// </summary>
    private async Task RunRecoveryPassAsync()
    {
        if (_manualConnectPending || !RetryPolicy.CanAttempt(_vpnDesired, _recoveryReady, _exitRequested, !_updatePolicy.CanStart || _updateRequired || _downloadingUpdate, _recoveryBusy, _vpnConnecting, _vpnStopping))
        {
            return;
        }
        if (_vpnConnected)
        {
            // A health poll starts only if none is running and it is due, and it is not awaited.
            if (!_healthBusy && DateTimeOffset.UtcNow >= _nextHealthAt)
            {
                PollServiceAsync();
            }
            return;
        }
        if (DateTimeOffset.UtcNow < _nextRecoveryAt)
        {
            return;
        }
        // _nextRecoveryAt is moved ahead right away, so a second call during this pass stops at
        // the backoff check.
        _recoveryBusy = true;
        int generationSnapshot = _networkGeneration;
        _nextRecoveryAt = DateTimeOffset.UtcNow + RetryPolicy.GetBackoff(_recoveryFailures);
        try
        {
            try
            {
                PlanStatus profile = _profile;
                if (profile?.IsValid != true && IsVpnRelatedName(SubscriptionExpiry.Text))
                {
                    await LoadSubscriptionAsync();
                    profile = _profile;
                    if (profile?.IsValid == true && IsDisclosureAccepted() && ReadSavedRegion() != null && !_activationPending)
                    {
                        ShowPage(ActivationStep.Home);
                    }
                }
                if (!_vpnDesired || _exitRequested)
                {
                    return;
                }
                profile = _profile;
                if (profile?.IsValid != true)
                {
                    return;
                }
                DateTimeOffset? expires = _profile.Expires;
                DateTimeOffset dateTimeOffset = DateTimeOffset.UtcNow;
                if ((expires.HasValue && expires.GetValueOrDefault() <= dateTimeOffset) || !IsDisclosureAccepted() || ReadSavedRegion() == null)
                {
                    return;
                }
                // Reloads when no server is active or the last load is stale. For example, a load
                // from 15 seconds ago triggers a reload.
                if (!HasActiveServer || DateTimeOffset.UtcNow - _lastCatalogLoad > TimeSpan.FromSeconds(12.0))
                {
                    await LoadRegionsAsync();
                    if (!HasActiveServer)
                    {
                        return;
                    }
                }
                // State is checked again because the awaits above may have changed it.
                if (_manualConnectPending || !_vpnDesired || _vpnConnecting || _vpnConnected || _vpnStopping)
                {
                    return;
                }
                // The start task is kept in _vpnStartTask before awaiting, so the running start is
                // visible outside this method.
                _vpnStartTask = StartVpnAsync(true);
                await _vpnStartTask;
                if (_vpnConnected)
                {
                    // Success clears the failure count and schedules the first health check 5
                    // seconds later.
                    _recoveryFailures = 0;
                    _nextHealthAt = DateTimeOffset.UtcNow.AddSeconds(5.0);
                }
                else
                {
                    _recoveryFailures++;
                }
            }
            catch (Exception exception)
            {
                _recoveryFailures++;
                ReportError(StringTable.GetString722() + exception.GetType().Name);
            }
        }
        finally
        {
            if (!_vpnConnected && _vpnDesired)
            {
                // This overwrites the value set at the start of the pass. If _networkGeneration
                // changed during the pass, MinValue makes the next pass run at once; otherwise the
                // backoff grows with the updated failure count.
                _nextRecoveryAt = ((generationSnapshot != _networkGeneration) ? DateTimeOffset.MinValue : (DateTimeOffset.UtcNow + RetryPolicy.GetBackoff(_recoveryFailures)));
            }
            _recoveryBusy = false;
            RefreshDnsState();
        }
    }
}
