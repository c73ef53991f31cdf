/*
 * Holds the Fenix ACP bridge settings and derives from them the LVar names to watch and the
 * buttons to drive.
 */
namespace AlvoTro.Core.Bridges;

public sealed class FenixAcpConfig
{
    public bool Enabled { get; set; }
    public string? Aircraft { get; set; }
    /// <summary>
    /// True only when the bridge is enabled and the trimmed filter is non-empty and occurs in the
    /// aircraft name, ignoring case; for example, a filter of " A320 " matches "Fenix A320".
    /// </summary>
    public bool RunsFor(string? aircraft) => Enabled && aircraft != null && Aircraft?.Trim().Length > 0
        && aircraft.Contains(Aircraft.Trim(), StringComparison.OrdinalIgnoreCase);
    public Dictionary<string, AcpKnob> Knobs { get; set; } = [];
    public Dictionary<string, AcpVolume> Volumes { get; set; } = [];
    public List<AcpTransmitKey> TransmitKeys { get; set; } = [];
    public static string KeyName(AcpTransmitKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        var name = key.Light;
        // Strips the I_ASP_ prefix, the _SEND suffix and any underscores, so I_ASP_VHF_1_SEND
        // becomes VHF1; a name missing either end, or with nothing between them, comes back
        // unchanged.
        return name.StartsWith("I_ASP_", StringComparison.Ordinal) && name.EndsWith("_SEND", StringComparison.Ordinal) && name.Length > "I_ASP_".Length + "_SEND".Length
            ? name[("I_ASP_".Length)..^"_SEND".Length].Replace("_", "", StringComparison.Ordinal)
            : name;
    }
    public int VJoyDevice { get; set; }
    /// <summary>
    /// Empty names are dropped and duplicates are removed.
    /// </summary>
    public IEnumerable<string> LVars() => Knobs.Values.Select(knob => knob.Reception)
        .Concat(TransmitKeys.Select(key => key.Light))
        .Where(lvar => lvar.Length > 0).Distinct();
    public IEnumerable<int> Buttons() => TransmitKeys.Select(key => key.Button).Distinct();
}
