/*
 * Wraps a WinForms NotifyIcon and its dark context menu around a WPF main window and its
 * MainViewModel. The constructor builds the menu before the icon, then listens to the view model's
 * PropertyChanged so the bypass and mute items, the tooltip and the active-preset label follow its
 * state. Menu actions run their view model commands through the window's Dispatcher. The icon
 * starts hidden until Show or MinimizeToTray makes it visible. Dispose hides it and releases the
 * generated icon, the NotifyIcon and the menu.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using IxdaRia.UI.ViewModels;

namespace IxdaRia.UI.Services;

/// <summary>
/// Manages the system tray icon with context menu and notifications.
/// Handles minimize-to-tray and provides quick access to key actions.
/// </summary>
public class TrayIconService : IDisposable
{
    private readonly NotifyIcon _trayIcon;
    private readonly System.Windows.Window _mainWindow;
    private readonly MainViewModel _viewModel;
    private readonly ContextMenuStrip _contextMenu;
    private ToolStripMenuItem? _bypassItem;
    private ToolStripMenuItem? _muteItem;
    private ToolStripMenuItem? _activePresetItem;

    public TrayIconService(System.Windows.Window mainWindow, MainViewModel viewModel)
    {
        _mainWindow = mainWindow;
        _viewModel = viewModel;
        // BuildContextMenu assigns _bypassItem, _muteItem and _activePresetItem. The Update
        // methods dereference these with '!', so it must run before the PropertyChanged handler is
        // attached.
        _contextMenu = BuildContextMenu();

        _trayIcon = new NotifyIcon
        {
            Text = "IxdaRia — Audio Enhancement Suite",
            Icon = CreateAppIcon(),
            Visible = false,
            ContextMenuStrip = _contextMenu
        };

        _trayIcon.DoubleClick += (_, _) => ShowMainWindow();

        // Listen for bypass/mute/preset changes to update tray icon
        _viewModel.PropertyChanged += (_, e) =>
        {
            // The bypass and mute items only reflect view model state after their first change
            // notification. The preset label is seeded when the menu is built.
            if (e.PropertyName == nameof(MainViewModel.IsBypassed)) UpdateBypassState();
            if (e.PropertyName == nameof(MainViewModel.IsMuted)) UpdateMuteState();
            if (e.PropertyName == nameof(MainViewModel.ActivePresetName)) UpdatePresetDisplay();
        };
    }

    public void Show()
    {
        _trayIcon.Visible = true;
    }

    public void Hide()
    {
        _trayIcon.Visible = false;
    }

    public void MinimizeToTray()
    {
        _mainWindow.Hide();
        _trayIcon.Visible = true;
        // The first argument is the balloon timeout in milliseconds. The window is hidden, not
        // closed, so it can be restored by ShowMainWindow.
        _trayIcon.ShowBalloonTip(2000, "IxdaRia",
            "Audio processing continues in the background. Double-click tray icon to restore.",
            ToolTipIcon.Info);
    }

    /// <summary>
    /// ShowMainWindow undoes MinimizeToTray. It shows the window, restores it from any minimized
    /// state, then activates it. The tray icon is left visible.
    /// </summary>
    public void ShowMainWindow()
    {
        _mainWindow.ShowInTaskbar = true;
        _mainWindow.Show();
        _mainWindow.WindowState = System.Windows.WindowState.Normal;
        _mainWindow.Activate();
    }

    public void ShowNotification(string title, string message, ToolTipIcon icon = ToolTipIcon.Info)
    {
        _trayIcon.ShowBalloonTip(3000, title, message, icon);
    }

    private ContextMenuStrip BuildContextMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Renderer = new DarkMenuRenderer();

        // Title
        var titleItem = new ToolStripMenuItem("⚡ IxdaRia")
        {
            Enabled = false,
            Font = new Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold)
        };
        menu.Items.Add(titleItem);
        menu.Items.Add(new ToolStripSeparator());

        // Show
        var showItem = new ToolStripMenuItem("Show IxdaRia", null, (_, _) => ShowMainWindow())
        {
            Font = new Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold)
        };
        menu.Items.Add(showItem);
        menu.Items.Add(new ToolStripSeparator());

        // Quick toggles
        _bypassItem = new ToolStripMenuItem("Bypass Processing", null, (_, _) =>
        {
            // The command runs synchronously on the main window's dispatcher thread, and the click
            // handler waits until it finishes.
            _mainWindow.Dispatcher.Invoke(() => _viewModel.ToggleBypassCommand.Execute(null));
        });
        menu.Items.Add(_bypassItem);

        _muteItem = new ToolStripMenuItem("Mute Output", null, (_, _) =>
        {
            _mainWindow.Dispatcher.Invoke(() => _viewModel.ToggleMuteCommand.Execute(null));
        });
        menu.Items.Add(_muteItem);

        menu.Items.Add(new ToolStripSeparator());

        // Quick Presets submenu — built dynamically via DropDownOpening
        var presetsMenu = new ToolStripMenuItem("🎵 Quick Presets");
        // The submenu is rebuilt on every opening, so it reflects the current Presets and
        // ActivePrograms. Clearing it first stops duplicates from piling up. For example, 3
        // presets and 2 programs give 3 preset items with 2 program children each. With no active
        // programs, the preset items have no children.
        presetsMenu.DropDownOpening += (s, e) =>
        {
            presetsMenu.DropDownItems.Clear();
            foreach (var preset in _viewModel.Presets)
            {
                var presetItem = new ToolStripMenuItem(preset.Name);
                foreach (var program in _viewModel.ActivePrograms)
                {
                    presetItem.DropDownItems.Add(new ToolStripMenuItem(program.ProcessName, null, async (_, _) =>
                    {
                        await _mainWindow.Dispatcher.InvokeAsync(async () =>
                        {
                            // The selection is switched to the target program so the preset and
                            // save commands act on it. The previous selection is then put back, so
                            // the window's own selection is not left changed.
                            var prevSelected = _viewModel.SelectedProgramId;
                            _viewModel.SelectedProgramId = program.ProcessId;
                            await _viewModel.SelectPresetCommand.ExecuteAsync(preset.Id);
                            // A ProcessId of 0 applies the preset without running SaveAppCommand.
                            if (program.ProcessId != 0) await _viewModel.SaveAppCommand.ExecuteAsync(null);
                            _viewModel.SelectedProgramId = prevSelected;
                        });
                    }));
                }
                presetsMenu.DropDownItems.Add(presetItem);
            }
        };
        menu.Items.Add(presetsMenu);

        // This label is disabled, so it is display-only. UpdatePresetDisplay rewrites it when
        // ActivePresetName changes.
        _activePresetItem = new ToolStripMenuItem("Active: " + _viewModel.ActivePresetName)
        {
            Enabled = false
        };
        menu.Items.Add(_activePresetItem);

        menu.Items.Add(new ToolStripSeparator());

        // Exit
        var exitItem = new ToolStripMenuItem("Exit IxdaRia", null, (_, _) =>
        {
            _trayIcon.Visible = false;
            // The view model's Cleanup runs on the dispatcher thread before the WPF application
            // shuts down.
            _mainWindow.Dispatcher.Invoke(() =>
            {
                _viewModel.Cleanup();
                System.Windows.Application.Current.Shutdown();
            });
        });
        menu.Items.Add(exitItem);

        return menu;
    }

    private void UpdateBypassState()
    {
        // The state is shown both as a check mark and as a prefixed label. The tooltip also
        // switches to the bypassed text.
        _bypassItem!.Checked = _viewModel.IsBypassed;
        _bypassItem.Text = _viewModel.IsBypassed ? "✓ Bypass Processing" : "Bypass Processing";
        _trayIcon.Text = _viewModel.IsBypassed ? "IxdaRia — BYPASSED" : "IxdaRia — Audio Enhancement Suite";
    }

    private void UpdateMuteState()
    {
        _muteItem!.Checked = _viewModel.IsMuted;
        _muteItem.Text = _viewModel.IsMuted ? "✓ Mute Output" : "Mute Output";
    }

    private void UpdatePresetDisplay()
    {
        _activePresetItem!.Text = "Active: " + _viewModel.ActivePresetName;
    }

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);

    private static Icon CreateAppIcon()
    {
        // Create a simple icon programmatically
        using var bmp = new System.Drawing.Bitmap(32, 32);
        using var g = System.Drawing.Graphics.FromImage(bmp);
        using var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(124, 58, 237)); // Violet
        // A 30x30 circle drawn at offset 1,1 leaves a one-pixel margin inside the 32x32 bitmap.
        g.FillEllipse(brush, 1, 1, 30, 30);
        using var textBrush = new System.Drawing.SolidBrush(System.Drawing.Color.White);
        using var font = new System.Drawing.Font("Segoe UI", 14, System.Drawing.FontStyle.Bold);
        var sf = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center };
        g.DrawString("⚡", font, textBrush, new System.Drawing.RectangleF(0, 0, 32, 32), sf);
        var hIcon = bmp.GetHicon();
        var icon = (Icon)Icon.FromHandle(hIcon).Clone(); // a copy that owns its handle, released with the icon
        // GetHicon creates a native handle that Icon.FromHandle does not take ownership of, so it
        // is freed here once the clone exists.
        DestroyIcon(hIcon);
        return icon;
    }

    /// <summary>Dark themed renderer for the context menu.</summary>
    private class DarkMenuRenderer : ToolStripProfessionalRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(30, 30, 50));
            e.Graphics.FillRectangle(brush, e.AffectedBounds);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Only selected, enabled items are highlighted. The disabled title and the Active
            // label never light up on hover.
            if (e.Item.Selected && e.Item.Enabled)
            {
                using var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(50, 50, 80));
                e.Graphics.FillRectangle(brush, e.Item.ContentRectangle);
            }
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Enabled items get the light text color and disabled items the dimmer one. The base
            // renderer then draws the text with that color.
            e.TextColor = e.Item.Enabled
                ? System.Drawing.Color.FromArgb(226, 232, 240)
                : System.Drawing.Color.FromArgb(100, 116, 139);
            base.OnRenderItemText(e);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            using var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(45, 45, 74));
            // The separator is a single line at the vertical middle of the item's content area,
            // spanning the item's full width.
            int y = e.Item.ContentRectangle.Height / 2;
            e.Graphics.DrawLine(pen, 0, y, e.Item.Width, y);
        }
    }

    /// <summary>
    /// The Icon assigned in the constructor is disposed separately before the NotifyIcon, and the
    /// menu is disposed last.
    /// </summary>
    public void Dispose()
    {
        _trayIcon.Visible = false;
        _trayIcon.Icon?.Dispose();
        _trayIcon.Dispose();
        _contextMenu.Dispose();
    }
}
