using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace AlvoTro.Core.Profiles;

/// <summary>
/// The profiles document on disk.
/// <code>
/// {
///   "version": 1,
///   "selected": "VFR Right Side",
///   "profiles": [
///     {
///       "name": "VFR Right Side",
///       "aircraft": "Boeing 737-800",
///       "panels": [
///         {
///           "id": "0c1ef8c6-9a4e-4542-8a90-cf9e0a7a1f26",
///           "gauge": "alvotro-airspeed-gauge",
///           "top": 120, "left": 900, "width": 140, "height": 140,
///           "hideTitleBar": true, "alwaysOnTop": true, "locked": false
///         }
///       ]
///     }
///   ]
/// }
/// </code>
/// "version" is the format version and has to be written by hand-edits as <c>1</c>. It is what
/// lets a future release change the format without silently misreading this file - an unknown
/// version is refused with a message rather than half-parsed.
/// </summary>
/// <remarks>
/// A panel's <c>id</c> is optional on load but stable once written: <see cref="Save" /> writes it
/// and <see cref="Parse" /> keeps it, and deleting it makes the panel look like a different one.
/// Every other panel property has a default, so <c>{ "gauge": "alvotro-airspeed-gauge" }</c> is a
/// valid panel with the default settings. Comments are allowed and ignored, and a trailing comma
/// before a closing <c>}</c> or <c>]</c> is forgiven.
/// </remarks>
public static class ProfileFile
{
	/// <summary>The format version this release reads and writes.</summary>
	public const int Version = 1;

	/// <summary>Where the profiles live: <c>%APPDATA%\AlvoTro\profiles.json</c> on Windows.</summary>
	public static string DefaultPath { get; } = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
		"AlvoTro",
		"profiles.json");

	/// <summary>
	/// Skipping comments and forgiving trailing commas lets hand-edited files load, while Save
	/// never writes either.
	/// </summary>
	private static readonly JsonDocumentOptions s_documentOptions = new()
	{
		AllowTrailingCommas = true,
		CommentHandling = JsonCommentHandling.Skip,
	};

	private static readonly JsonWriterOptions s_writerOptions = new()
	{
		Indented = true,
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
	};

	/// <summary>Loads the profiles at <paramref name="path" />, or reports why it could not.</summary>
	/// <remarks>A missing file is not a failure: it is the state of a system that has never been configured.</remarks>
	public static ProfileLoadResult Load(string path)
	{
		ArgumentNullException.ThrowIfNull(path);

		try
		{
			// A directory at the path is passed on to File.ReadAllText so it fails as unreadable
			// with a message, rather than being treated as a file that was never written.
			return !File.Exists(path) && !Directory.Exists(path)
				? new ProfileLoadResult([], null, null)
				: Parse(File.ReadAllText(path), path);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			return Failure(path, "it cannot be read (" + exception.Message + ")");
		}
	}

	/// <summary>
	/// Writes <paramref name="profiles" /> to <paramref name="path" /> as the version-1 document.
	/// The file is written to one place and then moved over the destination, so a crash in the
	/// middle never leaves a half-written file - which would refuse to load at all.
	/// </summary>
	public static void Save(string path, IEnumerable<Profile> profiles, string? selected = null)
	{
		ArgumentNullException.ThrowIfNull(path);
		ArgumentNullException.ThrowIfNull(profiles);

		// The whole document is built in memory first so nothing touches the disk until
		// serialisation has finished without throwing.
		using var buffer = new MemoryStream();
		using (var writer = new Utf8JsonWriter(buffer, s_writerOptions))
		{
			writer.WriteStartObject();
			writer.WriteNumber("version", Version);

			// With no selection the key is left out, which Parse reads back as nothing selected.
			if (selected is not null)
			{
				writer.WriteString("selected", selected);
			}

			writer.WriteStartArray("profiles");
			foreach (var profile in profiles)
			{
				writer.WriteStartObject();
				writer.WriteString("name", profile.Name);
				writer.WriteString("aircraft", profile.Aircraft);
				writer.WriteStartArray("panels");

				foreach (var panel in profile.Panels)
				{
					writer.WriteStartObject();
					writer.WriteString("id", panel.Id);
					writer.WriteString("gauge", panel.GaugeId);
					writer.WriteNumber("top", panel.Settings.Top);
					writer.WriteNumber("left", panel.Settings.Left);
					writer.WriteNumber("width", panel.Settings.Width);
					writer.WriteNumber("height", panel.Settings.Height);
					writer.WriteBoolean("hideTitleBar", panel.Settings.HideTitleBar);
					writer.WriteBoolean("alwaysOnTop", panel.Settings.AlwaysOnTop);
					writer.WriteBoolean("locked", panel.Settings.Locked);
					writer.WriteEndObject();
				}

				writer.WriteEndArray();
				writer.WriteEndObject();
			}

			writer.WriteEndArray();
			writer.WriteEndObject();
		}

		// The profiles live in a per-user directory that exists only after something has been saved
		// to it once, so make sure the directory really is there.
		var directory = Path.GetDirectoryName(Path.GetFullPath(path));
		// GetDirectoryName of a full path is null only for a root, which a file path does not
		// reach.
		Directory.CreateDirectory(directory!);

		// Written complete before it replaces the old one, so a crash in the middle never leaves
		// a half-written document behind - one that no longer loads at all.
		var temporary = path + ".tmp";
		// The temporary file sits beside the destination so the move stays on one volume; a
		// leftover .tmp from an earlier crash is simply overwritten.
		File.WriteAllText(temporary, Encoding.UTF8.GetString(buffer.ToArray()) + Environment.NewLine);
		File.Move(temporary, path, overwrite: true);
	}

	private static ProfileLoadResult Parse(string json, string path)
	{
		try
		{
			using var document = JsonDocument.Parse(json, s_documentOptions);
			var root = document.RootElement;
			if (root.ValueKind is not JsonValueKind.Object)
			{
				throw new FormatException("the file must be a JSON object");
			}

			var version = Required(root, "version", "version");
			// TryGetInt32 fails for a fractional or out-of-range value such as 1.5 or 1e12, so
			// both are refused here as not a whole number instead of being truncated.
			if (version.ValueKind is not JsonValueKind.Number || !version.TryGetInt32(out var number))
			{
				throw new FormatException("\"version\" must be a whole number");
			}

			// A newer version is checked before the plain mismatch so the user learns to upgrade;
			// zero or a negative version falls through to the generic message instead.
			if (number > Version)
			{
				throw new FormatException($"it has format version {number}, written by a newer AlvoTro than this one (which reads version {Version})");
			}

			if (number != Version)
			{
				throw new FormatException($"\"version\" must be {Version}");
			}

			var profiles = new List<Profile>();
			// Names are compared ignoring case, so "VFR" and "vfr" collide here, and "selected"
			// below matches with the same comparer, keeping the two rules in step.
			var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			var index = 0;
			foreach (var element in RequiredArray(root, "profiles", "profiles").EnumerateArray())
			{
				var key = $"profiles[{index}]";
				var profile = ReadProfile(element, key);
				// Because Text trims, " VFR " and "VFR" count as the same name too.
				if (!names.Add(profile.Name))
				{
					throw new FormatException($"\"{key}.name\" is used by another profile");
				}

				profiles.Add(profile);
				index++;
			}

			// Which of them was the one left selected, by name, because that is how a person
			// would write it by hand. A name that does not match any profile above silently
			// selects nothing at all, which is exactly what an empty file would do.
			string? selected = null;
			// An explicit null is treated like an absent key; any other non-string still fails
			// through Text.
			if (root.TryGetProperty("selected", out var selectedElement) && selectedElement.ValueKind is not JsonValueKind.Null)
			{
				var name = Text(selectedElement, "selected");
				// The stored name comes from the matched profile, not from "selected", so its
				// casing always agrees with a loaded profile.
				selected = profiles.FirstOrDefault(profile => string.Equals(profile.Name, name, StringComparison.OrdinalIgnoreCase))?.Name;
			}

			return new ProfileLoadResult(profiles, null, selected);
		}
		catch (JsonException exception)
		{
			return Failure(path, "it is not valid JSON (" + exception.Message + ")");
		}
		catch (FormatException exception)
		{
			return Failure(path, exception.Message);
		}
	}

	private static Profile ReadProfile(JsonElement element, string key)
	{
		if (element.ValueKind is not JsonValueKind.Object)
		{
			throw new FormatException($"\"{key}\" must be a JSON object");
		}

		var name = Text(Required(element, "name", key + ".name"), key + ".name");
		var aircraft = Text(Required(element, "aircraft", key + ".aircraft"), key + ".aircraft");

		var panels = new List<ProfilePanel>();
		if (element.TryGetProperty("panels", out var value))
		{
			if (value.ValueKind is not JsonValueKind.Array)
			{
				throw new FormatException($"\"{key}.panels\" must be a JSON array");
			}

			// Duplicate ids are checked within one profile only; the same id in two profiles is
			// accepted.
			var ids = new HashSet<Guid>();
			var index = 0;
			foreach (var panelElement in value.EnumerateArray())
			{
				var panelKey = $"{key}.panels[{index}]";
				var panel = ReadPanel(panelElement, panelKey);
				if (!ids.Add(panel.Id))
				{
					throw new FormatException($"\"{panelKey}.id\" is used by another panel");
				}

				panels.Add(panel);
				index++;
			}
		}

		return new Profile(name, aircraft, panels);
	}

	private static ProfilePanel ReadPanel(JsonElement element, string key)
	{
		if (element.ValueKind is not JsonValueKind.Object)
		{
			throw new FormatException($"\"{key}\" must be a JSON object");
		}

		var gaugeId = Text(Required(element, "gauge", key + ".gauge"), key + ".gauge");

		// A panel without an id gets a fresh one each time the file is loaded. That is fine for a
		// file someone wrote, and it only matters once panel settings can be remembered on their own.
		var id = Guid.NewGuid();
		if (element.TryGetProperty("id", out var idElement))
		{
			if (idElement.ValueKind is not JsonValueKind.String || !Guid.TryParse(idElement.GetString(), out id))
			{
				throw new FormatException($"\"{key}.id\" must be a GUID");
			}
		}

		var fallback = PanelSettings.Default;
		var settings = new PanelSettings(
			Number(element, "top", key, fallback.Top),
			Number(element, "left", key, fallback.Left),
			Size(element, "width", key, fallback.Width),
			Size(element, "height", key, fallback.Height),
			Flag(element, "hideTitleBar", key, fallback.HideTitleBar),
			Flag(element, "alwaysOnTop", key, fallback.AlwaysOnTop),
			Flag(element, "locked", key, fallback.Locked));

		return new ProfilePanel(id, gaugeId, settings);
	}

	private static JsonElement Required(JsonElement parent, string name, string key)
	{
		return parent.TryGetProperty(name, out var value)
			? value
			: throw new FormatException($"\"{key}\" is missing");
	}

	private static JsonElement RequiredArray(JsonElement parent, string name, string key)
	{
		var value = Required(parent, name, key);
		return value.ValueKind is JsonValueKind.Array
			? value
			: throw new FormatException($"\"{key}\" must be a JSON array");
	}

	private static string Text(JsonElement value, string key)
	{
		// Whitespace-only text is refused, and accepted text is returned trimmed, so a saved file
		// holds the trimmed form.
		return value.ValueKind is not JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString())
			? throw new FormatException($"\"{key}\" must be a non-empty text")
			: value.GetString()!.Trim();
	}

	private static double Number(JsonElement panel, string name, string key, double fallback)
	{
		if (!panel.TryGetProperty(name, out var value))
		{
			return fallback;
		}

		// A number too large for a double, or one that does not fit in a finite value, is reported
		// the same as a non-number.
		return value.ValueKind is not JsonValueKind.Number || !value.TryGetDouble(out var number) || !double.IsFinite(number)
			? throw new FormatException($"\"{key}.{name}\" must be a number")
			: number;
	}

	private static double Size(JsonElement panel, string name, string key, double fallback)
	{
		var number = Number(panel, name, key, fallback);
		// Written as !(number > 0) so a zero or negative size is refused; Number has already ruled
		// out NaN.
		return !(number > 0)
			? throw new FormatException($"\"{key}.{name}\" must be greater than 0")
			: number;
	}

	private static bool Flag(JsonElement panel, string name, string key, bool fallback)
	{
		if (!panel.TryGetProperty(name, out var value))
		{
			return fallback;
		}

		return value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
			? throw new FormatException($"\"{key}.{name}\" must be true or false")
			: value.GetBoolean();
	}

	private static ProfileLoadResult Failure(string path, string problem)
	{
		// Profiles is null on failure, unlike the empty list of a missing file, so callers can
		// tell the two apart.
		return new ProfileLoadResult(null, $"The profiles file {path} was not loaded: {problem}. Fix the file, or delete it to start without profiles.", null);
	}
}
