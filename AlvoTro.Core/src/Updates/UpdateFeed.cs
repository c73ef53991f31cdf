namespace AlvoTro.Core.Updates;

/// <summary>What the feed's latest.yml offers: the version, the installer's path and its SHA-512.</summary>
public sealed record UpdateFeed(string Version, string Path, string Sha512)
{
    /// <summary>
    /// Reads the top-level keys of latest.yml; indented lines, such as the <c>files:</c> list, are
    /// skipped. Null when the version, path or SHA-512 is missing.
    /// </summary>
    public static UpdateFeed? Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var keys = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in text.Split('\n'))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0 || char.IsWhiteSpace(line[0]) || line[0] == '-') continue;
            var value = line[(colon + 1)..].Trim();
            // A value may be quoted with either kind of quote.
            if (value.Length >= 2 && (value[0] is '"' or '\'') && value[^1] == value[0]) value = value[1..^1];
            keys.TryAdd(line[..colon].Trim(), value);
        }
        return keys.GetValueOrDefault("version") is { Length: > 0 } version
               && keys.GetValueOrDefault("path") is { Length: > 0 } path
               && keys.GetValueOrDefault("sha512") is { Length: > 0 } sha512
            ? new UpdateFeed(version, path, sha512)
            : null;
    }
}
