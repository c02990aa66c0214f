/*
 * Runs a reckless-driving scene: a car and driver spawn on a street near a random point around the
 * player, and the driver cruises at a random speed. A polling fiber lets the player start an
 * LSPDFR pursuit by holding the pursuit key within 25 units. It ends the callout once the pursuit
 * finishes or the car or driver is lost or dead. An arrested driver is held still and kept with
 * his car, and any other outcome dismisses both.
 */
using System;
using System.Drawing;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;

namespace WestCoastCallouts.Callouts
{
    [CalloutInfo("Reckless Driving", CalloutProbability.Medium)]
    public class RecklessDrivingCallout : Callout
    {
        private readonly Random rng = new Random();

        private Vehicle suspectVehicle;
        private Ped suspectDriver;
        private Blip blip;

        /// <summary>
        /// Street point near a random spot around the player, used as callout position and as the
        /// spawn point of both car and driver.
        /// </summary>
        private Vector3 spawnPos;
        private bool running;
        /// <summary>
        /// ended makes End run only once, and running keeps MainLoop going. End sets both.
        /// </summary>
        private bool ended;

        // Pursuit tracking
        private bool pursuitStarted = false;
        /// <summary>
        /// Set only when the pursuit finished with the driver arrested. End then keeps him and the
        /// car in the world.
        /// </summary>
        private bool suspectArrested = false;
        private LHandle pursuit;

        public override bool OnBeforeCalloutDisplayed()
        {
            // config + chance
            if (!PluginConfig.RecklessDrivingEnabled)
                return false;

            if (!PluginConfig.RollChance(PluginConfig.RecklessDrivingChance))
                return false;

            Vector3 playerPos = Game.LocalPlayer.Character.Position;
            // Takes a random point around the player with a 750 radius and moves it onto a street.
            spawnPos = World.GetNextPositionOnStreet(playerPos.Around(750f));

            ShowCalloutAreaBlipBeforeAccepting(spawnPos, 50f);
            AddMinimumDistanceCheck(25f, spawnPos);

            CalloutMessage = "Reckless Driving";
            CalloutPosition = spawnPos;

            Functions.PlayScannerAudioUsingPosition(
                "DISP_ATTENTION_UNIT WE_HAVE CRIME_RECKLESS_DRIVING IN_OR_ON_POSITION",
                spawnPos
            );

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            SpawnSuspect();
            running = true;
            GameFiber.StartNew(MainLoop);
            return base.OnCalloutAccepted();
        }

        /// <summary>
        /// Car and driver both spawn at spawnPos. The driver is warped into the driver seat and
        /// then cruises at a random speed of 60 to 84. BlockPermanentEvents stays false, so the
        /// driver still reacts to world events.
        /// </summary>
        private void SpawnSuspect()
        {
            suspectVehicle = new Vehicle("SULTAN", spawnPos, rng.Next(0, 360));
            suspectVehicle.IsPersistent = true;
            suspectVehicle.IsEngineOn = true;
            suspectVehicle.CanBeDamaged = true;

            suspectDriver = new Ped("a_m_y_genstreet_01", spawnPos, rng.Next(0, 360));
            suspectDriver.IsPersistent = true;
            suspectDriver.BlockPermanentEvents = false;
            suspectDriver.WarpIntoVehicle(suspectVehicle, -1);

            blip = suspectVehicle.AttachBlip();
            blip.Color = Color.Red;
            blip.Name = "Reckless Driver";

            suspectDriver.Tasks.CruiseWithVehicle(
                suspectVehicle,
                rng.Next(60, 85),
                VehicleDrivingFlags.FollowTraffic |
                VehicleDrivingFlags.YieldToCrossingPedestrians |
                VehicleDrivingFlags.DriveAroundVehicles |
                VehicleDrivingFlags.DriveAroundPeds |
                VehicleDrivingFlags.DriveAroundObjects |
                VehicleDrivingFlags.RespectIntersections
            );
        }

        /// <summary>
        /// pursuitStarted is set before the LSPDFR calls and reset if any of them throws, so a
        /// later key press can try again.
        /// </summary>
        private void StartPursuit()
        {
            if (pursuitStarted)
                return;

            if (!IsValid())
                return;

            pursuitStarted = true;

            try
            {
                pursuit = Functions.CreatePursuit();
                Functions.AddPedToPursuit(pursuit, suspectDriver);
                Functions.SetPursuitIsActiveForPlayer(pursuit, true);

                Game.DisplayNotification("~r~Pursuit started.");
            }
            catch
            {
                pursuitStarted = false;
            }
        }

        private bool IsPursuitKeyPressed()
        {
            return Game.IsKeyDownRightNow(PluginConfig.PursuitKey) ||
                   Game.IsControlPressed(0, PluginConfig.PursuitController);
        }

        /// <summary>
        /// Polls until running is cleared. Before a pursuit it checks every 50 ms whether the
        /// player is within 25 units and pressing the pursuit key. During a pursuit it checks every
        /// 100 ms and ends the callout when LSPDFR reports it over.
        /// </summary>
        private void MainLoop()
        {
            while (running)
            {
                GameFiber.Yield();

                // End may have run from outside this fiber, and this stops the loop right after
                // the yield.
                if (ended)
                    return;

                if (!IsValid())
                {
                    End();
                    return;
                }

                // Pursuit hook + exit when pursuit ends
                if (pursuitStarted)
                {
                    if (!Functions.IsPursuitStillRunning(pursuit))
                    {
                        // Runs once when the pursuit finishes by arrest; the suspect is held still
                        // and kept persistent. After an escape End dismisses driver and car.
                        if (!suspectArrested && suspectDriver != null && suspectDriver.Exists() && Functions.IsPedArrested(suspectDriver))
                        {
                            suspectArrested = true;

                            try
                            {
                                suspectDriver.Tasks.ClearImmediately();
                                suspectDriver.BlockPermanentEvents = true;
                                suspectDriver.IsPersistent = true;
                                suspectDriver.Tasks.StandStill(-1);
                            }
                            catch
                            {
                            }

                            if (blip != null && blip.Exists())
                                blip.Delete();

                            Game.DisplayNotification("~g~Suspect neutralized.");
                        }

                        End();
                        return;
                    }

                    GameFiber.Sleep(100);
                    continue;
                }

                // Not in pursuit yet: allow player to start pursuit by holding key when close
                float dist = Game.LocalPlayer.Character.DistanceTo(suspectVehicle);

                if (!pursuitStarted && dist <= 25f)
                {
                    if (IsPursuitKeyPressed())
                    {
                        StartPursuit();
                    }
                }

                GameFiber.Sleep(50);
            }
        }

        private bool IsValid()
        {
            return suspectVehicle != null &&
                   suspectDriver != null &&
                   suspectVehicle.Exists() &&
                   suspectDriver.Exists() &&
                   !suspectVehicle.IsDead &&
                   !suspectDriver.IsDead;
        }

        /// <summary>
        /// The ended check makes a second call, from MainLoop or from outside, return at once.
        /// Clearing running lets MainLoop exit on its next pass.
        /// </summary>
        public override void End()
        {
            if (ended) return;
            ended = true;
            running = false;
            base.End();

            if (blip != null && blip.Exists())
                blip.Delete();

            // Only an arrested suspect and his car are kept in the world; otherwise both are
            // dismissed.
            if (!suspectArrested)
            {
                if (suspectDriver != null && suspectDriver.Exists())
                    suspectDriver.Dismiss();

                if (suspectVehicle != null && suspectVehicle.Exists())
                    suspectVehicle.Dismiss();
            }
            else
            {
                // If arrested, keep vehicle around with the engine off
                if (suspectVehicle != null && suspectVehicle.Exists())
                {
                    try { suspectVehicle.IsEngineOn = false; } catch { }
                }
            }

            Game.DisplayNotification("~b~Reckless Driving~s~ ended.");
        }
    }
}
