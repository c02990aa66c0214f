/*
 * Runs an LSPD First Response callout in which the player answers an officer's backup request at a
 * traffic stop. OnBeforeCalloutDisplayed picks a scene at least 180 units from the player.
 * OnCalloutAccepted spawns the patrol car, the officer, the suspect car, the driver and sometimes
 * a passenger, then starts MainLogic on its own GameFiber. MainLogic polls every frame for
 * arrival, the talk key, the pursuit key and lost entities, while separate fibers run the
 * officer's exit, the dialogue and each outcome. These fibers share the entity fields and the
 * stage flags, and End stops the loop by clearing calloutRunning and then dismisses everything.
 */
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;
using System;
using System.Drawing;
using CalloutBase = LSPD_First_Response.Mod.Callouts.Callout;

namespace WestCoastCallouts.Callouts
{
    /// <summary>
    /// Medium probability is LSPDFR's own roll; OnBeforeCalloutDisplayed adds a second gate from
    /// PluginConfig on top of it.
    /// </summary>
    [CalloutInfo("Traffic Stop Backup", CalloutProbability.Medium)]
    public class TrafficStopBackupCallout : CalloutBase
    {
        /// <summary>
        /// Both fleeing outcomes in the dialogue pass this value to CruiseWithVehicle, at speeds 65
        /// and 75.
        /// </summary>
        private const VehicleDrivingFlags FleeDrivingFlags = (VehicleDrivingFlags)183;

        /// <summary>
        /// While true, MainLogic runs SaveCurrentCoords each time N is pressed, logging the
        /// player's position as a ready-made BackupScene entry.
        /// </summary>
        private bool debugCoordsEnabled = true;

        /// <summary>
        /// Set once the dialogue fiber starts, so any later call to StartTrafficStopDialogue
        /// returns at once; nothing resets it.
        /// </summary>
        private bool dialogueInProgress = false;
        /// <summary>
        /// Copied from the chosen scene's OfficerPos and used for the area blip, the distance
        /// checks and CalloutPosition, not for spawning anything.
        /// </summary>
        private Vector3 scenePosition;
        /// <summary>
        /// One generator is shared by the scene choice, the model choices, the passenger rolls, the
        /// dialogue lines and the outcome roll.
        /// </summary>
        private readonly Random rng = new Random();

        /// <summary>
        /// Loop condition of MainLogic; it is set true just before that fiber starts and set false
        /// first thing in End.
        /// </summary>
        private bool calloutRunning = false;

        /// <summary>
        /// Stage flags read by MainLogic; each of these seven only ever goes from false to true.
        /// </summary>
        private bool playerArrived = false;
        private bool sceneStarted = false;
        private bool routeCleared = false;
        private bool pursuitPromptShown = false;
        private bool pursuitStarted = false;
        /// <summary>
        /// officerExitRequested stops a second exit fiber from starting. The exit fiber sets
        /// officerExitedVehicle once the officer is out, and that flag gates the talk prompt.
        /// </summary>
        private bool officerExitRequested = false;
        private bool officerExitedVehicle = false;

        private Vehicle policeCar;
        private Vehicle suspectCar;

        private Ped policeOfficer;
        private Ped suspectDriver;
        private Ped suspectPassenger;

        private Blip officerBlip;
        private Blip suspectCarBlip;

        /// <summary>
        /// Assigned only in StartPursuit, so it holds a pursuit only once pursuitStarted is true;
        /// MainLogic and End check that flag before using it.
        /// </summary>
        private LHandle pursuit;

        /// <summary>
        /// Waiting lasts until the talk key is pressed and Talking lasts through the dialogue; the
        /// dialogue's random roll then picks one of the last three states.
        /// </summary>
        private enum TrafficStopState
        {
            Waiting,
            Talking,
            Compliant,
            Fleeing,
            Hostile
        }

        /// <summary>
        /// Written by the dialogue fiber. MainLogic reads it to show the pursuit prompt, and the
        /// hostile escalation fiber reads it before starting a pursuit.
        /// </summary>
        private TrafficStopState currentState = TrafficStopState.Waiting;

        /// <summary>
        /// OfficerPos becomes the callout position, and the officer is turned back to
        /// OfficerHeading after the dialogue. SuspectPos and SuspectHeading place the suspect car
        /// and, 12 units behind it, the patrol car. CityScene chooses between the city and county
        /// car lists.
        /// </summary>
        private struct BackupScene
        {
            public Vector3 OfficerPos;
            public float OfficerHeading;
            public Vector3 SuspectPos;
            public float SuspectHeading;
            public bool CityScene;

            public BackupScene(Vector3 officerPos, float officerHeading, Vector3 suspectPos, float suspectHeading, bool cityScene)
            {
                OfficerPos = officerPos;
                OfficerHeading = officerHeading;
                SuspectPos = suspectPos;
                SuspectHeading = suspectHeading;
                CityScene = cityScene;
            }
        }

        /// <summary>
        /// Set in OnBeforeCalloutDisplayed so that OnCalloutAccepted and the dialogue fiber use the
        /// same entry.
        /// </summary>
        private BackupScene currentScene;

        /// <summary>
        /// In every entry the suspect position differs from the officer position by 8 units on X
        /// alone, in one direction or the other, and both share Y, Z and heading; SaveCurrentCoords
        /// writes entries in the same form. Two entries set CityScene to false and so get county
        /// cars.
        /// </summary>
        private readonly BackupScene[] scenes = new BackupScene[]
        {
            new BackupScene(new Vector3(175.75f, -1013.03f, 28.92f), 69.96f, new Vector3(167.75f, -1013.03f, 28.92f), 69.96f, true),
            new BackupScene(new Vector3(72.52f, -1080.24f, 29.01f), 156.74f, new Vector3(64.52f, -1080.24f, 29.01f), 156.74f, true),
            new BackupScene(new Vector3(73.18f, -702.02f, 43.73f), 340.05f, new Vector3(65.18f, -702.02f, 43.73f), 340.05f, true),
            new BackupScene(new Vector3(-764.82f, -978.58f, 14.94f), 301.95f, new Vector3(-772.82f, -978.58f, 14.94f), 301.95f, true),
            new BackupScene(new Vector3(-652.54f, -586.18f, 24.91f), 265.13f, new Vector3(-660.54f, -586.18f, 24.91f), 265.13f, true),
            new BackupScene(new Vector3(-468.48f, -376.43f, 33.68f), 79.75f, new Vector3(-476.48f, -376.43f, 33.68f), 79.75f, true),
            new BackupScene(new Vector3(-713.93f, -469.62f, 32.00f), 93.34f, new Vector3(-721.93f, -469.62f, 32.00f), 93.34f, true),
            new BackupScene(new Vector3(-1669.78f, -489.80f, 37.83f), 321.79f, new Vector3(-1677.78f, -489.80f, 37.83f), 321.79f, true),
            new BackupScene(new Vector3(-1640.96f, -254.47f, 53.61f), 260.83f, new Vector3(-1648.96f, -254.47f, 53.61f), 260.83f, true),
            new BackupScene(new Vector3(-1855.22f, 153.31f, 79.61f), 47.48f, new Vector3(-1863.22f, 153.31f, 79.61f), 47.48f, true),
            new BackupScene(new Vector3(-1810.51f, 175.21f, 74.38f), 332.52f, new Vector3(-1818.51f, 175.21f, 74.38f), 332.52f, true),
            new BackupScene(new Vector3(-154.46f, -1150.61f, 23.47f), 270.36f, new Vector3(-162.46f, -1150.61f, 23.47f), 270.36f, true),
            new BackupScene(new Vector3(61.83f, -732.99f, 31.14f), 340.72f, new Vector3(53.83f, -732.99f, 31.14f), 340.72f, true),
            new BackupScene(new Vector3(328.35f, -2442.11f, 7.25f), 159.31f, new Vector3(336.35f, -2442.11f, 7.25f), 159.31f, true),
            new BackupScene(new Vector3(151.53f, -2517.82f, 5.74f), 177.27f, new Vector3(159.53f, -2517.82f, 5.74f), 177.27f, false),
            new BackupScene(new Vector3(56.12f, -2560.05f, 5.75f), 269.60f, new Vector3(64.12f, -2560.05f, 5.75f), 269.60f, true),
            new BackupScene(new Vector3(605.86f, -2632.54f, 5.86f), 206.03f, new Vector3(613.86f, -2632.54f, 5.86f), 206.03f, true),
            new BackupScene(new Vector3(611.14f, -2943.50f, 5.80f), 88.59f, new Vector3(619.14f, -2943.50f, 5.80f), 88.59f, true),
            new BackupScene(new Vector3(733.00f, -2819.12f, 6.03f), 359.03f, new Vector3(741.00f, -2819.12f, 6.03f), 359.03f, true),
            new BackupScene(new Vector3(229.21f, -2757.39f, 16.09f), 324.78f, new Vector3(237.21f, -2757.39f, 16.09f), 324.78f, false),
            new BackupScene(new Vector3(-575.06f, -1733.54f, 37.10f), 291.50f, new Vector3(-567.06f, -1733.54f, 37.10f), 291.50f, true),
            new BackupScene(new Vector3(-45.55f, -755.44f, 32.45f), 248.34f, new Vector3(-53.55f, -755.44f, 32.45f), 248.34f, true)
        };

        /// <summary>
        /// Used when the scene's CityScene is true; countyCopModels is used otherwise.
        /// </summary>
        private readonly string[] cityCopModels = new string[]
        {
            "POLICE", "POLICE2", "POLICE3", "POLICE4"
        };

        private readonly string[] countyCopModels = new string[]
        {
            "SHERIFF", "SHERIFF2"
        };

        /// <summary>
        /// The suspect car model is drawn from this list independently of the scene.
        /// </summary>
        private readonly string[] suspectCarModels = new string[]
        {
            "BLISTA", "ASTEROPE", "TAILGATER", "FELON", "BUFFALO", "SULTAN", "BISON", "RUMPO"
        };

        /// <summary>
        /// Officer and suspect lines are drawn independently, so any pairing of the two can appear.
        /// </summary>
        private readonly string[] officerLines = new string[]
        {
            "I need backup at a traffic stop.",
            "Driver is not cooperating.",
            "Stay ready, they look nervous.",
            "I have one vehicle stopped."
        };

        private readonly string[] suspectLines = new string[]
        {
            "What do you want now?",
            "I am not doing anything wrong.",
            "Leave me alone.",
            "This is ridiculous."
        };

        /// <summary>
        /// Returns false to suppress the callout when the feature is off in PluginConfig or its
        /// chance roll fails. Otherwise it picks a scene and sets up the pre-accept blip, the
        /// message, the position and the scanner audio.
        /// </summary>
        public override bool OnBeforeCalloutDisplayed()
        {
            if (!PluginConfig.TrafficStopBackupEnabled) return false;
            if (!PluginConfig.RollChance(PluginConfig.TrafficStopBackupChance)) return false;

            Vector3 playerPos = Game.LocalPlayer.Character.Position;
            int attempts = 0;

            // Draws up to 20 random scenes, with repeats allowed, until one has its officer
            // position at least 180 units from the player.
            do
            {
                currentScene = scenes[rng.Next(scenes.Length)];
                scenePosition = currentScene.OfficerPos;
                attempts++;
            }
            while (scenePosition.DistanceTo(playerPos) < 180f && attempts < 20);

            // The loop can also stop on the 20-draw limit, so the distance is checked again, and
            // the callout is declined if the last draw is still within 180 units.
            if (scenePosition.DistanceTo(playerPos) < 180f) return false;

            ShowCalloutAreaBlipBeforeAccepting(scenePosition, 30f);
            AddMinimumDistanceCheck(25.0f, scenePosition);

            CalloutMessage = "Traffic Stop Backup";
            CalloutPosition = scenePosition;

            Functions.PlayScannerAudioUsingPosition("WE_HAVE CRIME_OFFICER_IN_NEED_OF_ASSISTANCE IN_OR_ON_POSITION", scenePosition);
            return base.OnBeforeCalloutDisplayed();
        }

        /// <summary>
        /// Every entity is spawned before MainLogic starts, because that loop ends the callout as
        /// soon as the officer, the driver or either car is null or missing.
        /// </summary>
        public override bool OnCalloutAccepted()
        {
            Game.DisplayNotification("~b~Dispatch:~s~ Officer requesting backup for a traffic stop.");

            string copModel = currentScene.CityScene
                ? cityCopModels[rng.Next(cityCopModels.Length)]
                : countyCopModels[rng.Next(countyCopModels.Length)];

            // 0.017453292 is pi/180, which turns the heading from degrees into radians. The
            // forward vector for heading h is (-sin h, cos h), so heading 0 gives (0, 1) and
            // heading 90 gives (-1, 0). The patrol car therefore sits 12 units behind the suspect
            // car along its facing; at heading 0 that is SuspectPos minus (0, 12, 0).
            float headingRad = currentScene.SuspectHeading * 0.017453292f;
            Vector3 forwardVector = new Vector3(-(float)Math.Sin(headingRad), (float)Math.Cos(headingRad), 0f);
            Vector3 copSpawnPos = currentScene.SuspectPos - (forwardVector * 12f);

            // The patrol car takes the suspect car's heading, so it lines up behind it.
            policeCar = new Vehicle(copModel, copSpawnPos, currentScene.SuspectHeading);
            policeCar.IsPersistent = true;
            policeCar.CanBeDamaged = true;
            policeCar.IsDeformationEnabled = true;
            // With the siren on but silent, the car shows emergency lights without sound.
            policeCar.IsSirenOn = true;
            policeCar.IsSirenSilent = true;

            // The officer is created at the car's position and then warped into seat -1, the
            // driver seat, so the spawn coordinates only need to be valid.
            policeOfficer = new Ped("s_m_y_cop_01", policeCar.Position, currentScene.SuspectHeading);
            policeOfficer.IsPersistent = true;
            // BlockPermanentEvents keeps the ped from reacting on its own to world events, so only
            // the tasks given in this class drive it.
            policeOfficer.BlockPermanentEvents = true;
            policeOfficer.WarpIntoVehicle(policeCar, -1);

            officerBlip = policeOfficer.AttachBlip();
            officerBlip.Color = Color.Green;
            officerBlip.Name = "Backup Officer";
            // The green route leads the player to the officer; MainLogic turns it off on arrival.
            officerBlip.EnableRoute(Color.Green);

            string suspectModel = suspectCarModels[rng.Next(suspectCarModels.Length)];
            suspectCar = new Vehicle(suspectModel, currentScene.SuspectPos, currentScene.SuspectHeading);
            suspectCar.IsPersistent = true;
            suspectCar.CanBeDamaged = true;
            suspectCar.IsDeformationEnabled = true;
            suspectCar.IsEngineOn = true;

            // Created at the origin and warped straight into the driver seat, so the spawn point
            // is not used.
            suspectDriver = new Ped("a_m_m_business_01", Vector3.Zero, 0f);
            suspectDriver.IsPersistent = true;
            suspectDriver.BlockPermanentEvents = true;
            suspectDriver.WarpIntoVehicle(suspectCar, -1);

            // Values 0 to 44 out of 0 to 99 pass, which gives a 45% chance of a passenger in seat
            // 0. Of those passengers, 40% are armed, so about 18% of all stops have an armed
            // passenger.
            if (rng.Next(0, 100) < 45)
            {
                suspectPassenger = new Ped("a_m_m_business_01", Vector3.Zero, 0f);
                suspectPassenger.IsPersistent = true;
                suspectPassenger.BlockPermanentEvents = true;
                suspectPassenger.WarpIntoVehicle(suspectCar, 0);

                if (rng.Next(0, 100) < 40)
                {
                    suspectPassenger.Inventory.GiveNewWeapon("WEAPON_PISTOL", 80, true);
                }
            }

            // MainLogic deletes this red suspect blip once the player arrives.
            suspectCarBlip = suspectCar.AttachBlip();
            suspectCarBlip.Color = Color.Red;
            suspectCarBlip.Name = "Suspect Vehicle";

            // calloutRunning must be true before the fiber starts; otherwise MainLogic's while
            // condition fails on its first check and the loop never runs.
            calloutRunning = true;
            GameFiber.StartNew(MainLogic);

            return base.OnCalloutAccepted();
        }

        /// <summary>
        /// Moves the origin in the plane by forwardDistance along (sin h, -cos h) and by
        /// rightDistance along (cos h, sin h), keeping Z. At heading 0 that is (x + right, y -
        /// forward). GetDriverWindowPosition passes 1.2 and -1.6, so a car at (0, 0) with heading 0
        /// gives (-1.6, -1.2).
        /// </summary>
        private Vector3 GetOffsetPosition(Vector3 origin, float heading, float forwardDistance, float rightDistance)
        {
            float headingRad = (heading * (float)Math.PI) / 180f;

            float x = origin.X
                + ((float)Math.Sin(headingRad) * forwardDistance)
                + ((float)Math.Cos(headingRad) * rightDistance);

            float y = origin.Y
                + (-(float)Math.Cos(headingRad) * forwardDistance)
                + ((float)Math.Sin(headingRad) * rightDistance);

            return new Vector3(x, y, origin.Z);
        }

        /// <summary>
        /// Gets the officer out of the car once. This runs on a fiber, so the 1800 ms wait does not
        /// stall MainLogic. The officer is then held in place, and officerExitedVehicle is set,
        /// which the talk prompt waits for.
        /// </summary>
        private void StartOfficerExitSequence()
        {
            if (officerExitRequested || policeOfficer == null || policeCar == null) return;
            // Set before the fiber starts, so repeated calls return even while the first fiber is
            // still waiting.
            officerExitRequested = true;

            GameFiber.StartNew(delegate
            {
                if (policeOfficer == null || !policeOfficer.Exists() || policeCar == null || !policeCar.Exists()) return;

                policeOfficer.Tasks.LeaveVehicle(LeaveVehicleFlags.LeaveDoorOpen);
                // Gives the exit time to finish; the stand-still task below then replaces whatever
                // the ped is doing after leaving the car.
                GameFiber.Wait(1800);

                // If the officer died or vanished during the wait, officerExitedVehicle stays
                // false and the talk prompt never appears; a dead officer also makes MainLogic end
                // the callout.
                if (policeOfficer != null && policeOfficer.Exists() && !policeOfficer.IsDead)
                {
                    policeOfficer.Tasks.ClearImmediately();
                    // A timeout of -1 keeps the officer standing with no time limit until another
                    // task clears it.
                    policeOfficer.Tasks.StandStill(-1);
                    officerExitedVehicle = true;
                }
            });
        }

        /// <summary>
        /// Logs the player's position and heading as the text of a BackupScene entry, with the
        /// suspect position 8 units further along X and CityScene set to true, and shows the raw
        /// values on screen. For example, a player at (100, 200, 30) with heading 90 logs new
        /// BackupScene(new Vector3(100.00f, 200.00f, 30.00f), 90.00f, new Vector3(108.00f, 200.00f,
        /// 30.00f), 90.00f, true),
        /// </summary>
        private void SaveCurrentCoords()
        {
            Vector3 pos = Game.LocalPlayer.Character.Position;
            float heading = Game.LocalPlayer.Character.Heading;

            string officerPos =
                $"new BackupScene(new Vector3({pos.X:F2}f, {pos.Y:F2}f, {pos.Z:F2}f), {heading:F2}f, ";

            string suspectPos =
                $"new Vector3({(pos.X + 8f):F2}f, {pos.Y:F2}f, {pos.Z:F2}f), {heading:F2}f, true),";

            Game.DisplayNotification(
                "~b~Coords Saved~s~\n" +
                "X: " + pos.X.ToString("F2") + "\n" +
                "Y: " + pos.Y.ToString("F2") + "\n" +
                "Z: " + pos.Z.ToString("F2") + "\n" +
                "H: " + heading.ToString("F2")
            );

            Game.LogTrivial("[CALLBACK COORD] " + officerPos + suspectPos);
        }

        /// <summary>
        /// Runs once per frame on its own fiber until calloutRunning is false, or until a check
        /// calls End and returns. Each pass first handles the debug keys, then ends the callout if
        /// any core entity is null, missing or dead, then advances the arrival, talk and pursuit
        /// stages in that order.
        /// </summary>
        private void MainLogic()
        {
            while (calloutRunning)
            {
                // Yields every pass, so the loop makes one round of checks per game tick instead
                // of blocking the game.
                GameFiber.Yield();
                
if (PluginConfig.EnableDebugEndKey)
{
    // The keyboard key, or the controller button when controller bindings are on, ends the callout
    // right away.
    if (Game.IsKeyDownRightNow(PluginConfig.DebugEndKey) ||
        (PluginConfig.EnableControllerBindings && Game.IsControlPressed(0, PluginConfig.DebugEndController)))
    {
        Game.DisplayNotification("~y~Callout ended manually.");
        End();
        return;
    }
}

                if (debugCoordsEnabled)
{
    // After a save, the whole loop pauses for 300 ms, including every check below.
    if (Game.IsKeyDown(System.Windows.Forms.Keys.N))
    {
        SaveCurrentCoords();
        GameFiber.Wait(300);
    }
}


                // The passenger and the blips are not part of these checks, because the passenger
                // may never have been spawned; losing any of the other four ends the callout.
                if (policeOfficer == null || suspectDriver == null || policeCar == null || suspectCar == null)
                {
                    End();
                    return;
                }

                if (!policeOfficer.Exists() || !suspectDriver.Exists() || !policeCar.Exists() || !suspectCar.Exists())
                {
                    End();
                    return;
                }

                // A dead officer, a dead driver or a destroyed suspect car ends the callout; the
                // patrol car's condition is not checked here.
                if (policeOfficer.IsDead || suspectDriver.IsDead || suspectCar.IsDead)
                {
                    End();
                    return;
                }

                // Every later stage measures the player's distance to the officer ped, not to the
                // scene position.
                float distToOfficer = Game.LocalPlayer.Character.DistanceTo(policeOfficer);

                // On the first pass within 28 units, the route and the suspect blip go away and
                // the officer starts leaving the car.
                if (!playerArrived && distToOfficer < 28f)
                {
                    playerArrived = true;

                    if (officerBlip != null && officerBlip.Exists()) officerBlip.DisableRoute();
                    if (suspectCarBlip != null && suspectCarBlip.Exists()) suspectCarBlip.Delete();

                    Game.DisplayNotification("~y~Officer is waiting for backup.");

StartOfficerExitSequence();
}


                // The talk prompt needs all four conditions: the player has arrived, the officer
                // is out of the car, no dialogue has started, and the player is within 8 units.
                // The help text is redrawn every frame while these hold.
                if (playerArrived && officerExitedVehicle && !sceneStarted && distToOfficer < 8.0f)
                {
                    Game.DisplayHelp("~y~" + PluginConfig.TalkKey.ToString() + "~s~ Talk to officer");

                    if (Game.IsKeyDownRightNow(PluginConfig.TalkKey) ||
                        Game.IsControlPressed(0, PluginConfig.TalkController))
                    {
                        // sceneStarted is set before the call, so the next frame does not try
                        // again while the key is still held.
                        sceneStarted = true;
                        StartTrafficStopDialogue();
                    }
                }

                // The dialogue fiber sets Fleeing; from then on the pursuit key is polled every
                // frame until StartPursuit sets pursuitStarted.
                if (currentState == TrafficStopState.Fleeing && !pursuitStarted)
                {
                    HandlePursuitPrompt();
                }

                // When the pursuit started by this callout is over, the loop blocks for 20
                // seconds, leaving the scene in place, and then ends the callout.
                if (pursuitStarted && !Functions.IsPursuitStillRunning(pursuit))
                {
                    GameFiber.Wait(20000);
                    End();
                    return;
                }

                if (!routeCleared && distToOfficer < 18f)
                {
                    routeCleared = true;
                    if (officerBlip != null && officerBlip.Exists()) officerBlip.DisableRoute();
                }
            }
        }

        /// <summary>
        /// Sends the officer toward the suspect car's driver window on a fiber. After 5 seconds he
        /// switches to a looping radio animation, or to standing still if that call throws. The
        /// window position is computed once, before the fiber starts, so a moving car is not
        /// followed.
        /// </summary>
        private void StartCompliantOfficerInteraction()
        {
            if (policeOfficer == null || !policeOfficer.Exists() || suspectCar == null || !suspectCar.Exists()) return;

            Vector3 windowPos = GetDriverWindowPosition(suspectCar);

            GameFiber.StartNew(delegate
            {
                // Speed 1.2, finishing on the car's heading; the 5-second wait then moves on
                // whether or not the officer got there.
                policeOfficer.Tasks.GoStraightToPosition(windowPos, 1.2f, suspectCar.Heading, 1f, -1);
                GameFiber.Wait(5000);

                if (policeOfficer == null || !policeOfficer.Exists() || policeOfficer.IsDead) return;

                policeOfficer.Tasks.ClearImmediately();

                try
                {
                    policeOfficer.Tasks.PlayAnimation("random@arrests", "generic_radio_chatter", 1f, AnimationFlags.Loop);
                }
                catch
                {
                    policeOfficer.Tasks.StandStill(-1);
                }
            });
        }

        /// <summary>
        /// Arms the officer, then on a fiber turns him toward the driver and sets him fighting. The
        /// FightAgainst order is given again 1800 ms later if both peds are still alive.
        /// </summary>
        private void StartHostileOfficerResponse()
        {
            if (policeOfficer == null || !policeOfficer.Exists() || suspectDriver == null || !suspectDriver.Exists()) return;

            // The weapon is given on the calling fiber, so the officer is armed before the 800 ms
            // delay starts.
            policeOfficer.Inventory.GiveNewWeapon("WEAPON_PISTOL", 120, true);

            GameFiber.StartNew(delegate
            {
                GameFiber.Wait(800);
                if (policeOfficer == null || !policeOfficer.Exists() || policeOfficer.IsDead) return;

                policeOfficer.Tasks.ClearImmediately();

                // The driver's position is read once, here. AchieveHeading gets up to 1 second,
                // and the fight order follows after 500 ms.
                float headingToTarget = GetHeadingToTarget(policeOfficer.Position, suspectDriver.Position);
                policeOfficer.Tasks.AchieveHeading(headingToTarget, 1000);

                GameFiber.Wait(500);
                policeOfficer.Tasks.FightAgainst(suspectDriver);

                GameFiber.Wait(1800);

                if (policeOfficer != null && policeOfficer.Exists() && !policeOfficer.IsDead &&
                    suspectDriver != null && suspectDriver.Exists() && !suspectDriver.IsDead)
                {
                    policeOfficer.Tasks.FightAgainst(suspectDriver);
                }
            });
        }

        /// <summary>
        /// Turns the officer toward the player before the dialogue and toward the driver in the
        /// hostile outcome.
        /// </summary>
        private float GetHeadingToTarget(Vector3 from, Vector3 to)
        {
            float dx = to.X - from.X;
            float dy = to.Y - from.Y;

            // Atan2 is given (-dx, dy), so 0 points along +Y and the angle grows toward -X, as the
            // game's headings do. A target at (-1, 0) from the origin gives 90; a target at (1, 0)
            // gives -90, which becomes 270 on the next line.
            float heading = (float)(Math.Atan2(-dx, dy) * 180d / Math.PI);

            if (heading < 0f) heading += 360f;

            return heading;
        }

        /// <summary>
        /// Returns the point 1.2 units along GetOffsetPosition's forward axis and 1.6 units against
        /// its right axis, measured from the car's position at its current heading.
        /// </summary>
        private Vector3 GetDriverWindowPosition(Vehicle vehicle)
        {
            return GetOffsetPosition(vehicle.Position, vehicle.Heading, 1.2f, -1.6f);
        }

        /// <summary>
        /// Runs the scripted talk on its own fiber and then draws the outcome. The timeline is
        /// about 3.6 s turning to face the player, a 1.2 s pause, two subtitles of 4.2 s each, the
        /// officer reset to the scene heading, and a 1 s pause. The roll then comes roughly 14
        /// seconds after the key press.
        /// </summary>
        private void StartTrafficStopDialogue()
        {
            if (dialogueInProgress) return;
            if (policeOfficer == null || !policeOfficer.Exists() || suspectDriver == null || !suspectDriver.Exists()) return;

            dialogueInProgress = true;
            currentState = TrafficStopState.Talking;

            GameFiber.StartNew(delegate
            {
                policeOfficer.Tasks.ClearImmediately();

float headingTowardPlayer =
    GetHeadingToTarget(policeOfficer.Position, Game.LocalPlayer.Character.Position);

// AchieveHeading gets 3.5 s and the fiber waits 3.6 s. The heading is then set directly, so the
// officer ends up facing the player even if the task fell short.
policeOfficer.Tasks.AchieveHeading(headingTowardPlayer, 3500);

GameFiber.Wait(3600);

policeOfficer.Heading = headingTowardPlayer;


GameFiber.Wait(1200);

                if (policeOfficer == null || !policeOfficer.Exists()) return;

                string officerLine = officerLines[rng.Next(officerLines.Length)];
                string suspectLine = suspectLines[rng.Next(suspectLines.Length)];

                GameFiber.Yield();
                Game.DisplaySubtitle("~b~Officer:~s~ " + officerLine, 4000);
                GameFiber.Wait(4200);

                Game.DisplaySubtitle("~o~Driver:~s~ " + suspectLine, 4000);
                GameFiber.Wait(4200);

                if (policeOfficer != null && policeOfficer.Exists() && !policeOfficer.IsDead)
                {
                    // Return officer to the stop heading after talking
                    policeOfficer.Tasks.ClearImmediately();
                    // This heading comes from the scene table, not from the patrol car's spawn
                    // heading.
                    policeOfficer.Heading = currentScene.OfficerHeading;
                    policeOfficer.Tasks.StandStill(-1);
                }

                GameFiber.Wait(1000);

// rng.Next(0, 4) returns 0 to 3 with equal odds: 0 complies, 1 flees at 65, 2 turns hostile and 3
// flees at 75, so the driver flees in half of the rolls.
int outcome = rng.Next(0, 4);
                
                if (outcome == 0)
                {
                    currentState = TrafficStopState.Compliant;
                    Game.DisplayNotification("~g~Driver is complying.");

                    if (suspectPassenger != null && suspectPassenger.Exists())
                        suspectPassenger.Tasks.ClearImmediately();

                    suspectDriver.Tasks.ClearImmediately();
                    suspectDriver.Tasks.PutHandsUp(-1, Game.LocalPlayer.Character);

                    StartCompliantOfficerInteraction();

                    // End runs 7 seconds after the driver complies, which also stops MainLogic by
                    // clearing calloutRunning.
                    GameFiber.StartNew(delegate
                    {
                        GameFiber.Wait(7000);
                        End();
                    });
                }
                else if (outcome == 1)
                {
                    // MainLogic sees Fleeing on its next pass and starts polling the pursuit key;
                    // no pursuit exists until the player presses it.
                    currentState = TrafficStopState.Fleeing;
                    Game.DisplayNotification("~r~Driver is fleeing! Hold ~y~" + PluginConfig.PursuitKey.ToString() + "~s~ or ~y~" + PluginConfig.PursuitController.ToString() + "~s~ to start pursuit.");
                    suspectDriver.Tasks.CruiseWithVehicle(suspectCar, 65f, FleeDrivingFlags);
                }
                else if (outcome == 2)
                {
                    // In the hostile outcome, the driver is armed and leaves the car, the officer
                    // responds, and after 1.5 s the driver fights the player.
                    currentState = TrafficStopState.Hostile;
                    Game.DisplayNotification("~r~Driver is resisting!");

                    suspectDriver.Inventory.GiveNewWeapon("WEAPON_PISTOL", 60, true);
                    suspectDriver.Tasks.LeaveVehicle(LeaveVehicleFlags.LeaveDoorOpen);
                    StartHostileOfficerResponse();

                    GameFiber.StartNew(delegate
                    {
                        GameFiber.Wait(1500);
                        if (suspectDriver != null && suspectDriver.Exists() && !suspectDriver.IsDead)
                            suspectDriver.Tasks.FightAgainst(Game.LocalPlayer.Character);
                    });

                    // When a passenger is present, a further 50% roll arms him and, 1.6 s later,
                    // has him fight the player too.
                    if (suspectPassenger != null && suspectPassenger.Exists() && rng.Next(0, 100) < 50)
                    {
                        suspectPassenger.Inventory.GiveNewWeapon("WEAPON_PISTOL", 60, true);
                        suspectPassenger.Tasks.LeaveVehicle(LeaveVehicleFlags.LeaveDoorOpen);

                        GameFiber.StartNew(delegate
                        {
                            GameFiber.Wait(1600);
                            if (suspectPassenger != null && suspectPassenger.Exists() && !suspectPassenger.IsDead)
                                suspectPassenger.Tasks.FightAgainst(Game.LocalPlayer.Character);
                        });
                    }

                    // At 3.5 s the officer is ordered to fight the driver again if both are alive.
                    // At 2.5 s after that, if the driver still lives and no pursuit is running, a
                    // pursuit starts, about 6 s after the hostile roll.
                    GameFiber.StartNew(delegate
                    {
                        GameFiber.Wait(3500);

                        if (currentState == TrafficStopState.Hostile &&
                            suspectDriver != null && suspectDriver.Exists() && !suspectDriver.IsDead &&
                            policeOfficer != null && policeOfficer.Exists() && !policeOfficer.IsDead)
                        {
                            policeOfficer.Tasks.FightAgainst(suspectDriver);

                            GameFiber.Wait(2500);

                            if (currentState == TrafficStopState.Hostile &&
                                suspectDriver != null && suspectDriver.Exists() && !suspectDriver.IsDead && !pursuitStarted)
                            {
                                Game.DisplayNotification("~y~Shots fired! Shots fired!");
                                StartPursuit();
                            }
                        }
                    });
                }
                else
                {
                    // Outcome 3 matches outcome 1 apart from its message and a cruise speed of 75
                    // instead of 65.
                    currentState = TrafficStopState.Fleeing;
                    Game.DisplayNotification("~r~Driver is speeding off! Hold ~y~" + PluginConfig.PursuitKey.ToString() + "~s~ or ~y~" + PluginConfig.PursuitController.ToString() + "~s~ to start pursuit.");
                    suspectDriver.Tasks.CruiseWithVehicle(suspectCar, 75f, FleeDrivingFlags);
                }
            });
        }

        /// <summary>
        /// MainLogic calls this every frame while the state is Fleeing and no pursuit exists. The
        /// help text is shown only on the first call, but the key and the button are polled on
        /// every call.
        /// </summary>
        private void HandlePursuitPrompt()
        {
            if (!pursuitPromptShown)
            {
                Game.DisplayHelp("Hold ~y~B~s~ to start pursuit.");
                pursuitPromptShown = true;
            }

            // IsKeyDownRightNow is true on any frame the key is held, so StartPursuit runs on the
            // first such frame; its own guard stops any repeats.
            if (Game.IsKeyDownRightNow(PluginConfig.PursuitKey) || Game.IsControlPressed(0, PluginConfig.PursuitController))
            {
                StartPursuit();
            }
        }

        /// <summary>
        /// For about 6 seconds (30 passes of 200 ms), this keeps clearing the driver's and the
        /// passenger's tasks and giving each a 500 ms stand-still. Each pass checks the ped again,
        /// so a suspect who dies or is removed is skipped.
        /// </summary>
        private void LockSuspectsForArrest()
        {
            GameFiber.StartNew(delegate
            {
                for (int i = 0; i < 30; i++)
                {
                    if (suspectDriver != null && suspectDriver.Exists() && !suspectDriver.IsDead)
                    {
                        suspectDriver.BlockPermanentEvents = true;
                        suspectDriver.Tasks.ClearImmediately();
                        suspectDriver.Tasks.StandStill(500);
                    }

                    if (suspectPassenger != null && suspectPassenger.Exists() && !suspectPassenger.IsDead)
                    {
                        suspectPassenger.BlockPermanentEvents = true;
                        suspectPassenger.Tasks.ClearImmediately();
                        suspectPassenger.Tasks.StandStill(500);
                    }

                    GameFiber.Wait(200);
                }
            });
        }

        /// <summary>
        /// Creates the pursuit with the driver and, if present, the passenger, hands it to the
        /// player, clears the help prompt and holds the suspects through LockSuspectsForArrest.
        /// Because of the pursuitStarted guard, a second call does nothing, so both the pursuit key
        /// and the hostile timer can call this.
        /// </summary>
        private void StartPursuit()
        {
            if (pursuitStarted || suspectDriver == null || !suspectDriver.Exists()) return;

            pursuit = Functions.CreatePursuit();
            Functions.AddPedToPursuit(pursuit, suspectDriver);

            if (suspectPassenger != null && suspectPassenger.Exists())
                Functions.AddPedToPursuit(pursuit, suspectPassenger);

            Functions.SetPursuitIsActiveForPlayer(pursuit, true);

            pursuitStarted = true;
            Game.DisplayNotification("~r~Pursuit initiated.");
            Game.DisplayHelp("");
            LockSuspectsForArrest();
        }

        /// <summary>
        /// calloutRunning is cleared first so MainLogic's loop stops on its next check, including
        /// when End is called from another fiber.
        /// </summary>
        public override void End()
        {
            calloutRunning = false;

            base.End();

            Game.DisplayHelp("");

            // Each blip and entity is checked for null and existence before use, because End can
            // run at any stage, including before a passenger or a pursuit exists.
            if (officerBlip != null && officerBlip.Exists())
            {
                officerBlip.DisableRoute();
                officerBlip.Delete();
            }

            if (suspectCarBlip != null && suspectCarBlip.Exists())
            {
                suspectCarBlip.Delete();
            }

            // Dismiss leaves the peds and vehicles to the game to clean up, rather than deleting
            // them here.
            if (policeOfficer != null && policeOfficer.Exists()) policeOfficer.Dismiss();
            if (suspectPassenger != null && suspectPassenger.Exists()) suspectPassenger.Dismiss();
            if (suspectDriver != null && suspectDriver.Exists()) suspectDriver.Dismiss();
            if (policeCar != null && policeCar.Exists()) policeCar.Dismiss();
            if (suspectCar != null && suspectCar.Exists()) suspectCar.Dismiss();

            // Only a pursuit that is still running is force-ended, and pursuitStarted keeps an
            // unassigned handle from being passed in.
            if (pursuitStarted && Functions.IsPursuitStillRunning(pursuit))
                Functions.ForceEndPursuit(pursuit);

            Game.DisplayNotification("~b~Traffic Stop Backup~s~ concluded.");
        }
    }
}
