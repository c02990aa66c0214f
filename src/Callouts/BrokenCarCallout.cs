/*
 * Runs a roadside breakdown callout. Before it is displayed, it picks a street point 140 to 600 m
 * from the player. Once accepted, it spawns an undriveable car with a driver waving beside it,
 * then starts a fiber that watches for the player's arrival. On arrival, a second fiber sends the
 * driver into the car. If the driver gets in, they wait there. If not, they wave, wander off and
 * the callout ends eight seconds later. The fibers share the entity fields and the stage flags,
 * and they stop once End clears calloutRunning.
 */
using System;
using System.Drawing;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;

namespace WestCoastCallouts.Callouts
{
    [CalloutInfo("Broken Car", CalloutProbability.Medium)]
    public class BrokenCarCallout : Callout
    {
        /// <summary>
        /// One generator serves the model pick, the spawn heading, the fuel tank health and the
        /// door rolls.
        /// </summary>
        private readonly Random rng = new Random();
        private readonly string[] vehicleModels = new[]
        {
            "ASEA", "BLISTA", "ASTEROPE", "PRIMO",
            "SULTAN", "FUGITIVE", "ORACLE2", "INTRUDER"
        };

        /// <summary>
        /// Street point that the blip, route, distance check and scanner audio use; the car spawns
        /// at the nearest street node to it.
        /// </summary>
        private Vector3 scenePosition;
        private Vector3 vehicleSpawn;
        private Vehicle brokenVehicle;
        private Ped driver;
        private Blip sceneBlip;
        /// <summary>
        /// Loop condition for MainLogic and guard for the delayed End; End clears it first so that
        /// both stop.
        /// </summary>
        private bool calloutRunning;

        /// <summary>
        /// Stage flags that each go from false to true once and never reset; they order the
        /// arrival, boarding and leaving steps across the two fibers.
        /// </summary>
        private bool playerArrived;
        private bool driverAskedForHelp;
        private bool driverEnteringVehicle;
        private bool driverEnteredVehicle;
        private bool driverLeavingScene;

        public override bool OnBeforeCalloutDisplayed()
        {
            if (!PluginConfig.BrokenCarEnabled)
                return false;

            // Skipping here lets the config toggle and the chance roll suppress the callout before
            // any world work is done.
            if (!PluginConfig.RollChance(PluginConfig.BrokenCarChance))
                return false;

            Vector3 playerPos = Game.LocalPlayer.Character.Position;
            Vector3 candidate = World.GetNextPositionOnStreet(playerPos.Around(350f));

            int tries = 0;
            // Resamples until the point lies 140 to 600 m away, but gives up after 16 new samples
            // and keeps the last one even if it is out of range.
            while (candidate.DistanceTo(playerPos) < 140f || candidate.DistanceTo(playerPos) > 600f)
            {
                candidate = World.GetNextPositionOnStreet(playerPos.Around(350f));
                tries++;
                if (tries > 15)
                    break;
            }

            scenePosition = candidate;
            // Snapping to a street node again gives the car a road position near the scene point.
            vehicleSpawn = World.GetNextPositionOnStreet(scenePosition);

            // Declining in OnBeforeCalloutDisplayed happens before the area blip and the distance
            // check are registered.
            ShowCalloutAreaBlipBeforeAccepting(scenePosition, 35f);
            AddMinimumDistanceCheck(25f, scenePosition);

            CalloutMessage = LocalizationManager.T("Broken Car", "Pannenfahrzeug");
            CalloutPosition = scenePosition;

            Functions.PlayScannerAudioUsingPosition("CITIZENS_REPORT VEHICLE_DISABLED", scenePosition);

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Game.DisplayNotification(
                "~b~" + LocalizationManager.T("Dispatch", "Leitstelle") + ":~s~ " +
                LocalizationManager.T("Broken-down vehicle reported. Respond.", "Defektes Fahrzeug gemeldet. Reagieren Sie.")
            );

            sceneBlip = new Blip(scenePosition);
            sceneBlip.Color = Color.Cyan;
            sceneBlip.Name = LocalizationManager.T("Broken Car", "Pannenfahrzeug");
            sceneBlip.EnableRoute(Color.Cyan);

            // The model is a uniform pick from the eight names; the heading is a whole number from
            // 0 to 359.
            brokenVehicle = new Vehicle(
                vehicleModels[rng.Next(vehicleModels.Length)],
                vehicleSpawn,
                rng.Next(0, 360)
            );
            brokenVehicle.IsPersistent = true;
            brokenVehicle.CanBeDamaged = true;
            brokenVehicle.IsDeformationEnabled = true;
            // Zero engine health plus IsDriveable false keeps the car from being driven off, which
            // is the scene's premise; the fuel tank health of 200 to 699 only varies the damage
            // state.
            brokenVehicle.IsDriveable = false;
            brokenVehicle.EngineHealth = 0f;
            brokenVehicle.FuelTankHealth = rng.Next(200, 700);
            // Unlocking for the player lets them inspect or enter the car.
            brokenVehicle.SetLockedForPlayer(Game.LocalPlayer, false);

            ConfigureOpenPanels(brokenVehicle);

            // Offset 2.3 m along the car's local X axis puts the driver beside the car rather than
            // inside it.
            driver = new Ped("a_m_m_business_01", brokenVehicle.GetOffsetPosition(new Vector3(2.3f, 0f, 0f)), 0f);
            driver.IsPersistent = true;
            // Blocking permanent events keeps the driver on the scripted stand-and-wave tasks
            // instead of reacting to the world.
            driver.BlockPermanentEvents = true;
            driver.Tasks.StandStill(-1);
            driver.Tasks.PlayAnimation("gestures@m@standing@casual", "gesture_come_here_hard", 1f, AnimationFlags.Loop);

            calloutRunning = true;
            // MainLogic runs on its own fiber so that its per-tick Yield loop does not block the
            // accept call.
            GameFiber.StartNew(MainLogic);

            return base.OnCalloutAccepted();
        }

        /// <summary>
        /// Opens each of the first six doors at random: indices 0, 1, 4 and 5 with a 1 in 2 chance,
        /// and 2 and 3 with a 1 in 3 chance. Length and IsValid checks skip doors the model lacks.
        /// The empty catch lets a door failure leave the callout running with fewer open panels.
        /// </summary>
        private void ConfigureOpenPanels(Vehicle vehicle)
        {
            try
            {
                VehicleDoor[] doors = vehicle.GetDoors();
                if (doors != null)
                {
                    if (doors.Length > 0 && doors[0].IsValid())
                        if (rng.Next(0, 2) == 0) doors[0].Open(true);

                    if (doors.Length > 1 && doors[1].IsValid())
                        if (rng.Next(0, 2) == 0) doors[1].Open(true);

                    if (doors.Length > 2 && doors[2].IsValid())
                        if (rng.Next(0, 3) == 0) doors[2].Open(true);

                    if (doors.Length > 3 && doors[3].IsValid())
                        if (rng.Next(0, 3) == 0) doors[3].Open(true);

                    if (doors.Length > 4 && doors[4].IsValid())
                        if (rng.Next(0, 2) == 0) doors[4].Open(true);

                    if (doors.Length > 5 && doors[5].IsValid())
                        if (rng.Next(0, 2) == 0) doors[5].Open(true);
                }
            }
            catch
            {
            }
        }

        private void MainLogic()
        {
            // Ticks once per frame and ends the callout if the debug key or pad control is pressed
            // or either entity is gone.
            while (calloutRunning)
            {
                GameFiber.Yield();

                if (PluginConfig.EnableDebugEndKey &&
                    (Rage.Game.IsKeyDownRightNow(PluginConfig.DebugEndKey) ||
                     (PluginConfig.EnableControllerBindings && (Rage.Game.IsControlPressed(0, PluginConfig.DebugEndController)))))
                {
                    Game.DisplayNotification("~y~" + LocalizationManager.T("Callout ended manually.", "Einsatz manuell beendet."));
                    End();
                    return;
                }

                if (brokenVehicle == null || driver == null)
                {
                    End();
                    return;
                }

                if (!brokenVehicle.Exists() || !driver.Exists())
                {
                    End();
                    return;
                }

                // Adding 180 to the player's heading makes the driver face back along the player's
                // view, for example 270 when the player faces 90, so a player looking at the
                // driver sees them face-on. It stops once the driver starts boarding or leaving.
                if (!driverEnteringVehicle && !driverLeavingScene && Game.LocalPlayer.Character.DistanceTo(driver) < 10f)
                {
                    driver.Tasks.AchieveHeading(Game.LocalPlayer.Character.Heading + 180f);
                }

                // The 20 m trigger fires once because playerArrived is set first; the route blip
                // is removed since the player is already there.
                if (!playerArrived && Game.LocalPlayer.Character.DistanceTo(driver) < 20f)
                {
                    playerArrived = true;

                    if (sceneBlip != null && sceneBlip.Exists())
                    {
                        sceneBlip.DisableRoute();
                        sceneBlip.Delete();
                    }

                    Game.DisplayNotification(
                        "~y~" + LocalizationManager.T("Driver", "Fahrer") + ":~s~ " +
                        LocalizationManager.T("My car died. Can you call a tow truck?", "Mein Auto ist liegen geblieben. Können Sie einen Abschleppwagen rufen?")
                    );

                    Game.DisplaySubtitle(
                        "~o~" + LocalizationManager.T("Driver", "Fahrer") + ":~s~ " +
                        LocalizationManager.T("Thanks officer. I cannot get it moving.", "Danke, Officer. Ich bekomme es nicht mehr zum Laufen."),
                        4000
                    );

                    // The boarding sequence gets its own fiber because it waits and polls, and
                    // MainLogic must keep ticking for the end checks.
                    GameFiber.StartNew(DriverEnterVehicleSequence);
                }
            }
        }

        private void DriverEnterVehicleSequence()
        {
            // The two-second pause lets the arrival dialogue show before the driver moves.
            GameFiber.Wait(2000);

            if (driver == null || brokenVehicle == null)
                return;

            if (!driver.Exists() || !brokenVehicle.Exists())
                return;

            brokenVehicle.SetLockedForPlayer(Game.LocalPlayer, false);

            driverEnteringVehicle = true;
            // Clearing tasks drops the looping wave animation so that EnterVehicle can run.
            driver.Tasks.ClearImmediately();
            driver.Tasks.EnterVehicle(brokenVehicle, -1);

            int waited = 0;
            // waited rises by 100 per pass, and each pass also sleeps 100 ms after a yield, so the
            // limit is about 100 passes, or at least ten seconds, before the driver is treated as
            // unable to board.
            while (waited < 10000)
            {
                GameFiber.Yield();
                waited += 100;

                // Returning here leaves the cleanup to MainLogic, which ends the callout when an
                // entity is missing.
                if (driver == null || !driver.Exists() || brokenVehicle == null || !brokenVehicle.Exists())
                    return;

                if (driver.IsInVehicle(brokenVehicle, false))
                {
                    driverEnteredVehicle = true;
                    break;
                }

                GameFiber.Wait(100);
            }

            if (driverEnteredVehicle)
            {
                Game.DisplayNotification("~b~" + LocalizationManager.T("Driver is waiting inside the car for tow assistance.", "Der Fahrer wartet im Fahrzeug auf den Abschleppdienst."));
            }
            else
            {
                // Setting this stops MainLogic from turning the driver back toward the player
                // while they walk away.
                driverLeavingScene = true;
                Game.DisplayNotification("~y~" + LocalizationManager.T("Driver decided to leave the scene.", "Der Fahrer hat beschlossen, den Ort zu verlassen."));
                Game.DisplaySubtitle("~o~" + LocalizationManager.T("Driver", "Fahrer") + ": ~s~" + LocalizationManager.T("Thanks officer. I'll call a taxi.", "Danke, Officer. Ich werde ein Taxi rufen."), 5000);

                driver.Tasks.ClearImmediately();
                driver.Tasks.PlayAnimation("gestures@m@standing@casual", "gesture_bye_soft", 1f, AnimationFlags.None);
                // The pause lets the wave play before Wander replaces it.
                GameFiber.Wait(1500);
                driver.Tasks.Wander();

                // End runs on a separate fiber after 8 seconds, so the wander task can play out
                // first and this sequence fiber finishes now. It is skipped if the callout has
                // already ended meanwhile.
                GameFiber.StartNew(() =>
                {
                    GameFiber.Wait(8000);
                    if (calloutRunning)
                        End();
                });
            }
        }

        /// <summary>
        /// Clears calloutRunning before anything else so the fibers see it. Then it finishes the
        /// base callout, clears the help text, removes the blip if it is still there and dismisses
        /// the driver and car rather than deleting them.
        /// </summary>
        public override void End()
        {
            calloutRunning = false;

            base.End();
            Game.DisplayHelp("");

            if (sceneBlip != null && sceneBlip.Exists())
            {
                sceneBlip.DisableRoute();
                sceneBlip.Delete();
            }

            if (driver != null && driver.Exists())
                driver.Dismiss();

            if (brokenVehicle != null && brokenVehicle.Exists())
                brokenVehicle.Dismiss();

            Game.DisplayNotification("~b~" + LocalizationManager.T("Broken Car", "Pannenfahrzeug") + "~s~ " + LocalizationManager.T("concluded.", "abgeschlossen."));
        }
    }
}
