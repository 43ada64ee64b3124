/*
 * Wires the main window's named elements to their handlers and holds the static state they share:
 * per-user file paths under one local application-data folder, a single HTTP client with a
 * 12-second timeout, a region-code-to-country-name table and a set of fixed brushes. Update
 * download progress arrives through ApplyDownloadProgress, which converts byte counts into a
 * percent, a speed and a remaining-time label. A periodic health tick watches the tunnel client,
 * transport and relay while connected and stops the connection as soon as any of them is not
 * running. Refresh and reconnect handlers choose between reloading regions, refreshing service
 * status and checking for updates, based on connection state and how recently the catalog was
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using App.Pipes;
using App.Resources;
using MediaBrush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;

namespace Dornefen.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Subscribes every handler exactly once; calling this again would attach each handler a second
    /// time and make every click run twice.
    /// </summary>
    private void ConnectLayoutEvents()
    {
        Loaded += OnWindowLoaded;
        StateChanged += OnStateChanged;
        Closing += OnClosing;
        PreviewMouseLeftButtonDown += OnTitleBarMouseDown;
        // TitleCloseButton and UpdateCloseButton share OnCloseButtonClick, and
        // SubscriptionActivateButton and DevicesActivateButton share StartActivation, so both
        // entry points behave identically.
        TitleCloseButton.Click += OnCloseButtonClick;
        TitleHideButton.Click += OnHideButtonClick;
        RegionSelector.SelectionChanged += OnRegionSelectionChanged;
        OpenRegionPageButton.Click += OpenRegionPage;
        ConnectButton.Click += OnConnectClicked;
        SubscriptionActivateButton.Click += StartActivation;
        ChangeRegionButton.Click += OpenRegionSettings;
        DevicesToggleButton.Click += OnDevicesToggleClicked;
        RefreshDeviceInfoButton.Click += OnRefreshDeviceInfoClicked;
        DevicesActivateButton.Click += StartActivation;
        AutoConnectToggleButton.Click += OnAutoStartToggleClicked;
        DnsSaveMenuItem.Click += OnDnsPreferenceSaveClicked;
        DnsToggleButton.Click += OnDnsPreferenceSaveClicked;
        ExternalLinkButton.Click += OpenExternalLink;
        ActivationCodeBox.PasswordChanged += OnActivationCodeChanged;
        ActivationCellsPanel.Loaded += OnActivationCellsLoaded;
        ActivationSecondaryButton.Click += OnPasteActivationCodeClicked;
        SubmitActivationButton.Click += OnSubmitActivationClicked;
        ActivationBackButton.Click += GoBackFromActivation;
        CommitRetryButton.Click += OnCommitRetryClicked;
        CommitBackButton.Click += OnCommitBackClicked;
        DisclosurePolicyScroll.ScrollChanged += OnDisclosureScrollChanged;
        DisclosureLinkButton.Click += OpenDisclosureLink;
        DisclosureContinueButton.Click += OnDisclosureAcceptClicked;
        DisclosureSecondaryButton.Click += OnDisclosureDeclineClicked;
        OnboardingInternationalCard.MouseLeftButtonUp += SelectInternationalRegion;
        // Both region radio buttons raise RefreshRegionSetupState on Checked, so the setup view is
        // re-evaluated whichever option becomes selected, including via the card MouseLeftButtonUp
        // handlers.
        InternationalRegionOption.Checked += RefreshRegionSetupState;
        OnboardingRussiaCard.MouseLeftButtonUp += SelectRussiaRegion;
        RussiaRegionOption.Checked += RefreshRegionSetupState;
        RegionContinueButton.Click += SaveRegionPreference;
        RegionSettingsBackButton.Click += CancelRegionSettings;
        HomeTabButton.Click += OnHomeClick;
        AdvancedTabButton.Click += OnSettingsClick;
        RegionPickerCloseButton.Click += CloseRegionPage;
        // One class handler on the ItemsControl receives Click bubbling up from any button inside
        // the generated rows, so region rows need no per-item subscription and rows added later
        // are covered too.
        RegionPageItems.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnRegionSelected));
        UpdateCloseButton.Click += OnCloseButtonClick;
        UpdateDismissButton.Click += OnUpdateDismissClick;
        UpdateInstallButton.Click += OnUpdateInstallClick;
        UpdateLaterButton.Click += PostponeUpdateOffer;
        UpdateExitButton.Click += OnExitClick;
    }

    /// <summary>
    /// Eleven grid column indexes for the activation code cells; columns 1, 5, 8, 11 and 14 never
    /// receive a slot.
    /// </summary>
    private static readonly int[] SlotColumns = [0, 2, 3, 4, 6, 7, 9, 10, 12, 13, 15];
    /// <summary>
    /// DisclosurePath, StartupStatusFile and the DNS and region preference files all sit in the
    /// same subfolder of the per-user local application-data directory.
    /// </summary>
    private static readonly string DisclosurePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.CachedString22(), StringTable.CachedString350());
    private static readonly string StartupStatusFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.CachedString22(), StringTable.CachedString351());

    /// <summary>
    /// Keys compare case-insensitively, so a region code in any letter case finds its name. Because
    /// entries use indexer syntax, a repeated key would silently overwrite the earlier value
    /// instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, string> RegionCountryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        [StringTable.CachedString56()] = StringTable.CachedString352(), [StringTable.CachedString49()] = StringTable.CachedString353(),
        [StringTable.CachedString53()] = StringTable.CachedString354(), [StringTable.CachedString74()] = StringTable.CachedString355(),
        [StringTable.CachedString42()] = StringTable.CachedString356(), [StringTable.CachedString67()] = StringTable.CachedString357(),
        [StringTable.CachedString33()] = StringTable.CachedString358(), [StringTable.CachedString61()] = StringTable.CachedString359(),
        [StringTable.CachedString87()] = StringTable.CachedString360(), [StringTable.CachedString84()] = StringTable.CachedString361(),
        [StringTable.CachedString90()] = StringTable.CachedString362(), [StringTable.CachedString93()] = StringTable.CachedString363(),
        [StringTable.CachedString99()] = StringTable.CachedString364(), [StringTable.CachedString96()] = StringTable.CachedString365(),
        [StringTable.CachedString102()] = StringTable.CachedString366(), [StringTable.CachedString105()] = StringTable.CachedString367(),
        [StringTable.CachedString108()] = StringTable.CachedString368(), [StringTable.CachedString111()] = StringTable.CachedString369(),
        [StringTable.CachedString114()] = StringTable.CachedString370(), [StringTable.CachedString71()] = StringTable.CachedString371(),
        [StringTable.CachedString80()] = StringTable.CachedString372(), [StringTable.CachedString77()] = StringTable.CachedString373(),
        [StringTable.CachedString125()] = StringTable.CachedString374(), [StringTable.CachedString64()] = StringTable.CachedString375(),
        [StringTable.CachedString134()] = StringTable.GetString376(), [StringTable.CachedString128()] = StringTable.GetString377(),
        [StringTable.CachedString131()] = StringTable.GetString378(), [StringTable.CachedString148()] = StringTable.GetString379(),
        [StringTable.CachedString118()] = StringTable.GetString380(), [StringTable.CachedString121()] = StringTable.GetString381(),
        [StringTable.CachedString139()] = StringTable.GetString382(), [StringTable.CachedString142()] = StringTable.GetString383(),
        [StringTable.CachedString145()] = StringTable.GetString384(), [StringTable.CachedString154()] = StringTable.GetString385(),
        [StringTable.CachedString151()] = StringTable.GetString386()
    };

    /// <summary>
    /// One static client for every API call in the window; any request that runs longer than 12
    /// seconds fails with a cancellation exception.
    /// </summary>
    private static readonly HttpClient ApiClient = new() { Timeout = TimeSpan.FromSeconds(12) };
    /// <summary>
    /// Static brushes shared by every element that uses them, given as RGB bytes; Ink is near-black
    /// text, Green and Error are status colours.
    /// </summary>
    private static readonly MediaBrush Ink = new SolidColorBrush(MediaColor.FromRgb(17, 19, 25));
    private static readonly MediaBrush Muted = new SolidColorBrush(MediaColor.FromRgb(125, 130, 141));
    private static readonly MediaBrush Selected = new SolidColorBrush(MediaColor.FromRgb(244, 246, 248));
    private static readonly MediaBrush Green = new SolidColorBrush(MediaColor.FromRgb(23, 107, 67));
    private static readonly MediaBrush Error = new SolidColorBrush(MediaColor.FromRgb(168, 47, 42));
    private static readonly string DnsPreferenceFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.CachedString22(), StringTable.GetString387());
    private static readonly string RegionPreferenceFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.CachedString22(), StringTable.GetString388());
    private static readonly string DnsActiveFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.CachedString22(), StringTable.GetString389());

    /// <summary>
    /// Any focus change re-renders the activation cells, keeping the highlighted cell in step with
    /// where the caret is.
    /// </summary>
    private void OnKeyboardFocusChanged(object sender, KeyboardFocusChangedEventArgs e) => RefreshActivationCells();

    private void OnPastingBlocked(object sender, DataObjectPastingEventArgs e)
    {
        // Cancelling the default paste keeps the raw clipboard text out of the box;
        // PasteActivationCode does the insertion instead.
        e.CancelCommand();
        PasteActivationCode();
    }

    private void OnConnectionClockTick(object sender, EventArgs e) => UpdateConnectionElapsed();

    /// <summary>
    /// Matches only when Tag holds a boxed long equal to _connectedNodeId; a null tag or a tag of
    /// any other type yields false.
    /// </summary>
    private bool IsConnectedNodeItem(ComboBoxItem item) =>
        item.Tag is long id && id == _connectedNodeId;

    /// <summary>
    /// Three replacements run in order over the whole string; the second and third map to the same
    /// replacement, folding two inputs into one form.
    /// </summary>
    internal static string NormalizeText(string text) =>
        text.Replace(StringTable.GetString390(), StringTable.GetString391())
            .Replace(StringTable.GetString392(), StringTable.GetString393())
            .Replace(StringTable.GetString394(), StringTable.GetString393());

    private void ApplyDownloadProgress(UpdateDownloader.DownloadProgress progress)
    {
        // Progress reports that arrive after the download stops or its panel is hidden are
        // dropped, so a late report cannot overwrite another view.
        if (!_downloadingUpdate || UpdateDownloadContent.Visibility != Visibility.Visible) return;
        // Percent is Bytes × 100 / Total, clamped to 0–100 then truncated: 5,242,880 of 20,971,520
        // bytes gives 25, and overshoot past Total still shows 100.
        var percent = (int)Math.Clamp(progress.Bytes * 100d / progress.Total, 0d, 100d);
        UpdateProgress.Value = percent;
        UpdatePercentText.Text = percent + StringTable.GetString395();
        // While verifying, speed and ETA show fixed labels; otherwise speed is bytes per second
        // divided by 1,048,576, so 2,621,440 B/s displays 2.5 in that unit.
        UpdateSpeedText.Text = progress.Verifying
            ? StringTable.CachedString1()
            : progress.BytesPerSecond > 0d
                ? (progress.BytesPerSecond / 1048576d).ToString(StringTable.GetString397()) + StringTable.GetString398()
                : StringTable.GetString396();
        if (progress.Verifying)
        {
            UpdateEtaText.Text = StringTable.GetString399();
            return;
        }
        // With zero speed outside verification the ETA text is left unchanged, keeping the last
        // estimate on screen.
        if (progress.BytesPerSecond > 0d)
        {
            // Remaining seconds are bytes left divided by speed, capped at 86,400: 94,371,840
            // bytes left at 1,048,576 B/s is 90 s, so TotalMinutes is 1.5 and the minutes branch
            // shows Ceiling = 2; 30 s falls below one minute and shows 30 with the seconds suffix.
            var remaining = TimeSpan.FromSeconds(Math.Clamp((progress.Total - progress.Bytes) / progress.BytesPerSecond, 0d, 86400d));
            UpdateEtaText.Text = remaining.TotalMinutes >= 1d
                ? StringTable.GetString400() + Math.Ceiling(remaining.TotalMinutes).ToString(StringTable.GetString401()) + StringTable.GetString403()
                : StringTable.GetString400() + Math.Ceiling(remaining.TotalSeconds).ToString(StringTable.GetString401()) + StringTable.GetString402();
        }
    }

    private void OnVpnHealthTick(object sender, EventArgs e)
    {
        // A null component counts as stopped, because ?. yields null and null != true; any one of
        // the three failing ends the session.
        if (_vpnConnected &&
            (_tunnelClient?.IsRunning != true || _xrayTransport?.IsRunning != true || _tunnelRelay?.IsListening != true))
        {
            ReportError(StringTable.GetString404());
            // StopVpnAsync is called without awaiting, so the tick returns before shutdown
            // completes.
            StopVpnAsync(null);
        }
    }

    /// <summary>
    /// Forwards to RequireUpdateAsync with a fixed argument and returns its task directly.
    /// </summary>
    private Task RequireNextVersionAsync() => RequireUpdateAsync(20261054);

    private void ResetConnectionState()
    {
        // The error is reported before stopping, so the message is set before the disconnect
        // begins.
        ReportError(StringTable.GetString405());
        StopVpnAsync(null);
    }

    private void OnRecoveryTimerTick(object sender, EventArgs e) => RunRecoveryPassAsync();

    /// <summary>
    /// Resets the recovery time to MinValue so the next recovery attempt is already due. It also
    /// increments _networkGeneration, and the health check is made due only while connected. The
    /// update check is then started without awaiting.
    /// </summary>
    private void ForceReconnect()
    {
        RefreshPanther();
        _networkGeneration++;
        _nextRecoveryAt = DateTimeOffset.MinValue;
        if (_vpnConnected)
            _nextHealthAt = DateTimeOffset.MinValue;
        RunRecoveryPassAsync();
    }

    private async void OnRefreshCatalogClicked(object sender, EventArgs e)
    {
        // Regions reload only when neither connected nor connecting and more than 12 seconds have
        // passed since the last load. A click 5 seconds after a load, or during a session,
        // refreshes service status instead.
        if (!_vpnConnected && !_vpnConnecting && DateTimeOffset.UtcNow - _lastCatalogLoad > TimeSpan.FromSeconds(12))
            await LoadRegionsAsync();
        else
            await PingApiAsync();
    }

    /// <summary>
    /// Pairs a node id with its display data for a region page row; as a record it compares by
    /// value, so two entries with the same id and display are equal.
    /// </summary>
    public sealed record RegionPageEntry(long Id, RegionDisplay Display);
}
