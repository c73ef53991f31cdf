namespace AlvoTro.Core.Profiles;

/// <summary>The profiles of one file, as loaded, and the writes that change their panels.</summary>
public sealed class ProfileStore
{
    private readonly string _path;

    public ProfileStore(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        _path = path;
        var loaded = ProfileFile.Load(path);
        LoadError = loaded.Error;
        // A failed load has no profiles; the store then shows none rather than half a file.
        Profiles = loaded.Profiles ?? [];
        Selected = loaded.Selected;
    }

    public IReadOnlyList<Profile> Profiles { get; private set; }

    /// <summary>Why the file was not loaded, or null.</summary>
    public string? LoadError { get; }

    /// <summary>The name of the profile the file has selected, or null.</summary>
    public string? Selected { get; }

    /// <summary>Raised after the profiles were changed and saved.</summary>
    public event EventHandler? Changed;

    /// <summary>Puts new settings on the panels of those ids, wherever they are, and saves.</summary>
    /// <exception cref="InvalidOperationException">The file was not loaded: writing would lose what it holds.</exception>
    public void UpdatePanels(IReadOnlyDictionary<Guid, PanelSettings> settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (LoadError is not null) throw new InvalidOperationException(LoadError);
        var profiles = Profiles
            .Select(profile => profile with
            {
                Panels = [.. profile.Panels.Select(panel => settings.TryGetValue(panel.Id, out var changed) ? panel with { Settings = changed } : panel)],
            })
            .ToList();
        ProfileFile.Save(_path, profiles, Selected);
        Profiles = profiles;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
