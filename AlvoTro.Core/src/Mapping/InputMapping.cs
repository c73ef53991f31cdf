namespace AlvoTro.Core.Mapping;

using AlvoTro.Core.Values;
using System;

// A linear transformation from a raw L-Var reading to a value in PSI, plus
// the arithmetic needed to invert it: a range of PSI values each input can
// be driven across, expressed back in raw units, and a helper that takes the
// current raw reading and tells the caller what it means.
//
// An L-Var reading lives in whatever units the machine reports, and the
// target may not be PSI to begin with (a pressure controller might read in
// millibar, a flow meter in gallons per minute). `Scale` and `Offset`
// linearize the reading: PSI = Raw × Scale + Offset. The identity mapping
// (Scale = 1, Offset = 0) recovers a reading that is already in PSI.
//
// To turn a PSI-value plan into a series of raw SETs, the engine needs the
// inverse direction: given the minimum and maximum PSI values the plan
// contains, `RawRange(min, max)` tells it the raw values the input's sensor
// covers at those values, so the plan can be scaled onto that range rather
// than writing the PSI values into the raw channel directly.
//
// Scale is allowed negative for the rare sensor that moves the wrong way
// (e.g. a vacuum gauge that reads positive in vacuum); RawRange normalises
// the min/max order either way.

/// <summary>
/// A linear mapping from a raw L-Var reading to a PSI value, using
/// <c>PSI = Raw × Scale + Offset</c>. The identity mapping (Scale = 1,
/// Offset = 0) leaves the raw reading unchanged.
/// </summary>
public sealed record InputMapping(
    string Lvar,
    double Scale,
    double Offset
)
{
    /// <summary>Applies the mapping's linear formula to a raw sensor reading to get the PSI value.</summary>
    public double ToPsi(double raw) => raw * Scale + Offset;

    /// <summary>
    /// The raw L-Var range this channel spans over `[minPsi, maxPsi]` PSI, as
    /// `Raw = (PSI - Offset) / Scale`. The min and max are returned in order
    /// regardless of whether Scale is positive or negative.
    /// </summary>
    public (double Minimum, double Maximum) RawRange(double minPsi, double maxPsi)
    {
        // A zero Scale maps every raw reading to Offset, so there is no inverse; returning (0, 0)
        // keeps double division from yielding infinity or NaN.
        if (Scale == 0) return (0, 0);
        var a = (minPsi - Offset) / Scale;
        var b = (maxPsi - Offset) / Scale;
        // A negative Scale reverses the order, so a and b are sorted. With Scale = -2, Offset = 10
        // and PSI 0 to 20, a = 5 and b = -5, giving (-5, 5).
        return (Math.Min(a, b), Math.Max(a, b));
    }

    /// <summary>The L-Var's current reading in PSI.</summary>
    public double? Read(IValueSource source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // A missing reading stays null rather than being mapped, so Offset never stands in for an
        // absent value.
        return source.GetValue(Lvar) is { } raw
            ? ToPsi(raw)
            : null;
    }
}
