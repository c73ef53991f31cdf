namespace AlvoTro.Core.Values;

/// <summary>
/// The simulator itself, reached through the MobiFlight WASM module: values are L: variables the
/// module reads into the client's float area, and commands are calculator code it runs.
/// </summary>
/// <remarks>The transport raises its events on its reading thread, so the state is kept under a lock.</remarks>
public sealed class SimValueSource : ISimSource, ISimCommands
{
    /// <summary>How often a connection is tried while there is none.</summary>
    public static readonly TimeSpan RetryEvery = TimeSpan.FromSeconds(5);

    public const string Client = "AlvoTro";
    private const string MobiFlightCommand = "MobiFlight.Command";
    private const string MobiFlightResponse = "MobiFlight.Response";
    private const string Command = Client + ".Command";
    private const string Response = Client + ".Response";
    private const string LVars = Client + ".LVars";

    private readonly ISimTransport _transport;
    private readonly object _gate = new();
    // Held while a connection is tried, which can wait on the pipe, so the values are not held up by it.
    private readonly object _connecting = new();
    private readonly Timer _retry;
    // The names in the order they were registered: a name's index is its float in LVars.
    private readonly List<string> _names = [];
    private readonly Dictionary<string, double> _values = new(StringComparer.Ordinal);
    private bool _linked;

    public SimValueSource(ISimTransport transport)
    {
        ArgumentNullException.ThrowIfNull(transport);
        _transport = transport;
        transport.Opened += (_, _) => OnOpened();
        transport.Dropped += (_, _) => Lose(closed: false);
        transport.Quit += (_, _) => Lose(closed: true);
        transport.TextReceived += (_, e) => OnText(e);
        transport.FloatReceived += (_, e) => OnFloat(e);
        transport.FlightDataReceived += (_, e) => OnFlightData(e);
        _retry = new Timer(_ => Connect(), null, TimeSpan.Zero, RetryEvery);
    }

    public event EventHandler? StateChanged;
    public event EventHandler? SimulatorClosed;
    public event EventHandler<ValueChangedEventArgs>? ValueChanged;

    public string? Aircraft { get; private set; }
    public bool FlightActive { get; private set; }
    public bool SimulatorReachable { get; private set; }
    public bool ModuleReachable { get; private set; }

    /// <summary>The last value read, or null; a name asked for the first time is registered with the module.</summary>
    public double? GetValue(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        lock (_gate)
        {
            if (_values.TryGetValue(name, out var value)) return value;
            if (!_names.Contains(name))
            {
                _names.Add(name);
                if (ModuleReachable) Register(_names.Count - 1);
            }
            return null;
        }
    }

    /// <summary>Runs calculator code in the simulator, such as "100 (>K:COM1_VOLUME_SET)".</summary>
    public void Execute(string code) => _transport.SendText(Command, "MF.SimVars.Set." + code);

    private void Connect()
    {
        lock (_connecting)
        {
            if (!_linked) _linked = _transport.TryOpen();
        }
    }

    private void OnOpened()
    {
        lock (_gate) SimulatorReachable = true;
        StateChanged?.Invoke(this, EventArgs.Empty);
        _transport.ListenText(MobiFlightResponse);
        _transport.SendText(MobiFlightCommand, "MF.Clients.Add." + Client);
    }

    private void OnText(TextReceivedEventArgs e)
    {
        if (e.Area != MobiFlightResponse || e.Text != "MF.Clients.Add." + Client + ".Finished") return;
        lock (_gate)
        {
            ModuleReachable = true;
            _transport.ListenText(Response);
            // The module may still hold the list of an earlier connection, which would shift the indices.
            _transport.SendText(Command, "MF.SimVars.Clear");
            for (var index = 0; index < _names.Count; index++) Register(index);
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Register(int index)
    {
        var name = _names[index];
        // A name without a prefix, like the ACP's "I_ASP_VHF_1_SEND", is an L: variable.
        _transport.SendText(Command, $"MF.SimVars.Add.({(name.Contains(':') ? name : "L:" + name)})");
        _transport.ListenFloat(LVars, index);
    }

    private void OnFloat(FloatReceivedEventArgs e)
    {
        string name;
        lock (_gate)
        {
            if (e.Area != LVars || e.Index < 0 || e.Index >= _names.Count) return;
            name = _names[e.Index];
            _values[name] = e.Value;
        }
        ValueChanged?.Invoke(this, new ValueChangedEventArgs(name, e.Value));
    }

    private void OnFlightData(FlightDataEventArgs e)
    {
        var aircraft = string.IsNullOrWhiteSpace(e.Title) ? null : e.Title;
        // 2 to 10 are the cockpit, external, drone and other in-flight views; from 11 on, loading,
        // the world map, the hangar and the menus.
        var flying = e.CameraState is >= 2 and <= 10;
        lock (_gate)
        {
            if (aircraft == Aircraft && flying == FlightActive) return;
            Aircraft = aircraft;
            FlightActive = flying;
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The simulator went away: nothing it said holds any more, and a connection is tried again.</summary>
    private void Lose(bool closed)
    {
        lock (_connecting) _linked = false;
        List<string> known;
        lock (_gate)
        {
            SimulatorReachable = ModuleReachable = FlightActive = false;
            Aircraft = null;
            known = [.. _values.Keys];
            _values.Clear();
        }
        foreach (var name in known) ValueChanged?.Invoke(this, new ValueChangedEventArgs(name, null));
        StateChanged?.Invoke(this, EventArgs.Empty);
        if (closed) SimulatorClosed?.Invoke(this, EventArgs.Empty);
    }
}
