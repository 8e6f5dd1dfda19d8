using System;
using System.Drawing;
using System.Windows.Forms;

using MelleVel.App.Logic;

namespace MelleVel.App.Hosting;

/// <summary>
/// The tray icon and its menu: open, settings and exit.
///
/// Left-click shows the menu as well; a double-click opens the app.
/// </summary>
internal sealed class AppTray : IDisposable
{
    readonly NotifyIcon _icon;
    readonly Icon _image;
    readonly ContextMenuStrip _menu;
    readonly ToolStripMenuItem _open, _exit, _settings;
    readonly Func<UiStrings> _strings;

    public AppTray(
        string exe,
        Action open,
        Action settings,
        Action exit,
        Func<UiStrings> strings)
    {
        _strings = strings;
        // The clone gives this class its own icon, so disposing _image never touches the shared
        // system icon.
        _image = Icon.ExtractAssociatedIcon(exe) ?? (Icon)SystemIcons.Application.Clone();

        _menu = new ContextMenuStrip();
        _open = new ToolStripMenuItem();
        _exit = new ToolStripMenuItem();
        _settings = new ToolStripMenuItem();
        _open.Click += (_, _) => open();
        _exit.Click += (_, _) => exit();
        _settings.Click += (_, _) => settings();
        _menu.Items.Add(_open);
        _menu.Items.Add(_settings);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(_exit);
        // Labels are refreshed each time the menu opens, so a language change shows without
        // rebuilding the tray.
        _menu.Opening += (_, _) => UpdateLabels();

        _icon = new NotifyIcon { Icon = _image, Text = "MelleVel", ContextMenuStrip = _menu };

        // A left click shows the same menu as a right click.
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                _menu.Show(Cursor.Position);
            }
        };
        _icon.DoubleClick += (_, _) =>
        {
            _menu.Close(); // the single click above may have opened it already
            open();
        };
    }

    void UpdateLabels()
    {
        var s = _strings();
        _open.Text = s.KidsTrayOpen;
        _exit.Text = s.KidsExit;
        _settings.Text = s.SettingsTitle;
    }

    public void Show()
    {
        UpdateLabels();
        _icon.Visible = true;
    }

    public void Hide()
    {
        _icon.Visible = false;
    }

    public void Dispose()
    {
        // The icon is hidden before it is disposed, so it leaves the notification area as the
        // object goes.
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
        _image.Dispose();
    }
}
