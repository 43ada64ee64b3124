/*
 * Manages the main window's non-network behaviour. It adds or removes a logon shortcut through the
 * Windows Script Host COM object and records a one-line startup status file. It also switches the
 * connected-state visuals, which drive a stopwatch-backed elapsed clock and opacity and scale
 * animations. Other methods derive DNS status text, the server flag and the mascot image from
 * shared connection flags, caching frozen bitmaps per key. Opening and closing the region picker
 * animate a clip rectangle, and closing hands the clip to OnRegionPickerHidden when the animation
 * completes.
 */
using System.IO;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using App.Resources;

namespace Dornefen.Windows;

public partial class MainWindow : Window
{
    static void SetAutoStart(bool enabled)
    {
        // Disabling only deletes an existing shortcut, so turning it off when no shortcut exists
        // does nothing and raises no error.
        var shortcutPath = AutoConnectShortcut;
        if (!enabled)
        {
            if (File.Exists(shortcutPath))
                File.Delete(shortcutPath);
            return;
        }

        // The shortcut points at the executable in the app's base directory, so that file must
        // exist before any COM work starts.
        var targetPath = Path.Combine(AppContext.BaseDirectory, "Dornefen.Windows.exe");
        if (!File.Exists(targetPath)) throw new IOException("设置代理程序不存在。");

        // The shortcut's folder may not exist yet, and CreateDirectory does nothing if it already
        // does.
        Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);

        // The shell is late-bound by ProgID and driven through dynamic, so member names on shell
        // and shortcut are checked only at run time.
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("无法访问 Windows 快捷方式服务。");
        dynamic? shell = null;
        dynamic? shortcut = null;
        try
        {
            shell = Activator.CreateInstance(shellType)!;
            shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = targetPath;
            // The logon launch carries this flag so that IsWindowsLogonStartup can tell it apart
            // from a manual start.
            shortcut.Arguments = "--startup";
            shortcut.WorkingDirectory = AppContext.BaseDirectory;
            shortcut.Description = "Dornefen 登录后自动连接";
            shortcut.Save();
        }
        finally
        {
            // The finally block releases both COM objects even when CreateShortcut or Save throws,
            // and the null checks cover a failure before either object was assigned.
            if (shortcut != null && Marshal.IsComObject(shortcut)) Marshal.FinalReleaseComObject(shortcut);
            if (shell != null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
        }
        // Save reporting no error is not taken as success, because only an existing file counts.
        if (!File.Exists(shortcutPath)) throw new IOException("未能创建启动项。");
    }

    /// <summary>
    /// Skip(1) drops the executable path, so "--STARTUP" anywhere among the real arguments matches.
    /// </summary>
    static bool IsWindowsLogonStartup => Environment.GetCommandLineArgs().Skip(1).Any(argument => argument.Equals("--startup", StringComparison.OrdinalIgnoreCase));

    static void WriteStartupStatus(string status)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StartupStatusFile)!);
            // WriteAllText replaces the file, so it only ever holds the latest status, stamped
            // with a round-trip "O" timestamp.
            File.WriteAllText(StartupStatusFile, DateTimeOffset.Now.ToString("O") + "  " + status + Environment.NewLine);
        }
        catch (IOException)
        {
            // Startup status must never block VPN startup.
        }
        catch (UnauthorizedAccessException)
        {
            // Startup status must never block VPN startup.
        }
    }

    /// <summary>
    /// Returns true if any one of the four phrases appears anywhere in details, with case ignored.
    /// </summary>
    static bool MentionsStartupFailure(string details) => details.Contains("VPN授权", StringComparison.OrdinalIgnoreCase) || details.Contains("授权码", StringComparison.OrdinalIgnoreCase) || details.Contains("设备兑换额度", StringComparison.OrdinalIgnoreCase) || details.Contains("已达上限", StringComparison.OrdinalIgnoreCase);

    void EnsureConnectionClock()
    {
        // The flag ensures the Tick handler is attached only once, since repeated subscriptions
        // would each fire on every tick.
        if (_connectionClockInitialized) return;
        _connectionClockInitialized = true;
        _connectionClockTicker.Tick += OnConnectionClockTick;
    }

    void UpdateConnectionElapsed()
    {
        if (!_connectedVisualIsActive) return;
        var elapsed = _verifiedConnectionClock.Elapsed;
        var format = StringTable.CachedString246();
        var separator = StringTable.CachedString247();
        // Hours come from TotalHours cast to long, so they do not wrap at a day: 26 h 5 min 9 s
        // gives hours 26, minutes 5 and seconds 9, each formatted the same way and joined by the
        // separator.
        ConnectionElapsedText.Text = ((long)elapsed.TotalHours).ToString(format) + separator + elapsed.Minutes.ToString(format) + separator + elapsed.Seconds.ToString(format);
    }

    static void FadeTo(UIElement element, double opacity, int milliseconds)
    {
        var fade = new DoubleAnimation
        {
            To = opacity,
            Duration = TimeSpan.FromMilliseconds(milliseconds),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.HoldEnd
        };
        // HoldEnd keeps the target opacity after the animation, and starting a new animation on
        // the same property replaces any running one.
        element.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    void SetConnectedVisual(bool active)
    {
        // Returns quietly while any of these named elements is null, so nothing is touched before
        // the visual tree exists.
        if (ConnectedSurfaceTint == null || ConnectedBackgroundBloom == null || ConnectedLowerWhitePanel == null || ConnectedDurationPanel == null || HomePanther == null) return;
        // Repeated calls with the same state are ignored, so the clock is not restarted and the
        // animations do not replay.
        if (active == _connectedVisualIsActive) return;

        _connectedVisualIsActive = active;
        if (active)
        {
            EnsureConnectionClock();
            _verifiedConnectionClock.Restart();
            UpdateConnectionElapsed();
            _connectionClockTicker.Start();
            // Passing null removes the held animations; without this, the held scale from the last
            // bloom would override the local 0.12 reset.
            ConnectionBloomScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            ConnectionBloomScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            ConnectionBloomScale.ScaleX = 0.12;
            ConnectionBloomScale.ScaleY = 0.12;
            var bloom = new DoubleAnimation
            {
                From = 0.12,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(1350),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd
            };
            ConnectionBloomScale.BeginAnimation(ScaleTransform.ScaleXProperty, bloom);
            ConnectionBloomScale.BeginAnimation(ScaleTransform.ScaleYProperty, bloom);
            FadeTo(ConnectedSurfaceTint, 0.62, 1150);
            FadeTo(ConnectedBackgroundBloom, 0.72, 1350);
            FadeTo(ConnectedLowerWhitePanel, 1, 1000);
            SetPanther(StringTable.CachedString248());
            StatusHeading.Visibility = Visibility.Collapsed;
            ConnectedDurationPanel.Visibility = Visibility.Visible;
            // The held opacity animation is cleared first so that setting Opacity to 0 takes
            // effect and the panel fades in from zero.
            ConnectedDurationPanel.BeginAnimation(UIElement.OpacityProperty, null);
            ConnectedDurationPanel.Opacity = 0;
            FadeTo(ConnectedDurationPanel, 1, 850);
            return;
        }

        // Reset, unlike the Stop in PauseConnectionClock, throws away the elapsed time, so the
        // next connection counts from zero.
        _connectionClockTicker.Stop();
        _verifiedConnectionClock.Reset();
        ConnectionElapsedText.Text = StringTable.CachedString249();
        FadeTo(ConnectedSurfaceTint, 0, 470);
        FadeTo(ConnectedBackgroundBloom, 0, 470);
        FadeTo(ConnectedLowerWhitePanel, 0, 470);
        ConnectedDurationPanel.BeginAnimation(UIElement.OpacityProperty, null);
        ConnectedDurationPanel.Visibility = Visibility.Collapsed;
        StatusHeading.Visibility = Visibility.Visible;
        RefreshPanther();
    }

    void PauseConnectionClock()
    {
        // Stops both the ticker and the stopwatch but keeps the elapsed value.
        _connectionClockTicker.Stop();
        _verifiedConnectionClock.Stop();
    }

    /// <summary>
    /// True only when none of the busy, update or exit flags is set.
    /// </summary>
    bool DnsCanChange => !_dnsChanging && !_vpnConnecting && !_vpnStopping && !_manualConnectPending && !_recoveryBusy && !_updateRequired && !_downloadingUpdate && !_exitRequested;

    void RefreshDnsState()
    {
        if (DnsRuntimeStatus == null || DnsToggleButton == null) return;

        var dnsActive = HasActiveDnsFile();
        DnsToggleButton.IsEnabled = DnsCanChange;
        // The preference field becomes read-only when a DNS file is active or when changes are
        // blocked.
        DnsPreferenceInput.IsReadOnly = dnsActive || !DnsCanChange;
        // The conditions are checked in priority order: a pending change wins, then an inactive
        // DNS file, then a failed probe, then a connected and verified DNS whose value is
        // appended, then connecting, and finally the default text.
        DnsRuntimeStatus.Text = _dnsChanging ? StringTable.CachedString255()
            : !dnsActive ? StringTable.CachedString254()
            : _dnsProbeFailed ? StringTable.CachedString253()
            : _vpnConnected && _verifiedDns != null ? StringTable.CachedString252() + _verifiedDns
            : _vpnConnecting ? StringTable.CachedString251()
            : StringTable.CachedString250();
        // Error colour shows only for a failed probe while DNS is active, and green only for the
        // verified connected case outside a change.
        DnsRuntimeStatus.Foreground = _dnsProbeFailed && dnsActive ? Error
            : _vpnConnected && _verifiedDns != null && dnsActive && !_dnsChanging ? Green
            : Muted;
    }

    void OnRegionSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateServerFlag();
    }

    void UpdateServerFlag()
    {
        if (ServerFlagIcon == null || ServerGlobeIcon == null) return;

        string? code = null;
        // While connected, the flag follows the item matched by IsConnectedNodeItem; it falls back
        // to the selected item only if that gives no code.
        if (_vpnConnected && _connectedNodeId > 0)
            code = RegionSelector.Items.OfType<ComboBoxItem>().FirstOrDefault(IsConnectedNodeItem)?.Uid;
        if (string.IsNullOrWhiteSpace(code) && RegionSelector.SelectedItem is ComboBoxItem selected && selected.Tag is long id && id > 0)
            code = selected.Uid;

        if (!string.IsNullOrWhiteSpace(code))
        {
            // Brushes are cached per code, and a failed load is not cached, so the next call tries
            // again.
            if (!_flagBrushes.TryGetValue(code, out ImageBrush? brush))
            {
                try
                {
                    var uri = new Uri(StringTable.CachedString256() + code + StringTable.CachedString257(), UriKind.Absolute);
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad reads the image during EndInit, and Freeze makes the bitmap and brush
                    // immutable so they can be shared from the cache.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.UriSource = uri;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    brush = new ImageBrush(bitmap) { Stretch = Stretch.UniformToFill };
                    brush.Freeze();
                    _flagBrushes[code] = brush;
                }
                catch (Exception exception) when (exception is IOException or UriFormatException or InvalidOperationException or NotSupportedException)
                {
                    brush = null;
                }
            }
            if (brush != null)
            {
                ServerFlagIcon.Fill = brush;
                ServerFlagIcon.Visibility = Visibility.Visible;
                ServerGlobeIcon.Visibility = Visibility.Collapsed;
                return;
            }
        }

        // Without a usable code or image, the globe icon shows in place of the flag.
        ServerFlagIcon.Fill = null;
        ServerFlagIcon.Visibility = Visibility.Collapsed;
        ServerGlobeIcon.Visibility = Visibility.Visible;
    }

    static RegionDisplay DisplayForRegion(string value, string code)
    {
        // With a limit of 2, "Tokyo, Japan" gives city "Tokyo" and country "Japan", while "A, B,
        // C" gives "A" and "B, C"; a value without a comma takes its country from
        // RegionCountryNames, or "" if the code is not there.
        var parts = value.Split(',', 2, StringSplitOptions.TrimEntries);
        var city = parts[0];
        var country = parts.Length > 1 ? parts[1] : RegionCountryNames.GetValueOrDefault(code, "");
        BitmapImage? bitmap = null;
        // Only codes of exactly two ASCII letters are used to build a flag URI; any other code
        // leaves the bitmap null.
        if (code.Length == 2 && code.All(char.IsAsciiLetter))
        {
            try
            {
                bitmap = new BitmapImage(new Uri(StringTable.CachedString256() + code + StringTable.CachedString257()));
                bitmap.Freeze();
            }
            catch (Exception exception) when (exception is IOException or UriFormatException or InvalidOperationException or NotSupportedException)
            {
                bitmap = null;
            }
        }
        return new(city, country, bitmap);
    }

    void RefreshPanther()
    {
        var network = NetworkInterface.GetIsNetworkAvailable();
        // When no network is available that state always wins, even if the connected flag is still
        // set.
        SetPanther(!network ? StringTable.CachedString260() : _vpnConnected ? StringTable.CachedString248() : _vpnConnecting ? StringTable.CachedString259() : StringTable.CachedString258());
    }

    void SetPanther(string state)
    {
        // Setting the state that is already shown does nothing.
        if (HomePanther == null || _pantherState == state) return;
        if (!_panthers.TryGetValue(state, out var bitmap))
        {
            bitmap = new BitmapImage(new(StringTable.CachedString261() + state + StringTable.CachedString257()));
            bitmap.Freeze();
            _panthers[state] = bitmap;
        }
        HomePanther.Source = bitmap;
        _pantherState = state;
    }

    void RebuildRegionPage()
    {
        if (RegionPageItems == null || RegionSelector == null) return;
        // Only items whose Tag is a long above zero become entries, so items with any other Tag
        // are left out of the page.
        RegionPageItems.ItemsSource = RegionSelector.Items.OfType<ComboBoxItem>()
            .Where(item => item.Tag is long id && id > 0)
            .Select(item => new RegionPageEntry((long)item.Tag!, DisplayForRegion(item.Content?.ToString() ?? "", item.Uid))).ToArray();
    }

    void OpenRegionPage(object sender, RoutedEventArgs e)
    {
        if (!RegionSelector.IsEnabled || HomeView.Visibility != Visibility.Visible) return;

        var regionTop = RegionCardBorder.TranslatePoint(new(0, 0), MainContentRoot).Y;
        // The picker spans from the region card's top to the bottom of the content root plus 13:
        // with a root height of 600 and a card top of 420, it is 193.
        var targetHeight = MainContentRoot.ActualHeight - regionTop + 13;
        // A height of 50 or less leaves too little room, so the picker is not opened.
        if (targetHeight <= 50) return;

        RebuildRegionPage();
        RegionPickerView.Height = targetHeight;
        // Hidden rather than Collapsed keeps these controls' layout space, so the card position
        // measured above stays valid.
        HomeLowerControls.Visibility = Visibility.Hidden;
        TabNavigation.Visibility = Visibility.Hidden;
        RegionPickerView.Visibility = Visibility.Visible;
        RegionPickerView.Opacity = 1;
        var width = MainContentRoot.ActualWidth + 38;
        var revealClip = new RectangleGeometry(new(0, 0, width, targetHeight));
        RegionPickerView.Clip = revealClip;
        // The clip grows from at most 57 high to the full height in 260 ms, revealing the picker
        // from the top down.
        revealClip.BeginAnimation(RectangleGeometry.RectProperty,
            new RectAnimation(new(0, 0, width, Math.Min(57, targetHeight)), new(0, 0, width, targetHeight),
                new Duration(TimeSpan.FromMilliseconds(260)))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    void CloseRegionPage(object sender, RoutedEventArgs e)
    {
        ClosePicker();
    }

    void ClosePicker()
    {
        // Hit testing is turned off to mark a close in progress, so a second close request during
        // the animation is ignored.
        if (RegionPickerView.Visibility != Visibility.Visible || !RegionPickerView.IsHitTestVisible) return;

        RegionPickerView.IsHitTestVisible = false;
        var width = MainContentRoot.ActualWidth + 38;
        var height = RegionPickerView.Height;
        // A fresh geometry is set and read back, so the completion callback receives the exact
        // clip instance that was animated.
        RegionPickerView.Clip = new RectangleGeometry(new(0, 0, width, height));
        var hideClip = (RectangleGeometry)RegionPickerView.Clip;
        var hideAnimation = new RectAnimation(new(0, 0, width, height), new(0, 0, width, Math.Min(57, height)),
                new Duration(TimeSpan.FromMilliseconds(220))) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
        hideAnimation.Completed += (_, _) => OnRegionPickerHidden(hideClip);
        hideClip.BeginAnimation(RectangleGeometry.RectProperty, hideAnimation);
    }
}
