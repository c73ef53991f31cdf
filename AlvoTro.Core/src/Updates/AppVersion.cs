/*
 * Turns tag-style version text into System.Version values, so the running build's version can be
 * compared with a candidate's.
 */
using System.Reflection;

namespace AlvoTro.Core.Updates;

/// <summary>Parses the versions the updater compares.</summary>
public static class AppVersion
{
    /// <summary>The running build, without the build metadata after a plus.</summary>
    public static string Current { get; } =
        typeof(AppVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                         ?.InformationalVersion.Split('+')[0] ?? "0.0.0";

    public static Version? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        var trimmed = text.Trim().TrimStart('v', 'V');
        // Drops any pre-release or build suffix: "v1.4-rc1+abc" gives "1.4".
        var core = trimmed.Split('-', '+')[0];
        // A bare "2" becomes "2.0", since Version.TryParse needs at least two parts; unparseable
        // text gives null.
        return Version.TryParse(core.Contains('.') ? core : core + ".0", out var version) ? version : null;
    }

    public static bool IsNewer(string candidate, string current)
    {
        var newer = Parse(candidate);
        var installed = Parse(current);
        // If either side fails to parse, the candidate does not count as newer.
        return newer is not null && installed is not null && newer > installed;
    }
}
