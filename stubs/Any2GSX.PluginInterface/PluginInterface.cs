// Stand-in for Any2GSX's plugin interface: only the types and members that AlvoTro's plugin and the
// stock Fenix plugin's stand-in use, written from those callers.
using Any2GSX.PluginInterface.Interfaces;

namespace Any2GSX.PluginInterface
{
    /// <summary>What a plugin is for.</summary>
    public enum PluginType
    {
        Aircraft,
    }

    /// <summary>A plugin as the host loads it: made with the host's resources, it names the type that runs the aircraft.</summary>
    public abstract class AppPlugin(IAppResources appResources)
    {
        public IAppResources AppResources { get; } = appResources;
        public abstract string Id { get; }
        public abstract PluginType Type { get; }
        public abstract Type GetAircraftInterface(string aircraftString);
    }
}

namespace Any2GSX.PluginInterface.Interfaces
{
    /// <summary>What the host lends a plugin.</summary>
    public interface IAppResources
    {
    }

    /// <summary>The flight plan the host imported.</summary>
    public interface IFlightplan
    {
        double FuelRampKg { get; }
        void UpdatePlannedFuelKg(double fuelKg);
    }

    /// <summary>An aircraft, as the host drives it through a flight plan and a refuel.</summary>
    public interface IAircraftInterface
    {
        Task OnFlightplanImport(IFlightplan ofp);
        Task OnFlightplanUnload();
        Task RefuelStart(double fuelTargetKg);
        Task RefuelStop(double fuelTargetKg, bool setTarget);
        Task RefuelCompleted();
    }
}
