using AlvoTro.Core.Profiles;

namespace AlvoTro.Core.Values;

/// <summary>The status lines: the simulator, its module, the aircraft, and what to do when something is missing.</summary>
public sealed record ConnectionStatus(string Simulator, string Module, string Aircraft, string? Hint)
{
    public static ConnectionStatus Describe(ISimSource source, bool simulated, IReadOnlyList<Profile> profiles)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(profiles);
        var aircraft = source.Aircraft;
        // The same choice the panels follow, so the line never names another profile.
        var profile = aircraft is null ? null : AircraftMatch.Best(profiles, aircraft);
        string? hint = null;
        if (!simulated && source.SimulatorReachable && !source.ModuleReachable)
            hint = "The MobiFlight WASM module does not answer: install it in the simulator's Community folder, then restart the simulator.";
        else if (aircraft is not null && profile is null)
            hint = $"No profile fits \"{aircraft}\": give a profile an aircraft text that is part of this title.";
        return new ConnectionStatus(
            simulated ? "Simulator: simulated" : source.SimulatorReachable ? "Simulator: connected" : "Simulator: not running",
            simulated ? "Module: simulated" : source.ModuleReachable ? "Module: answering" : "Module: not answering",
            aircraft is null ? "Aircraft: none"
                : $"Aircraft: {aircraft} ({(profile is null ? "no profile" : "profile " + profile.Name)})",
            hint);
    }
}
