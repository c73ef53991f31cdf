using System.Diagnostics;
using System.Reflection;
using System.Xml;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using AlvoTro.App.Bridges;
using AlvoTro.App.Tray;
using AlvoTro.Core;
using AlvoTro.Core.Mapping;
using AlvoTro.Core.Profiles;
using AlvoTro.Core.Startup;
using AlvoTro.Core.Updates;
using AlvoTro.Core.Values;
using AlvoTro.Core.Values.Pipe;

namespace AlvoTro.App;

/// <summary>The program: one instance, its window and tray, the bridges, the updates and the simulator's start list.</summary>
public partial class App : Application
{
    public const string TraySwitch = "--tray";

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            Start(desktop, desktop.Args ?? []);
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Writes our entry into the simulator's exe.xml, so that it starts the program, or takes it
    /// out; only the simulator folders that exist are touched.
    /// </summary>
    public static void StartWithSimulator(bool register)
    {
        var folders = ExeXml.Folders(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify));
        try
        {
            ExeXml.Apply(folders, register ? Environment.ProcessPath : null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or XmlException)
        {
            // A list that cannot be read is left as it is; the program runs without it.
            Console.Error.WriteLine(exception.Message);
        }
    }

    private void Start(IClassicDesktopStyleApplicationLifetime desktop, string[] args)
    {
        TrayController? tray = null;
        // A second start brings this one forward and leaves.
        var instance = SingleInstance.TryStart("AlvoTro", () => Dispatcher.UIThread.Post(() => tray?.Open()));
        if (instance is null)
        {
            // Posted, so that it runs once the lifetime's loop is there to be ended.
            Dispatcher.UIThread.Post(() => desktop.Shutdown());
            return;
        }

        ISimSource source = SourceChoice.UseSimulated(args, OperatingSystem.IsWindows())
            ? new SimulatedValueSource()
            : new SimValueSource(new PipeSimTransport());
        var window = new MainWindow(source);
        window.ShowMapping(LvarMapping.Load(LvarMapping.DefaultPath));
        window.ShowProfiles(new ProfileStore(ProfileFile.DefaultPath));

        var settings = Settings.Load(Settings.DefaultPath);
        var host = BridgeHost.Create(source, settings, Settings.DefaultPath);
        window.ShowBridge(host);
        new DispatcherTimer(BridgeHost.TickEvery, DispatcherPriority.Normal, (_, _) => host.Tick()).Start();
        // A new build carries new plugin files; the plugin writes only those that differ.
        host.FuelPlugin.Apply(settings.FenixEfbFuel);

        var trayAvailable = TrayController.IsTrayAvailable();
        // Without a tray, Quit's closing of the main window ends the program by itself; asked again,
        // the ending would run twice.
        tray = new TrayController(window, trayAvailable, startInTray: args.Contains(TraySwitch), trayAvailable ? () => desktop.Shutdown() : null);
        TrayIcon.SetIcons(this, [tray.Icon]);
        // With a tray, closing the window hides it and the program lives on until Quit.
        desktop.ShutdownMode = trayAvailable ? ShutdownMode.OnExplicitShutdown : ShutdownMode.OnMainWindowClose;
        if (tray.ShowsWindowAtStart)
        {
            desktop.MainWindow = window;
        }
        if (SourceChoice.ExitsWithSimulator(args))
        {
            source.SimulatorClosed += (_, _) => Dispatcher.UIThread.Post(tray.Quit);
        }

        StartWithSimulator(true);

        var updates = StartUpdates(args, window, source);
        var restarting = false;
        window.RestartToUpdate.Click += (_, _) =>
        {
            restarting = updates.Restart();
            if (restarting) tray.Quit();
        };
        desktop.Exit += (_, _) =>
        {
            // A restart has already started the installer.
            if (!restarting) updates.Quit();
            host.Dispose();
            instance.Dispose();
        };
    }

    /// <summary>Checks the feed this build was made with at the start and every so often; an empty feed is never checked.</summary>
    private static Updates StartUpdates(string[] args, MainWindow window, ISimSource source)
    {
        var engine = new FeedUpdateEngine(
            new HttpClient(),
            AppVersion.Current,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "AlvoTro", "updates"),
            (installer, arguments) => Process.Start(new ProcessStartInfo(installer, arguments) { UseShellExecute = true }))
        {
            RestartArguments = string.Join(" ", args.Select(arg => arg.Contains(' ') ? $"\"{arg}\"" : arg)),
        };
        var updates = new Updates(engine, AppVersion.Current, state => Dispatcher.UIThread.Post(() => window.ShowUpdate(state)));
        updates.SetFlightActive(source.FlightActive);
        source.StateChanged += (_, _) => Dispatcher.UIThread.Post(() => updates.SetFlightActive(source.FlightActive));
        var feed = typeof(App).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(attribute => attribute.Key == "UpdateFeed")?.Value;
        if (!string.IsNullOrWhiteSpace(feed))
        {
            _ = updates.Check(feed);
            new DispatcherTimer(Updates.CheckEvery, DispatcherPriority.Background, (_, _) => _ = updates.Check(feed)).Start();
        }
        return updates;
    }
}
