using AlvoTro.App.Windows;
using AlvoTro.Core;
using AlvoTro.Core.Bridges;
using AlvoTro.Core.Values;

namespace AlvoTro.App.Bridges;

/// <summary>
/// The joystick bridges wired to the running app, so the window can stay glue.
/// </summary>
public sealed class BridgeHost : IDisposable {
  /// <summary>How often the bridges are run.</summary>
  public static TimeSpan TickEvery { get; } = TimeSpan.FromMilliseconds(20);

  private readonly string? _settingsPath;

  public BridgeHost(ISimSource source, Settings settings, string? settingsPath,
      IJoysticks joysticks, IButtonSource? trigger, IVirtualJoystick joystick,
      Any2GsxFenixPlugin? fuelPlugin = null) {
    ArgumentNullException.ThrowIfNull(source);
    ArgumentNullException.ThrowIfNull(settings);
    ArgumentNullException.ThrowIfNull(joysticks);
    ArgumentNullException.ThrowIfNull(joystick);
    Source = source;
    Settings = settings;
    _settingsPath = settingsPath;
    Joysticks = joysticks;
    // A trigger that is not passed in reads its binding through a delegate, so a binding that is
    // learned later takes effect without rebuilding the trigger.
    Trigger = trigger ?? new JoystickTrigger(joysticks, () => Settings.Trigger);
    Joystick = joystick;
    FuelPlugin = fuelPlugin ?? new Any2GsxFenixPlugin(Any2GsxFenixPlugin.DefaultFolder);
  }

  /// <summary>Creates the bridges with the platform's real joystick access, or the idle adapters.</summary>
  public static BridgeHost Create(ISimSource source, Settings settings, string? settingsPath) {
    ArgumentNullException.ThrowIfNull(settings);
    // Real WinMM and vJoy access is used only on Windows with a live source; the simulated source
    // gets idle adapters.
    if(OperatingSystem.IsWindows() && source is not SimulatedValueSource) {
      return new BridgeHost(source, settings, settingsPath, new WinMmJoysticks(), trigger: null,
        new VJoy(() => settings.FenixAcp.VJoyDevice));
    }
    return new BridgeHost(source, settings, settingsPath, new NoJoysticks(), new SimulatedTrigger(), new SimulatedJoystick());
  }

  public ISimSource Source { get; }
  public Settings Settings { get; }
  public IJoysticks Joysticks { get; }
  /// <summary>The physical trigger the handle is pulled with.</summary>
  public IButtonSource Trigger { get; }
  public IVirtualJoystick Joystick { get; }
  /// <summary>The plugin file this run's fuel setting decides the fate of.</summary>
  public Any2GsxFenixPlugin FuelPlugin { get; }
  public FenixAcpBridge? Bridge { get; private set; }
  public TriggerLearner? Learner { get; private set; }

  /// <summary>Records the fuel setting, rewrites the plugin file, and saves.</summary>
  public void KeepFuelPlugin(bool wanted) {
    Settings.FenixEfbFuel = wanted;
    FuelPlugin.Apply(wanted);
    Save();
  }

  /// <summary>Reconciles the Fenix bridges with the current sim, settings and trigger.</summary>
  public void Tick() {
    // A bridge runs only when the source can also take commands and the settings choose it for the
    // current aircraft.
    bool wanted = Source is ISimCommands && Settings.FenixAcp.RunsFor(Source.Aircraft);
    // A bridge is built or stopped only when the wanted state changes. One that is already running
    // keeps its state from tick to tick, and the old one is stopped before it is replaced.
    if(wanted != (Bridge is not null)) {
      Bridge?.Stop();
      Bridge = wanted ? new FenixAcpBridge(Source, (ISimCommands)Source, Trigger, Joystick, Settings.FenixAcp)
        : null;
    }
    Bridge?.Tick();
    // The learner reads the joysticks only while learning is on. Its first binding is stored and
    // saved, and then learning ends.
    TriggerBinding? learned = Learner?.Feed(Joysticks.Read());
    if(learned is not null) {
      Settings.Trigger = learned;
      Learner = null;
      Save();
    }
  }

  public void Learn(bool on) => Learner = on ? new TriggerLearner() : null;

  public void Save() {
    // An I/O or access failure while saving is dropped, so a settings file that cannot be written
    // never stops a tick. Any other exception is still thrown.
    try { Settings.Save(_settingsPath); }
    catch(Exception ex) when(ex is IOException or UnauthorizedAccessException) { }
  }

  public void Dispose() {
    // The bridge is stopped before the joystick it drives is disposed.
    Bridge?.Stop();
    Bridge = null;
    (Joystick as IDisposable)?.Dispose();
  }
}
