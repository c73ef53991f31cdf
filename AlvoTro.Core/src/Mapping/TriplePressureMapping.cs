/*
 * Holds three pressure inputs, each an InputMapping, and either reads all three into a readings
 * record or reports the raw value range each referenced variable name must span for pressures from
 * 0 to the scale maximum.
 */
namespace AlvoTro.Core.Mapping;

using AlvoTro.Core.Gauges;
using AlvoTro.Core.Values;

public sealed record TriplePressureMapping(InputMapping Accumulator, InputMapping LeftBrake, InputMapping RightBrake)
{
    public static TriplePressureMapping Default { get; } = new(
        new InputMapping("L:N_HYD_PRESSURE_BRAKE_ACCU", 1000, 0),
        new InputMapping("L:N_HYD_PRESSURE_BRAKE_LEFT", 1000, 0),
        new InputMapping("L:N_HYD_PRESSURE_BRAKE_RIGHT", 1000, 0));

    public IReadOnlyList<LvarRange> LvarRanges()
    {
        (string name, InputMapping mapping)[] inputs = new[]
        {
            ("Accumulator pressure", Accumulator),
            ("Left brake pressure", LeftBrake),
            ("Right brake pressure", RightBrake)
        };
        var ranges = new List<LvarRange>();
        // Inputs sharing one variable name collapse into one entry whose label joins theirs and
        // whose span runs from the lowest minimum to the highest maximum; Default's three distinct
        // names give three entries.
        ranges.AddRange(inputs
            .GroupBy(i => i.mapping.Lvar, StringComparer.Ordinal)
            .Select(group =>
            {
                var raw = group.Select(i => i.mapping.RawRange(0, TriplePressureScale.MaxPsi)).ToList();
                return new LvarRange(
                    group.Key,
                    string.Join(", ", group.Select(i => i.name)),
                    raw.Min(r => r.Minimum),
                    raw.Max(r => r.Maximum));
            }));
        return ranges.AsReadOnly();
    }

    public TriplePressureReadings Read(IValueSource source) =>
        new(Accumulator.Read(source), LeftBrake.Read(source), RightBrake.Read(source));
}
