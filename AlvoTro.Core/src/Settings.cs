using System.Text.Json;
using AlvoTro.Core.Bridges;

namespace AlvoTro.Core;

/// <summary>The program's own settings: the Fenix scripts and the trigger, kept in settings.json.</summary>
public sealed class Settings
{
    private static readonly JsonSerializerOptions s_options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary><c>%APPDATA%\AlvoTro\settings.json</c> on Windows, beside profiles.json.</summary>
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "AlvoTro",
        "settings.json");

    /// <summary>The ACP script, set up for the Fenix A320 until the user changes it.</summary>
    public FenixAcpConfig FenixAcp { get; set; } = DefaultFenixAcp();

    /// <summary>The joystick button learned as the trigger, or null.</summary>
    public TriggerBinding? Trigger { get; set; }

    /// <summary>Whether the EFB fuel plugin is to be installed in Any2GSX.</summary>
    public bool FenixEfbFuel { get; set; }

    /// <summary>The settings in the file, or the defaults when there is none or it cannot be read.</summary>
    public static Settings Load(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), s_options) ?? new() : new();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    /// <summary>Writes the settings; with no path nothing is written.</summary>
    public void Save(string? path)
    {
        if (path is null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, s_options));
    }

    /// <summary>
    /// The captain's ACP of the Fenix A320: the VHF1, VHF2 and CAB reception lights gang the COM1
    /// and COM2 volumes (the simulator has no intercom volume event), and the five transmit keys
    /// hold vJoy buttons 1 to 5.
    /// </summary>
    private static FenixAcpConfig DefaultFenixAcp() => new()
    {
        Aircraft = "Fenix",
        Knobs = new()
        {
            ["VHF1"] = new AcpKnob { Reception = "I_ASP_VHF_1_REC" },
            ["VHF2"] = new AcpKnob { Reception = "I_ASP_VHF_2_REC" },
            ["CAB"] = new AcpKnob { Reception = "I_ASP_CAB_REC" },
        },
        Volumes = new()
        {
            ["COM1"] = new AcpVolume { Knob = "VHF1", Command = "(>K:COM1_VOLUME_SET)" },
            ["COM2"] = new AcpVolume { Knob = "VHF2", Command = "(>K:COM2_VOLUME_SET)" },
        },
        TransmitKeys =
        [
            new AcpTransmitKey { Light = "I_ASP_VHF_1_SEND", Button = 1, Command = "(>K:COM1_TRANSMIT_SELECT)" },
            new AcpTransmitKey { Light = "I_ASP_VHF_2_SEND", Button = 2, Command = "(>K:COM2_TRANSMIT_SELECT)" },
            new AcpTransmitKey { Light = "I_ASP_VHF_3_SEND", Button = 3 },
            new AcpTransmitKey { Light = "I_ASP_CAB_SEND", Button = 4 },
            new AcpTransmitKey { Light = "I_ASP_INT_SEND", Button = 5 },
        ],
        VJoyDevice = 1,
    };
}
