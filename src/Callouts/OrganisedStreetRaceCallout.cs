/*
 * Runs a callout where two to four race cars, each with a driver, are spawned side by side on a
 * street some distance from the player and set cruising fast. OnBeforeCalloutDisplayed picks and
 * announces the start point. OnCalloutAccepted spawns the cars and starts MainLogic on a
 * GameFiber, and that loop watches the racers once per tick. A pursuit covering every living
 * driver starts when the player, or a ped counted as police, comes within 70 of any race car. The
 * callout ends when all cars or all drivers are gone, any driver dies, the pursuit finishes or the
 * debug end input is pressed. End clears the shared calloutRunning flag and dismisses everything
 * spawned.
 */
using System;
using System.Drawing;
using System.Linq;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;
using GameControl = Rage.GameControl;

namespace WestCoastCallouts.Callouts
{
    [CalloutInfo("Organised Street Race", CalloutProbability.Medium)]
    public class OrganisedStreetRaceCallout : Callout
    {
        /// <summary>
        /// Chosen in OnBeforeCalloutDisplayed; SpawnRaceScene lines the cars up from it along world
        /// axes.
        /// </summary>
        private Vector3 spawnPoint;
        private float spawnHeading;
        /// <summary>
        /// Parallel arrays of the same length, where raceDrivers[i] is placed in raceVehicles[i].
        /// Entries are never removed, so later code checks each one for null and Exists.
        /// </summary>
        private Vehicle[] raceVehicles;
        private Ped[] raceDrivers;
        private Blip leadBlip;
        private bool calloutRunning;
        /// <summary>
        /// Together with raceNotified, this makes the arrival message fire once.
        /// </summary>
        private bool playerArrived;
        private bool pursuitStarted;
        private bool raceNotified;
        private LHandle pursuit;
        private readonly Random rng = new Random();

        /// <summary>
        /// One model is picked at random per car, so repeats are possible.
        /// </summary>
        private readonly string[] raceCarModels = new[]
        {
            "NEMESIS", "SULTAN", "EXEMPLAR", "F620", "FELON2",
            "FELON", "SENTINEL", "WINDSOR", "DOMINATOR", "DUKES",
            "GAUNTLET", "VIRGO", "BLISTA2", "BUFFALO", "HEXER",
            "ZENTORNO", "MASSACRO", "BANSHEE", "COQUETTE", "FELTZER2"
        };

        private readonly string[] driverModels = new[]
        {
            "a_m_m_business_01", "a_m_y_business_02", "a_m_m_skater_01",
            "a_m_y_hipster_01", "a_m_y_genstreet_01"
        };

        private readonly string[] scannerLines = new[]
        {
            "Reports of an organised street race in progress.",
            "Multiple vehicles racing through the area.",
            "Suspect vehicles seen moving at high speed."
        };

        public override bool OnBeforeCalloutDisplayed()
        {
            if (!PluginConfig.OrganisedStreetRaceEnabled) return false;
            if (!PluginConfig.RollChance(PluginConfig.OrganisedStreetRaceChance)) return false;

            var basePos = Game.LocalPlayer.Character.Position;
            int attempts = 0;

            // Retries up to 20 times for a street point between 180 and 700 from the player. After
            // 20 tries the last point is kept, even if it falls outside that band.
            do
            {
                spawnPoint = World.GetNextPositionOnStreet(basePos.Around(420f));
                attempts++;
            }
            while ((spawnPoint.DistanceTo(basePos) < 180f || spawnPoint.DistanceTo(basePos) > 700f) && attempts < 20);

            // Whole degrees from 0 to 359; each car later varies this by up to 10 either way.
            spawnHeading = rng.Next(0, 360);

            ShowCalloutAreaBlipBeforeAccepting(spawnPoint, 70f);
            AddMinimumDistanceCheck(25f, spawnPoint);

            CalloutMessage = "Organised Street Race";
            CalloutPosition = spawnPoint;

            Functions.PlayScannerAudioUsingPosition("DISP_ATTENTION_UNIT WE_HAVE CRIME_VEHICLES_RACING IN_OR_ON_POSITION", spawnPoint);

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Game.DisplayNotification("~b~Dispatch:~s~ Multiple vehicles racing. Respond.");

            // The upper bound is exclusive, so this gives 2, 3 or 4 cars.
            int vehicleCount = rng.Next(2, 5);
            raceVehicles = new Vehicle[vehicleCount];
            raceDrivers = new Ped[vehicleCount];

            SpawnRaceScene(vehicleCount);

            calloutRunning = true;
            GameFiber.StartNew(MainLogic);

            return base.OnCalloutAccepted();
        }

        private void SpawnRaceScene(int vehicleCount)
        {
            for (int i = 0; i < vehicleCount; i++)
            {
                string model = raceCarModels[rng.Next(raceCarModels.Length)];
                // Centres the row on spawnPoint with 4.5 between cars. With 3 cars, i = 0, 1, 2
                // gives -4.5, 0 and 4.5. With 4 cars it gives -6.75, -2.25, 2.25 and 6.75.
                float sideOffset = (i - (vehicleCount - 1) / 2f) * 4.5f;
                // A value of 0, 1 or 2, which staggers the cars slightly.
                float forwardOffset = rng.Next(0, 3);

                // Offsets are added along world X and Y without rotating by spawnHeading, so the
                // row lies along the X axis whichever way the cars face.
                Vector3 vehiclePos = spawnPoint + new Vector3(sideOffset, forwardOffset, 0f);
                // Next(-10, 11) yields a whole number from -10 to 10 degrees.
                float vehicleHeading = spawnHeading + rng.Next(-10, 11);

                Vehicle vehicle = new Vehicle(model, vehiclePos, vehicleHeading)
                {
                    IsPersistent = true,
                    CanBeDamaged = true,
                    IsDeformationEnabled = true,
                    IsEngineOn = true
                };

                Ped driver = new Ped(driverModels[rng.Next(driverModels.Length)], vehiclePos, vehicleHeading)
                {
                    IsPersistent = true,
                    BlockPermanentEvents = true
                };

                // Seat -1 is the driver's seat, so the ped spawned at the car's position ends up
                // behind the wheel.
                driver.WarpIntoVehicle(vehicle, -1);

                raceVehicles[i] = vehicle;
                raceDrivers[i] = driver;

                // Only the first car carries a blip and route; arrival distance is also measured
                // to raceVehicles[0] while it exists.
                if (i == 0)
                {
                    leadBlip = vehicle.AttachBlip();
                    leadBlip.Color = Color.Red;
                    leadBlip.Name = "Lead Racer";
                    leadBlip.EnableRoute(Color.Red);
                }

                // Cruise speed is a random whole number from 95 to 124. The flags have the car
                // follow traffic, yield to crossing pedestrians, respect intersections and drive
                // around vehicles, peds and objects.
                driver.Tasks.CruiseWithVehicle(
                    vehicle,
                    rng.Next(95, 125),
                    VehicleDrivingFlags.FollowTraffic | VehicleDrivingFlags.YieldToCrossingPedestrians | VehicleDrivingFlags.DriveAroundVehicles
                        | VehicleDrivingFlags.DriveAroundPeds | VehicleDrivingFlags.DriveAroundObjects | VehicleDrivingFlags.RespectIntersections
                );
            }
        }

        /// <summary>
        /// Each pass yields first, then runs the exit checks. After that come arrival, pursuit
        /// start, pursuit end and re-tasking of slow racers.
        /// </summary>
        private void MainLogic()
        {
            while (calloutRunning)
            {
                GameFiber.Yield();

                if (PluginConfig.EnableDebugEndKey)
                {
                    bool endPressed = Game.IsKeyDownRightNow(PluginConfig.DebugEndKey)
                        || (PluginConfig.EnableControllerBindings && Game.IsControlPressed(0, PluginConfig.DebugEndController));

                    if (endPressed)
                    {
                        Game.DisplayNotification("~y~Callout ended manually.");
                        End();
                        return;
                    }
                }

                // Guards against the arrays never having been set up.
                if (raceVehicles == null || raceDrivers == null)
                {
                    End();
                    return;
                }

                bool allVehiclesGone = raceVehicles.All(v => v == null || !v.Exists());
                bool allDriversGone = raceDrivers.All(p => p == null || !p.Exists());

                // The race continues while at least one car and at least one driver exist; losing
                // every car, or every driver, ends it.
                if (allVehiclesGone || allDriversGone)
                {
                    End();
                    return;
                }

                // A single dead driver ends the whole callout, even during a pursuit.
                if (raceDrivers.Any(p => p != null && p.Exists() && p.IsDead))
                {
                    End();
                    return;
                }

                // Measured to the first car still in the world; the check above leaves at least one.
                float distanceToFirst = Game.LocalPlayer.Character.DistanceTo(raceVehicles.First(v => v != null && v.Exists()));

                // Arrival at 90 is wider than the 70 pursuit radius, so the arrival message
                // normally comes before the pursuit.
                if (!playerArrived && distanceToFirst < 90f)
                {
                    playerArrived = true;

                    if (leadBlip != null && leadBlip.Exists()) leadBlip.DisableRoute();

                    if (!raceNotified)
                    {
                        Game.DisplayNotification("~y~Street race spotted.");
                        raceNotified = true;
                    }
                }

                // Checked on every pass until a pursuit starts; the police check also counts the
                // player.
                if (!pursuitStarted && IsPoliceNearby(70f))
                {
                    StartPursuit();
                }

                // When the pursuit stops running, for whatever reason, the callout ends.
                if (pursuitStarted && !Functions.IsPursuitStillRunning(pursuit))
                {
                    End();
                    return;
                }

                // Keep slowed racers moving while no pursuit is active.
                if (!pursuitStarted)
                {
                    foreach (Ped driver in raceDrivers)
                    {
                        if (driver != null && driver.Exists() && !driver.IsDead && driver.IsInAnyVehicle(false))
                        {
                            Vehicle car = driver.CurrentVehicle;
                            // A racer below 10 is re-ordered to cruise at 100 to 129. Because this
                            // runs every pass, a stuck car gets a fresh order each tick until it
                            // speeds up or the pursuit starts.
                            if (car != null && car.Exists() && car.Speed < 10f)
                            {
                                driver.Tasks.CruiseWithVehicle(car, rng.Next(100, 130),
                                    VehicleDrivingFlags.FollowTraffic | VehicleDrivingFlags.YieldToCrossingPedestrians | VehicleDrivingFlags.DriveAroundVehicles
                                        | VehicleDrivingFlags.DriveAroundPeds | VehicleDrivingFlags.DriveAroundObjects | VehicleDrivingFlags.RespectIntersections);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true if the player, or any living ped that IsPolicePed accepts, is within the
        /// given distance of any existing race car. The second part tests every ped in the world
        /// against every car, so cost grows with ped count times car count.
        /// </summary>
        private bool IsPoliceNearby(float distance)
        {
            if (raceVehicles == null) return false;

            Ped player = Game.LocalPlayer.Character;

            if (player != null && player.Exists())
            {
                foreach (Vehicle v in raceVehicles)
                {
                    if (v != null && v.Exists() && player.DistanceTo(v) <= distance) return true;
                }
            }

            foreach (Ped ped in World.GetAllPeds())
            {
                if (ped == null || !ped.Exists() || ped.IsDead) continue;
                if (!IsPolicePed(ped)) continue;

                foreach (Vehicle v in raceVehicles)
                {
                    if (v != null && v.Exists() && ped.DistanceTo(v) <= distance) return true;
                }
            }

            return false;
        }

        private bool IsPolicePed(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead) return false;
            // The player is always counted as police.
            if (ped == Game.LocalPlayer.Character) return true;

            // Uses an IsCop property when the loaded Ped type exposes one.
            var prop = ped.GetType().GetProperty("IsCop");
            // If no bool property with that name is found, no ped passes this test, and the player
            // is the only police the check can find.
            if (prop != null && prop.PropertyType == typeof(bool))
            {
                object value = prop.GetValue(ped, null);
                if (value is bool && (bool)value) return true;
            }
            return false;
        }

        private void StartPursuit()
        {
            // Guards against a second pursuit; distance is not rechecked here, since MainLogic
            // decides when to call it.
            if (pursuitStarted || raceDrivers == null) return;

            if (leadBlip != null && leadBlip.Exists()) leadBlip.DisableRoute();

            pursuit = Functions.CreatePursuit();

            foreach (Ped driver in raceDrivers)
            {
                if (driver != null && driver.Exists() && !driver.IsDead)
                {
                    // Only living, existing drivers are added. Re-enabling permanent events lets
                    // them respond to the pursuit on their own.
                    driver.BlockPermanentEvents = false;
                    Functions.AddPedToPursuit(pursuit, driver);
                }
            }

            Functions.SetPursuitIsActiveForPlayer(pursuit, true);
            // Setting this also stops the slow-racer re-tasking in MainLogic and enables its
            // pursuit-finished check.
            pursuitStarted = true;
            Game.DisplayNotification("~r~Pursuit initiated.");
        }

        public override void End()
        {
            // Cleared first so MainLogic's loop stops at its next check when End is called from
            // outside that fiber.
            calloutRunning = false;
            base.End();

            Game.DisplayHelp("");

            if (leadBlip != null && leadBlip.Exists())
            {
                leadBlip.DisableRoute();
                leadBlip.Delete();
            }

            // Drivers and cars are dismissed rather than deleted, which hands them back to the
            // game.
            if (raceDrivers != null)
            {
                foreach (Ped driver in raceDrivers)
                {
                    if (driver != null && driver.Exists()) driver.Dismiss();
                }
            }

            if (raceVehicles != null)
            {
                foreach (Vehicle vehicle in raceVehicles)
                {
                    if (vehicle != null && vehicle.Exists()) vehicle.Dismiss();
                }
            }

            // Force-ended only when a pursuit was started and is still running.
            if (pursuitStarted && Functions.IsPursuitStillRunning(pursuit)) Functions.ForceEndPursuit(pursuit);

            Game.DisplayNotification("~b~Organised Street Race~s~ concluded.");
        }
    }
}
