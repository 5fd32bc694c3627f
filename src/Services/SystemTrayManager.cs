/*
 * Puts a notification-area icon with a Show, Hide, Settings and Exit menu beside the main window
 * and routes each action to MainWindow on the WPF dispatcher. A left click toggles the window
 * according to its current visibility. Settings saves the window state, loads AppSettings, opens
 * SettingsWindow modally over three named elements of the main window, and then has the window
 * reload its settings. UpdateTrayIcon swaps between a normal and a hidden-state icon taken from
 * embedded resources, with the generic system icon as fallback. The icon appears in the
 * constructor and stays until Dispose.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Drawing = System.Drawing;

namespace TeleprompterApp.Services;

public class SystemTrayManager : IDisposable
{
    private readonly MainWindow _mainWindow;
    private NotifyIcon? _notifyIcon;
    private ContextMenuStrip? _contextMenu;

    public SystemTrayManager(MainWindow mainWindow)
    {
        _mainWindow = mainWindow;
        InitializeSystemTray();
    }

    private void InitializeSystemTray()
    {
        // Visible at once, so the icon appears as soon as the manager is constructed.
        _notifyIcon = new NotifyIcon
        {
            Visible = true,
            Text = "Teleprompter",
            Icon = GetAppIcon(true)
        };

        _contextMenu = new ContextMenuStrip();
        
        // Each item calls a method below, which is what carries the action onto the WPF
        // dispatcher.
        var showMenuItem = new ToolStripMenuItem("Show", null, (s, e) => ShowTeleprompter());
        var hideMenuItem = new ToolStripMenuItem("Hide", null, (s, e) => HideTeleprompter());
        var settingsMenuItem = new ToolStripMenuItem("Settings", null, (s, e) => ShowSettings());
        var exitMenuItem = new ToolStripMenuItem("Exit", null, (s, e) => ExitApplication());

        _contextMenu.Items.Add(showMenuItem);
        _contextMenu.Items.Add(hideMenuItem);
        _contextMenu.Items.Add(new ToolStripSeparator());
        _contextMenu.Items.Add(settingsMenuItem);
        _contextMenu.Items.Add(new ToolStripSeparator());
        _contextMenu.Items.Add(exitMenuItem);

        // Right clicks open this menu; left clicks are handled in NotifyIcon_MouseClick.
        _notifyIcon.ContextMenuStrip = _contextMenu;
        _notifyIcon.MouseClick += NotifyIcon_MouseClick;
    }

    private void NotifyIcon_MouseClick(object? sender, MouseEventArgs e)
    {
        // Only the left button toggles the window; other buttons are ignored here.
        if (e.Button == MouseButtons.Left)
        {
            if (_mainWindow.Visibility == Visibility.Visible)
                HideTeleprompter();
            else
                ShowTeleprompter();
        }
    }

    private void ShowTeleprompter()
    {
        // Invoke runs the call synchronously on the window's dispatcher thread, which is required
        // for touching WPF elements from a Windows Forms event.
        _mainWindow.Dispatcher.Invoke(new Action(() => _mainWindow.ShowWindow()));
    }

    private void HideTeleprompter()
    {
        _mainWindow.Dispatcher.Invoke(new Action(() => _mainWindow.HideWindow()));
    }


    private void ShowSettings()
    {
        _mainWindow.Dispatcher.Invoke(new Action(() =>
        {
            try
            {
                // As with the ⚙ button, the window's state is saved first so the dialog starts from it.
                _mainWindow.SaveWindowState();
                var settings = Models.AppSettings.Load();
                // FindName returns null for a missing name, which passes the cast and is caught by
                // the null check; an element of another type throws and ends in the message box
                // below.
                var mainBorder = (Border)_mainWindow.FindName("MainBorder");
                var textBlock = (TextBlock)_mainWindow.FindName("TeleprompterText");
                var scrollViewer = (ScrollViewer)_mainWindow.FindName("TextScrollViewer");
                
                if (mainBorder != null && textBlock != null && scrollViewer != null)
                {
                    var settingsWindow = new SettingsWindow(settings, mainBorder, textBlock, scrollViewer);
                    // ShowDialog blocks until the dialog closes, so ReloadSettings runs only
                    // afterwards.
                    settingsWindow.ShowDialog();
                    _mainWindow.ReloadSettings();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Failed to open settings: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }));
    }

    private void ExitApplication()
    {
        // Ends the WPF application; the tray icon itself is removed only when Dispose runs.
        System.Windows.Application.Current.Shutdown();
    }

    public void UpdateTrayIcon(bool isVisible)
    {
        if (_notifyIcon != null)
        {
            // Keeps the old icon so it can be freed after the new one is in place.
            var previous = _notifyIcon.Icon;
            _notifyIcon.Icon = GetAppIcon(isVisible);
            // Each call loads a new icon; the one it replaces is freed, but not the shared system icon.
            if (previous != Drawing.SystemIcons.Application) previous?.Dispose();
        }
    }

    /// <summary>
    /// A new Icon is created on each successful call, so the caller owns it and must dispose it.
    /// </summary>
    private Drawing.Icon GetAppIcon(bool isVisible = true)
    {
        try
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // The name must match the default namespace, folder and file of the embedded resource.
            // Otherwise the generic system icon is used. A hidden window shows the grey icon.
            var resourceName = isVisible ? "TeleprompterApp.Resources.app.ico" : "TeleprompterApp.Resources.app-hidden.ico";
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream != null)
                {
                    return new Drawing.Icon(stream);
                }
            }
        }
        catch { }
        
        // Shared system icon; it must not be disposed, hence the check in UpdateTrayIcon.
        return Drawing.SystemIcons.Application;
    }

    /// <summary>
    /// Disposing the NotifyIcon removes it from the notification area.
    /// </summary>
    public void Dispose()
    {
        _notifyIcon?.Dispose();
        _contextMenu?.Dispose();
    }
}
