using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using AlvoTro.App;
using AlvoTro.App.Tray;
using AlvoTro.Core.Startup;
using AlvoTro.Core.Values;

namespace AlvoTro.Tests;

public class StartTests
{
    [Fact]
    public void TheSimulatorStartsTheProgramUntilItUnregisters()
    {
        using var folder = new TempFolder();
        using var _ = new EnvironmentScope(("XDG_CONFIG_HOME", folder.File("config")), ("XDG_DATA_HOME", folder.File("data")));
        var simulator = Directory.CreateDirectory(folder.File("config/Microsoft Flight Simulator 2024")).FullName;
        var list = Path.Combine(simulator, "exe.xml");

        App.App.StartWithSimulator(true);
        Assert.True(ExeXml.IsRegistered(File.ReadAllText(list)));
        Assert.Contains($"<Path>{Environment.ProcessPath}</Path>", File.ReadAllText(list));
        // The store build is not installed: its folder is not made.
        Assert.False(Directory.Exists(folder.File("data/Packages")));

        App.App.StartWithSimulator(false);
        Assert.False(ExeXml.IsRegistered(File.ReadAllText(list)));

        // A blank list is started anew with the entry in it.
        File.WriteAllText(list, " \n");
        App.App.StartWithSimulator(true);
        Assert.True(ExeXml.IsRegistered(File.ReadAllText(list)));
    }

    [AvaloniaFact]
    public void WithATrayClosingHidesTheWindowAndQuitEndsTheProgram()
    {
        var window = new MainWindow(new SimulatedValueSource());
        var shutdown = false;
        var closed = false;
        window.Closed += (_, _) => closed = true;
        var tray = new TrayController(window, trayAvailable: true, startInTray: true, () => shutdown = true);
        Assert.False(tray.ShowsWindowAtStart);

        tray.Open();
        window.Close();
        Assert.False(window.IsVisible);
        Assert.False(closed);

        tray.Quit();
        Assert.True(closed);
        Assert.True(shutdown);
    }

    [AvaloniaFact]
    public void WithoutATrayQuitEndsTheProgramOnce()
    {
        using var folder = new TempFolder();
        // No session bus: no tray.
        using var _ = new EnvironmentScope(("XDG_CONFIG_HOME", folder.File("config")), ("XDG_DATA_HOME", folder.File("data")), ("DBUS_SESSION_BUS_ADDRESS", ""));
        using var desktop = new ClassicDesktopStyleApplicationLifetime { Args = ["--simulated"] };
        // The program's own start, on a lifetime of its own beside the headless one.
        var app = new App.App { ApplicationLifetime = desktop };
        // What the lifetime's own start does, so that it follows the windows closing.
        typeof(ClassicDesktopStyleApplicationLifetime).GetMethod("SubscribeGlobalEvents", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(desktop, null);
        app.OnFrameworkInitializationCompleted();
        var exits = 0;
        desktop.Exit += (_, _) => exits++;
        desktop.MainWindow!.Show();

        // The tray's Quit, as "Restart to update" and the simulator's closing ask for it.
        var quit = (NativeMenuItem)TrayIcon.GetIcons(app)![0].Menu!.Items[1];
        quit.Command!.Execute(null);

        Assert.Equal(1, exits);
        // The single instance was let go: a new start is the first again.
        using var next = SingleInstance.TryStart("AlvoTro", () => { });
        Assert.NotNull(next);
    }
}
