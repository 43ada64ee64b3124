/*
 * Runs the activation-code entry and the onboarding pages that follow it in the main window. A
 * hidden password box, ActivationCodeBox, holds the real code. RefreshActivationCells mirrors it
 * into rows of one-character cells, and the key and text handlers rebuild the whole string and
 * write it back through SetActivationCode. That write raises the change event, which redraws the
 * cells, and then focus moves to the caret cell. After the code is entered, the commit page
 * switches between a progress view and an error view, and a disclosure file written on acceptance
 * decides whether the user sees the disclosure page or goes straight to region setup.
 */
using Microsoft.Win32;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using App.Pipes;
using App.Resources;
using App.Tunnel;
using Binding = System.Windows.Data.Binding;
using Brushes = System.Windows.Media.Brushes;
using CharacterCasing = System.Windows.Controls.CharacterCasing;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataObject = System.Windows.DataObject;
using FormsApplication = System.Windows.Forms.Application;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;

namespace Dornefen.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Upper bound on both the code length and the number of cells; SetActivationCode rejects
    /// longer input outright rather than truncating it.
    /// </summary>
    private const int ActivationCellLimit = 32;
    /// <summary>
    /// Number of cells per row; the cell count is always a multiple of this, except where
    /// ActivationCellLimit cuts it short.
    /// </summary>
    private const int StandardActivationLength = 11;
    private const string CurrentDisclosureVersion = "3";
    /// <summary>
    /// Set by Ctrl+A; while true, the next typed character or deletion replaces the whole code, and
    /// filled cells are shaded.
    /// </summary>
    private bool _activationSelectAll;
    /// <summary>
    /// Re-entrancy guard: focusing a cell during a refresh raises GotKeyboardFocus, which calls
    /// FocusActivationCell and refreshes again.
    /// </summary>
    private bool _refreshingActivationCells;
    /// <summary>
    /// Caret position within the password, from 0 to its length; it can sit one past the last
    /// character even when no cell exists there.
    /// </summary>
    private int _activationCellIndex;
    private string? _pendingCode;
    private bool _pendingFirstActivation;
    private bool _commitBusy;
    private bool _connectedVisualIsActive;
    private bool _connectionClockInitialized;
    private bool _dnsChanging;
    private string? _verifiedDns;
    private bool _dnsProbeFailed;
    private long _connectedNodeId;
    private string? _pantherState;
    private UpdateService.UpdateInfo? _offeredRelease;
    private bool _downloadingUpdate;
    private bool _allowNormalUpdateNotice;
    private CancellationTokenSource? _vpnStartCancel;
    private CancellationTokenSource? _vpnLifeCancel;
    private HttpClient? _vpnHealthClient;
    private Task? _vpnStartTask;
    private Task? _vpnHeartbeat;
    private TunnelRelay? _deviceGate;
    private SocksTunnelClient? _tunEngine;
    private XrayRunner? _xrayTransport;
    private ServerConnection? _vpnLease;
    private string? _vpnAccessCode;
    private bool _vpnConnecting;
    private bool _vpnConnected;
    private bool _vpnStopping;
    private bool _manualConnectPending;
    private bool _vpnDesired;
    private bool _recoveryReady;
    private bool _recoveryBusy;
    private bool _healthBusy;
    private int _healthFailures;
    private int _recoveryFailures;
    private int _networkGeneration;
    private TrayIcon? _tray;
    private bool _exitRequested;
    private bool _activationPending;
    private bool _firstRunActivation;
    private PlanStatus? _profile;
    private bool _loadingRegions;
    private bool _updateRequired;
    private bool _updateEnforcing;
    private bool _changingRegionFromSettings;
    private bool _refreshingDevices;

    private static string NormalizeActivationCode(string ab)
        => Regex.IsMatch(ab, StringTable.CachedString208()) ? ab.Replace(StringTable.CachedString209(), StringTable.CachedString1()) : ab;

    private static string FormatActivationCode(string ab)
        => Regex.IsMatch(ab, StringTable.CachedString210()) ? $"{ab[..1]}{StringTable.CachedString209()}{ab[1..4]}{StringTable.CachedString209()}{ab[4..6]}{StringTable.CachedString209()}{ab[6..8]}{StringTable.CachedString209()}{ab[8..10]}{StringTable.CachedString209()}{ab[10..]}" : ab;

    private Grid CreateCellRow()
    {
        // Builds one 16-column row: columns listed in SlotColumns get star width for a cell, and
        // every other column is 10 px wide and holds a non-clickable separator glyph.
        var ab = new Grid();
        for (var ac = 0; ac < 16; ac++)
        {
            var ad = Array.Exists(SlotColumns, ae => ae == ac);
            ab.ColumnDefinitions.Add(new ColumnDefinition { Width = ad ? new GridLength(1, GridUnitType.Star) : new GridLength(10) });
            if (ad) continue;
            var aj = new TextBlock { Text = StringTable.CachedString209(), FontSize = 17, Foreground = Ink, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 4) };
            aj.IsHitTestVisible = false;
            Grid.SetColumn(aj, ac);
            ab.Children.Add(aj);
        }
        ActivationCellsPanel.Children.Add(ab);
        return ab;
    }

    private void OnActivationCodeChanged(object ab, RoutedEventArgs ac)
        => RefreshActivationCells();

    private void RefreshActivationCells()
    {
        if (_refreshingActivationCells || ActivationCellsPanel is null || ActivationCodeBox is null) return;
        _refreshingActivationCells = true;
        try
        {
            var ab = ActivationCodeBox.Password;
            // Rounds the code length up to a whole number of rows, with at least one row, capped
            // at the limit: length 0 gives 11, length 12 gives 22, and length 25 gives 33, capped
            // to 32.
            var ac = Math.Min(ActivationCellLimit, Math.Max(StandardActivationLength, (ab.Length + StandardActivationLength - 1) / StandardActivationLength * StandardActivationLength));
            while (_activationSlots.Count > ac)
            {
                var ad = _activationSlots[^1];
                ((Grid)ad.Parent).Children.Remove(ad);
                _activationSlots.RemoveAt(_activationSlots.Count - 1);
            }
            while (ActivationCellsPanel.Children.Count > (ac + 10) / StandardActivationLength) ActivationCellsPanel.Children.RemoveAt(ActivationCellsPanel.Children.Count - 1);
            while (_activationSlots.Count < ac)
            {
                // Only the first cell is a tab stop, so Tab enters the code once instead of
                // stepping through every cell; the empty ContextMenu replaces the TextBox default
                // menu.
                var ad = new TextBox { MaxLength = 1, CharacterCasing = CharacterCasing.Upper, FontSize = 19, Padding = new Thickness(0), TextAlignment = TextAlignment.Center, Margin = new Thickness(2, 3, 2, 3), Height = 40, BorderThickness = new Thickness(0), BorderBrush = _cellLine, Background = Brushes.Transparent, Foreground = Ink, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center, VerticalContentAlignment = System.Windows.VerticalAlignment.Center, IsTabStop = _activationSlots.Count == 0, ContextMenu = new ContextMenu() };
                ad.Tag = _activationSlots.Count;
                AutomationProperties.SetName(ad, $"{StringTable.CachedString211()}{_activationSlots.Count + 1}");
                // The template reduces each cell to a content host plus a 20 px underline whose
                // colour is bound to the cell's own properties, so setting BorderBrush later
                // recolours the underline.
                var ae = new ControlTemplate(typeof(TextBox));
                var af = new FrameworkElementFactory(typeof(Grid));
                af.SetBinding(Panel.BackgroundProperty, new Binding(StringTable.CachedString212()) { RelativeSource = RelativeSource.TemplatedParent });
                var ag = new FrameworkElementFactory(typeof(ScrollViewer), StringTable.CachedString213());
                ag.SetValue(MarginProperty, new Thickness(0, 0, 0, 3));
                ag.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
                ag.SetValue(VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
                af.AppendChild(ag);
                var ah = new FrameworkElementFactory(typeof(Border));
                ah.SetValue(WidthProperty, 20.0);
                ah.SetValue(HeightProperty, 1.8);
                ah.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
                ah.SetValue(VerticalAlignmentProperty, System.Windows.VerticalAlignment.Bottom);
                ah.SetValue(Border.CornerRadiusProperty, new CornerRadius(0.9));
                ah.SetValue(IsHitTestVisibleProperty, false);
                ah.SetBinding(Border.BackgroundProperty, new Binding(StringTable.CachedString214()) { RelativeSource = RelativeSource.TemplatedParent });
                af.AppendChild(ah);
                ae.VisualTree = af;
                ad.Template = ae;
                ad.GotKeyboardFocus += (_, __) => FocusActivationCell(_activationSlots.IndexOf(ad));
                ad.LostKeyboardFocus += OnKeyboardFocusChanged;
                // Focus is deferred through the dispatcher so that it runs after the TextBox has
                // finished handling the click, which would otherwise leave focus wherever the
                // click landed.
                ad.PreviewMouseLeftButtonDown += (_, __) => { _activationSelectAll = false; Dispatcher.BeginInvoke(() => FocusActivationCell(_activationSlots.IndexOf(ad))); };
                ad.PreviewTextInput += OnActivationPreviewTextInput;
                ad.PreviewKeyDown += OnActivationPreviewKeyDown;
                DataObject.AddPastingHandler(ad, OnPastingBlocked);
                // A new row is created whenever the slot index starts a multiple of 11; otherwise
                // the cell joins the existing row at index / 11.
                var ay = _activationSlots.Count % StandardActivationLength == 0 ? CreateCellRow() : (Grid)ActivationCellsPanel.Children[_activationSlots.Count / StandardActivationLength];
                Grid.SetColumn(ad, SlotColumns[_activationSlots.Count % StandardActivationLength]);
                ay.Children.Add(ad);
                _activationSlots.Add(ad);
            }
            for (var ad = 0; ad < ac; ad++)
            {
                var ae = _activationSlots[ad];
                var af = ad < ab.Length ? ab.Substring(ad, 1) : StringTable.CachedString1();
                if (ae.Text != af) ae.Text = af;
                // A cell is highlighted when it has focus, or, when no cell has focus, when it is
                // the caret cell: for a 5-character code in 11 cells, that is cell 5.
                var ag = ae.IsKeyboardFocusWithin || ad == Math.Min(ab.Length, ac - 1) && !ActivationCellsPanel.IsKeyboardFocusWithin;
                ae.BorderBrush = ag ? Green : _cellLine;
                ae.BorderThickness = new Thickness(0);
                // Select-all shading covers only cells that hold a character, not the empty
                // trailing cells.
                ae.Background = _activationSelectAll && ad < ab.Length ? Selected : Brushes.Transparent;
            }
        }
        finally { _refreshingActivationCells = false; }
    }

    private void FocusActivationCell(int ab)
    {
        RefreshActivationCells();
        if (_activationSlots.Count == 0) return;
        // Focus is clamped to an existing cell, while the caret index is clamped to the password
        // length. With 11 characters, index 11 focuses cell 10 but keeps the caret at 11, so the
        // next key appends a character and the refresh grows the grid to 22 cells.
        var ac = Math.Clamp(ab, 0, _activationSlots.Count - 1);
        _activationSlots[ac].Focus();
        _activationCellIndex = Math.Clamp(ab, 0, ActivationCodeBox.Password.Length);
    }

    private void MoveCaretToEnd() => FocusActivationCell(ActivationCodeBox.Password.Length);

    private void SetActivationCode(string ab, int ac)
    {
        // An over-long code is rejected whole, and the previous password stays unchanged.
        if (ab.Length > ActivationCellLimit)
        {
            ActivationFeedback.Text = StringTable.CachedString215();
            ActivationFeedback.Foreground = Error;
            return;
        }
        _activationSelectAll = false;
        // Writing Password raises the change handler, which redraws the cells before
        // FocusActivationCell runs.
        ActivationCodeBox.Password = ab.ToUpperInvariant();
        ActivationFeedback.Text = StringTable.CachedString1();
        FocusActivationCell(ac);
    }

    private void PasteActivationCode()
    {
        try
        {
            if (System.Windows.Clipboard.ContainsText())
            {
                // Clipboard text is trimmed and normalized, then the caret goes to its end;
                // clipboard access failures surface as ExternalException.
                var ab = NormalizeActivationCode(System.Windows.Clipboard.GetText().Trim());
                SetActivationCode(ab, ab.Length);
            }
        }
        catch (ExternalException)
        {
            ActivationFeedback.Text = StringTable.CachedString216();
            ActivationFeedback.Foreground = Error;
        }
    }

    private void OnActivationPreviewTextInput(object ab, System.Windows.Input.TextCompositionEventArgs ac)
    {
        // Always marked handled so that the cell TextBox never edits itself; every edit goes
        // through the password string instead.
        ac.Handled = true;
        if (string.IsNullOrEmpty(ac.Text) || ac.Text.Any(char.IsControl)) return;
        var ad = _activationSelectAll ? StringTable.CachedString1() : ActivationCodeBox.Password;
        var ae = _activationSelectAll ? 0 : Math.Min(_activationCellIndex, ad.Length);
        var af = ac.Text == StringTable.CachedString209();
        // A typed separator is dropped at the group boundaries that FormatActivationCode uses.
        if (af && ae is 1 or 4 or 6 or 8 or 10) return;
        var ag = NormalizeActivationCode(ac.Text);
        // Typing overwrites rather than inserts where characters exist: with "ABC", caret 1 and
        // input "X", the result is "AXC" with caret 2, while at the end nothing is overwritten and
        // the character is appended.
        var ah = Math.Min(ag.Length, ad.Length - ae);
        SetActivationCode(ad.Remove(ae, ah).Insert(ae, ag), ae + ag.Length);
    }

    private void OnActivationPreviewKeyDown(object ab, System.Windows.Input.KeyEventArgs ac)
    {
        var ad = ActivationCodeBox.Password;
        var ae = Math.Min(_activationCellIndex, ad.Length);
        var af = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        // Ctrl+V and Shift+Insert both go through PasteActivationCode, so pasted text is
        // normalized and length-checked like typed text.
        if (af && ac.Key == Key.V || (Keyboard.Modifiers & ModifierKeys.Shift) != 0 && ac.Key == Key.Insert) { ac.Handled = true; PasteActivationCode(); return; }
        if (af && ac.Key == Key.A) { ac.Handled = true; _activationSelectAll = true; RefreshActivationCells(); return; }
        // Copy and cut are swallowed, so the code cannot be taken out of the cells through the
        // clipboard.
        if (af && ac.Key is Key.C or Key.X) { ac.Handled = true; return; }
        switch (ac.Key)
        {
            case Key.Enter:
                ac.Handled = true;
                SubmitActivationAsync();
                break;
            case Key.Back:
                ac.Handled = true;
                // Backspace at caret 0 removes the first character instead of doing nothing, and
                // the caret stays at 0.
                if (_activationSelectAll) SetActivationCode(StringTable.CachedString1(), 0);
                else if (ae > 0) SetActivationCode(ad.Remove(ae - 1, 1), ae - 1);
                else if (ad.Length > 0) SetActivationCode(ad.Remove(0, 1), 0);
                break;
            case Key.Delete:
                ac.Handled = true;
                if (_activationSelectAll) SetActivationCode(StringTable.CachedString1(), 0);
                else if (ae < ad.Length) SetActivationCode(ad.Remove(ae, 1), ae);
                break;
            case Key.Left:
                ac.Handled = true;
                _activationSelectAll = false;
                FocusActivationCell(Math.Max(0, ae - 1));
                break;
            case Key.Right:
                ac.Handled = true;
                _activationSelectAll = false;
                // Right moves at most to the password length, one past the last character, and
                // never into trailing empty cells.
                FocusActivationCell(Math.Min(ad.Length, ae + 1));
                break;
            case Key.Home:
                ac.Handled = true;
                _activationSelectAll = false;
                FocusActivationCell(0);
                break;
            case Key.End:
                ac.Handled = true;
                _activationSelectAll = false;
                FocusActivationCell(ad.Length);
                break;
        }
    }

    private bool IsDisclosureAccepted()
    {
        // Acceptance means that the file's trimmed content equals the same string
        // OnDisclosureAcceptClicked writes; a missing, different or unreadable file counts as not
        // accepted.
        try { return File.Exists(DisclosurePath) && File.ReadAllText(DisclosurePath).Trim() == StringTable.CachedString217(); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    private void ResetRegionSetup()
    {
        InternationalRegionOption.IsChecked = false;
        RussiaRegionOption.IsChecked = false;
        RegionContinueButton.IsEnabled = false;
        RegionContinueButton.Content = StringTable.CachedString218();
        RegionSetupFeedback.Text = StringTable.CachedString1();
        RegionSetupIntro.Text = StringTable.CachedString219();
    }

    private void RouteAfterDisclosureCheck()
    {
        // The disclosure page is skipped once accepted, and its error text is cleared only when
        // that page is shown.
        if (IsDisclosureAccepted()) ShowPage(ActivationStep.RegionSetup);
        else
        {
            DisclosureError.Text = StringTable.CachedString1();
            ShowPage(ActivationStep.Disclosure);
        }
    }

    private void ShowCommitProgress()
    {
        // The progress view and the error view are mutually exclusive: this hides the error text
        // and the retry and back buttons that ShowCommitError reveals.
        CommitProgress.Visibility = Visibility.Visible;
        CommitProgressMessage.Text = StringTable.CachedString220();
        CommitError.Text = StringTable.CachedString1();
        CommitError.Visibility = Visibility.Collapsed;
        CommitRetryButton.Visibility = Visibility.Collapsed;
        CommitBackButton.Visibility = Visibility.Collapsed;
    }

    private void ShowCommitError(string ab)
    {
        CommitProgress.Visibility = Visibility.Collapsed;
        CommitProgressMessage.Text = StringTable.CachedString221();
        CommitError.Text = ab;
        CommitError.Visibility = Visibility.Visible;
        CommitRetryButton.Visibility = Visibility.Visible;
        CommitBackButton.Visibility = Visibility.Visible;
    }

    private void OnCommitBackClicked(object ab, RoutedEventArgs ac)
    {
        // Ignored while a commit is running; otherwise it drops the pending code and returns to
        // code entry with the caret at the end.
        if (_commitBusy) return;
        _pendingCode = null;
        CommitError.Text = StringTable.CachedString1();
        ActivationFeedback.Text = StringTable.CachedString1();
        ShowPage(ActivationStep.Code);
        MoveCaretToEnd();
    }

    private void OpenDisclosureLink(object ab, System.Windows.RoutedEventArgs ac)
    {
        try
        {
            // Opened through the shell so that the system's default handler opens the target; any
            // failure only shows an error on the disclosure page.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(StringTable.CachedString222()) { UseShellExecute = true });
        }
        catch (Exception)
        {
            DisclosureError.Text = StringTable.CachedString223();
        }
    }

    private void OnDisclosureScrollChanged(object ab, ScrollChangedEventArgs ac)
    {
        if (DisclosureContinueButton == null || DisclosurePolicyScroll == null) return;
        // Continue becomes enabled only after the policy is scrolled to within 3 px of its end,
        // and it is re-evaluated only when a scroll change event fires.
        DisclosureContinueButton.IsEnabled = DisclosurePolicyScroll.VerticalOffset + DisclosurePolicyScroll.ViewportHeight >= DisclosurePolicyScroll.ExtentHeight - 3;
    }

    private void OnDisclosureAcceptClicked(object ab, RoutedEventArgs ac)
    {
        try
        {
            // Creates the parent folder first, so a first run can write the acceptance file; IO
            // and permission failures show distinct messages and keep the user on the page.
            Directory.CreateDirectory(Path.GetDirectoryName(DisclosurePath)!);
            File.WriteAllText(DisclosurePath, StringTable.CachedString217());
            DisclosureError.Text = StringTable.CachedString1();
            ShowPage(ActivationStep.RegionSetup);
        }
        catch (IOException) { DisclosureError.Text = StringTable.CachedString224(); }
        catch (UnauthorizedAccessException) { DisclosureError.Text = StringTable.CachedString225(); }
    }

    private void OnAutoConnectToggleClicked(object ab, RoutedEventArgs ac)
    {
        DisconnectVpn();
    }

    private static string AutoConnectShortcut
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), StringTable.CachedString226());

    private static bool IsAutoConnectEnabled() => File.Exists(AutoConnectShortcut);
}
