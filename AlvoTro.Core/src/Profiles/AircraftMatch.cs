namespace AlvoTro.Core.Profiles;

/// <summary>
/// How a profile is chosen from the aircraft the simulator is flying. Shared by the
/// automatic choice and the preview in settings, so the two never disagree.
/// </summary>
public static class AircraftMatch
{
    /// <summary>
    /// Whether a profile's aircraft is the one being reported: the reported name contains
    /// the profile's aircraft text, ignoring case.
    /// </summary>
    public static bool Matches(string profileAircraft, string reported)
    {
        ArgumentNullException.ThrowIfNull(profileAircraft);
        var match = profileAircraft.Trim();
        // A blank profile aircraft matches nothing, rather than every aircraft through an empty
        // substring.
        return match.Length > 0
               && !string.IsNullOrWhiteSpace(reported)
               && reported.Contains(match, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The profile to apply, if one is saved for the aircraft. Of those that match, the
    /// most specific wins: "PC-12/45" rather than "PC-12".
    /// </summary>
    public static Profile? Best(IReadOnlyList<Profile> profiles, string? reported)
    {
        ArgumentNullException.ThrowIfNull(profiles);
        return profiles
            .Where(p => Matches(p.Aircraft, reported!))
            .OrderByDescending(p => p.Aircraft.Trim().Length)
            .FirstOrDefault();
    }
}
