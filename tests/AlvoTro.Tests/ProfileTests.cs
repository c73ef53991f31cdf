/*
 * Checks ProfileStore, LayoutSaver and ScreenFit. An update is written to the file, raises Changed
 * once and reads back the same in a new store. A file that fails to load leaves the store empty
 * with a LoadError, and the file stays untouched. The saver then reports that error through Failed
 * and keeps its change pending. ScreenFit.Onto moves and shrinks a panel onto the screen it
 * overlaps most. With no overlap or non-finite bounds it falls back to the first screen, and with
 * no screens it returns the bounds unchanged.
 */
using AlvoTro.Core.Profiles;

namespace AlvoTro.Tests;

public class ProfileTests
{
    private const string Document = """
        { "version": 1, "selected": "Fenix",
          "profiles": [ { "name": "Fenix", "aircraft": "Fenix A320",
            "panels": [ { "id": "0c1ef8c6-9a4e-4542-8a90-cf9e0a7a1f26", "gauge": "alvotro-triple-pressure", "top": 10, "left": 20 } ] } ] }
        """;

    [Fact]
    public void AnUpdateIsSavedAndReadsBack()
    {
        using var folder = new TempFolder();
        var path = folder.File("profiles.json");
        File.WriteAllText(path, Document);
        var store = new ProfileStore(path);
        var changed = 0;
        store.Changed += (_, _) => changed++;
        var panel = store.Profiles[0].Panels[0];

        // The dictionary is keyed by panel id; with copies the settings and changes only Left and
        // Locked.
        store.UpdatePanels(new Dictionary<Guid, PanelSettings> { [panel.Id] = panel.Settings with { Left = 400, Locked = true } });

        var again = new ProfileStore(path);
        // One update raises Changed exactly once.
        Assert.Equal(1, changed);
        Assert.Equal("Fenix", again.Selected);
        Assert.Equal(400, again.Profiles[0].Panels[0].Settings.Left);
        Assert.True(again.Profiles[0].Panels[0].Settings.Locked);
    }

    [Fact]
    public void ABrokenFileIsNeitherLoadedNorWritten()
    {
        using var folder = new TempFolder();
        var path = folder.File("profiles.json");
        File.WriteAllText(path, "{ \"version\": 1, \"profiles\": [ ");
        var store = new ProfileStore(path);
        string? failure = null;
        var saver = new LayoutSaver(store, _ => new MemoryStream());
        saver.Failed += (_, reason) => failure = reason;

        saver.Record(Guid.NewGuid(), PanelSettings.Default);
        // The save is tried at Flush, and against a store that failed to load, its reason is that
        // load error.
        saver.Flush();

        Assert.Empty(store.Profiles);
        Assert.NotNull(store.LoadError);
        Assert.Equal(store.LoadError, failure);
        Assert.True(saver.HasPending);
        Assert.Equal("{ \"version\": 1, \"profiles\": [ ", File.ReadAllText(path));
    }

    /// <summary>
    /// PanelBounds run top, left, width, height. Screen is 1920×1080 at the origin, and Right is
    /// 1280×1024 starting at left 1920.
    /// </summary>
    private static readonly PanelBounds Screen = new(0, 0, 1920, 1080);
    private static readonly PanelBounds Right = new(0, 1920, 1280, 1024);

    /// <summary>
    /// In the first case the panel at left 2000 lies on Right, but its bottom, 900 + 300, passes
    /// 1024, so its top becomes 1024 − 300 = 724. In the second case, 4000×2000 is cut to Screen's
    /// 1920×1080 at 0, 0.
    /// </summary>
    [Fact]
    public void ScreenFitMovesAndShrinksOntoTheScreenOverlappedMost()
    {
        // Mostly on the right screen and hanging off its bottom: it stays there, moved up.
        Assert.Equal(new PanelBounds(724, 2000, 300, 300), ScreenFit.Onto(new PanelBounds(900, 2000, 300, 300), [Screen, Right]));
        // Larger than the screen: shrunk to it.
        Assert.Equal(new PanelBounds(0, 0, 1920, 1080), ScreenFit.Onto(new PanelBounds(-5, 10, 4000, 2000), [Screen, Right]));
        // Wholly on a screen: unchanged.
        Assert.Equal(new PanelBounds(100, 100, 300, 300), ScreenFit.Onto(new PanelBounds(100, 100, 300, 300), [Screen, Right]));
    }

    [Fact]
    public void ScreenFitTakesTheFirstScreenForBoundsOnNoneOrNotFinite()
    {
        // Overlapping no screen, the panel is put on the first one: top clamped to 1080 − 300 =
        // 780, left to 0.
        Assert.Equal(new PanelBounds(780, 0, 300, 300), ScreenFit.Onto(new PanelBounds(5000, -9000, 300, 300), [Screen, Right]));
        // NaN and infinity are placed at the first screen's corner.
        Assert.Equal(new PanelBounds(0, 0, 300, 300), ScreenFit.Onto(new PanelBounds(double.NaN, double.PositiveInfinity, 300, 300), [Screen, Right]));
        // With no screens at all, the bounds come back as given.
        Assert.Equal(new PanelBounds(5000, -9000, 300, 300), ScreenFit.Onto(new PanelBounds(5000, -9000, 300, 300), []));
    }
}
