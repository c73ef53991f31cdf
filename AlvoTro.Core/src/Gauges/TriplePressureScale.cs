namespace AlvoTro.Core.Gauges;

/// <summary>
/// The shared scale of the triple pressure gauge: the accumulator pointer and the two brake pointers.
/// </summary>
public static class TriplePressureScale
{
    /// <summary>The accumulator end of scale.</summary>
    public const double MaxPsi = 4000;

    /// <summary>The far end of the brake ones (0–3000 psi).</summary>
    public const double MaxBrakePsi = 3000;

    /// <summary>The green knee of the brake scales (0–1000 psi).</summary>
    public const double BrakeGreenEndPsi = 1000;

    /// <summary>The accumulator scale: <c>219.5°</c> at 0 psi, <c>140.5°</c> at 4000 psi.</summary>
    public static readonly ScaleArc Accumulator = new(startAngle: 219.5, MaxPsi, endAngle: 140.5);

    /// <summary>The LEFT brake one: <c>90° = 0 psi</c>, knee at 1000 psi.</summary>
    public static readonly ScaleArc LeftBrake = new(StartAngle: 90, KneePsi: BrakeGreenEndPsi, KneeAngle: 45,
        MaxPsi: MaxBrakePsi, EndAngle: -6);

    /// <summary>The RIGHT brake one: <c>270° = 0 psi</c>, knee at 1000 psi.</summary>
    public static readonly ScaleArc RightBrake = new(StartAngle: 270, KneePsi: BrakeGreenEndPsi, KneeAngle: 315,
        MaxPsi: MaxBrakePsi, EndAngle: 366);

    /// <summary>One sweep of the gauge, linear on each side of its knee.</summary>
    /// <param name="StartAngle">The angle of <c>0 psi</c>.</param>
    /// <param name="KneePsi">Where the scale changes its slope.</param>
    /// <param name="KneeAngle">The angle at <c>KneePsi</c>.</param>
    /// <param name="MaxPsi">The far end of the scale.</param>
    /// <param name="EndAngle">The angle at <c>MaxPsi</c> (may pass 360°, like the brakes).</param>
    public readonly record struct ScaleArc(
        double StartAngle, double KneePsi, double KneeAngle, double MaxPsi, double EndAngle)
    {
        /// <summary>A scale without a knee.</summary>
        public ScaleArc(double startAngle, double maxPsi, double endAngle)
            : this(startAngle, maxPsi, endAngle, maxPsi, endAngle) { }

        /// <summary>The angle the pointer should have at <paramref name="psi"/>, clamped to the scale;
        /// it reaches <see cref="EndAngle"/> at <c>psi == MaxPsi</c>.</summary>
        public double AngleAt(double psi)
        {
            // NaN and negative readings become 0 and anything past MaxPsi pins to it, so the
            // pointer never leaves the printed arc. For the left brake, 500 psi gives 90 + 0.5 ×
            // (45 − 90) = 67.5°, and 2000 psi gives 45 + 0.5 × (−6 − 45) = 19.5°.
            var value = Clamp(psi);
            // A kneeless scale has KneePsi equal to MaxPsi, so only the first branch runs. The
            // accumulator at 2000 psi gives 219.5 + 0.5 × (140.5 − 219.5) = 180°. A KneePsi of
            // zero would divide by zero here.
            return value <= KneePsi
                ? StartAngle + (value / KneePsi) * (KneeAngle - StartAngle)
                : KneeAngle + ((value - KneePsi) / (MaxPsi - KneePsi)) * (EndAngle - KneeAngle);
        }

        /// <summary>The value this scale really displays: <c>[0, MaxPsi]</c>, without <c>NaN</c>.</summary>
        public double Clamp(double psi) => double.IsNaN(psi) ? 0 : Math.Clamp(psi, 0, MaxPsi);
    }

    /// <summary>The pressure clamped to the accumulator scale.</summary>
    public static double Clamp(double psi) => Accumulator.Clamp(psi);

    /// <summary>The accumulator pointer angle for <paramref name="psi"/>, up to 4000.</summary>
    public static double AccumulatorAngle(double psi) => Accumulator.AngleAt(psi);

    /// <summary>The LEFT brake angle for <paramref name="psi"/>, up to 3000.</summary>
    public static double LeftBrakeAngle(double psi) => LeftBrake.AngleAt(psi);

    /// <summary>The RIGHT brake angle for <paramref name="psi"/>, up to 3000.</summary>
    public static double RightBrakeAngle(double psi) => RightBrake.AngleAt(psi);
}
