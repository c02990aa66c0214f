/*
 * Runs a fleeing-vehicle callout. It picks a street spot between 180 and 700 units from the
 * player. On accept it spawns a random car with a driver, starts an LSPD First Response pursuit at
 * once and sets the driver cruising. MainLogic then polls on its own fiber and ends the callout
 * when the car or driver is gone or dead, the pursuit is over, or the debug key is pressed. End
 * dismisses both entities and force-ends a pursuit still running.
 */
using System;
using System.Drawing;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;

namespace WestCoastCallouts.Callouts
{
    /// <summary>
    /// Registered as "Hot Pursuit" at medium probability, and gated further by the plugin's toggle
    /// and chance roll.
    /// </summary>
    [CalloutInfo("Hot Pursuit", CalloutProbability.Medium)]
    public class HotPursuitCallout : Callout
    {
        /// <summary>
        /// One driving-flags value shared by both cruise tasks, so the initial drive and any
        /// restart use the same behaviour.
        /// </summary>
        private const VehicleDrivingFlags SuspectDrivingFlags = (VehicleDrivingFlags)262710;

        private readonly Random rng = new Random();

        /// <summary>
        /// One model is picked uniformly on accept.
        /// </summary>
        private readonly string[] carModels = { "BUFFALO", "FUGITIVE", "SULTAN", "ASTEROPE", "TAILGATER", "DUBSTA", "SCHAFTER2", "BISON" };

        private Vector3 spawnPoint;
        private float spawnHeading;

        private Vehicle suspectCar;
        private Ped driver;
        private Blip carBlip;
        private LHandle pursuit;

        private bool calloutRunning;
        private bool playerArrived;
        private bool pursuitStarted;
        private bool routeCleared;

        public override bool OnBeforeCalloutDisplayed()
        {
            if (!PluginConfig.HotPursuitEnabled)
            {
                return false;
            }

            if (!PluginConfig.RollChance(PluginConfig.HotPursuitChance))
            {
                return false;
            }

            Vector3 playerPos = Game.LocalPlayer.Character.Position;

            // Up to 20 tries: a random point 350 units around the player is snapped to the nearest
            // street, and the first result between 180 and 700 units away is kept. The heading is
            // a whole number from 0 to 359.
            for (int i = 0; i < 20; i++)
            {
                Vector3 candidate = World.GetNextPositionOnStreet(playerPos.Around(350f));

                if (candidate.DistanceTo(playerPos) > 180f && candidate.DistanceTo(playerPos) < 700f)
                {
                    spawnPoint = candidate;
                    spawnHeading = rng.Next(0, 360);
                    break;
                }
            }

            // If no try passed, spawnPoint keeps its default zero vector and the callout is
            // declined.
            if (spawnPoint == Vector3.Zero)
            {
                return false;
            }

            ShowCalloutAreaBlipBeforeAccepting(spawnPoint, 65f);
            AddMinimumDistanceCheck(25f, spawnPoint);

            CalloutMessage = LocalizationManager.T("Hot Pursuit", "Verfolgungsjagd");
            CalloutPosition = spawnPoint;

            Functions.PlayScannerAudioUsingPosition(
                "DISP_ATTENTION_UNIT CITIZENS_REPORT CRIME_RESIST_ARREST IN_OR_ON_POSITION",
                spawnPoint
            );

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Game.DisplayNotification(
                LocalizationManager.T(
                    "~b~Dispatch:~s~ Suspect vehicle is fleeing. Respond.",
                    "~b~Leitstelle:~s~ Verdächtiges Fahrzeug flüchtet. Reagieren Sie."
                )
            );

            string carModel = carModels[rng.Next(carModels.Length)];

            // The plate is a number from 100 to 998 followed by two letters from A to Z. For
            // example, 417 with 'K' and 'Q' gives "417KQ".
            suspectCar = new Vehicle(carModel, spawnPoint, spawnHeading)
            {
                IsPersistent = true,
                CanBeDamaged = true,
                IsDeformationEnabled = true,
                IsEngineOn = true,
                LicensePlate = rng.Next(100, 999) + "" + (char)('A' + rng.Next(26)) + "" + (char)('A' + rng.Next(26))
            };

            // The driver is created at the origin, then warped into the driver's seat (-1).
            driver = new Ped(Vector3.Zero)
            {
                IsPersistent = true
            };

            driver.MakePersistent();
            driver.BlockPermanentEvents = true;
            driver.WarpIntoVehicle(suspectCar, -1);

            carBlip = suspectCar.AttachBlip();
            carBlip.Color = Color.Red;
            carBlip.Name = "Suspect Vehicle";
            // A red blip with a route leads to the car. MainLogic turns the route off when the
            // player gets close.
            carBlip.EnableRoute(Color.Red);

            calloutRunning = true;

            // The pursuit is created on accept rather than on arrival, then the driver starts
            // cruising at speed 90.
            StartPursuit();
            driver.Tasks.CruiseWithVehicle(90f, SuspectDrivingFlags);

            GameFiber.StartNew(MainLogic);
            return base.OnCalloutAccepted();
        }

        /// <summary>
        /// Each pass yields first, then checks the debug key, the car and driver, the pursuit and
        /// the player's distance. Each ending calls End and leaves the loop.
        /// </summary>
        private void MainLogic()
        {
            while (calloutRunning)
            {
                GameFiber.Yield();

                if (PluginConfig.EnableDebugEndKey)
                {
                    bool keyboardPressed = Game.IsKeyDownRightNow(PluginConfig.DebugEndKey);
                    bool controllerPressed =
                        PluginConfig.EnableControllerBindings &&
                        Game.IsControlPressed(0, PluginConfig.DebugEndController);

                    if (keyboardPressed || controllerPressed)
                    {
                        Game.DisplayNotification(
                            LocalizationManager.T("~y~Callout ended manually.", "~y~Einsatz manuell beendet.")
                        );
                        End();
                        break;
                    }
                }

                if (suspectCar == null || driver == null)
                {
                    End();
                    break;
                }

                if (!suspectCar.Exists() || !driver.Exists())
                {
                    End();
                    break;
                }

                if (suspectCar.IsDead || driver.IsDead)
                {
                    End();
                    break;
                }

                float distance = Game.LocalPlayer.Character.DistanceTo(suspectCar);

                // Fires once at 60 units and turns off the route. The 25-unit check below does the
                // same, and whichever is reached first disables it.
                if (!playerArrived && distance < 60f)
                {
                    playerArrived = true;
                    if (carBlip != null && carBlip.Exists())
                    {
                        carBlip.DisableRoute();
                    }
                }

                if (pursuitStarted && !Functions.IsPursuitStillRunning(pursuit))
                {
                    End();
                    break;
                }

                if (!routeCleared && distance < 25f)
                {
                    routeCleared = true;
                    if (carBlip != null && carBlip.Exists())
                    {
                        carBlip.DisableRoute();
                    }
                }

                // Applies only while no pursuit was created: if the car has almost stopped (speed
                // under 1) with the driver still inside, cruising restarts at 85.
                if (!pursuitStarted && suspectCar.Speed < 1f && driver.IsInVehicle(suspectCar, false))
                {
                    driver.Tasks.CruiseWithVehicle(85f, SuspectDrivingFlags);
                }
            }
        }

        /// <summary>
        /// Returns without acting if a pursuit already exists or the driver is missing, so a second
        /// pursuit is never created.
        /// </summary>
        private void StartPursuit()
        {
            if (pursuitStarted || driver == null || !driver.Exists())
            {
                return;
            }

            pursuit = Functions.CreatePursuit();
            Functions.AddPedToPursuit(pursuit, driver);
            Functions.SetPursuitIsActiveForPlayer(pursuit, true);

            pursuitStarted = true;

            Game.DisplayNotification(
                LocalizationManager.T("~r~Pursuit initiated.", "~r~Verfolgung eingeleitet.")
            );
            Game.DisplayHelp("");
        }

        /// <summary>
        /// Clearing calloutRunning stops MainLogic. The driver and car are dismissed rather than
        /// deleted, and a pursuit still running is force-ended.
        /// </summary>
        public override void End()
        {
            calloutRunning = false;

            base.End();
            Game.DisplayHelp("");

            if (carBlip != null && carBlip.Exists())
            {
                carBlip.DisableRoute();
                carBlip.Delete();
            }

            if (driver != null && driver.Exists())
            {
                driver.Dismiss();
            }

            if (suspectCar != null && suspectCar.Exists())
            {
                suspectCar.Dismiss();
            }

            if (pursuitStarted && Functions.IsPursuitStillRunning(pursuit))
            {
                Functions.ForceEndPursuit(pursuit);
            }

            Game.DisplayNotification(
                LocalizationManager.T("~b~Hot Pursuit~s~ concluded.", "~b~Verfolgungsjagd~s~ beendet.")
            );
        }
    }
}
