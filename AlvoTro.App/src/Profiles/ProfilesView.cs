/*
 * Lists a store's profiles, the panels of the selected profile and the flags of one open panel
 * window. Show attaches the store, and its Changed event refills both lists while keeping the
 * selected profile by name. EditPanel attaches a window, and its SettingsChanged event refreshes
 * the place text, the checkboxes and the panel lines. The shared _filling flag is raised whenever
 * the code sets selections or check states itself, so the handlers neither raise the selection
 * events nor write options back to the window.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Media;
using AlvoTro.App.Gauges;
using AlvoTro.App.Panels;
using AlvoTro.Core.Profiles;

namespace AlvoTro.App.Profiles;

/// <summary>The Profiles tab: the profiles, the panels of the one selected, and the settings of an open panel.</summary>
public sealed class ProfilesView : UserControl
{
    /// <summary>
    /// Null until Show is called; while it is null, Refresh lists no profiles.
    /// </summary>
    private ProfileStore? _store;
    /// <summary>
    /// Kept in the same order as ProfileList's items, so an index in that list is an index here.
    /// </summary>
    private IReadOnlyList<Profile> _profiles = [];
    /// <summary>
    /// The open window whose settings the checkboxes show, or null; the view holds a
    /// SettingsChanged subscription on it.
    /// </summary>
    private PanelWindow? _edited;
    // True while the controls are being filled, so their handlers change nothing.
    private bool _filling;

    public ProfilesView()
    {
        ProfileList.SelectionChanged += (_, _) =>
        {
            if (_filling) return;
            // The panel list is rebuilt without keeping the old panel index, which pointed into
            // the previous profile's panels.
            ShowPanels();
            SelectedProfileChanged?.Invoke(this, EventArgs.Empty);
        };
        PanelList.SelectionChanged += (_, _) =>
        {
            if (!_filling) SelectedPanelChanged?.Invoke(this, EventArgs.Empty);
        };
        HideTitleBar.IsCheckedChanged += (_, _) => ChangeOptions();
        AlwaysOnTop.IsCheckedChanged += (_, _) => ChangeOptions();
        Locked.IsCheckedChanged += (_, _) => ChangeOptions();
        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(16), Spacing = 12,
                Children =
                {
                    new TextBlock { Text = "Profiles", FontWeight = FontWeight.SemiBold },
                    ProfileList,
                    new TextBlock { Text = "Panels of the selected profile", FontWeight = FontWeight.SemiBold },
                    PanelList,
                    PanelPlace,
                    new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 16, Children = { HideTitleBar, AlwaysOnTop, Locked } },
                },
            },
        };
        // Starts with no edited panel: the place text says it is not open, and the three
        // checkboxes are cleared and disabled.
        EditPanel(null);
    }

    /// <summary>Each profile by name and aircraft.</summary>
    public ListBox ProfileList { get; } = new();

    /// <summary>Each panel of the selected profile: its gauge, place and size.</summary>
    public ListBox PanelList { get; } = new();

    /// <summary>Where the open panel being edited is, or that it is not open.</summary>
    public TextBlock PanelPlace { get; } = new() { TextWrapping = TextWrapping.Wrap };

    public CheckBox HideTitleBar { get; } = new() { Content = "Hide title bar" };
    public CheckBox AlwaysOnTop { get; } = new() { Content = "Always on top" };
    public CheckBox Locked { get; } = new() { Content = "Locked" };

    /// <summary>
    /// Null when nothing is selected (index -1) or the index runs past the profiles.
    /// </summary>
    public Profile? SelectedProfile => ProfileList.SelectedIndex is var index and >= 0 && index < _profiles.Count ? _profiles[index] : null;

    public ProfilePanel? SelectedPanel => SelectedProfile is { } profile && PanelList.SelectedIndex is var index and >= 0 && index < profile.Panels.Count ? profile.Panels[index] : null;

    public event EventHandler? SelectedProfileChanged;
    public event EventHandler? SelectedPanelChanged;

    /// <summary>Lists the store's profiles, with the one the file selected, and follows its changes.</summary>
    public void Show(ProfileStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        // Leaves the earlier store, so its changes no longer refill this view.
        if (_store is not null) _store.Changed -= OnStoreChanged;
        _store = store;
        store.Changed += OnStoreChanged;
        Refresh(store.Selected);
    }

    /// <summary>Selects the profile of that name, if there is one.</summary>
    public void Select(string name)
    {
        // Matched without regard to case; a name that is not found leaves the selection as it was.
        var index = _profiles.ToList().FindIndex(profile => string.Equals(profile.Name, name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) ProfileList.SelectedIndex = index;
    }

    /// <summary>Shows the settings of that open panel, or that the selected panel is not open.</summary>
    public void EditPanel(PanelWindow? panel)
    {
        // Moves the subscription from the previous window to the new one, so only the edited
        // window's changes reach this view.
        if (_edited is not null) _edited.SettingsChanged -= OnEditedChanged;
        _edited = panel;
        if (panel is not null) panel.SettingsChanged += OnEditedChanged;
        ShowEdited();
    }

    private void OnStoreChanged(object? sender, EventArgs e) => Refresh(SelectedProfile?.Name);

    /// <summary>Fills the lists again, keeping the selection by name.</summary>
    private void Refresh(string? selected)
    {
        _filling = true;
        _profiles = _store?.Profiles ?? [];
        ProfileList.ItemsSource = _profiles.Select(profile => $"{profile.Name} ({profile.Aircraft})").ToList();
        // Matched by exact name; a name that is not found gives -1, which clears the selection.
        // Under _filling, neither ShowPanels nor SelectedProfileChanged runs from this.
        ProfileList.SelectedIndex = _profiles.ToList().FindIndex(profile => profile.Name == selected);
        _filling = false;
        // Rebuilds the panels of the profile now selected, keeping the panel index where it still
        // fits.
        ShowPanelsKeepingSelection();
    }

    private void ShowPanels()
    {
        // A gauge id the catalogue does not know is shown as the id itself.
        PanelList.ItemsSource = (SelectedProfile?.Panels ?? []).Select(panel =>
            $"{GaugeCatalogue.All.FirstOrDefault(gauge => gauge.Id == panel.GaugeId)?.Name ?? panel.GaugeId}: {Place(panel.Settings)}").ToList();
    }

    private void OnEditedChanged(object? sender, EventArgs e)
    {
        ShowEdited();
        // A move by drag, by keys or through the checkboxes shows at once both in the place text
        // and in that panel's line.
        ShowPanelsKeepingSelection();
    }

    private void ShowPanelsKeepingSelection()
    {
        var panel = PanelList.SelectedIndex;
        _filling = true;
        ShowPanels();
        // An index past the new count is cleared, so with two panels index 2 becomes -1; an index
        // of -1 stays -1.
        PanelList.SelectedIndex = panel < PanelList.ItemCount ? panel : -1;
        _filling = false;
    }

    private void ShowEdited()
    {
        // Keeps the IsChecked changes below from calling ChangeOptions and writing back to the
        // window.
        _filling = true;
        var settings = _edited?.Settings;
        PanelPlace.Text = settings is null ? "The selected panel is not open: it opens during a flight with this profile." : Place(settings);
        HideTitleBar.IsEnabled = AlwaysOnTop.IsEnabled = Locked.IsEnabled = settings is not null;
        HideTitleBar.IsChecked = settings?.HideTitleBar ?? false;
        AlwaysOnTop.IsChecked = settings?.AlwaysOnTop ?? false;
        Locked.IsChecked = settings?.Locked ?? false;
        _filling = false;
    }

    private void ChangeOptions()
    {
        // IsChecked is a nullable bool, so only a checked box counts as true.
        if (!_filling) _edited?.SetOptions(HideTitleBar.IsChecked == true, AlwaysOnTop.IsChecked == true, Locked.IsChecked == true);
    }

    /// <summary>
    /// The invariant culture and "0.#" turn Left 12.5, Top 300, Width 200 and Height 150 into "at
    /// 12.5, 300, 200 × 150".
    /// </summary>
    private static string Place(PanelSettings settings) => string.Create(CultureInfo.InvariantCulture,
        $"at {settings.Left:0.#}, {settings.Top:0.#}, {settings.Width:0.#} × {settings.Height:0.#}");
}
