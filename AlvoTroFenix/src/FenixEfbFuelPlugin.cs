/*
 * Reports a fixed plugin id and a default type, and supplies its aircraft interface by loading a
 * separate assembly from its own folder and returning a named type from it. The first constructed
 * instance hooks an assembly resolver that loads the stock assembly, when requested by name, from
 * a sibling FNX.A320 folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Any2GSX.PluginInterface;
using Any2GSX.PluginInterface.Interfaces;

namespace AlvoTro.Any2Gsx;

/// <summary>
/// Plugin for any2gsx whose aircraft interface is the wrapper fuel engine.
/// </summary>
public sealed class FenixEfbFuelPlugin : AppPlugin
{
    public const string PluginId = "AlvoTro.FNX.A320";

    private const string StockAssembly = "FenixCeoPlugin";
    private const string AircraftAssembly = "AlvoTroFenix.Aircraft";
    private const string AircraftType = "AlvoTro.Any2Gsx.EfbFuelFenix";

    private static int s_resolves;

    /// <summary>
    /// The FenixCeoPlugin dependency must resolve out of the stock install folder (FNX.A320),
    /// not out of this wrapper's folder.
    /// </summary>
    public FenixEfbFuelPlugin(IAppResources appResources) : base(appResources)
    {
        // Exchange sets the flag and returns its old value, so only the first instance sees 0 and
        // registers the handler.
        if (Interlocked.Exchange(ref s_resolves, 1) == 0)
        {
            AppDomain.CurrentDomain.AssemblyResolve += ResolveStock;
        }
    }

    public override string Id => PluginId;

    public override PluginType Type => default;

    private static string Folder => Path.GetDirectoryName(typeof(FenixEfbFuelPlugin).Assembly.Location)!;

    public override Type GetAircraftInterface(string aircraftString)
    {
        var assembly = Assembly.LoadFile(Path.Combine(Folder, AircraftAssembly + ".dll"));
        // Passing true makes GetType throw when the type is missing instead of returning null.
        return assembly.GetType(AircraftType, true)!;
    }

    private static Assembly? ResolveStock(object? sender, ResolveEventArgs args)
    {
        // Returning null leaves other assembly names to the default probing.
        if (new AssemblyName(args.Name).Name != StockAssembly)
        {
            return null;
        }

        // With Folder at X\AlvoTroFenix, this gives X\FNX.A320\FenixCeoPlugin.dll.
        var path = Path.GetFullPath(Path.Combine(Folder, "..", "FNX.A320", StockAssembly + ".dll"));
        return File.Exists(path) ? Assembly.LoadFile(path) : null;
    }
}
