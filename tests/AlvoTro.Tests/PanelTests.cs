/*
 * Drives MainWindow on the headless platform against a SimulatedValueSource and a profiles.json in
 * a temp folder. Open writes the file, fixes the screens, gives the default mapping, loads the
 * profile store and shows the window, all before a test acts. The tests check four things. A panel
 * shows only during a flight and takes gauge values from the lvars. Keys move and resize it, and
 * the change is saved after MainWindow.SaveDelay. An aircraft change picks another profile and
 * brings its off-screen panel onto a screen.
 */
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using AlvoTro.App;
using AlvoTro.Core.Mapping;
using AlvoTro.Core.Profiles;
using AlvoTro.Core.Values;

namespace AlvoTro.Tests;

public class PanelTests
{
    /// <summary>
    /// Two profiles, each with one panel. The Fenix CFM panel sits at top 5000, left -7000, on no
    /// screen, and is locked.
    /// </summary>
    private const string Profiles = """
        { "version": 1, "selected": "Fenix",
          "profiles": [
            { "name": "Fenix", "aircraft": "Fenix", "panels": [
              { "id": "11111111-1111-1111-1111-111111111111", "gauge": "alvotro-triple-pressure", "top": 100, "left": 100, "width": 200, "height": 200 } ] },
            { "name": "Fenix CFM", "aircraft": "Fenix A320 CFM", "panels": [
              { "id": "22222222-2222-2222-2222-222222222222", "gauge": "alvotro-triple-pressure", "top": 5000, "left": -7000, "width": 200, "height": 200, "locked": true } ] } ] }
        """;

    private static readonly Guid First = Guid.Parse("11111111-1111-1111-1111-111111111111");

    private static MainWindow Open(TempFolder folder, SimulatedValueSource source)
    {
        File.WriteAllText(folder.File("profiles.json"), Profiles);
        // Screen fitting sees one 1920×1080 screen at the origin, whatever the headless platform
        // reports.
        var window = new MainWindow(source) { ConnectedScreens = () => [new PanelBounds(0, 0, 1920, 1080)] };
        window.ShowMapping(new LvarMappingLoadResult(TriplePressureMapping.Default, null));
        window.ShowProfiles(new ProfileStore(folder.File("profiles.json")));
        window.Show();
        return window;
    }

    [AvaloniaFact]
    public void AFlightShowsTheSelectedProfilesPanelOverTheValues()
    {
        using var folder = new TempFolder();
        var source = new SimulatedValueSource { Aircraft = "Fenix A320 IAE" };
        var window = Open(folder, source);
        var panel = Assert.Single(window.Panels);
        Assert.Equal(First, panel.Panel.Id);
        // No flight yet: the profile's panel exists but is hidden.
        Assert.False(panel.IsVisible);

        source.FlightActive = true;
        source.SetValue("L:N_HYD_PRESSURE_BRAKE_ACCU", 3);
        // The value reaches the gauge through the UI dispatcher, so queued jobs are run before the
        // gauge is checked.
        Dispatcher.UIThread.RunJobs();

        Assert.True(panel.IsVisible);
        // 3 on the accumulator lvar reads as 3000 psi under the default mapping. The brakes were
        // given no value and stay null.
        Assert.Equal(3000, panel.Gauge.AccumulatorPsi);
        Assert.Null(panel.Gauge.LeftBrakePsi);

        source.FlightActive = false;
        // Ending the flight hides the panel with no dispatcher run.
        Assert.False(panel.IsVisible);
        window.Quit();
    }

    [AvaloniaFact]
    public async Task KeysMoveAndResizeAPanelAndTheLayoutIsSaved()
    {
        using var folder = new TempFolder();
        var source = new SimulatedValueSource { Aircraft = "Fenix A320 IAE", FlightActive = true };
        var window = Open(folder, source);
        var panel = window.Panels[0];

        // A bare arrow moves the panel one unit. Shift with Alt on the arrow grows the width by
        // 10. Starting from top 100, left 100 and 200×200, that gives left 101 and width 210.
        panel.KeyPress(Key.Right, RawInputModifiers.None, PhysicalKey.ArrowRight, null);
        panel.KeyPress(Key.Right, RawInputModifiers.Shift | RawInputModifiers.Alt, PhysicalKey.ArrowRight, null);

        Assert.Equal(new PanelBounds(100, 101, 210, 200), panel.Settings.Bounds);
        // The save waits SaveDelay, so the test waits twice that and runs jobs before a fresh
        // store reads the file back.
        await Task.Delay(MainWindow.SaveDelay * 2);
        Dispatcher.UIThread.RunJobs();
        var saved = new ProfileStore(folder.File("profiles.json")).Profiles[0].Panels[0].Settings;
        Assert.Equal(new PanelBounds(100, 101, 210, 200), saved.Bounds);
        window.Quit();
    }

    [AvaloniaFact]
    public void AnAircraftChangeSwapsTheProfileAndAPanelOffEveryScreenOpensOnOne()
    {
        using var folder = new TempFolder();
        var source = new SimulatedValueSource { Aircraft = "Fenix A320 IAE", FlightActive = true };
        var window = Open(folder, source);

        source.Aircraft = "Fenix A320 CFM";

        Assert.Equal("Fenix CFM", window.SelectedProfile?.Name);
        var panel = Assert.Single(window.Panels);
        // The CFM panel lies on no screen, so it is fitted onto the first one: top 1080 − 200 =
        // 880, left 0.
        Assert.Equal(new PanelBounds(880, 0, 200, 200), panel.Settings.Bounds);
        // It is locked: the keys leave it where it is.
        panel.KeyPress(Key.Right, RawInputModifiers.None, PhysicalKey.ArrowRight, null);
        Assert.Equal(new PanelBounds(880, 0, 200, 200), panel.Settings.Bounds);
        window.Quit();
    }
}
