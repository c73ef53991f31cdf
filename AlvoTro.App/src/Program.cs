using Avalonia;

namespace AlvoTro.App;

public static class Program
{
    /// <summary>
    /// The command-line switch that asks the application to unregister; with it the
    /// desktop lifetime is not started.
    /// </summary>
    public const string UnregisterSwitch = "--unregister";

    /// <summary>
    /// The application's entry point.
    /// </summary>
    /// <param name="args">The options the launcher — or a double-click or a shortcut — passed.</param>
    [STAThread]
    public static void Main(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);

        // With the unregister switch, the desktop lifetime is never started; only our entry is
        // taken out of the simulator's start list.
        if (args.Contains(UnregisterSwitch))
        {
            App.StartWithSimulator(register: false);
        }
        else
        {
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
    }

    /// <summary>
    /// Builds the Avalonia application.
    /// </summary>
    /// <returns>The Avalonia application builder.</returns>
    public static AppBuilder BuildAvaloniaApp()
    {
        // Inter font and trace logging are configured on the builder before any lifetime is
        // started from it.
        return AppBuilder
            .Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
    }
}
