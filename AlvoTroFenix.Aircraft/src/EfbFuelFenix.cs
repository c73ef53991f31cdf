using System.Threading;
using System.Threading.Tasks;
using Any2GSX.PluginInterface.Interfaces;
using CFIT.AppLogger;
using FenixCeoInterface;

namespace AlvoTro.Any2Gsx
{
    /// <summary>
    /// Fenix plugin whose data sync, <see cref="EfbFuelSync"/>, keeps the refuel target on the
    /// EFB's fuel figure.
    /// </summary>
    public class EfbFuelFenix : FenixCeo
    {
        private EfbFuelSync? _sync;

        public EfbFuelFenix(IAppResources appResources) : base(appResources)
        {
        }

        public override FenixDataSync FenixDataSync => Sync;

        /// <summary>
        /// Created on first use, so the sync exists before the base constructor or any override
        /// needs it.
        /// </summary>
        private EfbFuelSync Sync => LazyInitializer.EnsureInitialized(
            ref _sync, () => new EfbFuelSync(this));

        /// <summary>
        /// Refreshes the sync, holds the target on the EFB figure and starts refueling with
        /// the resulting planned fuel.
        /// </summary>
        public override async Task RefuelStart(double fuelTargetKg)
        {
            // Refresh first so RefuelTarget carries the EFB's current figure before it is taken.
            await Sync.Update().ConfigureAwait(false);

            // Hold before the base start, so that LastRefuelTarget already serves the EFB target
            // while refueling runs.
            var target = Sync.Hold();
            Logger.Information($"Refuel target {target} kg (EFB {Sync.RefuelTarget} kg, Any2GSX had {fuelTargetKg} kg)");

            // The base receives the planned ramp fuel, not fuelTargetKg; with no EFB figure (zero
            // or below) that is the unchanged flightplan value.
            await base.RefuelStart(target).ConfigureAwait(false);
        }

        /// <summary>
        /// Releases the held target before the base stop handling runs.
        /// </summary>
        public override Task RefuelStop(double fuelTargetKg, bool setTarget)
        {
            // Released first, so the base stop logic reads the base LastRefuelTarget rather than
            // the EFB figure.
            Sync.Release();
            return base.RefuelStop(fuelTargetKg, setTarget);
        }

        public override Task RefuelCompleted()
        {
            Sync.Release();
            return base.RefuelCompleted();
        }
    }
}
