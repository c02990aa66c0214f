/*
 * Runs an optional city-life loop on its own game fiber, switched by Start and Stop through the
 * shared IsRunning flag. While the flag is set, Run applies DensityProfile.Default's crowd and
 * traffic multipliers every frame and, about once per second of game time, rolls for an emergency
 * vehicle. A spawned police car or ambulance gets a random driver told to cruise, and both are
 * dismissed at once.
 */
using Rage;
using Rage.Native;
using System;

namespace WestCoastCallouts.Systems
{
    /// <summary>
    /// The city-life system: while it runs, a fiber applies DensityProfile.Default every frame and
    /// about once a second may send an emergency vehicle through the streets near the player.
    /// </summary>
    internal static class LivingLosSantosManager
    {
        private static readonly Random _rng = new Random();
        private static GameFiber _fiber;

        public static bool IsRunning { get; private set; }

        public static void Start()
        {
            // Repeated Start calls do nothing, so only one city-life fiber runs at a time.
            if (IsRunning) return;

            IsRunning = true;
            _fiber = GameFiber.StartNew(Run, "WestCoastCallouts.CityLife");
            Game.LogTrivial("[West Coast Callouts] City life started.");
        }

        public static void Stop()
        {
            if (!IsRunning) return;

            // IsRunning is cleared before the abort, so the loop in Run would also leave on its
            // next check.
            IsRunning = false;
            _fiber?.Abort();
            _fiber = null;
            Game.LogTrivial("[West Coast Callouts] City life stopped.");
        }

        private static void Run()
        {
            DensityProfile profile = DensityProfile.Default;
            // The first roll comes one second after start: at GameTime 5000 it falls at 6000, and
            // each later roll is one second after the frame that passed the previous one.
            uint nextRoll = Game.GameTime + 1000;

            while (IsRunning)
            {
                // These THIS_FRAME natives hold only for the current frame, so they are set again
                // on every pass; once the loop stops, the game's own densities return.
                NativeFunction.Natives.SET_PED_DENSITY_MULTIPLIER_THIS_FRAME(profile.PedDensity);
                NativeFunction.Natives.SET_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME(profile.VehicleDensity);
                NativeFunction.Natives.SET_SCENARIO_PED_DENSITY_MULTIPLIER_THIS_FRAME(profile.ScenarioPedDensity, profile.ScenarioPedDensity);
                NativeFunction.Natives.SET_PARKED_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME(profile.ParkedVehicleDensity);
                NativeFunction.Natives.SET_RANDOM_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME(profile.RandomVehicleDensity);
                NativeFunction.Natives.SET_AMBIENT_VEHICLE_RANGE_MULTIPLIER_THIS_FRAME(profile.AmbientVehicleRange);

                if (Game.GameTime >= nextRoll)
                {
                    nextRoll = Game.GameTime + 1000;
                    // EmergencyTrafficChance is the chance per roll; a chance of 0.05 gives about
                    // one vehicle per 20 seconds.
                    if (_rng.NextDouble() < profile.EmergencyTrafficChance)
                        SpawnEmergencyVehicle(profile);
                }

                GameFiber.Yield();
            }
        }

        private static void SpawnEmergencyVehicle(DensityProfile profile)
        {
            Ped player = Game.LocalPlayer.Character;
            if (!player.Exists()) return;

            // Picks a random point within 150 units of the player and moves it onto the nearest
            // street.
            Vector3 spawn = World.GetNextPositionOnStreet(player.Position.Around(150f));
            Vehicle vehicle = new Vehicle(_rng.Next(2) == 0 ? "POLICE" : "AMBULANCE", spawn);
            if (!vehicle.Exists()) return;

            Ped driver = vehicle.CreateRandomDriver();
            vehicle.IsSirenOn = _rng.NextDouble() < profile.SirenChance;
            if (driver.Exists())
            {
                driver.Tasks.CruiseWithVehicle(vehicle, 15f, VehicleDrivingFlags.Normal);
                // Dismissing after the cruise task hands the driver and vehicle to the game
                // instead of keeping them around.
                driver.Dismiss();
            }
            vehicle.Dismiss();
        }
    }
}
