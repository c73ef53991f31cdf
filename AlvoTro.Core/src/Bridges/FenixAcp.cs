using System.Linq;
using System.Text.Json.Serialization;

namespace AlvoTro.Core.Bridges;

/// <summary>
/// Where a gang reads from: one reception knob.
/// </summary>
public sealed class AcpKnob
{
    /// <summary>The reception knob's value name.</summary>
    public string Reception { get; set; } = "";
}

/// <summary>
/// Where a gang drives: a knob and the command that sets its volume.
/// </summary>
public sealed class AcpVolume
{
    /// <summary>The gang's knob.</summary>
    public string Knob { get; set; } = "";

    /// <summary>The command taking the volume, sent after the integer value.</summary>
    public string Command { get; set; } = "";
}

/// <summary>
/// One transmit key: its virtual joystick button, its command and its light.
/// </summary>
public sealed class AcpTransmitKey
{
    /// <summary>The virtual joystick button held while the trigger is pressed.</summary>
    public int Button { get; set; }

    /// <summary>The command sent when this key becomes the lit one.</summary>
    public string? Command { get; set; }

    /// <summary>Whether this key is followed at all.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>The value name of the key's light.</summary>
    public string Light { get; set; } = "";
}
