using System.Linq;
using AlvoTro.Core.Values;

namespace AlvoTro.Core.Bridges;

/// <summary>
/// Bridges the Fenix A320 audio control panels: ganged volume knobs sent as simulator commands, the lit transmit
/// key followed, and a trigger button held on a virtual joystick button while pressed.
/// </summary>
public sealed class FenixAcpBridge(
    IValueSource values,
    ISimCommands sim,
    IButtonSource trigger,
    IVirtualJoystick joystick,
    FenixAcpConfig config)
{
    /// <summary>Volumes and the transmit key are read once every this many ticks.</summary>
    public const int SimEvery = 10;

    /// <summary>The gang read last, by volume name: a command goes only when a value changes.</summary>
    private readonly Dictionary<string, int> _volumes = new();

    /// <summary>
    /// Incremented on every tick and reset by Stop, so the first tick after a start always reads
    /// the simulator.
    /// </summary>
    private int _tick;

    /// <summary>The gang last read, by volume name.</summary>
    public IReadOnlyDictionary<string, int> Volumes => _volumes;

    /// <summary>The light of the transmit key currently lit, or <c>null</c>.</summary>
    public string? TransmitKey { get; private set; }

    /// <summary>The virtual joystick button currently held, or <c>null</c>.</summary>
    public int? HeldButton { get; private set; }

    /// <summary>Call once per host tick.</summary>
    public void Tick()
    {
        // The simulator is read on ticks 0, 10, 20, and so on, while the trigger is polled on
        // every tick for low latency.
        if (_tick++ % SimEvery == 0)
        {
            UpdateVolumes();
            UpdateTransmitKey();
        }
        var pressed = trigger.Pressed;
        if (pressed)
        {
            // The button is chosen once, at the press. A transmit key that changes while the
            // trigger is held does not move the held button.
            if (HeldButton is null &&
                Selected() is { } cell)
            {
                HeldButton = cell.Button;
                joystick.SetButton(cell.Button, true);
            }
            // While pressed, nothing is released, even when no key is lit and no button was held.
            return;
        }
        if (HeldButton is { } held)
        {
            joystick.SetButton(held, false);
            HeldButton = null;
        }
    }

    /// <summary>Releases every configured button and forgets all state.</summary>
    public void Stop()
    {
        // Every configured button is released, not just HeldButton, to clear anything left pressed
        // in the joystick.
        foreach (var button in config.Buttons())
        {
            joystick.SetButton(button, false);
        }
        HeldButton = null;
        TransmitKey = null;
        _volumes.Clear();
        _tick = 0;
    }

    /// <returns>0 or 100, or <c>null</c> when the knob is unbound or has no value.</returns>
    private int? Knob(string name)
    {
        if (!config.Knobs.TryGetValue(name, out var knob))
        {
            return null;
        }
        // Any reading of 0.5 or more counts as full volume, so the knob only yields 0 or 100.
        return values.GetValue(knob.Reception) switch
        {
            { } raw => raw < 0.5 ? 0 : 100,
            _ => null,
        };
    }

    /// <summary>One command per gang, only when the knob moved.</summary>
    private void UpdateVolumes()
    {
        foreach (var (name, volume) in config.Volumes)
        {
            switch (Knob(volume.Knob))
            {
                // An unbound or valueless knob sends nothing and keeps the last known level. The
                // first reading always sends a command.
                case { } level when !_volumes.TryGetValue(name, out var known) || known != level:
                    sim.Execute($"{level} {volume.Command}");
                    _volumes[name] = level;
                    break;
            }
        }
    }

    /// <summary>Follows the first enabled key whose light is on; a change sends that key's command.</summary>
    private void UpdateTransmitKey()
    {
        AcpTransmitKey? lit = config.TransmitKeys.FirstOrDefault(key => key.Enabled &&
            values.GetValue(key.Light) is > 0.5);
        // With no lit key and none before, both sides are null and nothing is sent.
        if (lit?.Light == TransmitKey)
        {
            return;
        }
        // When the lit key goes out, TransmitKey becomes null without a command. A key with an
        // empty command is still followed but sends nothing.
        TransmitKey = lit?.Light;
        if (lit?.Command is { Length: > 0 })
        {
            sim.Execute("1 " + lit.Command);
        }
    }

    /// <summary>The key whose light is the current <see cref="TransmitKey"/>.</summary>
    private AcpTransmitKey? Selected() => config.TransmitKeys.FirstOrDefault(key => key.Light == TransmitKey);
}
