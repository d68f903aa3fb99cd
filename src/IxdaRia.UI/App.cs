using System.Windows;
using IxdaRia.UI.Services;
using IxdaRia.UI.ViewModels;

namespace IxdaRia.UI;

/// <summary>
/// The control panel's start: connects to the service, then shows the main window and the tray icon.
/// </summary>
public class App : Application
{
    private readonly ServiceClient _serviceClient = new();
    private MainViewModel? _viewModel;
    private TrayIconService? _trayIcon;

    [STAThread]
    public static void Main() => new App().Run();

    /// <summary>
    /// With async void, an exception here reaches no caller. The window and tray icon appear before
    /// connecting, and data loads only if the connection succeeds.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _viewModel = new MainViewModel(_serviceClient);
        MainWindow = new Window { Title = "IxdaRia", Width = 900, Height = 650, DataContext = _viewModel };
        _trayIcon = new TrayIconService(MainWindow, _viewModel);
        // Minimizing hides the window to the tray instead of the taskbar.
        MainWindow.StateChanged += (_, _) => { if (MainWindow.WindowState == WindowState.Minimized) _trayIcon.MinimizeToTray(); };
        MainWindow.Show();
        _trayIcon.Show();

        if (await _serviceClient.ConnectAsync())
            await _viewModel.LoadAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The view model is cleaned up before the client it uses is disposed.
        _viewModel?.Cleanup();
        _trayIcon?.Dispose();
        _serviceClient.Dispose();
        base.OnExit(e);
    }
}
