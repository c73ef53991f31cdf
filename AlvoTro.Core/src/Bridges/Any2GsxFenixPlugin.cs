using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlvoTro.Core.Bridges;

/// <summary>
/// Installs, beside Any2GSX's stock Fenix A320 plugin, a copy of its manifest under its own identity that loads
/// the embedded assemblies of this build; removes that folder when disabled.
/// </summary>
public sealed class Any2GsxFenixPlugin(string pluginsFolder)
{
    /// <summary>The plugin's identity — the FOLDER name Any2GSX scans.</summary>
    public const string Id = "AlvoTro.FNX.A320";

    /// <summary>The folder Any2GSX ships.</summary>
    public const string StockId = "FNX.A320";

    /// <summary>Manifest filename, in <see cref="Folder"/>.</summary>
    private const string Manifest = "manifest.json";

    /// <summary>The entry point the manifest points at.</summary>
    private const string Loader = "AlvoTroFenix.dll";

    /// <summary>
    /// Installed is reported only when every file listed here exists, and Apply writes exactly
    /// these, so the two uses stay in step.
    /// </summary>
    private static readonly string[] s_assemblies = ["AlvoTroFenix.dll", "AlvoTroFenix.Aircraft.dll"];

    /// <summary>
    /// The rewritten manifest is written indented, so repeated installs produce identical bytes and
    /// Write can skip the file.
    /// </summary>
    private static readonly JsonSerializerOptions s_indented = new() { WriteIndented = true };

    /// <summary>The default Any2GSX <c>plugins</c> folder under the roaming application data.</summary>
    public static string DefaultFolder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "Any2GSX", "plugins");

    /// <summary>Any2GSX's own plugin folder — what it scans.</summary>
    private readonly string _any2GsxPlugins = pluginsFolder;

    /// <summary>The folder of our own copy, on its own identity.</summary>
    public string Folder { get; } = Path.Combine(pluginsFolder, Id);

    /// <summary>
    /// Where this plugin stands, without changing anything: installed only when our manifest and both assemblies
    /// are present.
    /// </summary>
    public Any2GsxPluginState State
    {
        get
        {
            // A missing plugins folder is checked first, so the other states always imply that
            // Any2GSX is present.
            if (!Directory.Exists(_any2GsxPlugins))
            {
                return Any2GsxPluginState.NoAny2Gsx;
            }

            // Our copy counts as installed even if the stock plugin has since gone, because its
            // manifest was already written.
            var ours = File.Exists(Path.Combine(Folder, Manifest)) &&
                       s_assemblies.All(name => File.Exists(Path.Combine(Folder, name)));
            if (ours)
            {
                return Any2GsxPluginState.Installed;
            }
            return File.Exists(StockManifest)
                ? Any2GsxPluginState.NotInstalled
                : Any2GsxPluginState.NoFenixPlugin;
        }
    }

    private string StockManifest => Path.Combine(_any2GsxPlugins, StockId, Manifest);

    /// <summary>Why the last operation failed, for the UI to show.</summary>
    public string? Problem { get; private set; }

    /// <param name="wanted">Whether the plugin should be installed.</param>
    /// <returns><c>true</c> on success; <c>false</c> with <see cref="Problem"/> set otherwise.</returns>
    public bool Apply(bool wanted)
    {
        // Problem is cleared at the start, so a stale message never outlives a later success.
        Problem = null;
        try
        {
            // Disabling needs neither Any2GSX nor the stock plugin, and it succeeds when the
            // folder is already gone.
            if (!wanted)
            {
                if (Directory.Exists(Folder))
                {
                    Directory.Delete(Folder, recursive: true);
                }
                return true;
            }
            if (!Directory.Exists(_any2GsxPlugins))
            {
                Problem = "Any2GSX is not installed.";
                return false;
            }
            if (!File.Exists(StockManifest))
            {
                Problem = "The Fenix plugin of Any2GSX (FNX.A320) is not installed.";
                return false;
            }

            // The stock manifest is parsed before anything is created, so a bad manifest leaves no
            // half-made folder behind.
            var manifest = ManifestFrom(File.ReadAllText(StockManifest));
            Directory.CreateDirectory(Folder);
            foreach (var name in s_assemblies)
            {
                // The assemblies are written before the manifest, so a failure part way leaves no
                // manifest and State reports it as not installed.
                Write(Path.Combine(Folder, name), Embedded(name));
            }
            Write(Path.Combine(Folder, Manifest), System.Text.Encoding.UTF8.GetBytes(manifest));
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // IO and access errors are taken here, including a file held open by a running
            // Any2GSX.
            Problem = "Close Any2GSX and switch again: " + error.Message;
            return false;
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException)
        {
            // InvalidOperationException also covers a missing embedded assembly and a manifest
            // field that is not a string.
            Problem = "The manifest of the Fenix plugin of Any2GSX cannot be read: " + error.Message;
            return false;
        }
    }

    /// <summary>
    /// A <c>FNX.A320</c> manifest rewritten: our identity, our loader, the aircraft name and usage notes extended,
    /// and <c>PluginDefaultProfile</c> removed; everything else is kept as it is.
    /// </summary>
    public static string ManifestFrom(string stockManifest)
    {
        // A manifest that is JSON null or not an object throws here, and Apply reports it as
        // unreadable.
        var manifest = JsonNode.Parse(stockManifest)!.AsObject();

        // The id the aircraft is matched by: SettingId when present, otherwise the stock Id.
        var id = manifest["SettingId"]?.GetValue<string>();
        // An existing SettingId is kept as it is; otherwise the stock Id, or FNX.A320 when that is
        // missing too, becomes the matching key, so it survives the Id being replaced.
        manifest["SettingId"] = string.IsNullOrWhiteSpace(id) ? manifest["Id"]?.GetValue<string>() ?? StockId : id;
        manifest["Id"] = Id;

        // The assembly file name Any2GSX loads.
        manifest["Filename"] = Loader;

        // The suffix is appended to whatever name is there, so a manifest without one still gets a
        // readable name.
        manifest["Aircraft"] = (manifest["Aircraft"]?.GetValue<string>() ?? "Fenix A320") + " (EFB fuel, by AlvoTro)";
        // Concatenating with a null string gives the note alone when the stock manifest has no
        // usage notes.
        manifest["InstallUsageNotes"] = manifest["InstallUsageNotes"]?.GetValue<string>() +
            "\r\n• AlvoTro: a refuel stops at the fuel planned in the EFB when the hose connects";

        manifest.Remove("PluginDefaultProfile");
        return manifest.ToJsonString(s_indented);
    }

    /// <summary>One of the embedded plugin assemblies of this build.</summary>
    private static byte[] Embedded(string name)
    {
        // The resource name is "any2gsx/" plus the file name; a build without it throws
        // InvalidOperationException.
        using var stream = typeof(Any2GsxFenixPlugin).Assembly.GetManifestResourceStream("any2gsx/" + name)
            ?? throw new InvalidOperationException(name + " is not in this build.");
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        return bytes.ToArray();
    }

    private static void Write(string path, byte[] content)
    {
        // Written only when different.
        if (!File.Exists(path) || !File.ReadAllBytes(path).AsSpan().SequenceEqual(content))
        {
            File.WriteAllBytes(path, content);
        }
    }
}
