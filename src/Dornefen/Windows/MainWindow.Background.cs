/*
 * Runs the window's background jobs and the tray menu helpers. Small nested classes hold captured
 * state for combo-item filters, activation-cell handlers and tray menu items, and call back into
 * the window. Tray clicks are passed to the window's dispatcher, and each action checks again
 * whether it is still allowed before it runs. RefreshDnsAsync stops the tunnel and may restart it.
 * CheckForUpdatesAsync runs a release check that _updatePolicy limits to one at a time through
 * TryBeginStart and CompleteStart. All of these read the shared flags _exitRequested,
 * _downloadingUpdate and _updateRequired.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using App.Pipes;
using App.Resources;
using App.Tunnel;
using Forms = System.Windows.Forms;

namespace Dornefen.Windows
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Holds stateless predicates and projections that are reached through SharedInstance, so
		/// they can be passed as method groups without capturing anything.
		/// </summary>
		private sealed class DelegateCache
		{
			public static readonly DelegateCache SharedInstance = new DelegateCache();

			internal bool MatchesCultureName(string name) =>
				string.Equals(name, StringTable.CachedString234(), StringComparison.OrdinalIgnoreCase);

			internal bool IsAsciiLetter(char c) => c >= 'a' && c <= 'z';

			/// <summary>
			/// An item passes only if its tag is a long greater than zero, the item is enabled and
			/// its DataContext is a RegionDisplay. An item tagged 0 or -1 is rejected.
			/// </summary>
			internal bool IsSelectableRegionItem(ComboBoxItem item) =>
				item.Tag is long tag && tag > 0 && item.IsEnabled && item.DataContext is RegionDisplay;

			/// <summary>
			/// Casts Tag and DataContext directly, so it throws for items that fail
			/// IsSelectableRegionItem's type checks.
			/// </summary>
			internal RegionPageEntry ToRegionPageEntry(ComboBoxItem item) =>
				new RegionPageEntry((long)item.Tag, (RegionDisplay)item.DataContext);

			internal bool IsEnabledTaggedItem(ComboBoxItem item) => item.IsEnabled && item.Tag is long;

			internal bool HasText(string text) => !string.IsNullOrWhiteSpace(text);

			/// <summary>
			/// An interface counts only when it is Up and the joined text of name, separator and
			/// description contains one of three strings, ignoring case.
			/// </summary>
			internal bool IsOperationalInterface(NetworkInterface networkInterface) =>
				networkInterface.OperationalStatus == OperationalStatus.Up
				&& new[] { StringTable.GetString614(), StringTable.GetString615(), StringTable.CachedString295() }
					.Any(name => (networkInterface.Name + StringTable.GetString393() + networkInterface.Description)
						.Contains(name, StringComparison.OrdinalIgnoreCase));

			/// <summary>
			/// Swallows every exception. Completion and failure each produce one report, and a
			/// failure report adds only the exception's type name.
			/// </summary>
			internal async Task StartProbeAsync()
			{
				try
				{
					await SocksTunnelClient.VerifyAsync(CancellationToken.None);
					ReportError(StringTable.StringAt914());
				}
				catch (Exception ex)
				{
					ReportError(StringTable.StringAt915() + ex.GetType().Name);
				}
			}

			internal bool HasLongTag(ComboBoxItem item) => item.Tag is long;

			internal bool IsActiveProfile(DeviceStatus status) => status.Active;

			internal bool IsItemEnabled(ComboBoxItem item) => item.IsEnabled;
		}

		/// <summary>
		/// Per-cell closure; ActivationCodeIndex is the zero-based position of the cell whose
		/// handlers it carries.
		/// </summary>
		private sealed class ActivationBoxHandlers
		{
			public int ActivationCodeIndex;
			public TextBox ActivationBox;
			public MainWindow Owner;

			internal void OnActivationBoxFocused(object sender, KeyboardFocusChangedEventArgs e)
			{
				// Makes this cell current before the redraw so the highlight follows focus.
				// SelectAll then makes typing replace the cell's character.
				Owner._activationCellIndex = ActivationCodeIndex;
				Owner.RefreshActivationCells();
				ActivationBox.SelectAll();
			}

			internal void OnActivationBoxMouseDown(object sender, MouseButtonEventArgs e)
			{
				// Marking the event handled stops default caret placement. Focus goes to the
				// clicked index capped at the entered length. With 2 characters entered, a click
				// on cell 5 focuses cell 2, the first unfilled cell.
				e.Handled = true;
				Owner._activationSelectAll = false;
				Owner.FocusActivationCell(Math.Min(ActivationCodeIndex, Owner.ActivationCodeBox.Password.Length));
			}
		}

		private sealed class SelectionClosure
		{
			public long TargetTag;

			internal bool MatchesTargetTag(ComboBoxItem item) =>
				item.IsEnabled && item.Tag is long tag && tag == TargetTag;
		}

		private sealed class RegionPickerClosure
		{
			public MainWindow Owner;
			public RectangleGeometry ClipGeometry;

			internal void OnPickerLayoutUpdated(object sender, EventArgs e)
			{
				// Switches pages only if the clip is still the geometry captured for this
				// transition and the picker is visible. Hit testing is restored in every case.
				if (Owner.RegionPickerView.Clip == ClipGeometry && Owner.RegionPickerView.Visibility == Visibility.Visible)
					Owner.ShowPage(ActivationStep.RegionPicker);
				Owner.RegionPickerView.IsHitTestVisible = true;
			}
		}

		private sealed class TagEnabledMatcher
		{
			public long Tag;

			internal bool IsEnabledWithTag(ComboBoxItem item) =>
				item.Tag is long tag && tag == Tag && item.IsEnabled;
		}

		private sealed class TrayMenuBuilder
		{
			public MainWindow Window;
			public Forms.ContextMenuStrip MenuStrip;

			/// <summary>
			/// Enabled is computed once, when the item is built: the allowed result if given,
			/// otherwise not exiting. A click is posted to the dispatcher and checks exit and
			/// allowed again, because state may change while the menu stays open.
			/// </summary>
			internal Forms.ToolStripMenuItem AddMenuItem(string label, Action action, Func<bool>? allowed = null, bool check = false)
			{
				Forms.ToolStripMenuItem item = new Forms.ToolStripMenuItem(label)
				{
					Enabled = allowed?.Invoke() ?? !Window._exitRequested,
					Checked = check,
				};
				item.Click += (_, _) => Window.Dispatcher.BeginInvoke(new Action(() =>
				{
					if (!Window._exitRequested && (allowed?.Invoke() ?? true))
						action();
				}));
				MenuStrip.Items.Add(item);
				return item;
			}

			internal void AddSeparator() => MenuStrip.Items.Add(new Forms.ToolStripSeparator());

			internal void AddDisabledLabel(string label) => MenuStrip.Items.Add(new Forms.ToolStripMenuItem(label) { Enabled = false });

			internal void ShowTrayPanel(FrameworkElement? section = null)
			{
				// OnTrayOpen runs first, and nothing happens unless the window is then TrayReady.
				Window.OnTrayOpen();
				if (!Window.TrayReady)
					return;
				Window.ShowPage(ActivationStep.DeviceDetails);
				// Posted at Loaded priority so the page switch has been laid out before scrolling.
				// A null section scrolls to the top, otherwise that section is brought into view.
				Window.Dispatcher.BeginInvoke(new Action(() =>
				{
					if (Window.TrayReady && Window.SettingsView.Visibility == Visibility.Visible)
					{
						if (section == null)
							Window.SettingsView.ScrollToTop();
						else
							section.BringIntoView();
					}
				}), DispatcherPriority.Loaded);
			}

			internal void RefreshUpdateState()
			{
				Window.ShowWindow();
				// With the tray update lock on and a release already offered, the region catalog
				// is loaded instead. Otherwise a manual, non-silent release check starts. Neither
				// task is awaited.
				if (Window.TrayUpdateLocked && Window._offeredRelease != null)
				{
					Window.LoadRegionsAsync();
					return;
				}
				Window.CheckForUpdatesAsync(true, false);
			}

			internal bool CanCheckForUpdates() => !Window._downloadingUpdate;

			internal bool CanRetryUpdate() => !Window._downloadingUpdate;

			internal void OpenSettings() => Window.RunStartupAsync();

			internal bool CanConnectTray() => Window.TrayCanConnect;

			internal void ReloadProfile() => Window.LoadRegionsAsync();

			/// <summary>
			/// Region changes also need the regions to have finished loading and a valid profile.
			/// </summary>
			internal bool CanChangeRegionNow() =>
				Window.TrayCanChangeRegion && !Window._loadingRegions && Window._profile is { IsValid: true };

			internal void ShowSubscription() => ShowTrayPanel(Window.SubscriptionName);

			internal bool IsTrayReady() => Window.TrayReady;

			internal void ShowDevices()
			{
				ShowTrayPanel(Window.DevicesDetails);
				if (!Window.TrayReady)
					return;
				// When the devices section is not visible after the panel opens,
				// OnUpdateInstallClick runs instead of a device refresh.
				if (Window.DevicesDetails.Visibility != Visibility.Visible)
				{
					Window.OnDevicesToggleClicked(Window, new RoutedEventArgs());
					return;
				}
				Window.RefreshDevicesAsync();
			}

			internal bool IsProfileValid() => Window.TrayReady && Window._profile is { IsValid: true };

			internal void ActivateWindow()
			{
				Window.OnTrayOpen();
				if (Window.TrayCanActivate)
					Window.StartActivation(Window, new RoutedEventArgs());
			}

			internal bool CanActivate() => Window.TrayCanActivate;

			internal void ShowSubscriptionAndRefresh()
			{
				ShowTrayPanel(Window.SubscriptionName);
				if (Window.TrayReady)
					Window.RefreshDevicesAsync();
			}

			internal bool CanRefreshDevices() =>
				Window.TrayReady && Window._profile is { IsValid: true } && !Window._refreshingDevices;

			internal void ChangeRegion()
			{
				Window.OnTrayOpen();
				if (Window.TrayCanChangeRegion)
					Window.OpenRegionSettings(Window, new RoutedEventArgs());
			}

			internal bool CanChangeRegion() => Window.TrayCanChangeRegion;

			internal void ToggleAutoStart() => Window.OnAutoStartToggleClicked(Window, new RoutedEventArgs());

			internal bool IsReadyState() => Window.TrayReady;

			internal void ShowDefaultPanel() => ShowTrayPanel(null);

			internal bool IsTrayReadyNow() => Window.TrayReady;

			internal bool CanCheckUpdatesNow() => !Window._downloadingUpdate;

			internal void ApplyPendingRelease()
			{
				Window.ShowWindow();
				Window.OnSupportClicked(Window, new RoutedEventArgs());
			}

			internal bool HasTrayReady() => Window.TrayReady;

			internal void RaiseRelease() => Window.OpenExternalLink(Window, new RoutedEventArgs());

			internal bool IsTrayReadyCheck() => Window.TrayReady;

			internal void ShowRegionHelp() => Window.OpenDisclosureLink(Window, new RoutedEventArgs());

			internal bool IsTrayReadyOk() => Window.TrayReady;

			internal void ShowErrorMessage()
			{
				Window.ShowWindow();
				MessageBox.Show(Window, StringTable.GetString616(), StringTable.CachedString292(), MessageBoxButton.OK, MessageBoxImage.Information);
			}

			internal bool IsTrayReadyAlt() => Window.TrayReady;

			internal bool CanRestartUpdate() => !Window._downloadingUpdate;
		}

		/// <summary>
		/// One per region menu entry. Tag is the region id passed on when the entry is clicked.
		/// </summary>
		private sealed class RegionButtonAction
		{
			public long Tag;
			public TrayMenuBuilder Owner;

			internal void OnRegionButtonClicked(object sender, EventArgs e) =>
				Owner.Window.Dispatcher.BeginInvoke(new Action(ClickRegionButton));

			internal void ClickRegionButton()
			{
				// Checked at dispatch time, since the window state may have changed after the
				// click was queued. The tag is wrapped in a new Button used as the sender.
				if (!Owner.Window.TrayCanChangeRegion || !Owner.Window.RegionSelector.IsEnabled)
					return;
				Owner.Window.OnRegionSelected(new Button { Tag = Tag }, new RoutedEventArgs());
			}
		}

		private async Task RefreshDnsAsync()
		{
			// Earlier verification results are cleared even when no reconnect follows.
			_verifiedDns = null;
			_dnsProbeFailed = false;
			if (!_vpnConnected)
			{
				RefreshDnsState();
				return;
			}

			// Both flags stay set for the whole stop/restart and are always cleared in the finally
			// block, so the view never stays in a changing state after a failure.
			_dnsChanging = true;
			_manualConnectPending = true;
			RefreshDnsState();
			try
			{
				await StopVpnAsync(null);
				// A restart happens only if the tunnel is still wanted and no exit or update
				// blocks it. This is checked after the stop because those flags can change while
				// it runs.
				if (_vpnDesired && !_exitRequested && !_updateRequired && !_downloadingUpdate)
				{
					await CheckForUpdatesAsync(false, true);
					// Pending is read again on each pass, so a check started while waiting is also
					// waited for.
					while (!_updatePolicy.Pending.IsCompleted)
						await _updatePolicy.Pending;
					if (_vpnDesired && _updatePolicy.CanStart && !_exitRequested && !_updateRequired && !_downloadingUpdate)
					{
						_vpnStartTask = StartVpnAsync(true);
						await _vpnStartTask;
					}
				}
			}
			catch (Exception ex)
			{
				// After a failure the probe counts as failed only if a DNS file is active.
				ReportError(StringTable.GetString617() + ex.GetType().Name);
				_dnsProbeFailed = HasActiveDnsFile();
			}
			finally
			{
				_manualConnectPending = false;
				_dnsChanging = false;
				RefreshView();
				RefreshDnsState();
			}
		}

		/// <summary>
		/// Policy refusal, a required update and exit all surface as OperationCanceledException, so
		/// callers handle them the same way as cancellation.
		/// </summary>
		private async Task WaitForUpdatePolicyAsync(CancellationToken cancellationToken)
		{
			while (!_updatePolicy.Pending.IsCompleted)
				await _updatePolicy.Pending.WaitAsync(cancellationToken);
			cancellationToken.ThrowIfCancellationRequested();
			if (!_updatePolicy.CanStart || _updateRequired || _exitRequested)
				throw new OperationCanceledException(cancellationToken);
		}

		private async Task CheckForUpdatesAsync(bool manualCheck, bool silent)
		{
			if (_exitRequested || _downloadingUpdate)
				return;
			// Only one check runs at a time. A non-silent caller that finds one already running
			// sets the notice flag so that check may show its offer, then waits for it.
			if (!_updatePolicy.TryBeginStart())
			{
				if (!silent)
					_allowNormalUpdateNotice = true;
				await _updatePolicy.Pending;
				return;
			}

			_allowNormalUpdateNotice = !silent;
			RefreshView();
			try
			{
				UpdateService.UpdateInfo? release = await UpdateService.GetNewerUpdateAsync(default);
				if (_exitRequested)
					return;
				// A null release means no update: the offer is cleared unless an update is
				// required, and only a manual check reports this.
				if (release == null)
				{
					if (!_updateRequired)
					{
						_offeredRelease = null;
						UpdateRequiredView.Visibility = Visibility.Collapsed;
					}
					if (manualCheck && !_updateRequired)
						MessageBox.Show(this, StringTable.GetString618(), StringTable.GetString619(), MessageBoxButton.OK, MessageBoxImage.Information);
					return;
				}

				if (release.IsCritical || _updateRequired)
				{
					// A critical release passes its own version code, for example 42. A
					// non-critical release found while an update is required passes the policy
					// minimum. The offer is forced only when the release meets that minimum.
					await RequireUpdateAsync(release.IsCritical ? release.VersionCode : _updatePolicy.Minimum);
					if (release.VersionCode >= _updatePolicy.Minimum)
						ShowUpdateOffer(release, true);
					return;
				}

				// Normal offers need the notice flag, plus either a manual check or a visible
				// window with a version that was not postponed.
				if (_allowNormalUpdateNotice && (manualCheck || IsVisible && !_postponedUpdates.Contains(release.VersionCode)))
					ShowUpdateOffer(release, false);
			}
			catch (Exception) when (!manualCheck)
			{
			}
			catch (Exception)
			{
				MessageBox.Show(this, StringTable.GetString620(), StringTable.GetString619(), MessageBoxButton.OK, MessageBoxImage.Warning);
			}
			finally
			{
				// CompleteStart always runs so a later TryBeginStart can succeed.
				_updatePolicy.CompleteStart();
				RefreshView();
			}
		}

		/// <summary>
		/// Reads only the headers and disposes the response. A success status means up, and any
		/// non-success status or exception means down.
		/// </summary>
		private async Task PingApiAsync()
		{
			try
			{
				using HttpResponseMessage response = await ApiClient.GetAsync(StringTable.GetString621(), HttpCompletionOption.ResponseHeadersRead);
				SetServiceStatus(response.IsSuccessStatusCode);
			}
			catch (Exception)
			{
				SetServiceStatus(false);
			}
		}
	}
}
