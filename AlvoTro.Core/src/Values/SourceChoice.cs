namespace AlvoTro.Core.Values;

/// <summary>Chooses, from the command line, where values come from.</summary>
/// <remarks>The simulator is a Windows application, so on anything else the simulated source is always used.</remarks>
public static class SourceChoice
{
    public const string SimulatedSwitch = "--simulated";
    public const string ExitWithSimSwitch = "--exit-with-sim";

    /// <summary>Whether the program closes when the simulator does.</summary>
    public static bool ExitsWithSimulator(IEnumerable<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        return args.Contains(ExitWithSimSwitch);
    }
    
    /// <summary>
    /// On any platform but Windows the simulated source is chosen whatever the switches say, since
    /// the pipe cannot exist there.
    /// </summary>
    public static bool UseSimulated(IEnumerable<string> args, bool isWindows)
    {
        ArgumentNullException.ThrowIfNull(args);
        return !isWindows || args.Contains(SimulatedSwitch);
    }
}
