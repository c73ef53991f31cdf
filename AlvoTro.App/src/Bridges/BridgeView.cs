/*
 * Builds the Bridges tab as two bordered script panels, each with an on/off switch, a description
 * and its detail controls, and ties those controls to a BridgeHost passed in later through Show.
 * Until Show runs, _host is null, so every edit handler, Refresh and Hold return without acting.
 * Each user change goes through Edit, which changes the host's settings, saves them and redraws
 * the status text. A 250 ms timer calls Refresh only while the view is in the visual tree. The
 * classes at the end give a trigger held by the on-screen button, a joystick that only records
 * pressed buttons, and an empty joystick list; the view checks for the first two by type to decide
 * which controls and status lines to show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AlvoTro.Core.Bridges;
using AlvoTro.Core.Values;

namespace AlvoTro.App.Bridges;

/// <summary>The Bridges tab.</summary>
public sealed class BridgeView : UserControl
{
    /// <summary>Whether the ACP script is on: off by default.</summary>
    public ToggleSwitch Enabled { get; } = new() { OnContent = "On", OffContent = "Off" };

    /// <summary>Whether the EFB fuel script is on: off by default.</summary>
    public ToggleSwitch FuelSync { get; } = new() { OnContent = "On", OffContent = "Off" };

    /// <summary>The state of the Any2GSX plugin that carries the EFB fuel.</summary>
    public TextBlock FuelSyncStatus { get; } = new() { TextWrapping = TextWrapping.Wrap };

    /// <summary>Part of the title of the aircraft the script takes over.</summary>
    public TextBox Aircraft { get; } = new() { Width = 240, Watermark = "Part of the aircraft's title" };

    /// <summary>
    /// Holds one SimulatedValueRow per ACP light when the host reads a SimulatedValueSource; Show
    /// rebuilds it and Rows reads it back by type.
    /// </summary>
    private readonly StackPanel _rows = new() { Spacing = 12 };
    /// <summary>
    /// Holds one check box per transmission key; Show clears and refills it each time, so Keys
    /// reflects the last host shown.
    /// </summary>
    private readonly WrapPanel _keys = new() { Orientation = Orientation.Horizontal };

    /// <summary>The check boxes of the transmission keys that are linked.</summary>
    public IReadOnlyList<CheckBox> Keys => [.. _keys.Children.OfType<CheckBox>()];

    /// <summary>What the bridge is doing.</summary>
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap };

    /// <summary>Starts or cancels learning the joystick trigger.</summary>
    public Button LearnTrigger { get; } = new() { Content = "Learn trigger" };

    /// <summary>
    /// Stays hidden unless Show finds that the host's source is a SimulatedValueSource.
    /// </summary>
    private readonly StackPanel _simulated = new() { Spacing = 12, IsVisible = false };

    /// <summary>The rows of the simulated ACP lights.</summary>
    public IReadOnlyList<SimulatedValueRow> Rows => [.. _rows.Children.OfType<SimulatedValueRow>()];

    /// <summary>The simulated trigger, pressed while held.</summary>
    public Button HoldTrigger { get; } = new() { Content = "Trigger (hold)" };

    /// <summary>The events the bridge sent to the simulator.</summary>
    public TextBlock Sent { get; } = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12 };

    /// <summary>
    /// Null until Show; while null, Edit, Refresh and Hold do nothing, which also keeps the initial
    /// control values from being saved.
    /// </summary>
    private BridgeHost? _host;
    /// <summary>
    /// Drives periodic status updates; created once here and started or stopped as the view enters
    /// or leaves the visual tree.
    /// </summary>
    private readonly DispatcherTimer _refresh;

    /// <summary>Initial state: the script switched off, until <see cref="Show"/> reads the configuration.</summary>
    public BridgeView()
    {
        _simulated.Children.Add(new TextBlock { Text = "Simulated ACP", FontWeight = FontWeight.SemiBold });
        _simulated.Children.Add(_rows);
        _simulated.Children.Add(HoldTrigger);
        _simulated.Children.Add(new TextBlock { Text = "Events sent to the simulator:", Opacity = 0.6 });
        _simulated.Children.Add(Sent);

        // A null IsChecked is saved as off; nothing is saved before Show has set _host.
        Enabled.IsCheckedChanged += (_, _) => Edit(host => host.Settings.FenixAcp.Enabled
            = Enabled.IsChecked ?? false);
        // PropertyChanged fires for every property, so only Text changes are saved, one save per
        // keystroke; null text is stored as an empty string.
        Aircraft.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty)
                Edit(host => host.Settings.FenixAcp.Aircraft = Aircraft.Text ?? "");
        };

        FuelSync.IsCheckedChanged += (_, _) => Edit(host
            => host.KeepFuelPlugin(FuelSync.IsChecked ?? false));

        // With no learner running this asks the host to start learning, otherwise to cancel; the
        // immediate Refresh updates the button caption without waiting for the timer.
        LearnTrigger.Click += (_, _) =>
        {
            _host?.Learn(_host.Learner is null);
            Refresh();
        };
        // Handled in the tunnel phase so press and release reach Hold before the button's own
        // pointer handling can mark them handled.
        HoldTrigger.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent,
            (_, _) => Hold(true), RoutingStrategies.Tunnel);
        HoldTrigger.AddHandler(Avalonia.Input.InputElement.PointerReleasedEvent,
            (_, _) => Hold(false), RoutingStrategies.Tunnel);

        // Background priority lets input and layout run ahead of the status redraw every 250 ms.
        _refresh = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background,
            (_, _) => Refresh());
        AttachedToVisualTree += (_, _) => _refresh.Start();
        DetachedFromVisualTree += (_, _) => _refresh.Stop();

        Content = new ScrollViewer { Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16), Spacing = 12,
            Children =
            {
                Script(Enabled, "ACP to SayIntentions.AI",
                    "The VHF1, VHF2 and CAB knobs of the captain's ACP mute the COM1, COM2 and intercom " +
                    "volumes, and one joystick trigger talks on the channel whose transmission key is " +
                    "lit, for the keys that are linked.",
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 12,
                        Children = { new TextBlock { Text = "Aircraft", VerticalAlignment = VerticalAlignment.Center }, Aircraft },
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 12,
                        Children = { new TextBlock { Text = "Transmission keys linked", VerticalAlignment = VerticalAlignment.Center }, _keys },
                    },
                    Status, LearnTrigger, _simulated),
                Script(FuelSync, "EFB fuel to GSX",
                    "A refuel by GSX stops at the fuel planned in the Fenix EFB when the hose connects, " +
                    "in place of the flight plan's: a plugin for Any2GSX that runs its Fenix plugin.",
                    FuelSyncStatus),
            }
        } };
    }

    /// <summary>Shows the configuration and what the bridge is taking.</summary>
    public void Show(BridgeHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        _host = null;  // Do not write back what was only being shown.

        var acp = host.Settings.FenixAcp;
        Enabled.IsChecked = acp.Enabled;
        Aircraft.Text = acp.Aircraft;
        FuelSync.IsChecked = host.Settings.FenixEfbFuel;

        // Set only after the controls hold the loaded values, so from here on their change events
        // are written back through Edit.
        _host = host;

        _keys.Children.Clear();
        foreach (var key in acp.TransmitKeys)
        {
            var box = new CheckBox { Content = FenixAcpConfig.KeyName(key), IsChecked = key.Enabled, Margin = new Avalonia.Thickness(0, 0, 16, 0) };
            // The handler captures this key and box and sets key.Enabled directly, ignoring the
            // host argument; Edit then saves and refreshes.
            box.IsCheckedChanged += (_, _) => Edit(_ => key.Enabled = box.IsChecked ?? false);
            _keys.Children.Add(box);
        }

        _rows.Children.Clear();
        // Each light gets a row labelled "ACP light" with a range of 0 to 1, driven through the
        // simulated source.
        if (host.Source is SimulatedValueSource simulated)
            _rows.Children.AddRange(acp.LVars().Select(
                lvar => new SimulatedValueRow(new(lvar, "ACP light", 0, 1), simulated)));
        _simulated.IsVisible = host.Source is SimulatedValueSource;
        // Learning is hidden when the trigger is the simulated one, since that trigger is pulled
        // by the hold button instead.
        LearnTrigger.IsVisible = host.Trigger is not SimulatedTrigger;

        Refresh();
    }

    /// <summary>Updates the status lines.</summary>
    public void Refresh()
    {
        // Copied once so the whole redraw works on the same host even if Show swaps it midway.
        var host = _host;
        if (host is null)
            return;

        var acp = host.Settings.FenixAcp;
        var lines = new List<string>();

        // A non-null Bridge is taken to mean the script is running for the loaded aircraft.
        if (host.Bridge is { } bridge)
        {
            // For each configured volume name this prints the bridge's value or a dash; with names
            // A and B and only A at 50, the line reads "Volumes: A 50 % · B –". Invariant culture
            // keeps the number format fixed.
            lines.Add("Volumes: " + string.Join(" · ", acp.Volumes.Keys
                .Select(name => name + " " + (bridge.Volumes.TryGetValue(name, out var value)
                    ? value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " %" : "–"))));
            lines.Add("Transmission key lit: " + (bridge.TransmitKey ?? "none"));
            lines.Add("Button held: " + (bridge.HeldButton?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "none"));
        }
        else
        {
            // With no bridge, the text blames the aircraft title when the script is on, otherwise
            // the switch.
            lines.Add(acp.Enabled
                ? $"Not running: the loaded aircraft is not a {acp.Aircraft?.Trim()}."
                : "Not running: the script is switched off.");
        }

        if (host.Joystick is SimulatedJoystick simulated)
        {
            // Sorted, so that the line does not reorder as the set fills up.
            var pressed = simulated.PressedButtons.Order().Select(button => button.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList();
            lines.Add("Virtual joystick buttons pressed: " + (pressed.Count == 0 ? "none" : string.Join(", ", pressed)));
        }
        else
        {
            lines.Add("Trigger: " + (host.Settings.Trigger?.ToString() ?? "not chosen"));
            // The vJoy line only appears while the bridge runs, as the device matters only then.
            if (host.Bridge is not null)
                lines.Add(host.Joystick.Available
                    ? $"vJoy device {acp.VJoyDevice}: ready"
                    : $"vJoy device {acp.VJoyDevice}: no answer (driver missing, device not configured, or taken by another program)");
        }

        Status.Text = string.Join("\n", lines);
        FuelSyncStatus.Text = FuelStatus(host.FuelPlugin);
        LearnTrigger.Content = host.Learner is null ? "Learn trigger" : "Press the trigger now… (cancel)";

        // Only the last eight sent events are shown, so the text does not grow without limit.
        if (host.Source is SimulatedValueSource sim)
            Sent.Text = string.Join("\n", sim.Sent.TakeLast(8));
    }

    /// <summary>Describes the state of the fuel plugin.</summary>
    private static string FuelStatus(Any2GsxFenixPlugin plugin)
    {
        // Any state not listed, including future ones, falls through to the installed text with
        // the plugin folder.
        string line = plugin.State switch
        {
            Any2GsxPluginState.NoAny2Gsx => "Any2GSX is not installed.",
            Any2GsxPluginState.NoFenixPlugin => "The Fenix plugin of Any2GSX (FNX.A320) is not installed: this one runs it.",
            Any2GsxPluginState.NotInstalled => "Not installed.",
            _ => $"Installed in {plugin.Folder}.\nIn Any2GSX, give the profile of the Fenix the plugin AlvoTro.FNX.A320; it keeps the settings of FNX.A320.",
        };
        // A problem, when present, is added on its own line below the state text.
        return line + (plugin.Problem is { } problem ? "\n" + problem : "");
    }

    /// <summary>One of the scripts: a switch, what it does, and the rest of its boxes.</summary>
    private static Border Script(ToggleSwitch enabled, string name, string does, params Control[] details)
    {
        // The header row puts the given switch before the bold name; the dimmed description
        // follows.
        var panel = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16,
                    Children = { enabled, new TextBlock { Text = name, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center } } },
                new TextBlock { Text = does, TextWrapping = TextWrapping.Wrap, Opacity = 0.6 },
            },
        };
        // Details are added in the order given, after the header and description.
        panel.Children.AddRange(details);
        return new Border
        {
            Padding = new Avalonia.Thickness(16), CornerRadius = new Avalonia.CornerRadius(6),
            BorderThickness = new Avalonia.Thickness(1), BorderBrush = Brushes.Gray,
            Child = panel,
        };
    }

    /// <summary>Changes the configuration and writes it down.</summary>
    private void Edit(Action<BridgeHost> change)
    {
        // Returns without saving when no host is shown yet.
        if (_host is not { } host)
            return;
        // The change runs before Save so the saved settings include it, and Refresh follows so the
        // status matches them.
        change(host);
        host.Save();
        Refresh();
    }

    /// <summary>Presses or releases the virtual trigger.</summary>
    private void Hold(bool pressed)
    {
        // Only a SimulatedTrigger can be pulled from the screen; with any other trigger the hold
        // button has no effect.
        if (_host?.Trigger is SimulatedTrigger simulated)
            simulated.Pressed = pressed;
    }

}

/// <summary>The trigger a simulated joystick is to give, and that the button «Trigger (hold)» pulls.</summary>
public sealed class SimulatedTrigger : IButtonSource
{
    /// <summary>Whether it is held.</summary>
    public bool Pressed { get; set; }
}

/// <summary>A virtual joystick that only remembers the buttons pressed.</summary>
public sealed class SimulatedJoystick : IVirtualJoystick
{
    /// <inheritdoc/>
    public bool Available => true;

    /// <summary>
    /// A set, so pressing the same button twice records it once, and releasing a button that is not
    /// pressed changes nothing.
    /// </summary>
    private readonly HashSet<int> _pressed = [];

    /// <inheritdoc/>
    public IReadOnlyCollection<int> PressedButtons => _pressed;

    /// <inheritdoc/>
    public void SetButton(int button, bool pressed)
    {
        // Adds the button when pressed and removes it when released; PressedButtons exposes this
        // same set, which Refresh sorts before display.
        if (pressed) _pressed.Add(button); else _pressed.Remove(button);
    }
}

/// <summary>No joysticks to read.</summary>
public sealed class NoJoysticks : IJoysticks
{
    /// <inheritdoc/>
    public IReadOnlyList<JoystickSnapshot> Read() => [];
}
