/*
 * Drives the Any2GSX plugin installer through each state of a plugins folder, then runs the Fenix
 * aircraft class against a plan to see which fuel figure a refuel takes. The refuel test sets a
 * process-wide environment variable, which FenixDataSync.Update reads as the EFB's fuel.
 */
using System.Text.Json.Nodes;
using AlvoTro.Any2Gsx;
using AlvoTro.Core.Bridges;
using Any2GSX.PluginInterface.Interfaces;
using FenixCeoInterface;

namespace AlvoTro.Tests;

public class Any2GsxTests
{
    /// <summary>
    /// The stock manifest carries a PluginDefaultProfile, and the installed copy is expected to
    /// leave it out.
    /// </summary>
    private const string StockManifest = """{ "Id": "FNX.A320", "Filename": "FenixCeoPlugin.dll", "Aircraft": "Fenix A320", "PluginDefaultProfile": {} }""";

    [Fact]
    public void ThePluginIsInstalledBesideTheStockOneAndRemoved()
    {
        using var folder = new TempFolder();
        var plugins = folder.File("plugins");
        var plugin = new Any2GsxFenixPlugin(plugins);
        Assert.Equal(Any2GsxPluginState.NoAny2Gsx, plugin.State);
        Assert.False(plugin.Apply(true));
        Assert.Equal("Any2GSX is not installed.", plugin.Problem);

        // A plugins folder without the FNX.A320 plugin is a separate state, and Apply still fails
        // there.
        Directory.CreateDirectory(plugins);
        Assert.Equal(Any2GsxPluginState.NoFenixPlugin, plugin.State);
        Assert.False(plugin.Apply(true));

        Directory.CreateDirectory(Path.Combine(plugins, "FNX.A320"));
        File.WriteAllText(Path.Combine(plugins, "FNX.A320", "manifest.json"), StockManifest);
        Assert.Equal(Any2GsxPluginState.NotInstalled, plugin.State);

        Assert.True(plugin.Apply(true));
        Assert.Equal(Any2GsxPluginState.Installed, plugin.State);
        // The written manifest takes its own Id, keeps the stock plugin's Id as SettingId, and
        // names the plugin's own file.
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(plugin.Folder, "manifest.json")))!.AsObject();
        Assert.Equal("AlvoTro.FNX.A320", (string?)manifest["Id"]);
        Assert.Equal("FNX.A320", (string?)manifest["SettingId"]);
        Assert.Equal("AlvoTroFenix.dll", (string?)manifest["Filename"]);
        Assert.False(manifest.ContainsKey("PluginDefaultProfile"));
        // The aircraft assembly must be a byte-for-byte copy of the one that holds EfbFuelFenix.
        Assert.Equal(File.ReadAllBytes(typeof(EfbFuelFenix).Assembly.Location), File.ReadAllBytes(Path.Combine(plugin.Folder, "AlvoTroFenix.Aircraft.dll")));

        Assert.True(plugin.Apply(false));
        Assert.False(Directory.Exists(plugin.Folder));
        Assert.Equal(Any2GsxPluginState.NotInstalled, plugin.State);
    }

    [Fact]
    public void ABadStockManifestLeavesNoFolder()
    {
        using var folder = new TempFolder();
        var plugins = folder.File("plugins");
        Directory.CreateDirectory(Path.Combine(plugins, "FNX.A320"));
        // Valid JSON that is an array, not an object, must fail the install and leave no folder
        // behind.
        File.WriteAllText(Path.Combine(plugins, "FNX.A320", "manifest.json"), "[ 1, 2 ]");
        var plugin = new Any2GsxFenixPlugin(plugins);

        Assert.False(plugin.Apply(true));
        Assert.StartsWith("The manifest of the Fenix plugin of Any2GSX cannot be read", plugin.Problem);
        Assert.False(Directory.Exists(plugin.Folder));
    }

    private sealed class Resources : IAppResources;

    private sealed class Plan(double fuelRampKg) : IFlightplan
    {
        public double FuelRampKg { get; private set; } = fuelRampKg;
        public void UpdatePlannedFuelKg(double fuelKg) => FuelRampKg = fuelKg;
    }

    [Fact]
    public async Task TheRefuelTakesTheEfbFigureUntilItStops()
    {
        // The EFB's figure is 5200 kg, against a plan ramp of 6000 kg and a requested target of
        // 7000 kg.
        Environment.SetEnvironmentVariable(FenixDataSync.EfbFuelVariable, "5200");
        var fenix = new EfbFuelFenix(new Resources());
        var sync = Assert.IsType<EfbFuelSync>(fenix.FenixDataSync);
        var plan = new Plan(6000);

        await fenix.OnFlightplanImport(plan);
        Assert.Equal(6000, sync.LastRefuelTarget);
        await sync.Update();
        // Once the EFB has been read, setting 7000 writes the EFB's 5200 into the plan, and the
        // last target stays at the plan's 6000.
        await sync.SetRefuelTarget(7000);
        Assert.Equal(5200, plan.FuelRampKg);
        Assert.Equal(6000, sync.LastRefuelTarget);

        // Logger writes to Console.Out, so it is captured here and restored in finally for the
        // tests that follow.
        var log = new StringWriter();
        var output = Console.Out;
        Console.SetOut(log);
        try { await fenix.RefuelStart(7000); }
        finally { Console.SetOut(output); }
        Assert.Contains("Refuel started with a target of 5200 kg", log.ToString());
        Assert.True(sync.Held);
        Assert.Equal(5200, sync.LastRefuelTarget);

        // Stopping without setting a target releases the hold and puts back the 6000 kg taken from
        // the plan.
        await fenix.RefuelStop(5200, setTarget: false);
        Assert.False(sync.Held);
        Assert.Equal(6000, sync.LastRefuelTarget);
    }
}
