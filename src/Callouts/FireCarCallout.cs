/*
 * An LSPD First Response callout that spawns a burning car on a street 150 to 650 m from the
 * player, gives a 90-second countdown, and lets the player call a fire truck whose crew puts the
 * fire out; otherwise the car explodes. Control passes through game fibers: OnCalloutAccepted
 * starts MainLogic, a key press there starts SpawnFireTruck, which starts CheckFireTruckArrival,
 * which calls SpawnFireCrew and then ResolveFire. ResolveFire and FailFire share fireResolved, so
 * only the first outcome takes effect. CleanupEntities clears calloutRunning, which the fiber
 * loops and the checks after sleeps read so that pending work stops once the callout is over.
 */
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using System;
using System.Drawing;
using WestCoastCallouts;
using Rage;
using LSPD_First_Response.Engine.Scripting.Entities;

namespace WestCoastCallouts.Callouts
{
    [CalloutInfo("Fire Car", CalloutProbability.Medium)]
    public class FireCarCallout : Callout
    {
        private readonly Random rng = new Random();

        /// <summary>
        /// One model is picked uniformly in OnCalloutAccepted via rng.Next(vehicleModels.Length).
        /// </summary>
        private readonly string[] vehicleModels = new string[]
        {
            "ASEA", "BLISTA", "ASTEROPE", "FUGITIVE", "PRAIRIE", "BUFFALO", "RUMPO", "BISON", "PONY",
        };

        /// <summary>
        /// Set before the callout is offered and reused as the car's spawn point, the truck's
        /// destination, and the centre for the truck's spawn and departure points.
        /// </summary>
        private Vector3 scenePosition;
        private Vehicle burningCar;

        private Vehicle fireTruck;
        private Ped fireTruckDriver;

        private Ped firefighter1;
        private Ped firefighter2;

        private Blip sceneBlip;
        private Blip fireTruckBlip;

        /// <summary>
        /// True from acceptance until CleanupEntities runs; the fibers poll it to know when to
        /// stop.
        /// </summary>
        private bool calloutRunning;
        /// <summary>
        /// Makes the request key work only once per callout.
        /// </summary>
        private bool fireTruckRequested;
        private bool fireTruckArrived;
        private bool crewSpawned;
        /// <summary>
        /// Set by whichever of ResolveFire or FailFire runs first; it also stops MainLogic from
        /// relighting the car or timing out after that.
        /// </summary>
        private bool fireResolved;
        /// <summary>
        /// Lets CleanupEntities run only once, even though End, several fibers and every catch
        /// block call it.
        /// </summary>
        private bool cleanupStarted;

        /// <summary>
        /// Game.GameTime values in milliseconds; lastUiUpdate starts at 0, so the first tick always
        /// shows the subtitle.
        /// </summary>
        private uint calloutStartTime;
        private uint lastUiUpdate;

        /// <summary>
        /// 90000 ms gives the 90-second explosion countdown shown in MainLogic.
        /// </summary>
        private const int FireDurationMs = 90000;

        /// <summary>
        /// The null check comes first because Exists is called on the instance, and an entity can
        /// be removed by the game while the reference is still held.
        /// </summary>
        private static bool IsValid(Vehicle vehicle)
        {
            return vehicle != null && vehicle.Exists();
        }

        private static bool IsValid(Ped ped)
        {
            return ped != null && ped.Exists();
        }

        private static bool IsValid(Blip blip)
        {
            return blip != null && blip.Exists();
        }

        /// <summary>
        /// Runs the action on a new GameFiber; an exception is logged by name and triggers cleanup,
        /// so a failed fiber also stops the others through calloutRunning.
        /// </summary>
        private void SafeStartFiber(string name, Action action)
        {
            GameFiber.StartNew(delegate
            {
                try
                {
                    if (action != null) action();
                }
                catch (Exception ex)
                {
                    Game.LogTrivial("[FireCarCallout] Fiber '" + name + "' failed: " + ex);
                    CleanupEntities(deleteTruck: false);
                }
            });
        }

        /// <summary>
        /// Returning false keeps the callout from being offered at all, so the enable flag and
        /// chance roll are checked before any position work.
        /// </summary>
        public override bool OnBeforeCalloutDisplayed()
        {
            if (!PluginConfig.FireCarEnabled)
                return false;

            if (!PluginConfig.RollChance(PluginConfig.FireCarChance))
                return false;

            Vector3 playerPos = Game.LocalPlayer.Character.Position;

            scenePosition = World.GetNextPositionOnStreet(playerPos.Around(350f));

            int attempts = 0;
            // Redraws until the street point lies between 150 and 650 m from the player, at most
            // 20 more times; for example, a first point that snaps to 700 m is discarded. After 20
            // tries the last point is kept even if it is still out of range.
            while ((scenePosition.DistanceTo(playerPos) < 150f || scenePosition.DistanceTo(playerPos) > 650f) && attempts < 20)
            {
                scenePosition = World.GetNextPositionOnStreet(playerPos.Around(350f));
                attempts++;
            }

            ShowCalloutAreaBlipBeforeAccepting(scenePosition, 40f);
            // The callout is not offered while the player is within 30 m of the scene.
            AddMinimumDistanceCheck(30f, scenePosition);

            CalloutMessage = LocalizationManager.T("Fire Car", "Brennendes Fahrzeug");
            CalloutPosition = scenePosition;

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            // Recorded before anything spawns, so the countdown measures from acceptance.
            calloutStartTime = Game.GameTime;

            try
            {
                burningCar = new Vehicle(vehicleModels[rng.Next(vehicleModels.Length)], scenePosition, rng.Next(0, 360));

                if (!IsValid(burningCar))
                {
                    Game.DisplayNotification("~r~Fire Car~s~ failed to create the vehicle.");
                    // End runs cleanup and base.End, and returning false reports that acceptance
                    // failed.
                    End();
                    return false;
                }

                // Persistent so the game does not despawn the car while the callout still uses it.
                burningCar.IsPersistent = true;
                burningCar.IsOnFire = true;
                // The car starts damaged; ResolveFire restores these values to 1000.
                burningCar.EngineHealth = 120f;
                burningCar.FuelTankHealth = 80f;
                burningCar.Health = 250;

                sceneBlip = new Blip(scenePosition)
                {
                    Color = Color.Orange,
                    Name = LocalizationManager.T("Burning Vehicle", "Brennendes Fahrzeug")
                };
                sceneBlip.EnableRoute(Color.Orange);

                Game.DisplayNotification(LocalizationManager.T(
                    "~r~Dispatch:~s~ Vehicle fire reported.",
                    "~r~Leitstelle:~s~ Fahrzeugbrand gemeldet."));

                Game.DisplayNotification(LocalizationManager.T(
                    "Request fire unit " + PluginConfig.FireUnitRequestKey.ToString() + " / " + PluginConfig.FireUnitRequestController.ToString() + " to deploy firefighters.",
                    "Fordern Sie die Feuerwehr mit " + PluginConfig.FireUnitRequestKey.ToString() + " / " + PluginConfig.FireUnitRequestController.ToString() + " an."));

                // Must be set before the fiber starts, or MainLogic's loop would exit on its first
                // check.
                calloutRunning = true;
                SafeStartFiber("MainLogic", MainLogic);

                return base.OnCalloutAccepted();
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[FireCarCallout] OnCalloutAccepted failed: " + ex);
                // Removes whatever was created before the exception, such as the car or the blip.
                CleanupEntities(deleteTruck: false);
                return false;
            }
        }

        /// <summary>
        /// Runs once per game tick until the callout stops. In order, it checks the debug end key,
        /// checks whether the car still exists, handles the fire unit request, updates the
        /// countdown, keeps the car burning, and ends the callout on timeout.
        /// </summary>
        private void MainLogic()
        {
            while (calloutRunning)
            {
                GameFiber.Yield();

                if (PluginConfig.EnableDebugEndKey)
                {
                    if (Game.IsKeyDownRightNow(PluginConfig.DebugEndKey) ||
                        (PluginConfig.EnableControllerBindings && Game.IsControlPressed(0, PluginConfig.DebugEndController)))
                    {
                        Game.DisplayNotification(LocalizationManager.T("~y~Callout ended manually.", "~y~Einsatz manuell beendet."));
                        End();
                        return;
                    }
                }

                // If the game removed the car, nothing is left to resolve, so the callout ends.
                if (!IsValid(burningCar))
                {
                    End();
                    return;
                }

                if (!fireTruckRequested && (
                    Game.IsKeyDownRightNow(PluginConfig.FireUnitRequestKey) ||
                    Game.IsControlPressed(0, PluginConfig.FireUnitRequestController)))
                {
                    // Set before the fiber starts so that a key held over several ticks spawns
                    // only one truck.
                    fireTruckRequested = true;

                    Game.DisplayNotification(LocalizationManager.T(
                        "~b~Fire unit responding.",
                        "~b~Feuerwehr wird alarmiert."));

                    SafeStartFiber("SpawnFireTruck", SpawnFireTruck);
                }

                uint elapsed = Game.GameTime - calloutStartTime;
                // An int minus a uint is computed as a long, so after 90 s the result goes
                // negative instead of wrapping. For example, an elapsed time of 30500 gives 59500
                // / 1000 = 59 s, and 95000 gives -5, which is clamped to 0.
                int remaining = (int)(FireDurationMs - elapsed) / 1000;
                if (remaining < 0) remaining = 0;

                // Refreshes about every 900 ms with a 1000 ms display, so the subtitle stays on
                // screen without gaps.
                if (Game.GameTime - lastUiUpdate > 900)
                {
                    lastUiUpdate = Game.GameTime;
                    Game.DisplaySubtitle(LocalizationManager.T(
                        "~r~Explosion risk: ~w~" + remaining + "s",
                        "~r~Explosionsgefahr: ~w~" + remaining + "s"), 1000);
                }

                if (IsValid(burningCar) && !fireResolved)
                {
                    // Set again on every tick so the car keeps burning until the fire is resolved.
                    burningCar.IsOnFire = true;
                }

                // Only an unresolved fire can time out; once the crew resolves it, later ticks
                // cannot explode the car.
                if (!fireResolved && elapsed >= FireDurationMs)
                {
                    FailFire();
                    End();
                    return;
                }
            }
        }

        /// <summary>
        /// Runs on its own fiber; the truck spawns on a street near a point 140 m from the scene.
        /// </summary>
        private void SpawnFireTruck()
        {
            try
            {
                if (!calloutRunning || !IsValid(burningCar))
                    return;

                Vector3 truckSpawn = World.GetNextPositionOnStreet(scenePosition.Around(140f));

                fireTruck = new Vehicle("FIRETRUK", truckSpawn, rng.Next(0, 360));

                if (!IsValid(fireTruck))
                    return;

                fireTruck.IsPersistent = true;
                fireTruck.IsEngineOn = true;
                fireTruck.IsSirenOn = true;

                fireTruck.CreateRandomDriver();
                fireTruckDriver = fireTruck.Driver;

                // CleanupEntities clears calloutRunning, which also ends MainLogic's loop.
                if (!IsValid(fireTruckDriver))
                {
                    CleanupEntities(deleteTruck: false);
                    return;
                }

                // Stops the driver from reacting to world events and dropping the drive task.
                fireTruckDriver.BlockPermanentEvents = true;

                // Delay the drive task a tiny bit.
                GameFiber.StartNew(delegate
                {
                    GameFiber.Sleep(400);

                    // The callout may have ended during the 400 ms wait, so every entity is
                    // checked again.
                    if (!calloutRunning || !IsValid(fireTruck) || !IsValid(fireTruckDriver) || !IsValid(burningCar))
                        return;

                    // Speed 14, allowed to drive the wrong way and cross medians. The task stops
                    // within 35 m of the scene, which is inside the 40 m radius that
                    // CheckFireTruckArrival uses to detect arrival.
                    fireTruckDriver.Tasks.DriveToPosition(
                        fireTruck,
                        scenePosition,
                        14.0f,
                        VehicleDrivingFlags.YieldToCrossingPedestrians |
                        VehicleDrivingFlags.DriveAroundVehicles |
                        VehicleDrivingFlags.DriveAroundPeds |
                        VehicleDrivingFlags.DriveAroundObjects |
                        VehicleDrivingFlags.AllowWrongWay |
                        VehicleDrivingFlags.AllowMedianCrossing,
                        35.0f);
                });

                fireTruckBlip = fireTruck.AttachBlip();
                if (IsValid(fireTruckBlip))
                {
                    fireTruckBlip.Color = Color.Orange;
                    fireTruckBlip.Name = LocalizationManager.T("Fire Truck", "Feuerwehrfahrzeug");
                }

                SafeStartFiber("CheckFireTruckArrival", CheckFireTruckArrival);
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[FireCarCallout] SpawnFireTruck failed: " + ex);
                CleanupEntities(deleteTruck: false);
            }
        }

        /// <summary>
        /// Polls every tick. Once the truck is within 40 m, it waits 1.5 s and counts the truck as
        /// arrived only if its speed is below 0.8, so a truck that is just driving past does not
        /// count; a still-moving truck keeps the loop going.
        /// </summary>
        private void CheckFireTruckArrival()
        {
            try
            {
                while (calloutRunning)
                {
                    GameFiber.Yield();

                    if (!IsValid(fireTruck) || !IsValid(fireTruckDriver) || !IsValid(burningCar))
                        return;

                    float distance = fireTruck.DistanceTo(scenePosition);

                    if (distance < 40f)
                    {
                        GameFiber.Sleep(1500);

                        if (!calloutRunning || !IsValid(fireTruck))
                            return;

                        if (fireTruck.Speed < 0.8f)
                        {
                            fireTruckArrived = true;
                            break;
                        }
                    }
                }

                // The loop can also end because calloutRunning went false, so arrival is confirmed
                // before the crew is spawned.
                if (!calloutRunning || !fireTruckArrived)
                    return;

                if (!IsValid(fireTruck) || !IsValid(fireTruckDriver) || !IsValid(burningCar))
                    return;

                fireTruck.IsSirenOn = false;
                // The crew sequence runs on this same fiber, so its sleeps block only this fiber.
                SpawnFireCrew();
            }
            catch
            {
                CleanupEntities(deleteTruck: false);
            }
        }

        /// <summary>
        /// Takes about 15.8 s of sleeps (300 + 9500 + 6000 ms) before calling ResolveFire. If the
        /// 90-second timer runs out first, FailFire sets fireResolved and the later ResolveFire
        /// call does nothing.
        /// </summary>
        private void SpawnFireCrew()
        {
            try
            {
                if (crewSpawned)
                    return;

                if (!calloutRunning || !IsValid(fireTruck) || !IsValid(fireTruckDriver) || !IsValid(burningCar))
                    return;

                Vector3 truckPos = fireTruck.Position;

                // Places one firefighter 1.5 m to each side of the truck using its right vector.
                Vector3 spawnA = truckPos + fireTruck.RightVector * 1.5f;
                Vector3 spawnB = truckPos - fireTruck.RightVector * 1.5f;

                firefighter1 = new Ped("s_m_y_fireman_01", spawnA, 0f);
                firefighter2 = new Ped("s_m_y_fireman_01", spawnB, 0f);

                if (!IsValid(firefighter1) || !IsValid(firefighter2))
                {
                    // If either spawn failed, whichever ped was created is deleted and both fields
                    // are cleared, leaving crewSpawned false.
                    if (firefighter1 != null) firefighter1.Delete();
                    if (firefighter2 != null) firefighter2.Delete();
                    firefighter1 = null;
                    firefighter2 = null;
                    return;
                }

                firefighter1.IsPersistent = true;
                firefighter1.BlockPermanentEvents = true;
                firefighter2.IsPersistent = true;
                firefighter2.BlockPermanentEvents = true;

                crewSpawned = true;

                GameFiber.Sleep(300);

                if (!calloutRunning || !IsValid(burningCar) || !IsValid(firefighter1) || !IsValid(firefighter2))
                    return;

                // Targets 1.2 m ahead of the car's centre and 0.6 m to either side, so the two
                // stand side by side at the front.
                Vector3 fire1 = burningCar.Position + burningCar.ForwardVector * 1.2f + burningCar.RightVector * 0.6f;
                Vector3 fire2 = burningCar.Position + burningCar.ForwardVector * 1.2f - burningCar.RightVector * 0.6f;

                firefighter1.Tasks.GoStraightToPosition(fire1, 3.0f, burningCar.Heading, 0.5f, -1);
                firefighter2.Tasks.GoStraightToPosition(fire2, 3.0f, burningCar.Heading, 0.5f, -1);

                // Gives the firefighters 9.5 s to walk to their targets.
                GameFiber.Sleep(9500);

                if (!calloutRunning || !IsValid(firefighter1) || !IsValid(firefighter2))
                    return;

                // The walk task is cleared first so it does not override the turn and the
                // animation.
                firefighter1.Tasks.ClearImmediately();
                firefighter2.Tasks.ClearImmediately();

                // The heading from each firefighter toward the car, so both end up facing it.
                float heading1 = (burningCar.Position - firefighter1.Position).ToHeading();
                float heading2 = (burningCar.Position - firefighter2.Position).ToHeading();

                firefighter1.Tasks.AchieveHeading(heading1);
                firefighter2.Tasks.AchieveHeading(heading2);

                // A looping animation, held for the 6 s before the fire counts as out.
                firefighter1.Tasks.PlayAnimation("amb@world_human_welding@male@base", "base", 1.0f, AnimationFlags.Loop);
                firefighter2.Tasks.PlayAnimation("amb@world_human_welding@male@base", "base", 1.0f, AnimationFlags.Loop);

                GameFiber.Sleep(6000);

                ResolveFire();
            }
            catch
            {
                CleanupEntities(deleteTruck: false);
            }
        }

        /// <summary>
        /// Shares fireResolved with FailFire, so whichever runs first decides the outcome.
        /// </summary>
        private void ResolveFire()
        {
            try
            {
                if (fireResolved)
                    return;

                fireResolved = true;

                if (IsValid(burningCar))
                {
                    // Puts out the fire and restores health; MainLogic stops relighting the car
                    // because fireResolved is now true.
                    burningCar.IsOnFire = false;
                    burningCar.EngineHealth = 1000f;
                    burningCar.FuelTankHealth = 1000f;
                    burningCar.Health = 1000;
                    burningCar.Repair();
                }

                SendFireTruckAway();

                // Ends the callout 3 s later, skipped if cleanup has already stopped it.
                SafeStartFiber("DelayedEnd", delegate
                {
                    GameFiber.Sleep(3000);
                    if (calloutRunning) End();
                });
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[FireCarCallout] ResolveFire failed: " + ex);
                CleanupEntities(deleteTruck: false);
            }
        }

        /// <summary>
        /// Called by MainLogic on timeout, just before End.
        /// </summary>
        private void FailFire()
        {
            try
            {
                if (fireResolved)
                    return;

                fireResolved = true;

                if (IsValid(burningCar))
                {
                    burningCar.Explode();
                }

                SendFireTruckAway();
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[FireCarCallout] FailFire failed: " + ex);
                CleanupEntities(deleteTruck: false);
            }
        }

        /// <summary>
        /// Both branches schedule a cleanup 12 s later. When End has already run by then,
        /// CleanupEntities returns at once because of cleanupStarted.
        /// </summary>
        private void SendFireTruckAway()
        {
            try
            {
                if (!IsValid(fireTruck))
                {
                    SafeStartFiber("CleanupDelay", delegate
                    {
                        GameFiber.Sleep(12000);
                        CleanupEntities(deleteTruck: false);
                    });
                    return;
                }

                if (!IsValid(fireTruckDriver))
                {
                    // If the original driver is gone, a new random driver is created so the truck
                    // can still leave.
                    fireTruck.CreateRandomDriver();
                    fireTruckDriver = fireTruck.Driver;

                    if (IsValid(fireTruckDriver))
                    {
                        fireTruckDriver.BlockPermanentEvents = true;
                    }
                }

                if (IsValid(fireTruckDriver))
                {
                    // A street point near a spot 300 m from the scene, driven to at speed 18 with
                    // traffic rules followed.
                    Vector3 away = World.GetNextPositionOnStreet(scenePosition.Around(300f));

                    fireTruck.IsSirenOn = false;

                    fireTruckDriver.Tasks.DriveToPosition(
                        fireTruck,
                        away,
                        18.0f,
                        VehicleDrivingFlags.FollowTraffic |
                        VehicleDrivingFlags.DriveAroundVehicles |
                        VehicleDrivingFlags.DriveAroundPeds |
                        VehicleDrivingFlags.DriveAroundObjects,
                        20.0f);
                }

                SafeStartFiber("CleanupDelay", delegate
                {
                    GameFiber.Sleep(12000);
                    CleanupEntities(deleteTruck: false);
                });
            }
            catch
            {
                CleanupEntities(deleteTruck: false);
            }
        }

        /// <summary>
        /// Marks cleanup as started and clears calloutRunning before touching any entity, so
        /// pending fibers stop. The crew is deleted, while the driver, truck and car are dismissed
        /// back to the game; every call here passes deleteTruck false, so the truck is always
        /// dismissed rather than deleted.
        /// </summary>
        private void CleanupEntities(bool deleteTruck)
        {
            if (cleanupStarted)
                return;

            cleanupStarted = true;
            calloutRunning = false;

            try
            {
                if (IsValid(sceneBlip)) sceneBlip.Delete();
                if (IsValid(fireTruckBlip)) fireTruckBlip.Delete();

                if (IsValid(firefighter1)) firefighter1.Delete();
                if (IsValid(firefighter2)) firefighter2.Delete();

                if (IsValid(fireTruckDriver))
                {
                    fireTruckDriver.Dismiss();
                }

                if (IsValid(fireTruck))
                {
                    fireTruck.IsPositionFrozen = false;
                    fireTruck.IsSirenOn = false;

                    if (deleteTruck)
                    {
                        fireTruck.Delete();
                    }
                    else
                    {
                        fireTruck.Dismiss();
                    }
                }

                if (IsValid(burningCar))
                    burningCar.Dismiss();
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed; cleanupStarted stays true, so cleanup is not
                // tried again.
                Game.LogTrivial("[FireCarCallout] Cleanup failed: " + ex);
            }
        }

        /// <summary>
        /// Cleanup runs before base.End so entities and blips are released, and the fibers see
        /// calloutRunning as false, before the callout ends.
        /// </summary>
        public override void End()
        {
            CleanupEntities(deleteTruck: false);
            base.End();
            Game.DisplayNotification(LocalizationManager.T("~b~Fire Car~s~ concluded.", "~b~Feuerwehr-Einsatz abgeschlossen."));
        }
    }
}
