/*
 * Checks SimValueSource over a PipeSimTransport to a FakeSimulator, and the text
 * ConnectionStatus.Describe builds. The live test follows one session. It reaches the simulator
 * and module, then starts a flight with its aircraft. Reading lvars requests them with
 * MF.SimVars.Add on AlvoTro.Command, and the answers come back on AlvoTro.LVars. It sends a
 * command through Execute. After the flight ends and the simulator quits, values read null. The
 * status test covers a simulated source, an aircraft no profile fits, no simulator, and a
 * simulator whose module is silent.
 */
using AlvoTro.Core.Profiles;
using AlvoTro.Core.Values;
using AlvoTro.Core.Values.Pipe;

namespace AlvoTro.Tests;

public class SimValueTests
{
    private static SimValueSource Live(FakeSimulator? simulator)
    {
        // The pipe is handed out once: a later try finds no simulator.
        return new SimValueSource(new PipeSimTransport(() => Interlocked.Exchange(ref simulator, null)));
    }

    [Fact]
    public async Task TheLiveSourceReadsTheSimulatorThroughTheModule()
    {
        var simulator = new FakeSimulator();
        var source = Live(simulator);
        var closed = false;
        var changes = new List<ValueChangedEventArgs>();
        source.SimulatorClosed += (_, _) => closed = true;
        // Changes are added under a lock and read under the same lock at the end.
        source.ValueChanged += (_, e) => { lock (changes) changes.Add(e); };

        await FakeSimulator.Until(() => source.SimulatorReachable && source.ModuleReachable);
        // The source sees a flight after this call with 2, and no flight after the call with 12
        // below.
        simulator.Flight("FenixA320 CFM", 2);
        await FakeSimulator.Until(() => source.FlightActive);
        Assert.Equal("FenixA320 CFM", source.Aircraft);

        // A first read of a name not yet known returns null and requests it. The name without a
        // prefix is requested as an L: variable.
        Assert.Null(source.GetValue("L:N_HYD_PRESSURE_BRAKE_ACCU"));
        Assert.Null(source.GetValue("I_ASP_VHF_1_SEND"));
        // Slot 1 is the second name requested, so a float of 1 written there reads as
        // I_ASP_VHF_1_SEND.
        await FakeSimulator.Until(() => simulator.Listens("AlvoTro.LVars", 1));
        Assert.Contains(("AlvoTro.Command", "MF.SimVars.Add.(L:N_HYD_PRESSURE_BRAKE_ACCU)"), simulator.Texts);
        Assert.Contains(("AlvoTro.Command", "MF.SimVars.Add.(L:I_ASP_VHF_1_SEND)"), simulator.Texts);
        simulator.Float("AlvoTro.LVars", 1, 1);
        await FakeSimulator.Until(() => source.GetValue("I_ASP_VHF_1_SEND") == 1);

        // Execute sends its text after MF.SimVars.Set., and the command is found with no wait.
        source.Execute("100 (>K:COM1_VOLUME_SET)");
        Assert.Contains(("AlvoTro.Command", "MF.SimVars.Set.100 (>K:COM1_VOLUME_SET)"), simulator.Texts);

        simulator.Flight("FenixA320 CFM", 12);
        await FakeSimulator.Until(() => !source.FlightActive);
        simulator.Quit();
        await FakeSimulator.Until(() => closed);
        Assert.False(source.SimulatorReachable || source.ModuleReachable);
        Assert.Null(source.GetValue("I_ASP_VHF_1_SEND"));
        // When the simulator closes, the last change raised for the name is null.
        lock (changes) Assert.Equal(("I_ASP_VHF_1_SEND", (double?)null), (changes[^1].Name, changes[^1].Value));
    }

    private static readonly Profile Fenix = new("Fenix", "Fenix", []);

    [Fact]
    public async Task TheStatusSaysWhatIsMissing()
    {
        var simulated = new SimulatedValueSource { Aircraft = "Fenix A320" };
        // Describe returns simulator, module and aircraft lines and a hint. The hint is null when
        // nothing is missing.
        Assert.Equal(new ConnectionStatus("Simulator: simulated", "Module: simulated", "Aircraft: Fenix A320 (profile Fenix)", null),
            ConnectionStatus.Describe(simulated, true, [Fenix]));

        simulated.Aircraft = "Cessna 172";
        var status = ConnectionStatus.Describe(simulated, true, [Fenix]);
        Assert.Equal("Aircraft: Cessna 172 (no profile)", status.Aircraft);
        // An aircraft no profile fits is marked "(no profile)", and the hint quotes its name.
        Assert.Contains("No profile fits \"Cessna 172\"", status.Hint);

        Assert.Equal(new ConnectionStatus("Simulator: not running", "Module: not answering", "Aircraft: none", null),
            ConnectionStatus.Describe(Live(null), false, [Fenix]));

        var silent = Live(new FakeSimulator(answersModule: false));
        await FakeSimulator.Until(() => silent.SimulatorReachable);
        status = ConnectionStatus.Describe(silent, false, [Fenix]);
        Assert.Equal("Module: not answering", status.Module);
        // When the simulator is reached but its module is silent, the hint points at the Community
        // folder.
        Assert.Contains("Community folder", status.Hint);
    }
}
