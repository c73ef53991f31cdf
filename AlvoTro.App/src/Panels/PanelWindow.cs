using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using AlvoTro.App.Gauges;
using AlvoTro.Core.Mapping;
using AlvoTro.Core.Profiles;
using AlvoTro.Core.Values;

namespace AlvoTro.App.Panels;

/// <summary>
/// One panel of a profile on screen: its gauge over the source's values, placed, moved and sized
/// as its settings say, and kept on the screens.
/// </summary>
public sealed class PanelWindow : Window
{
    private readonly TriplePressureMapping _mapping;
    private readonly ISimSource _source;
    private readonly Func<IReadOnlyList<PanelBounds>> _screens;
    // True while the settings are put on the window, whose own moves and resizes are then not news.
    private bool _applying;

    public PanelWindow(ProfilePanel panel, TriplePressureMapping mapping, ISimSource source, Func<IReadOnlyList<PanelBounds>>? screens)
    {
        ArgumentNullException.ThrowIfNull(panel);
        ArgumentNullException.ThrowIfNull(mapping);
        ArgumentNullException.ThrowIfNull(source);
        Panel = panel;
        Settings = panel.Settings;
        _mapping = mapping;
        _source = source;
        _screens = screens ?? (() => WorkingAreas(Screens));
        var gauge = GaugeCatalogue.All.First(gauge => gauge.Id == panel.GaugeId);
        Gauge = gauge.Create();
        Content = Gauge;
        Title = gauge.Name;
        WindowStartupLocation = WindowStartupLocation.Manual;
        ShowInTaskbar = false;
        Apply();
        Read();

        void onValueChanged(object? sender, ValueChangedEventArgs e) => Dispatcher.UIThread.Post(Read);
        source.ValueChanged += onValueChanged;
        Closed += (_, _) => source.ValueChanged -= onValueChanged;
        PointerPressed += (_, e) =>
        {
            // The whole window is a handle, since it may have no title bar to drag.
            if (!Settings.Locked && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
        };
        KeyDown += OnKeyDown;
        // The gauge takes no focus, so the window takes it: the keys would otherwise go to whatever
        // had the focus in another window.
        Focusable = true;
        Activated += (_, _) => Focus();
        // A move or resize by the window manager or a drag is taken as the new place.
        PositionChanged += (_, _) => Follow();
        Resized += (_, _) => Follow();
    }

    /// <summary>The entry of the profile the window was opened from.</summary>
    public ProfilePanel Panel { get; }

    /// <summary>Where the window is and how it behaves, now.</summary>
    public PanelSettings Settings { get; private set; }

    public TriplePressureIndicator Gauge { get; }

    /// <summary>Raised after <see cref="Settings"/> changed.</summary>
    public event EventHandler? SettingsChanged;

    /// <summary>The usable part of each screen the operating system sees now.</summary>
    public static IReadOnlyList<PanelBounds> WorkingAreas(Screens screens) =>
        [.. screens.All.Select(s => new PanelBounds(s.WorkingArea.Y, s.WorkingArea.X, s.WorkingArea.Width, s.WorkingArea.Height))];

    /// <summary>Changes how the window behaves, as the profiles tab asks.</summary>
    public void SetOptions(bool hideTitleBar, bool alwaysOnTop, bool locked)
    {
        Settings = Settings with { HideTitleBar = hideTitleBar, AlwaysOnTop = alwaysOnTop, Locked = locked };
        Apply();
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Read()
    {
        var readings = _mapping.Read(_source);
        Gauge.AccumulatorPsi = readings.AccumulatorPsi;
        Gauge.LeftBrakePsi = readings.LeftBrakePsi;
        Gauge.RightBrakePsi = readings.RightBrakePsi;
    }

    private void Apply()
    {
        _applying = true;
        Position = new PixelPoint((int)Math.Round(Settings.Left), (int)Math.Round(Settings.Top));
        Width = Settings.Width;
        Height = Settings.Height;
        Topmost = Settings.AlwaysOnTop;
        SystemDecorations = Settings.HideTitleBar ? SystemDecorations.None : SystemDecorations.Full;
        CanResize = !Settings.Locked;
        _applying = false;
    }

    /// <summary>Arrows move the panel, Alt+arrows resize it, by 1 pixel or 10 with Shift.</summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        (int x, int y) = e.Key switch { Key.Left => (-1, 0), Key.Right => (1, 0), Key.Up => (0, -1), Key.Down => (0, 1), _ => (0, 0) };
        if (Settings.Locked || (x, y) == (0, 0)) return;
        e.Handled = true;
        var step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 10 : 1;
        var bounds = Settings.Bounds;
        Place(e.KeyModifiers.HasFlag(KeyModifiers.Alt)
            ? bounds with { Width = bounds.Width + x * step, Height = bounds.Height + y * step }
            : bounds with { Left = bounds.Left + x * step, Top = bounds.Top + y * step });
    }

    private void Follow()
    {
        if (_applying) return;
        PanelBounds now = new(Position.Y, Position.X, ClientSize.Width, ClientSize.Height);
        var known = Settings.Bounds;
        if (Math.Abs(now.Left - known.Left) >= 0.5 || Math.Abs(now.Top - known.Top) >= 0.5 || now.Width != known.Width || now.Height != known.Height) Place(now);
    }

    /// <summary>Fits the bounds onto the screens, takes them, and says so.</summary>
    private void Place(PanelBounds bounds)
    {
        Settings = Settings.WithBounds(ScreenFit.Onto(bounds, _screens()));
        Apply();
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }
}
