namespace AlvoTro.Core.Mapping;

// A min/max range an `l_vars.json` input drives its L-Var across over the
// profile's PSI span (for example: the L-Var is SET between 0 and the
// profile's max PSI), declared directly in the `l_vars.json` file rather than
// inferred.

/// <summary>
/// A declared min/max range for an <c>l_vars.json</c> input.
/// </summary>
public sealed record LvarRange(
    string Lvar,    // The L-Var this range applies to.
    string Drives,  // What physically happens (e.g. "vacuum channel").
    double Minimum,
    double Maximum
);
