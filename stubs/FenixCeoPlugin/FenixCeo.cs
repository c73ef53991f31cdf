// Stand-in for the stock Fenix A320 plugin of Any2GSX: the members AlvoTro's plugin calls and
// overrides, doing the plain work their names say. The Fenix EFB lives in the simulator, which is
// not rebuilt: its planned fuel is read from the FENIX_EFB_FUEL_KG variable of the environment.
using System.Globalization;
using Any2GSX.PluginInterface.Interfaces;
using CFIT.AppLogger;

namespace FenixCeoInterface;

/// <summary>The Fenix A320 as Any2GSX drives it.</summary>
public class FenixCeo(IAppResources appResources) : IAircraftInterface
{
    private FenixDataSync? _sync;

    public IAppResources AppResources { get; } = appResources;

    /// <summary>What is known of the aircraft and its plan.</summary>
    public virtual FenixDataSync FenixDataSync => _sync ??= new FenixDataSync(this);

    public Task OnFlightplanImport(IFlightplan ofp) => FenixDataSync.OnFlightplanImport(ofp);

    public Task OnFlightplanUnload() => FenixDataSync.OnFlightplanUnload();

    public virtual Task RefuelStart(double fuelTargetKg)
    {
        Logger.Information(string.Create(CultureInfo.InvariantCulture, $"Refuel started with a target of {fuelTargetKg} kg"));
        return Task.CompletedTask;
    }

    public virtual Task RefuelStop(double fuelTargetKg, bool setTarget)
    {
        Logger.Information(string.Create(CultureInfo.InvariantCulture, $"Refuel stopped at {fuelTargetKg} kg"));
        return setTarget ? FenixDataSync.SetRefuelTarget(fuelTargetKg) : Task.CompletedTask;
    }

    public virtual Task RefuelCompleted()
    {
        Logger.Information(string.Create(CultureInfo.InvariantCulture, $"Refuel completed at {FenixDataSync.LastRefuelTarget} kg"));
        return Task.CompletedTask;
    }
}

/// <summary>The plan in hand, the refuel target set, and the EFB's figure.</summary>
public class FenixDataSync(FenixCeo fenixPlugin)
{
    /// <summary>Where this stand-in reads the EFB's planned fuel, in kg.</summary>
    public const string EfbFuelVariable = "FENIX_EFB_FUEL_KG";

    public FenixCeo FenixPlugin { get; } = fenixPlugin;

    /// <summary>The imported plan.</summary>
    public IFlightplan Flightplan { get; private set; } = null!;

    /// <summary>The target last set for a refuel.</summary>
    public virtual double LastRefuelTarget { get; protected set; }

    /// <summary>The EFB's planned fuel, as last read; 0 while it is not known.</summary>
    public double RefuelTarget { get; private set; }

    /// <summary>Reads the EFB again.</summary>
    public Task Update()
    {
        RefuelTarget = double.TryParse(Environment.GetEnvironmentVariable(EfbFuelVariable), NumberStyles.Float, CultureInfo.InvariantCulture, out var kg) ? kg : 0;
        return Task.CompletedTask;
    }

    public virtual Task SetRefuelTarget(double target)
    {
        LastRefuelTarget = target;
        return Task.CompletedTask;
    }

    /// <summary>Keeps the plan, and takes its ramp fuel as the target.</summary>
    public virtual Task OnFlightplanImport(IFlightplan ofp)
    {
        Flightplan = ofp;
        return SetRefuelTarget(ofp.FuelRampKg);
    }

    public virtual Task OnFlightplanUnload()
    {
        LastRefuelTarget = 0;
        return Task.CompletedTask;
    }
}
