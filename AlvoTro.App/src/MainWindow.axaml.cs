using Avalonia.Controls;
using Avalonia.Threading;
using AlvoTro.App.Bridges;
using AlvoTro.App.Gauges;
using AlvoTro.App.Panels;
using AlvoTro.App.Profiles;
using AlvoTro.Core.Mapping;
using AlvoTro.Core.Profiles;
using AlvoTro.Core.Updates;
using AlvoTro.Core.Values;

namespace AlvoTro.App;

public partial class MainWindow : Window
{
    private LayoutSaver? _layout;
    private bool _closed;
    private string? _aircraft;

    public MainWindow()
        : this(new SimulatedValueSource())
    {
    }

    /// <summary>the open gauge windows.</summary>
    public List<PanelWindow> Panels { get; } = [];

    /// <summary>opens the window observing this source, with the simulated values tab when the source is the simulated one.</summary>
    public MainWindow(ISimSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        Source = source;
        InitializeComponent();
        SimulatedValuesItem.IsVisible = source is SimulatedValueSource;
        if (!SimulatedValuesItem.IsVisible)
        {
            // The default tab is hidden without the simulated source, so the profiles tab is
            // selected instead.
            Sections.SelectedItem = ProfilesItem;
        }

        ShowUpdate(new UpdateState(AppVersion.Current, null, false));
        ConnectedScreens = () => PanelWindow.WorkingAreas(Screens);
        // A local function, so the same delegate can be unsubscribed when the window closes. The
        // status is always posted, because the source may raise StateChanged on another thread.
        void onStateChanged(object? sender, EventArgs e) => Dispatcher.UIThread.Post(UpdateStatus);
        source.StateChanged += onStateChanged;
        UpdateStatus();
        Profiles.SelectedProfileChanged += (_, _) => SyncPanels();
        Profiles.SelectedPanelChanged += (_, _) => EditSelectedPanel();
        // Taken before subscribing, so the first state change is compared with the aircraft loaded
        // now and not with null.
        _aircraft = source.Aircraft;
        source.StateChanged += OnSimStateChanged;
        Closing += (_, e) =>
        {
            // Only a close from the window itself goes to the tray. Any other reason, such as an
            // application shutdown, lets the window close for good. The pending layout is flushed
            // first, since the panels stay open behind the hidden window.
            if (CloseToTray && e.CloseReason is WindowCloseReason.Undefined or WindowCloseReason.WindowClosing)
            {
                e.Cancel = true;
                SaveLayout();
                Hide();
            }
        };
        Closed += (_, _) =>
        {
            source.StateChanged -= OnSimStateChanged;
            SaveLayout();
            // Work posted before the window closed can still run afterwards. This flag makes
            // FollowAircraft, ShowPanelsWhileFlying and SyncPanels do nothing then.
            _closed = true;
            source.StateChanged -= onStateChanged;
            if (ProfileStore is not null)
            {
                ProfileStore.Changed -= OnProfilesChanged;
            }

            // Copied first, because each panel's Closed handler removes it from Panels.
            Panels.ToList().ForEach(panel => panel.Close());
        };
    }

    /// <summary>the screens the operating system sees now, each as its usable pixels: what a dragged panel is kept on.</summary>
    public Func<IReadOnlyList<PanelBounds>>? ConnectedScreens { get; set; }

    /// <summary>true closes the window to the tray, false closes it for good: quitting leaves through Quit.</summary>
    public bool CloseToTray { get; set; }

    /// <summary>the source of the simulator values the window observes.</summary>
    public ISimSource Source { get; }

    /// <summary>the mapping of the aircraft in use, the panels are built over.</summary>
    public TriplePressureMapping? Mapping { get; private set; }

    /// <summary>the simulated values page.</summary>
    public SimulatedValuesView SimulatedValues => SimulatedValuesTab;

    /// <summary>the profiles page.</summary>
    public ProfilesView Profiles => ProfilesTab;

    public ProfileStore? ProfileStore { get; private set; }

    /// <summary>the debounce the layout waits for quiet before it is saved.</summary>
    public static TimeSpan SaveDelay { get; } = TimeSpan.FromMilliseconds(500);

    /// <summary>the profile the profiles page shows.</summary>
    public Profile? SelectedProfile => Profiles.SelectedProfile;

    /// <summary>fires when the profile shown changes.</summary>
    public event EventHandler? SelectedProfileChanged
    {
        add => Profiles.SelectedProfileChanged += value;
        remove => Profiles.SelectedProfileChanged -= value;
    }

    /// <summary>shows the stored profiles and remembers their file, so a drag is saved into it: the panels are brought up from the selected profile; the delay schedules the flush.</summary>
    public void ShowProfiles(ProfileStore store, Func<Action, IDisposable>? saveDelay = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        // On a switch of store, the pending layout is flushed into the old store before it is let
        // go.
        if (ProfileStore is not null)
        {
            SaveLayout();
            ProfileStore.Changed -= OnProfilesChanged;
        }

        ProfileStore = store;
        UpdateStatus();
        // By default the flush runs once on the UI thread, SaveDelay after the last recorded
        // change.
        _layout = new LayoutSaver(store, saveDelay ?? (save => DispatcherTimer.RunOnce(save, SaveDelay)));
        _layout.Failed += (_, reason) => ShowProfilesError("The layout of the panels was not saved: " + reason);
        // A good save puts back the store's load error, or hides the message when there is none,
        // so an earlier save failure stops showing.
        _layout.Saved += (_, _) => ShowProfilesError(store.LoadError);
        ShowProfilesError(store.LoadError);
        Profiles.Show(store);
        // The aircraft's profile is selected before the panels are synced, so they open from that
        // profile.
        SelectProfileOfAircraft();
        store.Changed += OnProfilesChanged;
        SyncPanels();
    }

    /// <summary>the fenix scripts page.</summary>
    public BridgeView Bridge => BridgeTab;

    public TextBlock Version => VersionStatus;

    public Button RestartToUpdate => RestartToUpdateButton;

    /// <summary>shows the fenix scripts page for this host.</summary>
    public void ShowBridge(BridgeHost host)
    {
        BridgeTab.Show(host);
        BridgeItem.IsVisible = true;
    }

    /// <summary>shows the running version and, once a newer one is downloaded, whether it waits for the end of the flight; the restart button shows only when the update can be applied now.</summary>
    public void ShowUpdate(UpdateState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Without a downloaded version, only the running one is shown.
        VersionStatus.Text = state is not { Ready: { } } ? "AlvoTro " + state.Current
            : state.Held ? $"AlvoTro {state.Current}. Version {state.Ready} is downloaded: it waits for the end of the flight."
            : $"AlvoTro {state.Current}. Version {state.Ready} is downloaded.";
        RestartToUpdateButton.IsVisible = state is { Ready: not null, Held: false };
    }

    /// <summary>uses the mapping just read for the panels and the simulated values, and shows the error it was read with.</summary>
    public void ShowMapping(LvarMappingLoadResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        Mapping = result.Mapping;
        MappingError.Text = result.Error;
        MappingError.IsVisible = result.Error is not null;
        if (Source is SimulatedValueSource simulated)
        {
            SimulatedValues.Show(result.Mapping, simulated);
        }

        SyncPanels();
    }

    /// <summary>saves the layout the debounce still holds.</summary>
    public void SaveLayout() => _layout?.Flush();

    /// <summary>closes the window for good, with the panels it opened.</summary>
    public void Quit()
    {
        // Cleared first, so the Closing handler does not cancel this close.
        CloseToTray = false;
        Close();
    }

    /// <summary>shows the error of the profiles, or hides it when there is none.</summary>
    private void ShowProfilesError(string? error)
    {
        ProfilesError.Text = error;
        ProfilesError.IsVisible = error is not null;
    }

    private void OnProfilesChanged(object? sender, EventArgs e)
    {
        UpdateStatus();
        SyncPanels();
    }

    /// <summary>shows the connection of the simulator, the module and the aircraft, with a hint when there is one.</summary>
    private void UpdateStatus()
    {
        var status = ConnectionStatus.Describe(Source, Source is SimulatedValueSource, ProfileStore?.Profiles ?? []);
        SimulatorStatus.Text = status.Simulator;
        ModuleStatus.Text = status.Module;
        AircraftStatus.Text = status.Aircraft;
        StatusHint.Text = status.Hint;
        StatusHint.IsVisible = status.Hint is not null;
    }

    /// <summary>keeps up with the state, moves to the thread the window lives on.</summary>
    private void OnSimStateChanged(object? sender, EventArgs e)
    {
        // Called directly when already on the UI thread, so following the state is not delayed by
        // a post.
        if (Dispatcher.UIThread.CheckAccess())
        {
            FollowState();
        }
        else
        {
            Dispatcher.UIThread.Post(FollowState);
        }
    }

    /// <summary>follows the aircraft and the flight.</summary>
    private void FollowState()
    {
        FollowAircraft();
        ShowPanelsWhileFlying();
    }

    /// <summary>shows the panels while a flight is active and hides them otherwise.</summary>
    private void ShowPanelsWhileFlying()
    {
        if (_closed)
        {
            return;
        }

        var flying = Source.FlightActive;
        // Only panels whose visibility differs from the flight state are touched.
        foreach (var panel in Panels.Where(p => p.IsVisible != flying))
        {
            if (flying)
            {
                panel.Show();
            }
            else
            {
                panel.Hide();
            }
        }
    }

    /// <summary>changes the selected profile to the one of the aircraft just loaded.</summary>
    private void FollowAircraft()
    {
        var aircraft = Source.Aircraft;
        if (_closed || aircraft == _aircraft)
        {
            return;
        }

        _aircraft = aircraft;
        // Edits recorded for the panels about to be closed are written before the profile changes.
        SaveLayout();
        SelectProfileOfAircraft();
        SyncPanels();
    }

    /// <summary>selects the most specific profile the loaded aircraft fits; leaves the selection alone if none fits.</summary>
    private void SelectProfileOfAircraft()
    {
        var best = ProfileStore is { } store ? AircraftMatch.Best(store.Profiles, _aircraft) : null;
        if (best is not null)
        {
            Profiles.Select(best.Name);
        }
    }

    /// <summary>opens a window for each panel of the selected profile, closes the open ones not in it: brought up on the screens the operating system sees now.</summary>
    private void SyncPanels()
    {
        var profile = SelectedProfile;
        // While no aircraft is known, any selected profile is used. Once one is known, the
        // selected profile must match it, or no panel opens.
        var ready = profile is not null && (_aircraft is null || AircraftMatch.Matches(profile.Aircraft, _aircraft));
        // With no mapping, a closed window or no ready profile, the list is empty and every open
        // panel is closed.
        var entries = Mapping is not null && !_closed && ready ? SelectedProfile!.Panels : [];
        // Copied, because closing a panel removes it from Panels.
        foreach (var panel in Panels.Where(p => entries.All(e => e.Id != p.Panel.Id)).ToList())
        {
            panel.Close();
        }

        foreach (var entry in entries)
        {
            // A panel already open is kept as it is. An entry whose gauge is not in the catalogue
            // is skipped.
            if (Panels.All(p => p.Panel.Id != entry.Id) && GaugeCatalogue.All.Any(g => g.Id == entry.GaugeId))
            {
                // The stored bounds are fitted onto the screens connected now before the window is
                // built.
                var settings = entry with { Settings = entry.Settings.WithBounds(ScreenFit.Onto(entry.Settings.Bounds, ConnectedScreens!())) };
                Open(new PanelWindow(settings, Mapping!, Source, null));
            }
        }

        EditSelectedPanel();
    }

    /// <summary>shows the selected panel's settings, or none when it is closed.</summary>
    private void EditSelectedPanel()
    {
        var id = Profiles.SelectedPanel?.Id;
        Profiles.EditPanel(Panels.FirstOrDefault(p => p.Panel.Id == id));
    }

    private void Open(PanelWindow panel)
    {
        // Panels holds only open windows.
        panel.Closed += (_, _) => Panels.Remove(panel);
        // Each change goes into the debounce and is saved once changes stop for the delay.
        panel.SettingsChanged += (_, _) => _layout?.Record(panel.Panel.Id, panel.Settings);
        Panels.Add(panel);
        // Opened outside a flight, a panel stays hidden until ShowPanelsWhileFlying shows it.
        if (Source.FlightActive)
        {
            panel.Show();
        }
    }
}
