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
    private TunnelRelay? _tunnelRelay;
    private SocksTunnelClient? _tunnelClient;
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

    private static string NormalizeActivationCode(string code)
        => Regex.IsMatch(code, StringTable.CachedString208()) ? code.Replace(StringTable.CachedString209(), StringTable.CachedString1()) : code;

    private static string FormatActivationCode(string code)
        => Regex.IsMatch(code, StringTable.CachedString210()) ? $"{code[..1]}{StringTable.CachedString209()}{code[1..4]}{StringTable.CachedString209()}{code[4..6]}{StringTable.CachedString209()}{code[6..8]}{StringTable.CachedString209()}{code[8..10]}{StringTable.CachedString209()}{code[10..]}" : code;

    private Grid CreateCellRow()
    {
        // Builds one 16-column row: columns listed in SlotColumns get star width for a cell, and
        // every other column is 10 px wide and holds a non-clickable separator glyph.
        var row = new Grid();
        for (var column = 0; column < 16; column++)
        {
            var isSlot = Array.Exists(SlotColumns, slotColumn => slotColumn == column);
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = isSlot ? new GridLength(1, GridUnitType.Star) : new GridLength(10) });
            if (isSlot) continue;
            var separator = new TextBlock { Text = StringTable.CachedString209(), FontSize = 17, Foreground = Ink, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 4) };
            separator.IsHitTestVisible = false;
            Grid.SetColumn(separator, column);
            row.Children.Add(separator);
        }
        ActivationCellsPanel.Children.Add(row);
        return row;
    }

    private void OnActivationCellsLoaded(object sender, RoutedEventArgs e)
        => RefreshActivationCells();

    private void RefreshActivationCells()
    {
        if (_refreshingActivationCells || ActivationCellsPanel is null || ActivationCodeBox is null) return;
        _refreshingActivationCells = true;
        try
        {
            var code = ActivationCodeBox.Password;
            // Rounds the code length up to a whole number of rows, with at least one row, capped
            // at the limit: length 0 gives 11, length 12 gives 22, and length 25 gives 33, capped
            // to 32.
            var cellCount = Math.Min(ActivationCellLimit, Math.Max(StandardActivationLength, (code.Length + StandardActivationLength - 1) / StandardActivationLength * StandardActivationLength));
            while (_activationSlots.Count > cellCount)
            {
                var lastCell = _activationSlots[^1];
                ((Grid)lastCell.Parent).Children.Remove(lastCell);
                _activationSlots.RemoveAt(_activationSlots.Count - 1);
            }
            while (ActivationCellsPanel.Children.Count > (cellCount + 10) / StandardActivationLength) ActivationCellsPanel.Children.RemoveAt(ActivationCellsPanel.Children.Count - 1);
            while (_activationSlots.Count < cellCount)
            {
                // Only the first cell is a tab stop, so Tab enters the code once instead of
                // stepping through every cell; the empty ContextMenu replaces the TextBox default
                // menu.
                var cell = new TextBox { MaxLength = 1, CharacterCasing = CharacterCasing.Upper, FontSize = 19, Padding = new Thickness(0), TextAlignment = TextAlignment.Center, Margin = new Thickness(2, 3, 2, 3), Height = 40, BorderThickness = new Thickness(0), BorderBrush = _cellLine, Background = Brushes.Transparent, Foreground = Ink, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center, VerticalContentAlignment = System.Windows.VerticalAlignment.Center, IsTabStop = _activationSlots.Count == 0, ContextMenu = new ContextMenu() };
                cell.Tag = _activationSlots.Count;
                AutomationProperties.SetName(cell, $"{StringTable.CachedString211()}{_activationSlots.Count + 1}");
                // The template reduces each cell to a content host plus a 20 px underline whose
                // colour is bound to the cell's own properties, so setting BorderBrush later
                // recolours the underline.
                var template = new ControlTemplate(typeof(TextBox));
                var root = new FrameworkElementFactory(typeof(Grid));
                root.SetBinding(Panel.BackgroundProperty, new Binding(StringTable.CachedString212()) { RelativeSource = RelativeSource.TemplatedParent });
                var host = new FrameworkElementFactory(typeof(ScrollViewer), StringTable.CachedString213());
                host.SetValue(MarginProperty, new Thickness(0, 0, 0, 3));
                host.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
                host.SetValue(VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
                root.AppendChild(host);
                var underline = new FrameworkElementFactory(typeof(Border));
                underline.SetValue(WidthProperty, 20.0);
                underline.SetValue(HeightProperty, 1.8);
                underline.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
                underline.SetValue(VerticalAlignmentProperty, System.Windows.VerticalAlignment.Bottom);
                underline.SetValue(Border.CornerRadiusProperty, new CornerRadius(0.9));
                underline.SetValue(IsHitTestVisibleProperty, false);
                underline.SetBinding(Border.BackgroundProperty, new Binding(StringTable.CachedString214()) { RelativeSource = RelativeSource.TemplatedParent });
                root.AppendChild(underline);
                template.VisualTree = root;
                cell.Template = template;
                cell.GotKeyboardFocus += (_, __) => FocusActivationCell(_activationSlots.IndexOf(cell));
                cell.LostKeyboardFocus += OnKeyboardFocusChanged;
                // Focus is deferred through the dispatcher so that it runs after the TextBox has
                // finished handling the click, which would otherwise leave focus wherever the
                // click landed.
                cell.PreviewMouseLeftButtonDown += (_, __) => { _activationSelectAll = false; Dispatcher.BeginInvoke(() => FocusActivationCell(_activationSlots.IndexOf(cell))); };
                cell.PreviewTextInput += OnActivationPreviewTextInput;
                cell.PreviewKeyDown += OnActivationPreviewKeyDown;
                DataObject.AddPastingHandler(cell, OnPastingBlocked);
                // A new row is created whenever the slot index starts a multiple of 11; otherwise
                // the cell joins the existing row at index / 11.
                var row = _activationSlots.Count % StandardActivationLength == 0 ? CreateCellRow() : (Grid)ActivationCellsPanel.Children[_activationSlots.Count / StandardActivationLength];
                Grid.SetColumn(cell, SlotColumns[_activationSlots.Count % StandardActivationLength]);
                row.Children.Add(cell);
                _activationSlots.Add(cell);
            }
            for (var index = 0; index < cellCount; index++)
            {
                var cell = _activationSlots[index];
                var character = index < code.Length ? code.Substring(index, 1) : StringTable.CachedString1();
                if (cell.Text != character) cell.Text = character;
                // A cell is highlighted when it has focus, or, when no cell has focus, when it is
                // the caret cell: for a 5-character code in 11 cells, that is cell 5.
                var highlighted = cell.IsKeyboardFocusWithin || index == Math.Min(code.Length, cellCount - 1) && !ActivationCellsPanel.IsKeyboardFocusWithin;
                cell.BorderBrush = highlighted ? Green : _cellLine;
                cell.BorderThickness = new Thickness(0);
                // Select-all shading covers only cells that hold a character, not the empty
                // trailing cells.
                cell.Background = _activationSelectAll && index < code.Length ? Selected : Brushes.Transparent;
            }
        }
        finally { _refreshingActivationCells = false; }
    }

    private void FocusActivationCell(int index)
    {
        RefreshActivationCells();
        if (_activationSlots.Count == 0) return;
        // Focus is clamped to an existing cell, while the caret index is clamped to the password
        // length. With 11 characters, index 11 focuses cell 10 but keeps the caret at 11, so the
        // next key appends a character and the refresh grows the grid to 22 cells.
        var cellIndex = Math.Clamp(index, 0, _activationSlots.Count - 1);
        _activationSlots[cellIndex].Focus();
        _activationCellIndex = Math.Clamp(index, 0, ActivationCodeBox.Password.Length);
    }

    private void MoveCaretToEnd() => FocusActivationCell(ActivationCodeBox.Password.Length);

    private void SetActivationCode(string code, int caret)
    {
        // An over-long code is rejected whole, and the previous password stays unchanged.
        if (code.Length > ActivationCellLimit)
        {
            ActivationFeedback.Text = StringTable.CachedString215();
            ActivationFeedback.Foreground = Error;
            return;
        }
        _activationSelectAll = false;
        // Writing Password raises the change handler, which redraws the cells before
        // FocusActivationCell runs.
        ActivationCodeBox.Password = code.ToUpperInvariant();
        ActivationFeedback.Text = StringTable.CachedString1();
        FocusActivationCell(caret);
    }

    private void PasteActivationCode()
    {
        try
        {
            if (System.Windows.Clipboard.ContainsText())
            {
                // Clipboard text is trimmed and normalized, then the caret goes to its end;
                // clipboard access failures surface as ExternalException.
                var code = NormalizeActivationCode(System.Windows.Clipboard.GetText().Trim());
                SetActivationCode(code, code.Length);
            }
        }
        catch (ExternalException)
        {
            ActivationFeedback.Text = StringTable.CachedString216();
            ActivationFeedback.Foreground = Error;
        }
    }

    private void OnActivationPreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Always marked handled so that the cell TextBox never edits itself; every edit goes
        // through the password string instead.
        e.Handled = true;
        if (string.IsNullOrEmpty(e.Text) || e.Text.Any(char.IsControl)) return;
        var code = _activationSelectAll ? StringTable.CachedString1() : ActivationCodeBox.Password;
        var caret = _activationSelectAll ? 0 : Math.Min(_activationCellIndex, code.Length);
        var isSeparator = e.Text == StringTable.CachedString209();
        // A typed separator is dropped at the group boundaries that FormatActivationCode uses.
        if (isSeparator && caret is 1 or 4 or 6 or 8 or 10) return;
        var input = NormalizeActivationCode(e.Text);
        // Typing overwrites rather than inserts where characters exist: with "ABC", caret 1 and
        // input "X", the result is "AXC" with caret 2, while at the end nothing is overwritten and
        // the character is appended.
        var overwritten = Math.Min(input.Length, code.Length - caret);
        SetActivationCode(code.Remove(caret, overwritten).Insert(caret, input), caret + input.Length);
    }

    private void OnActivationPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        var code = ActivationCodeBox.Password;
        var caret = Math.Min(_activationCellIndex, code.Length);
        var control = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        // Ctrl+V and Shift+Insert both go through PasteActivationCode, so pasted text is
        // normalized and length-checked like typed text.
        if (control && e.Key == Key.V || (Keyboard.Modifiers & ModifierKeys.Shift) != 0 && e.Key == Key.Insert) { e.Handled = true; PasteActivationCode(); return; }
        if (control && e.Key == Key.A) { e.Handled = true; _activationSelectAll = true; RefreshActivationCells(); return; }
        // Copy and cut are swallowed, so the code cannot be taken out of the cells through the
        // clipboard.
        if (control && e.Key is Key.C or Key.X) { e.Handled = true; return; }
        switch (e.Key)
        {
            case Key.Enter:
                e.Handled = true;
                SubmitActivationAsync();
                break;
            case Key.Back:
                e.Handled = true;
                // Backspace at caret 0 removes the first character instead of doing nothing, and
                // the caret stays at 0.
                if (_activationSelectAll) SetActivationCode(StringTable.CachedString1(), 0);
                else if (caret > 0) SetActivationCode(code.Remove(caret - 1, 1), caret - 1);
                else if (code.Length > 0) SetActivationCode(code.Remove(0, 1), 0);
                break;
            case Key.Delete:
                e.Handled = true;
                if (_activationSelectAll) SetActivationCode(StringTable.CachedString1(), 0);
                else if (caret < code.Length) SetActivationCode(code.Remove(caret, 1), caret);
                break;
            case Key.Left:
                e.Handled = true;
                _activationSelectAll = false;
                FocusActivationCell(Math.Max(0, caret - 1));
                break;
            case Key.Right:
                e.Handled = true;
                _activationSelectAll = false;
                // Right moves at most to the password length, one past the last character, and
                // never into trailing empty cells.
                FocusActivationCell(Math.Min(code.Length, caret + 1));
                break;
            case Key.Home:
                e.Handled = true;
                _activationSelectAll = false;
                FocusActivationCell(0);
                break;
            case Key.End:
                e.Handled = true;
                _activationSelectAll = false;
                FocusActivationCell(code.Length);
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

    private void ShowCommitError(string message)
    {
        CommitProgress.Visibility = Visibility.Collapsed;
        CommitProgressMessage.Text = StringTable.CachedString221();
        CommitError.Text = message;
        CommitError.Visibility = Visibility.Visible;
        CommitRetryButton.Visibility = Visibility.Visible;
        CommitBackButton.Visibility = Visibility.Visible;
    }

    private void OnCommitBackClicked(object sender, RoutedEventArgs e)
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

    private void OpenDisclosureLink(object sender, System.Windows.RoutedEventArgs e)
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

    private void OnDisclosureScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (DisclosureContinueButton == null || DisclosurePolicyScroll == null) return;
        // Continue becomes enabled only after the policy is scrolled to within 3 px of its end,
        // and it is re-evaluated only when a scroll change event fires.
        DisclosureContinueButton.IsEnabled = DisclosurePolicyScroll.VerticalOffset + DisclosurePolicyScroll.ViewportHeight >= DisclosurePolicyScroll.ExtentHeight - 3;
    }

    private void OnDisclosureAcceptClicked(object sender, RoutedEventArgs e)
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

    private void OnDisclosureDeclineClicked(object sender, RoutedEventArgs e)
    {
        ExitApplication();
    }

    private static string AutoConnectShortcut
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), StringTable.CachedString226());

    private static bool IsAutoConnectEnabled() => File.Exists(AutoConnectShortcut);
}
