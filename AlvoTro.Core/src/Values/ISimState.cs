/*
 * Exposes aircraft, flight and reachability status, raising events when the state changes or the
 * simulator closes.
 */
namespace AlvoTro.Core.Values;

public interface ISimState
{
    event EventHandler StateChanged;
    event EventHandler SimulatorClosed;
    string? Aircraft { get; }
    bool FlightActive { get; }
    bool SimulatorReachable { get; }
    bool ModuleReachable { get; }
}
