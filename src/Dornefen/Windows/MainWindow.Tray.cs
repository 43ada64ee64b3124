/*
 * Drives the main window's tray menu, home status view, region choice and update prompt, and
 * decides when the tunnel may be brought back after network changes. The flags _vpnConnected,
 * _vpnConnecting, _vpnStopping, _vpnDesired, _updateRequired and _downloadingUpdate are read by
 * RefreshView, the Tray* properties and BuildTrayMenu, so the window and the tray menu enable
 * their actions from the same state. The chosen server id and the auto-connect intent are kept in
 * files under local application data and read back at startup. InitializeVpnState subscribes to
 * network events and starts the recovery timer, and StopNetworkWatch, run from OnClosed, undoes
 * both. Closing or minimizing only hides the window unless exit was requested or the Windows
 * session is ending.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using App.Pipes;
using App.Resources;
using App.Tunnel;
using WF = System.Windows.Forms;
using Docs = System.Windows.Documents;
namespace Dornefen.Windows {
public partial class MainWindow:Window {
readonly List<TextBox> _activationSlots=new();
readonly SolidColorBrush _cellLine=new(Color.FromRgb(190,194,199));
readonly Stopwatch _verifiedConnectionClock=new();
readonly DispatcherTimer _connectionClockTicker=new(){Interval=TimeSpan.FromSeconds(1)};
/// <summary>
/// Keys are compared ignoring case, so a lookup finds the same brush whatever the case of the key.
/// </summary>
readonly Dictionary<string,ImageBrush> _flagBrushes=new(StringComparer.OrdinalIgnoreCase);
readonly Dictionary<string,BitmapImage> _panthers=new();
/// <summary>
/// Version codes of non-critical releases the user put off, filled when an optional offer is
/// dismissed.
/// </summary>
readonly HashSet<int> _postponedUpdates=new();
/// <summary>
/// Runs OnVpnHealthTick every 3 seconds, but only after StartMonitoring hooks the handler and
/// starts it.
/// </summary>
readonly DispatcherTimer _vpnMonitor=new(){Interval=TimeSpan.FromSeconds(3)};
/// <summary>
/// Persisted connect intent: SetVpnDesired writes it and InitializeVpnState reads it at startup.
/// </summary>
readonly FlagFile _vpnIntent=new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),StringTable.CachedString22(),StringTable.CachedString312()));
/// <summary>
/// Runs OnRecoveryTimerTick every second from InitializeVpnState until StopNetworkWatch stops it.
/// </summary>
readonly DispatcherTimer _recoveryTimer=new(){Interval=TimeSpan.FromSeconds(1)};
/// <summary>
/// MinValue means no wait, so a recovery attempt is due at once; SetVpnDesired puts it back here.
/// </summary>
DateTimeOffset _nextRecoveryAt=DateTimeOffset.MinValue;
DateTimeOffset _nextHealthAt=DateTimeOffset.MinValue;
readonly DispatcherTimer _serviceTimer=new(){Interval=TimeSpan.FromSeconds(15)};
ActivationStep _pageBeforeActivation=ActivationStep.Home;
DateTimeOffset _lastCatalogLoad=DateTimeOffset.MinValue;
/// <summary>
/// Persisted update policy: its Required flag locks the tray and its StorageError flag adds a note
/// to the update view.
/// </summary>
readonly VersionGate _updatePolicy=new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),StringTable.CachedString22(),StringTable.CachedString313()),20261053);
public MainWindow(){
InitializeComponent();
ConnectLayoutEvents();
BuildInfoLabel.Text=StringTable.CachedString314();
}
/// <summary>
/// Only a button whose Tag is a long server id is handled: the clicked row's button is the event's
/// original source, and the sender when the tray hands in a button without one. The id is applied only when an enabled
/// combo item carries the same id. Otherwise the region page is rebuilt and the picker stays open.
/// A failed save is logged and the picker still closes.
/// </summary>
void OnRegionSelected(object sender,RoutedEventArgs e){
if((e.OriginalSource??sender) is not Button{Tag:long preferred})return;
if(!RegionSelector.IsEnabled)return;
var item=RegionSelector.Items.OfType<ComboBoxItem>().FirstOrDefault(candidate=>candidate.IsEnabled&&candidate.Tag is long id&&id==preferred);
if(item is null) {RebuildRegionPage();return;}
RegionSelector.SelectedItem=item;
RememberPreferredRegion(preferred);
ClosePicker();
}
void RememberPreferredRegion(long preferred){
// The id is written with invariant culture, so ReadSavedServerId parses the same digits under any
// locale.
try{Directory.CreateDirectory(Path.GetDirectoryName(PreferredServerPath)!);File.WriteAllText(PreferredServerPath,preferred.ToString(CultureInfo.InvariantCulture));}
catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){ReportError(StringTable.CachedString262()+ex.GetType().Name);}
}
static string PreferredServerPath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),StringTable.CachedString22(),StringTable.CachedString263());
/// <summary>
/// Gives 0 when the file is missing, unreadable or not a long, for example "abc" gives 0 and "42"
/// gives 42. HasActiveServer needs an id above 0, so 0 means no server.
/// </summary>
static long ReadSavedServerId(){try{return long.TryParse(File.ReadAllText(PreferredServerPath),out var id)?id:0L;}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){return 0L;}}

/// <summary>
/// The menu is locked if either the in-memory flag or the persisted policy requires an update.
/// </summary>
bool TrayUpdateLocked=>_updateRequired||_updatePolicy.Required;
bool TrayReady=>!_exitRequested&&!_downloadingUpdate&&!TrayUpdateLocked&&!_activationPending&&!_commitBusy&&(HomeView.Visibility==Visibility.Visible||SettingsView.Visibility==Visibility.Visible)&&UpdateRequiredView.Visibility!=Visibility.Visible;
/// <summary>
/// Region changes are allowed only while fully idle and with no wish to be connected.
/// </summary>
bool TrayCanChangeRegion=>TrayReady&&!_vpnConnected&&!_vpnConnecting&&!_vpnStopping&&!_manualConnectPending&&!_vpnDesired;
bool TrayCanConnect=>TrayReady&&!_vpnStopping&&!_manualConnectPending&&(_vpnConnected||_vpnConnecting||(_profile is{IsValid:true}&&_profile.Expires>DateTimeOffset.UtcNow&&HasActiveServer));
bool TrayCanActivate=>TrayReady&&!_vpnConnected&&!_vpnConnecting&&!_vpnStopping&&!_manualConnectPending&&!_vpnDesired;
/// <summary>
/// Passed to TrayIcon as the menu builder, so the strip is filled from the state at that moment.
/// While downloading it shows only Open and a label. While an update is required it shows a reduced
/// set. Otherwise it shows the full menu.
/// </summary>
void BuildTrayMenu(WF.ContextMenuStrip menu){
void AddSeparator()=>menu.Items.Add(new WF.ToolStripSeparator());
void AddDisabledLabel(string text)=>menu.Items.Add(new WF.ToolStripMenuItem(text){Enabled=false});
void AddMenuItem(string text,Action action,Func<bool>? canRun,bool isChecked){
var menuItem=new WF.ToolStripMenuItem(text){Checked=isChecked,Enabled=canRun?.Invoke()??true};
// The predicate is checked again on click, because state can change while the menu is open.
menuItem.Click+=(_,_)=>{if(canRun is null||canRun())action();};
menu.Items.Add(menuItem);
}
AddMenuItem(StringTable.CachedString264(),OnTrayOpen,null,false);
if(_downloadingUpdate) {
AddSeparator();
AddDisabledLabel(StringTable.CachedString265());
return;
}
if(TrayUpdateLocked){
AddSeparator();
AddDisabledLabel(StringTable.CachedString266());
AddMenuItem(StringTable.CachedString267(),()=>CheckForUpdatesAsync(true,false),()=>!_exitRequested&&!_downloadingUpdate,false);
AddSeparator();
AddMenuItem(StringTable.CachedString268(),ExitApplication,()=>!_exitRequested,false);
return;
}
AddSeparator();
// Stopping wins over connecting, which wins over connected.
var status=_vpnStopping?StringTable.CachedString272():_vpnConnecting?StringTable.CachedString271():_vpnConnected?StringTable.CachedString270():StringTable.CachedString269();
AddDisabledLabel(status);
// Goes through OnConnectClicked with ConnectButton as sender, so the tray and the window share one
// connect path.
AddMenuItem(_vpnConnecting?StringTable.CachedString275():_vpnConnected?StringTable.CachedString274():StringTable.CachedString273(),()=>OnConnectClicked(ConnectButton,new RoutedEventArgs()),()=>TrayCanConnect,false);
var selected=RegionSelector.SelectedItem as ComboBoxItem;

var selectedName=selected?.DataContext is RegionDisplay display?display.City:StringTable.CachedString1();
var changeRegion=new WF.ToolStripMenuItem(string.IsNullOrEmpty(selectedName)?StringTable.CachedString277():StringTable.CachedString276()+NormalizeText(selectedName)){Enabled=TrayCanChangeRegion};
// Only enabled items with a long Tag become options, and the option for the selected item is
// checked.
foreach(var item in RegionSelector.Items.OfType<ComboBoxItem>().Where(item=>item.IsEnabled&&item.Tag is long)){
var serverId=(long)item.Tag!;
var region=item.DataContext as RegionDisplay;
// Joins city and country and drops blank parts, so city "Oslo" with a blank country gives just
// "Oslo".
var name=region is null?item.Content?.ToString()??StringTable.CachedString1():string.Join(StringTable.CachedString278(),new[]{region.City,region.Country}.Where(value=>!string.IsNullOrWhiteSpace(value)));
var option=new WF.ToolStripMenuItem(NormalizeText(name)){Checked=item==selected};
// The option selects the item and saves the choice. The whole submenu is already disabled when
// TrayCanChangeRegion is false.
option.Click+=(_,_)=>{RegionSelector.SelectedItem=item;RememberPreferredRegion(serverId);};
changeRegion.DropDownItems.Add(option);
}
// A disabled placeholder keeps the submenu from opening empty.
if(changeRegion.DropDownItems.Count==0)changeRegion.DropDownItems.Add(new WF.ToolStripMenuItem(StringTable.CachedString279()){Enabled=false});
menu.Items.Add(changeRegion);
AddMenuItem(StringTable.CachedString280(),()=>LoadRegionsAsync(),()=>TrayCanChangeRegion,false);
AddSeparator();
AddMenuItem(StringTable.CachedString281(),()=>ShowPage(ActivationStep.Home),()=>TrayReady,false);
AddMenuItem(StringTable.CachedString282(),()=>ShowPage(ActivationStep.Settings),()=>TrayReady,false);
AddMenuItem(StringTable.CachedString283(),()=>StartActivation(this,new RoutedEventArgs()),()=>TrayCanActivate,false);
AddMenuItem(StringTable.CachedString284(),()=>PingApiAsync(),()=>TrayReady,false);
AddSeparator();
AddMenuItem(StringTable.CachedString285(),()=>OpenRegionSettings(this,new RoutedEventArgs()),()=>TrayCanChangeRegion,false);
AddMenuItem(StringTable.CachedString286(),()=>OnAutoStartToggleClicked(this,new RoutedEventArgs()),()=>TrayReady,IsAutoConnectEnabled());
AddMenuItem(StringTable.CachedString287(),()=>OnPasteActivationCodeClicked(this,new RoutedEventArgs()),()=>TrayReady,false);
AddSeparator();
AddMenuItem(StringTable.CachedString288(),()=>CheckForUpdatesAsync(true,false),()=>TrayReady,false);
AddMenuItem(StringTable.CachedString289(),()=>OnSupportClicked(this,new RoutedEventArgs()),()=>TrayReady,false);
AddMenuItem(StringTable.CachedString290(),()=>OpenExternalLink(this,new RoutedEventArgs()),()=>TrayReady,false);
AddMenuItem(StringTable.CachedString291(),()=>OpenDisclosureLink(this,new RoutedEventArgs()),()=>TrayReady,false);
AddMenuItem(StringTable.CachedString292(),()=>OnRefreshCatalogClicked(this,EventArgs.Empty),()=>TrayReady,false);
AddSeparator();
// Exit stays available whenever exit is not requested, even when TrayReady is false.
AddMenuItem(StringTable.CachedString268(),ExitApplication,()=>!_exitRequested,false);
AddDisabledLabel(StringTable.CachedString293());
}
/// <summary>
/// True only with no connection, no connect, no stop and no start task running, with no
/// download and no required update, and with a wish to connect.
/// </summary>
bool ShouldRetryConnection()=>!_vpnConnected&&!_vpnConnecting&&!_vpnStopping&&(_vpnStartTask is null||_vpnStartTask.IsCompleted)&&!_downloadingUpdate&&!_updateRequired&&_vpnDesired;
/// <summary>
/// Gives false if ShouldRetryConnection fails, if exit is requested, or if either named process
/// runs. It also gives false if any up interface has a name or description that IsVpnRelatedName
/// accepts. Any exception also gives false.
/// </summary>
bool CanConnectNetwork(){
if(!ShouldRetryConnection()||_exitRequested)return false;
try{
// Each process object is disposed after counting.
foreach(var name in new[]{StringTable.CachedString294(),StringTable.CachedString295()}){var processes=Process.GetProcessesByName(name);var hasProcess=processes.Length>0;foreach(var process in processes){process.Dispose();}if(hasProcess)return false;}
return!NetworkInterface.GetAllNetworkInterfaces().Any(interfaceItem=>interfaceItem.OperationalStatus==OperationalStatus.Up&&(IsVpnRelatedName(interfaceItem.Name)||IsVpnRelatedName(interfaceItem.Description)));
}
catch{return false;}
}
/// <summary>
/// Does nothing while downloading or exiting. If the same release is already shown in the same
/// required mode with the same version text, it only brings the window up and the view is not
/// reset. A required offer hides Later and shows Exit.
/// </summary>
void ShowUpdateOffer(UpdateService.UpdateInfo? release,bool required){
if(_downloadingUpdate||_exitRequested)return;
if(release==_offeredRelease&&UpdateRequiredView.Visibility==Visibility.Visible&&UpdateOfferContent.Visibility==Visibility.Visible&&(UpdateExitButton.Visibility==Visibility.Visible)==required&&UpdateVersionText.Text==release?.Version){if(!IsVisible)ShowWindow();return;}
_offeredRelease=release;UpdateVersionText.Text=release?.Version??StringTable.CachedString296();
UpdateHeading.Text=required?StringTable.CachedString298():StringTable.CachedString297();
UpdateDescription.Text=required?StringTable.CachedString300():StringTable.CachedString299();
UpdateLaterButton.Visibility=required?Visibility.Collapsed:Visibility.Visible;UpdateExitButton.Visibility=required?Visibility.Visible:Visibility.Collapsed;UpdateInstallButton.IsEnabled=true;
UpdateRequiredFeedback.Text=_updatePolicy.StorageError?StringTable.CachedString301():StringTable.CachedString1();
// The offer content replaces any download progress view.
UpdateDownloadContent.Visibility=Visibility.Collapsed;
UpdateOfferContent.Visibility=Visibility.Visible;UpdateRequiredView.Visibility=Visibility.Visible;
ShowWindow();
}
/// <summary>
/// Dismisses an optional offer. A non-critical release is recorded as postponed, while a critical
/// one is not recorded, and the view hides either way. It is ignored while an update is required or
/// downloading.
/// </summary>
void PostponeUpdateOffer(object sender,RoutedEventArgs e){
if(_updateRequired||_downloadingUpdate)return;
var release=_offeredRelease;
if(release is not null&&!release.IsCritical)_postponedUpdates.Add(release.VersionCode);
_offeredRelease=null;UpdateRequiredView.Visibility=Visibility.Collapsed;
}
void OnExitClick(object sender,RoutedEventArgs e){if(!_downloadingUpdate)ExitApplication();}
/// <summary>
/// While downloading this only hides the window. When an update is required it disconnects.
/// Otherwise it postpones the offer.
/// </summary>
void OnUpdateDismissClick(object sender,RoutedEventArgs e){
if(_downloadingUpdate){HideWindow();return;}
if(_updateRequired){ExitApplication();return;}
PostponeUpdateOffer(sender,e);
}
static void ReportError(string message){
Logger.Write(message);
}
void StartMonitoring(){
_vpnMonitor.Tick+=OnVpnHealthTick;
_vpnMonitor.Start();
RefreshView();
// StartProbeAsync runs on the thread pool, not the UI thread.
Task.Run(DelegateCache.SharedInstance.StartProbeAsync);
}
void RefreshView(){
// Returns early until the named elements exist.
if(HomePanther is null||ConnectButton is null)return;
RefreshPanther();
RefreshDnsState();
SetConnectedVisual(_vpnConnected&&!_vpnStopping);
StatusHeading.Text=_vpnConnected?StringTable.CachedString270():_vpnConnecting?StringTable.CachedString302():StringTable.CachedString269();
var hasServer=RegionSelector.SelectedItem is ComboBoxItem{Tag:long serverId}&&serverId>0;
StatusSubtitle.Text=_vpnConnected?StringTable.CachedString306():_vpnConnecting?StringTable.CachedString305():hasServer?StringTable.CachedString304():StringTable.CachedString303();
ConnectButton.Content=_vpnConnected?StringTable.CachedString274():_vpnConnecting?StringTable.CachedString308():StringTable.CachedString307();
// Enabled while connected or connecting, so the user can stop. Otherwise it needs a server, no
// pending manual connect and no download. For example, idle with server 7 selected gives enabled.
// It is never enabled while an update is required or the VPN is stopping.
ConnectButton.IsEnabled=!_updateRequired&&!_vpnStopping&&(_vpnConnected||_vpnConnecting||hasServer&&!_manualConnectPending&&!_downloadingUpdate);
// The selector is enabled only when idle and when at least one item has a long Tag.
RegionSelector.IsEnabled=!_updateRequired&&!_vpnConnected&&!_vpnConnecting&&RegionSelector.Items.OfType<ComboBoxItem>().Any(item=>item.Tag is long);
}
void InitializeVpnState(){
// Counts as upgraded if the policy says so or a marker argument is on the command line.
var upgraded=_updatePolicy.WasUpgraded||Environment.GetCommandLineArgs().Contains(StringTable.CachedString309());
// The single | evaluates both operands. The result combines the saved intent, the auto-connect
// setting and startup-or-upgrade.
_vpnDesired=VersionGate.IsBlocked(_vpnIntent.IsSet(),IsAutoConnectEnabled(),IsWindowsLogonStartup|upgraded);
// Rewrites the intent after an upgrade, which also clears the recovery counters.
if(upgraded&&_vpnDesired)SetVpnDesired(true);
// Called after WasUpgraded has been read above.
_updatePolicy.Downgrade();
_recoveryTimer.Tick+=OnRecoveryTimerTick;
_recoveryTimer.Start();
// These events arrive off the UI thread, so the handlers only queue work onto the dispatcher.
NetworkChange.NetworkAvailabilityChanged+=OnNetworkAvailabilityChanged;
NetworkChange.NetworkAddressChanged+=OnNetworkAddressChanged;
ReportError(StringTable.CachedString310()+_vpnDesired);
}
void StopNetworkWatch(){
_recoveryTimer.Stop();
NetworkChange.NetworkAvailabilityChanged-=OnNetworkAvailabilityChanged;
NetworkChange.NetworkAddressChanged-=OnNetworkAddressChanged;
}
/// <summary>
/// Resets the failure count and makes the next recovery due at once. If the file write fails it is
/// logged, but the in-memory flag has already changed.
/// </summary>
void SetVpnDesired(bool desired){
_vpnDesired=desired;
_recoveryFailures=0;
_nextRecoveryAt=DateTimeOffset.MinValue;
try{_vpnIntent.Set(desired);}
catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){ReportError(StringTable.CachedString311()+ex.GetType().Name);}
}
void OnNetworkAvailabilityChanged(object? sender,NetworkAvailabilityEventArgs e)=>QueueStateRefresh();
void OnNetworkAddressChanged(object? sender,EventArgs e)=>QueueStateRefresh();
/// <summary>
/// Runs ForceReconnect on the UI thread and skips it once exit is requested.
/// </summary>
void QueueStateRefresh(){
if(_exitRequested)return;
Dispatcher.BeginInvoke(new Action(ForceReconnect));
}
bool HasActiveServer=>RegionSelector.SelectedItem is ComboBoxItem{Tag:long serverId}&&serverId>0;
/// <summary>
/// The tray icon is created once and reused until DisposeTrayIcon clears it.
/// </summary>
void EnsureTrayIcon(){
if(_tray!=null)return;
_tray=new TrayIcon(this,OnTrayOpen,BuildTrayMenu);
}
void ShowWindow(){
ShowInTaskbar=true;Show();WindowState=WindowState.Normal;Activate();
}
/// <summary>
/// Starts CheckForUpdatesAsync(false,false) without awaiting it. When idle with no server it loads
/// regions, and otherwise it refreshes the service status.
/// </summary>
internal void OnTrayOpen(){
ShowWindow();
CheckForUpdatesAsync(false,false);
if(!_vpnConnected&&!_vpnConnecting&&!HasActiveServer){LoadRegionsAsync();return;}
PingApiAsync();
}
void HideWindow(){
ShowInTaskbar=false;Hide();
}
void ExitApplication()=>ExitAsync(false);
/// <summary>
/// Cancels the close and hides to the tray unless exit was requested or the Windows session is
/// ending.
/// </summary>
void OnClosing(object? sender,CancelEventArgs e){
if(_exitRequested||Application.Current is App{WindowsSessionEnding:true})return;
e.Cancel=true;
HideWindow();
}
void DisposeTrayIcon(){
_tray?.Dispose();
_tray=null;
}
/// <summary>
/// Stops the clock, unhooks network events and removes the tray icon before the base close runs.
/// </summary>
protected override void OnClosed(EventArgs e){
PauseConnectionClock();
StopNetworkWatch();
DisposeTrayIcon();
base.OnClosed(e);
}
void OnStateChanged(object? sender,EventArgs e){if(WindowState==WindowState.Minimized)HideWindow();}
/// <summary>
/// Drags only on a left press in Normal state. It walks visual or logical parents up to the window
/// and returns early on any interactive control, so clicks on controls are not turned into drags.
/// </summary>
void OnTitleBarMouseDown(object sender,MouseButtonEventArgs e){
if(e.LeftButton!=MouseButtonState.Pressed||WindowState!=WindowState.Normal)return;
for(var source=e.OriginalSource as DependencyObject;source is not null&&!ReferenceEquals(source,this);source=source is Visual or Visual3D?VisualTreeHelper.GetParent(source):LogicalTreeHelper.GetParent(source)){
if(source is ButtonBase or TextBoxBase or Selector or RangeBase or PasswordBox or ScrollViewer or Docs.Hyperlink or Thumb)return;
}
// DragMove throws InvalidOperationException when the left button is no longer down, and that case
// is ignored.
try{DragMove();e.Handled=true;}catch(InvalidOperationException){}
}
void OnCloseButtonClick(object sender,RoutedEventArgs e)=>HideWindow();
void OnHideButtonClick(object sender,RoutedEventArgs e)=>HideWindow();
void OnHomeClick(object sender,RoutedEventArgs e)=>ShowPage(ActivationStep.Home);
void OnSettingsClick(object sender,RoutedEventArgs e)=>ShowPage(ActivationStep.Settings);
/// <summary>
/// Picks one of three policy texts by comparing the saved region with two table strings, then
/// labels the auto-connect toggle and refreshes the DNS view.
/// </summary>
void UpdatePolicyStatus(){
var region=ReadSavedRegion();
PolicyStatusText.Text=region==StringTable.CachedString315()?StringTable.CachedString316():region==StringTable.CachedString68()?StringTable.CachedString317():StringTable.CachedString318();
var enabled=IsAutoConnectEnabled();
AutoConnectToggleButton.Content=enabled?StringTable.CachedString320():StringTable.CachedString319();
UpdateDnsView();
}
}
}
