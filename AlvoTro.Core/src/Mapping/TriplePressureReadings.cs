/*
 * Three nullable pressures in psi, one per mapped input.
 */
namespace AlvoTro.Core.Mapping;

public sealed record TriplePressureReadings(double? AccumulatorPsi, double? LeftBrakePsi, double? RightBrakePsi);
