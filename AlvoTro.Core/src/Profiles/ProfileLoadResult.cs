/*
 * Immutable load outcome: loaded profiles, an optional error, and an optional selection.
 */
namespace AlvoTro.Core.Profiles;

/// <summary>
/// Selected is null when the constructor call omits it.
/// </summary>
public sealed record ProfileLoadResult(IReadOnlyList<Profile> Profiles, string? Error, string? Selected = null);
