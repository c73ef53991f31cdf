namespace AlvoTro.Core.Mapping;

// The outcome of reading an `l_vars.json` file: the mapping paired with any
// error or warning the loader wants to surface, in one value.
//
// Callers that only care about the mapping path can ignore `Error` and read
// `Mapping` directly. Callers that want to surface a message to the user
// can check `Error` and act accordingly.

/// <summary>
/// A parsed <c>l_vars.json</c> mapping plus, when the file was malformed, the
/// reason the loader produced a partial mapping.
/// </summary>
public sealed record LvarMappingLoadResult(
    TriplePressureMapping Mapping,
    string? Error
);
