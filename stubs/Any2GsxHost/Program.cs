// Stand-in for Any2GSX, the host program, doing its part and no more: it loads the plugin that
// AlvoTro installed, asks it for its aircraft interface, and runs a refuel through it. It knows the
// plugin only through Any2GSX.PluginInterface, so the plugin finds the stock FenixCeoPlugin itself.
//   Any2GsxHost <plugins folder> <plan's ramp fuel kg> <EFB fuel kg> <target asked kg>
using System.Globalization;
using System.Reflection;
using System.Text.Json.Nodes;
using Any2GSX.PluginInterface;
using Any2GSX.PluginInterface.Interfaces;

if (args.Length != 4)
{
    Console.Error.WriteLine("Any2GsxHost <plugins folder> <plan's ramp fuel kg> <EFB fuel kg> <target asked kg>");
    return 2;
}
double Kg(string text) => double.Parse(text, CultureInfo.InvariantCulture);

var folder = Path.GetFullPath(Path.Combine(args[0], "AlvoTro.FNX.A320"));
var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "manifest.json")))!;
var assembly = Assembly.LoadFile(Path.Combine(folder, manifest["Filename"]!.GetValue<string>()));
var resources = new Resources();
var plugin = (AppPlugin)Activator.CreateInstance(assembly.GetTypes().Single(type => type.IsSubclassOf(typeof(AppPlugin))), resources)!;
Console.WriteLine($"Plugin {plugin.Id}, {manifest["Aircraft"]}");
var aircraft = (IAircraftInterface)Activator.CreateInstance(plugin.GetAircraftInterface(manifest["Aircraft"]!.GetValue<string>()), resources)!;

// The Fenix EFB is the simulator's: its stand-in is read from the environment.
Environment.SetEnvironmentVariable("FENIX_EFB_FUEL_KG", args[2]);
await aircraft.OnFlightplanImport(new Flightplan(Kg(args[1])));
await aircraft.RefuelStart(Kg(args[3]));
await aircraft.RefuelCompleted();
return 0;

/// <summary>The host's resources: the plugin asks for none of them.</summary>
sealed class Resources : IAppResources
{
}

/// <summary>The plan Any2GSX imported, whose planned fuel a plugin may change.</summary>
sealed class Flightplan(double fuelRampKg) : IFlightplan
{
    public double FuelRampKg { get; private set; } = fuelRampKg;
    public void UpdatePlannedFuelKg(double fuelKg) => FuelRampKg = fuelKg;
}
