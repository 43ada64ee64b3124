/*
 * The notification-area icon. Its menu is rebuilt through buildMenu each time it opens, so it
 * shows the window's state at that moment, and a double-click calls open.
 */
using System.Drawing;
using System.Windows;
using Forms = System.Windows.Forms;

namespace Dornefen.Windows;

internal sealed class TrayIcon : IDisposable
{
    private readonly Forms.NotifyIcon _icon;

    public TrayIcon(Window window, Action open, Action<Forms.ContextMenuStrip> buildMenu)
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Opening += (_, e) =>
        {
            menu.Items.Clear();
            buildMenu(menu);
            e.Cancel = menu.Items.Count == 0;
        };
        _icon = new Forms.NotifyIcon
        {
            Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application,
            Text = window.Title,
            ContextMenuStrip = menu,
            Visible = true
        };
        _icon.DoubleClick += (_, _) => open();
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
