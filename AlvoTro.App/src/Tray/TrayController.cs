using System.Windows.Input;
using Avalonia.Controls;

namespace AlvoTro.App.Tray;

public sealed class TrayController
{
    private readonly MainWindow _window;
    private readonly Action? _shutdown;

    public TrayController(MainWindow window, bool trayAvailable, bool startInTray, Action? shutdown = null)
    {
        ArgumentNullException.ThrowIfNull(window);
        _window = window;
        _shutdown = shutdown;
        // Starting in the tray without a tray to be in would leave a process with no window and no way back.
        ShowsWindowAtStart = !(trayAvailable && startInTray);
        // Closing hides to the tray only when a tray exists; otherwise closing must really close.
        window.CloseToTray = trayAvailable;

        var menu = new NativeMenu();
        menu.Items.Add(new NativeMenuItem("Open AlvoTro") { Command = new MenuCommand(Open) });
        menu.Items.Add(new NativeMenuItem("Quit") { Command = new MenuCommand(Quit) });

        Icon = new TrayIcon
        {
            Icon = TrayGlyph.Create(),
            ToolTipText = "AlvoTro",
            Menu = menu,
            IsVisible = trayAvailable,
        };
        Icon.Clicked += (_, _) => Open();
    }

    public TrayIcon Icon { get; }
    public bool ShowsWindowAtStart { get; }

    /// <summary>
    /// Windows and macOS always have a tray, Linux only when a probe of the session bus finds a
    /// StatusNotifierHost.
    /// </summary>
    public static bool IsTrayAvailable() =>
        IsTrayAvailable(OperatingSystem.IsWindows() || OperatingSystem.IsMacOS(),
            OperatingSystem.IsLinux(), StatusNotifierHost.IsRegistered);

    public static bool IsTrayAvailable(bool windowsOrMacOS, bool linux, Func<bool> hostRegistered)
    {
        ArgumentNullException.ThrowIfNull(hostRegistered);
        // The probe runs only on Linux, so other platforms never touch the session bus.
        return windowsOrMacOS || (linux && hostRegistered());
    }

    public void Open()
    {
        _window.Show();
        // Show alone leaves a minimized window minimized.
        if (_window.WindowState == WindowState.Minimized)
        {
            _window.WindowState = WindowState.Normal;
        }
        _window.Activate();
    }

    /// <summary>
    /// The icon is hidden, not disposed.
    /// </summary>
    public void Quit()
    {
        // The window quits first, then the icon is hidden so it does not linger until shutdown
        // finishes.
        _window.Quit();
        Icon.IsVisible = false;
        _shutdown?.Invoke();
    }

    private sealed class MenuCommand(Action run) : ICommand
    {
        /// <summary>
        /// CanExecute is always true, so change notifications are never raised and subscribers are
        /// dropped.
        /// </summary>
        public event EventHandler? CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => run();
    }
}
