namespace AlvoTro.Core.Values;

/// <summary>
/// The simulator that the UI stands in for: the aircraft, the flight state and the values are set
/// by hand, and the commands are only listed.
/// </summary>
public sealed class SimulatedValueSource : ISimSource, ISimCommands
{
    private readonly Dictionary<string, double> _values = new(StringComparer.Ordinal);
    private readonly List<string> _sent = [];
    private string? _aircraft;
    private bool _flightActive;

    public event EventHandler? StateChanged;
    /// <summary>Never raised: a simulated simulator does not close.</summary>
    public event EventHandler? SimulatorClosed { add { } remove { } }
    public event EventHandler<ValueChangedEventArgs>? ValueChanged;

    /// <summary>The aircraft's title; blank text is no aircraft.</summary>
    public string? Aircraft
    {
        get => _aircraft;
        set
        {
            var aircraft = string.IsNullOrWhiteSpace(value) ? null : value;
            if (aircraft == _aircraft) return;
            _aircraft = aircraft;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool FlightActive
    {
        get => _flightActive;
        set
        {
            if (value == _flightActive) return;
            _flightActive = value;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>It stands for the simulator and its module both.</summary>
    public bool SimulatorReachable => true;
    public bool ModuleReachable => true;

    /// <summary>The commands sent, oldest first.</summary>
    public IReadOnlyList<string> Sent => _sent;

    public double? GetValue(string name) => _values.TryGetValue(name, out var value) ? value : null;

    public void SetValue(string name, double value)
    {
        if (_values.TryGetValue(name, out var known) && known == value) return;
        _values[name] = value;
        ValueChanged?.Invoke(this, new ValueChangedEventArgs(name, value));
    }

    /// <summary>Forgets the value, so that the name reads as unknown.</summary>
    public void Clear(string name)
    {
        if (_values.Remove(name)) ValueChanged?.Invoke(this, new ValueChangedEventArgs(name, null));
    }

    public void Execute(string code) => _sent.Add(code);
}
