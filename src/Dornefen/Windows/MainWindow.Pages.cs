/*
 * Drives page navigation and the settings surfaces of the main window: region choice, the
 * activation entry page, the subscription and device list, the DNS preference, and the service
 * indicator. ShowPage is the single switch that resizes and recentres the window, shows exactly
 * one view and styles the tab bar. Several handlers share the fields _changingRegionFromSettings,
 * _firstRunActivation and _pageBeforeActivation, which are set before ShowPage and decide where
 * the back and save actions return. The region choice and the DNS values are kept in files: the
 * region is read back and checked against two accepted values, and the active DNS file takes
 * precedence over the stored preference.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App.Pipes;
using App.Resources;

namespace Dornefen.Windows
{
    public partial class MainWindow
    {
        private void OpenRegionSettings(object sender, RoutedEventArgs e)
        {
            // Region changes are refused while the tunnel is connected, connecting or stopping, or
            // is still wanted (_vpnDesired), since any of these could still be using the current
            // region.
            if (_vpnConnected || _vpnConnecting || _vpnStopping || _vpnDesired)
            {
                MessageBox.Show(this, StringTable.CachedString321(), StringTable.CachedString22(), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Set before the page switch so that SaveRegionPreference returns to Settings instead
            // of Home.
            _changingRegionFromSettings = true;
            // Each option is checked only if the file holds its exact value; if nothing valid is
            // saved, both stay unchecked.
            InternationalRegionOption.IsChecked = ReadSavedRegion() == StringTable.CachedString315();
            RussiaRegionOption.IsChecked = ReadSavedRegion() == StringTable.CachedString68();
            RegionSetupFeedback.Text = StringTable.CachedString1();
            RegionSettingsBackButton.Visibility = Visibility.Visible;
            ShowPage(ActivationStep.RegionSetup);
        }

        private void CancelRegionSettings(object sender, RoutedEventArgs e)
        {
            _changingRegionFromSettings = false;
            RegionSettingsBackButton.Visibility = Visibility.Collapsed;
            ShowPage(ActivationStep.Settings);
        }

        /// <summary>
        /// UpdatePolicyStatus runs on both the success and the failure path, so the displayed state
        /// is re-read even when SetAutoStart throws.
        /// </summary>
        private void OnAutoStartToggleClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                SetAutoStart(!IsAutoConnectEnabled());
                UpdatePolicyStatus();
            }
            catch (Exception)
            {
                UpdatePolicyStatus();
                MessageBox.Show(this, StringTable.CachedString322(), StringTable.CachedString22(), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void StartActivation(object sender, RoutedEventArgs e)
        {
            // Unlike region changes, _vpnDesired alone does not block activation; only an active,
            // starting or stopping connection does.
            if (_vpnConnected || _vpnConnecting || _vpnStopping)
            {
                MessageBox.Show(this, StringTable.CachedString323(), StringTable.CachedString22(), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Remembers whether the user came from Settings or Home so that GoBackFromActivation
            // can return there; any other visible page counts as Home.
            _pageBeforeActivation = SettingsView.Visibility == Visibility.Visible ? ActivationStep.Settings : ActivationStep.Home;
            // Cleared before ShowPage because ShowPage reads this flag to decide whether the back
            // button is shown.
            _firstRunActivation = false;
            ActivationFeedback.Text = StringTable.CachedString1();
            ActivationCodeBox.Clear();
            ShowPage(ActivationStep.Activation);
            MoveCaretToEnd();
        }

        private void GoBackFromActivation(object sender, RoutedEventArgs e)
        {
            // During first-run activation there is no earlier page to return to, so back does
            // nothing.
            if (_firstRunActivation)
                return;
            ShowPage(_pageBeforeActivation);
        }

        private void ShowPage(ActivationStep page)
        {
            // Activation gets the work-area width minus 70, clamped to 320..1010; for example a
            // 1366-wide work area gives 1296, capped to 1010, and a 900-wide one gives 830; every
            // other page is 320 wide.
            double width = page == ActivationStep.Activation
                ? Math.Min(1010, Math.Max(320, SystemParameters.WorkArea.Width - 70))
                : 320;
            // Height is the work-area height minus 70, clamped to 460..540 for Disclosure and
            // 460..565 for Activation; for example 1040 gives 970, capped to 540 for Disclosure,
            // while 500 gives 430, raised to 460; other pages are 460 high.
            double height = page == ActivationStep.Disclosure
                ? Math.Min(540, Math.Max(460, SystemParameters.WorkArea.Height - 70))
                : page == ActivationStep.Activation
                    ? Math.Min(565, Math.Max(460, SystemParameters.WorkArea.Height - 70))
                    : 460;

            // The 0.5 tolerance skips resizing when the size already matches, which also keeps the
            // window from moving on repeated calls to the same page.
            if (Math.Abs(Width - width) > 0.5 || Math.Abs(Height - height) > 0.5)
            {
                // The old centre is captured before resizing so that the window grows or shrinks
                // about its centre; for example with Left 340 and Width 320 the centre is 500, and
                // a new width of 1010 sets Left to -5.
                double centerX = Left + Width / 2;
                double centerY = Top + Height / 2;
                Width = width;
                Height = height;
                Left = centerX - Width / 2;
                Top = centerY - Height / 2;
            }

            BrandHeader.Visibility = page is ActivationStep.Home or ActivationStep.Settings or ActivationStep.Activation or ActivationStep.Disclosure
                ? Visibility.Visible
                : Visibility.Collapsed;
            SplashView.Visibility = page == ActivationStep.Splash ? Visibility.Visible : Visibility.Collapsed;
            HomeView.Visibility = page == ActivationStep.Home ? Visibility.Visible : Visibility.Collapsed;
            // The region picker is hidden on every page switch, and RebuildRegionPage elsewhere
            // only runs while it is visible.
            RegionPickerView.Visibility = Visibility.Collapsed;
            HomeLowerControls.Visibility = Visibility.Visible;
            SettingsView.Visibility = page == ActivationStep.Settings ? Visibility.Visible : Visibility.Collapsed;
            // The policy status is refreshed each time Settings is shown, so the page never shows
            // a value left over from an earlier visit.
            if (page == ActivationStep.Settings)
                UpdatePolicyStatus();
            ActivationView.Visibility = page == ActivationStep.Activation ? Visibility.Visible : Visibility.Collapsed;
            ActivationCommitView.Visibility = page == ActivationStep.Commit ? Visibility.Visible : Visibility.Collapsed;
            ActivationDisclosureView.Visibility = page == ActivationStep.Disclosure ? Visibility.Visible : Visibility.Collapsed;
            RegionSetupView.Visibility = page == ActivationStep.RegionSetup ? Visibility.Visible : Visibility.Collapsed;
            TabNavigation.Visibility = page is ActivationStep.Home or ActivationStep.Settings ? Visibility.Visible : Visibility.Collapsed;
            ActivationBackButton.Visibility = _firstRunActivation ? Visibility.Collapsed : Visibility.Visible;

            HomeTabButton.Background = page == ActivationStep.Home ? Selected : Brushes.Transparent;
            AdvancedTabButton.Background = page == ActivationStep.Settings ? Selected : Brushes.Transparent;
            HomeTabLabel.Foreground = page == ActivationStep.Home ? Ink : Muted;
            AdvancedTabLabel.Foreground = page == ActivationStep.Settings ? Ink : Muted;
            HomeTabLabel.FontWeight = page == ActivationStep.Home ? FontWeights.SemiBold : FontWeights.Medium;
            AdvancedTabLabel.FontWeight = page == ActivationStep.Settings ? FontWeights.SemiBold : FontWeights.Medium;
        }

        /// <summary>
        /// Returns null when the file is missing, unreadable or holds anything other than the two
        /// accepted region values; other exception types propagate.
        /// </summary>
        private static string? ReadSavedRegion()
        {
            try
            {
                if (!File.Exists(RegionPreferenceFile))
                    return null;
                string region = File.ReadAllText(RegionPreferenceFile).Trim();
                return region == StringTable.CachedString315() || region == StringTable.CachedString68() ? region : null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        private void SelectInternationalRegion(object sender, MouseButtonEventArgs e)
        {
            InternationalRegionOption.IsChecked = true;
        }

        private void SelectRussiaRegion(object sender, MouseButtonEventArgs e)
        {
            RussiaRegionOption.IsChecked = true;
        }

        private void RefreshRegionSetupState(object sender, RoutedEventArgs e)
        {
            // Returns early while any of these named controls is still null, so the method can run
            // before all of them exist.
            if (RegionContinueButton == null || OnboardingInternationalCard == null || OnboardingRussiaCard == null || InternationalRegionOption == null || RussiaRegionOption == null)
                return;
            bool international = InternationalRegionOption.IsChecked == true;
            bool russia = RussiaRegionOption.IsChecked == true;
            // The Continue button is enabled once either option is checked; if both report
            // checked, the International label and highlight take precedence.
            RegionContinueButton.IsEnabled = international | russia;
            RegionContinueButton.Content = international ? StringTable.CachedString325() : russia ? StringTable.CachedString324() : StringTable.CachedString218();
            OnboardingInternationalCard.Background = international ? new SolidColorBrush(Color.FromRgb(240, 247, 246)) : Brushes.White;
            OnboardingRussiaCard.Background = russia ? new SolidColorBrush(Color.FromRgb(240, 247, 246)) : Brushes.White;
            OnboardingInternationalCard.BorderBrush = international ? Green : Selected;
            OnboardingRussiaCard.BorderBrush = russia ? Green : Selected;
        }

        private void SaveRegionPreference(object sender, RoutedEventArgs e)
        {
            // Nothing is written unless an option is checked.
            string? region = InternationalRegionOption.IsChecked == true
                ? StringTable.CachedString315()
                : RussiaRegionOption.IsChecked == true ? StringTable.CachedString68() : null;
            if (region == null)
                return;
            try
            {
                // The directory is created first because WriteAllText does not create missing
                // folders.
                Directory.CreateDirectory(Path.GetDirectoryName(RegionPreferenceFile)!);
                File.WriteAllText(RegionPreferenceFile, region);
                RegionSetupFeedback.Text = StringTable.CachedString1();
                // The flag is read before it is cleared so that the return page still reflects how
                // the region page was opened.
                bool fromSettings = _changingRegionFromSettings;
                _changingRegionFromSettings = false;
                RegionSettingsBackButton.Visibility = Visibility.Collapsed;
                ShowPage(fromSettings ? ActivationStep.Settings : ActivationStep.Home);
            }
            catch (IOException)
            {
                RegionSetupFeedback.Text = StringTable.CachedString326();
                RegionSetupFeedback.Foreground = Error;
            }
            catch (UnauthorizedAccessException)
            {
                RegionSetupFeedback.Text = StringTable.CachedString327();
                RegionSetupFeedback.Foreground = Error;
            }
        }

        private void OnActivationCodeChanged(object sender, RoutedEventArgs e)
        {
            RefreshActivationCells();
        }

        private void HandleActivationKey(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;
            e.Handled = true;
            // _activationPending keeps repeated Enter presses from starting a second submission
            // while one is in progress; the task is started without awaiting it.
            if (!_activationPending)
                _ = SubmitActivationAsync();
        }

        private void OnPasteActivationCodeClicked(object sender, RoutedEventArgs e)
        {
            PasteActivationCode();
        }

        private Task SubmitActivationAsync()
        {
            return RunCommitAsync();
        }

        private void UpdateSubscriptionView()
        {
            PlanStatus? profile = _profile;
            // A profile counts only when it exists and reports IsValid; otherwise the fallback
            // texts are shown and the device list is cleared.
            bool valid = profile != null && profile.IsValid;
            SubscriptionName.Text = valid ? _profile.Plan : StringTable.CachedString328();
            // The expiry line joins the local-time expiry date and the device limit between fixed
            // strings; if Expires is null, the date part is simply empty.
            SubscriptionExpiry.Text = valid
                ? StringTable.CachedString330()
                  + _profile.Expires?.ToLocalTime().ToString(StringTable.CachedString331())
                  + StringTable.CachedString332()
                  + _profile.Limit
                  + StringTable.CachedString333()
                : StringTable.CachedString329();
            UpdateDeviceInventory(valid ? _profile : null);
            // Refresh stays disabled while a device refresh is running, so requests cannot
            // overlap.
            RefreshDeviceInfoButton.IsEnabled = valid && !_refreshingDevices;
            RefreshView();
            // Regions are loaded only for a valid profile with no active server and only when no
            // load is already running.
            if (valid && !HasActiveServer && !_loadingRegions)
                _ = LoadRegionsAsync();
        }

        private static bool HasActiveDnsFile()
        {
            return File.Exists(DnsActiveFile);
        }

        private static bool ParseDnsResponse(string text, out string server)
        {
            return TunnelControl.EndpointValidator.TryParseEndpoint(text, out server, out _, out _, out _);
        }

        /// <summary>
        /// Returns null when no active DNS file exists, but throws ClientException when the file
        /// exists and cannot be parsed; only the server is kept from the parse result.
        /// </summary>
        private static string? ReadActiveDnsServer()
        {
            if (!HasActiveDnsFile())
                return null;
            if (!ParseDnsResponse(File.ReadAllText(DnsActiveFile), out string server))
                throw new ClientException(StringTable.CachedString334());
            return server;
        }

        private void UpdateDnsView()
        {
            bool active = HasActiveDnsFile();
            DnsDetails.Visibility = Visibility.Visible;
            DnsToggleButton.Visibility = Visibility.Visible;
            // The button caption follows whether the active DNS file exists.
            DnsToggleButton.Content = active ? StringTable.CachedString320() : StringTable.CachedString319();
            RefreshDnsState();
        }

        private void LoadDnsPreference()
        {
            try
            {
                // Precedence is the active DNS file, then the saved preference file, then a
                // default string; read failures are reported through the DNS feedback line instead
                // of being thrown.
                DnsPreferenceInput.Text = HasActiveDnsFile()
                    ? File.ReadAllText(DnsActiveFile).Trim()
                    : File.Exists(DnsPreferenceFile) ? File.ReadAllText(DnsPreferenceFile).Trim() : StringTable.CachedString7();
                UpdateDnsView();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ShowDnsFeedback(StringTable.CachedString335(), Error);
            }
        }

        private void ShowDnsFeedback(string text, Brush brush)
        {
            DnsSaveFeedback.Text = text;
            DnsSaveFeedback.Foreground = brush;
            DnsSaveFeedback.Visibility = Visibility.Visible;
        }

        private void UpdateDeviceInventory(PlanStatus? status)
        {
            DevicePlanText.Text = status?.Plan ?? StringTable.CachedString336();
            DeviceGroup? inventory = status?.Inventory;
            // Three cases: with an inventory the text shows used count and limit; with a status
            // but no inventory it shows only the limit; with no status it shows a fixed text.
            DeviceLimitText.Text = inventory == null
                ? status != null ? $"{StringTable.CachedString337()}{status.Limit}" : StringTable.CachedString296()
                : $"{inventory.Used}{StringTable.CachedString338()}{status!.Limit}";
            DeviceInventoryList.Children.Clear();
            DeviceInventoryFeedback.Text = status?.Inventory == null
                ? StringTable.CachedString340()
                : status.Inventory.Devices.Count == 0 ? StringTable.CachedString339() : StringTable.CachedString1();
            // The feedback line is hidden whenever it has no text, which is the case when the
            // inventory has at least one device.
            DeviceInventoryFeedback.Visibility = string.IsNullOrEmpty(DeviceInventoryFeedback.Text) ? Visibility.Collapsed : Visibility.Visible;

            DeviceGroup? group = status?.Inventory;
            if (group == null)
                return;

            // OrderByDescending on a bool puts active devices first; the sort is stable, so
            // devices within each group keep their original order.
            foreach (DeviceStatus device in group.Devices.OrderByDescending(device => device.Active))
            {
                StackPanel panel = new StackPanel();
                panel.Children.Add(new TextBlock
                {
                    Text = StringTable.CachedString341(),
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Ink,
                    TextWrapping = TextWrapping.Wrap
                });
                string state = device.Active ? StringTable.CachedString343() : StringTable.CachedString342();
                panel.Children.Add(new TextBlock
                {
                    Text = state,
                    FontSize = 11,
                    Foreground = device.Active ? Green : Muted,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 3, 0, 0)
                });
                DeviceInventoryList.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(244, 246, 248)),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(11, 10, 11, 10),
                    Margin = new Thickness(0, 0, 0, 7),
                    Child = panel
                });
            }
        }

        private void SetServiceStatus(bool running)
        {
            ServiceStatusDot.Fill = running ? Green : Muted;
            ServiceStatusText.Text = running ? StringTable.CachedString345() : StringTable.CachedString344();
        }

        /// <summary>
        /// Returns the trimmed string value, or the same fallback string when the property is
        /// missing, is not a string, or is null.
        /// </summary>
        private static string GetJsonString(JsonElement element, string name)
        {
            if (!element.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.String)
                return StringTable.CachedString1();
            return value.GetString()?.Trim() ?? StringTable.CachedString1();
        }

        private void ShowRegionPlaceholder(string text)
        {
            // The selector is reduced to one disabled, preselected entry, so the placeholder
            // cannot be chosen as a region.
            RegionSelector.Items.Clear();
            RegionSelector.Items.Add(new ComboBoxItem { Content = text });
            RegionSelector.SelectedIndex = 0;
            RegionSelector.IsEnabled = false;
            RefreshView();
            // The region page is rebuilt only while it is visible, because ShowPage hides it on
            // every page switch.
            if (RegionPickerView.Visibility == Visibility.Visible)
                RebuildRegionPage();
        }

        private void OnSupportClicked(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(this, StringTable.CachedString346(), StringTable.CachedString347(), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void OpenExternalLink(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute makes the shell open the target with its default handler; launch
                // failures are caught, and the click has no further effect.
                Process.Start(new ProcessStartInfo(StringTable.CachedString348()) { UseShellExecute = true });
            }
            catch (Exception)
            {
            }
        }
    }
}
