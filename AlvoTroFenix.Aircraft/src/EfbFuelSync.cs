using System.Threading.Tasks;
using CFIT.AppLogger;
using FenixCeoInterface;
using Any2GSX.PluginInterface.Interfaces;

namespace AlvoTro.Any2Gsx
{
    /// <summary>
    /// Fenix sync that takes the EFB's fuel figure as the refuel target as soon as it is
    /// known, instead of the target derived from the flightplan.
    /// </summary>
    public class EfbFuelSync : FenixDataSync
    {
        // While held, LastRefuelTarget serves the EFB's target.
        public bool Held { get; private set; }

        public override double LastRefuelTarget
        {
            // Reads only switch while held; writes always reach the base value, so it is intact
            // after Release.
            get => Held ? RefuelTarget : base.LastRefuelTarget;
            protected set => base.LastRefuelTarget = value;
        }

        // Lets SetRefuelTarget pass through untouched while a flightplan import runs.
        private bool _importing;

        public EfbFuelSync(FenixCeo fenixPlugin) : base(fenixPlugin)
        {
        }

        /// <summary>
        /// Takes the EFB figure into the flightplan and holds it.
        /// Returns the flightplan's planned ramp fuel.
        /// </summary>
        public double Hold()
        {
            TakeEfbFuel();
            Held = true;
            return Flightplan.FuelRampKg;
        }

        public void Release()
            => Held = false;

        public override Task SetRefuelTarget(double target)
        {
            // While held, during an import or before the EFB target is known, the requested
            // target passes through; otherwise the EFB figure replaces it.
            if (Held || _importing || RefuelTarget <= 0)
                return base.SetRefuelTarget(target);

            // The requested target is dropped, not stored; the flightplan's ramp fuel becomes the
            // EFB figure instead.
            TakeEfbFuel();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Lets the base import set its target unhindered.
        /// </summary>
        public override async Task OnFlightplanImport(IFlightplan ofp)
        {
            _importing = true;

            // The flag is cleared even when the import throws, or later targets would keep
            // bypassing the EFB figure.
            try { await base.OnFlightplanImport(ofp).ConfigureAwait(false); }
            finally { _importing = false; }
        }

        public override Task OnFlightplanUnload()
        {
            // A new plan must not inherit a hold on the old EFB target.
            Release();
            return base.OnFlightplanUnload();
        }

        // Copies the EFB's target into the flightplan's planned fuel when it differs.
        private void TakeEfbFuel()
        {
            var target = RefuelTarget;

            // Skipping equal values avoids a redundant update and log line on every call.
            if (target > 0 && target != Flightplan.FuelRampKg)
            {
                Logger.Debug($"Fuel planned EFB -> App: {target} kg (was {Flightplan.FuelRampKg} kg)");
                Flightplan.UpdatePlannedFuelKg(target);
            }
        }
    }
}
