using System.Text.Json;
using AlvoTro.Core.Profiles;

namespace AlvoTro.Core.Mapping;

/// <summary>
/// Reads l_vars.json, which says which L-Var each pressure of the gauge reads and how:
/// <code>{ "accumulator": { "lvar": "L:…", "scale": 1000, "offset": 0 }, "leftBrake": { … }, "rightBrake": { … } }</code>
/// </summary>
public static class LvarMapping
{
    /// <summary>Beside profiles.json.</summary>
    public static string DefaultPath { get; } = Path.Combine(Path.GetDirectoryName(ProfileFile.DefaultPath)!, "l_vars.json");

    /// <summary>
    /// The mapping in the file; no file is the default mapping. An entry that is missing or
    /// malformed keeps the default's, and the error names it.
    /// </summary>
    public static LvarMappingLoadResult Load(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var fallback = TriplePressureMapping.Default;
        if (!File.Exists(path)) return new(fallback, null);
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            var bad = new List<string>();
            InputMapping Entry(string name, InputMapping fallbackEntry)
            {
                if (document.RootElement.ValueKind is JsonValueKind.Object
                    && document.RootElement.TryGetProperty(name, out var entry) && entry.ValueKind is JsonValueKind.Object
                    && entry.TryGetProperty("lvar", out var lvar) && lvar.ValueKind is JsonValueKind.String && !string.IsNullOrWhiteSpace(lvar.GetString())
                    && entry.TryGetProperty("scale", out var scale) && scale.ValueKind is JsonValueKind.Number
                    && entry.TryGetProperty("offset", out var offset) && offset.ValueKind is JsonValueKind.Number)
                    return new InputMapping(lvar.GetString()!.Trim(), scale.GetDouble(), offset.GetDouble());
                bad.Add($"\"{name}\"");
                return fallbackEntry;
            }
            var mapping = new TriplePressureMapping(
                Entry("accumulator", fallback.Accumulator),
                Entry("leftBrake", fallback.LeftBrake),
                Entry("rightBrake", fallback.RightBrake));
            return new(mapping, bad.Count == 0 ? null
                : $"The mapping file {path} was loaded in part: {string.Join(", ", bad)} is missing or malformed (an object with \"lvar\", \"scale\" and \"offset\"), and the default is used for it.");
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return new(fallback, $"The mapping file {path} was not loaded: {exception.Message} The default mapping is used.");
        }
    }
}
