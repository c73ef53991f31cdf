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
        var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder.File("config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder.File("data"));
        try
        {
            var simulator = Directory.CreateDirectory(folder.File("config/Microsoft Flight Simulator 2024")).FullName;
            var list = Path.Combine(simulator, "exe.xml");

            App.App.StartWithSimulator(true);
            Assert.True(ExeXml.IsRegistered(File.ReadAllText(list)));
            Assert.Contains($"<Path>{Environment.ProcessPath}</Path>", File.ReadAllText(list));
            // The store build is not installed: its folder is not made.
            Assert.False(Directory.Exists(folder.File("data/Packages")));

            App.App.StartWithSimulator(false);
            Assert.False(ExeXml.IsRegistered(File.ReadAllText(list)));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        }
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
}
