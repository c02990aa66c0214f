/*
 * Runs a fuel-theft scene at one of several gas stations. A station at least 140 units from the
 * player is picked before the callout is offered. On acceptance a shopkeeper is spawned there, and
 * a car with its driver and engine running is placed on a street 35 or more units away. A
 * per-frame fiber ends the callout if any entity is lost or dead, guides the player to the
 * shopkeeper and waits for the talk key. The conversation then starts a second fiber. It rolls
 * whether the driver complies or flees. A flight leaves it to the main loop to start an LSPDFR
 * pursuit on a key press. End stops both fibers through calloutRunning and removes or dismisses
 * everything spawned.
 */
using System;
using System.Drawing;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;
using Rage.Native;

namespace WestCoastCallouts.Callouts
{
    [CalloutInfo("Petrol Theft", CalloutProbability.Medium)]
    public class PetrolTheftCallout : Callout
    {
        private enum PetrolState
        {
            Waiting,
            Talking,
            Fleeing,
            Compliant
        }

        /// <summary>
        /// One generator serves the scene pick, car model, heading, spawn offset, dialogue lines
        /// and the outcome roll. It is also used from the conversation's background fiber.
        /// </summary>
        private readonly Random rng = new Random();

        // Safe street-side scenes near gas stations
        private readonly StationScene[] stations = new StationScene[]
        {
            new StationScene(
                new Vector3(-711.95f, -921.03f, 19.00f), 90f,
                new Vector3(-718.40f, -918.40f, 19.00f), 270f
            ),

            new StationScene(
                new Vector3(-528.05f, -1218.16f, 18.00f), 180f,
                new Vector3(-519.80f, -1212.90f, 18.00f), 0f
            ),

            // La Mesa / Autopia area
            new StationScene(
                new Vector3(818.01f, -1037.25f, 26.10f), 340f,
                new Vector3(810.40f, -1032.40f, 26.10f), 160f
            ),

            new StationScene(
                new Vector3(-2079.70f, -319.75f, 13.70f), 45f,
                new Vector3(-2072.70f, -314.00f, 13.70f), 225f
            ),

            new StationScene(
                new Vector3(53.59f, 2784.88f, 57.60f), 180f,
                new Vector3(61.20f, 2779.30f, 57.60f), 0f
            ),

            // Paleto Bay
            new StationScene(
                new Vector3(-90.44f, 6416.36f, 31.05f), 25f,
                new Vector3(-82.80f, 6420.70f, 31.05f), 205f
            ),

            new StationScene(
                new Vector3(2565.66f, 384.00f, 108.46f), 140f,
                new Vector3(2559.30f, 390.40f, 108.46f), 320f
            ),

            new StationScene(
                new Vector3(1704.02f, 4920.31f, 42.06f), 30f,
                new Vector3(1711.80f, 4925.10f, 42.06f), 210f
            )
        };

        /// <summary>
        /// Holds one station's shopkeeper spot and heading plus a car spot and heading.
        /// OnCalloutAccepted places the shopkeeper from it and scatters the suspect car around the
        /// shopkeeper position.
        /// </summary>
        private struct StationScene
        {
            public Vector3 ShopkeeperPos;
            public float ShopkeeperHeading;
            public Vector3 CarPos;
            public float CarHeading;

            public StationScene(Vector3 shopkeeperPos, float shopkeeperHeading, Vector3 carPos, float carHeading)
            {
                ShopkeeperPos = shopkeeperPos;
                ShopkeeperHeading = shopkeeperHeading;
                CarPos = carPos;
                CarHeading = carHeading;
            }
        }

        private readonly string[] carModels = new string[]
        {
            "ASEA", "BLISTA", "ASTEROPE", "FUGITIVE", "PRAIRIE",
            "BUFFALO", "RUMPO", "BISON"
        };

        private readonly string[] shopkeeperLines = new string[]
        {
            "They filled up and drove off without paying.",
            "I saw them leave in a hurry.",
            "That car was here for a few minutes, then they sped away.",
            "I think they stole fuel and ran."
        };

        private readonly string[] driverLines = new string[]
        {
            "What do you want now?",
            "I am not paying for anything.",
            "Back off.",
            "This is none of your business."
        };

        /// <summary>
        /// Copied from the chosen scene's shopkeeper position. It serves as callout position, area
        /// blip centre and minimum-distance point.
        /// </summary>
        private Vector3 scenePosition;
        private StationScene currentScene;

        private PetrolState currentState = PetrolState.Waiting;

        private Vehicle suspectCar;
        private Ped driver;
        private Ped shopkeeper;
        private Blip shopkeeperBlip;
        private Blip suspectCarBlip;

        /// <summary>
        /// calloutRunning keeps both fibers going and is cleared first in End. escapeStarted is set
        /// by the conversation fiber and read by the main loop to offer the pursuit key.
        /// </summary>
        private bool calloutRunning = false;
        private bool playerArrived = false;
        private bool talkedToShopkeeper = false;
        private bool escapeStarted = false;
        private bool pursuitStarted = false;

        private LHandle pursuit;

        /// <summary>
        /// Returning false rejects the callout before it is offered. Up to 20 random scenes are
        /// drawn until one is at least 140 units from the player. If the last draw is still closer,
        /// the callout is declined instead of being spawned beside the player.
        /// </summary>
        public override bool OnBeforeCalloutDisplayed()
        {
            if (!PluginConfig.PetrolTheftEnabled)
                return false;

            if (!PluginConfig.RollChance(PluginConfig.PetrolTheftChance))
                return false;

            Vector3 playerPos = Game.LocalPlayer.Character.Position;
            int attempts = 0;

            do
            {
                currentScene = stations[rng.Next(stations.Length)];
                scenePosition = currentScene.ShopkeeperPos;
                attempts++;
            }
            while (scenePosition.DistanceTo(playerPos) < 140f && attempts < 20);

            // Re-tests the last draw, because the loop can also stop on its 20-attempt limit with
            // a scene that is still too close.
            if (scenePosition.DistanceTo(playerPos) < 140f)
                return false;

            ShowCalloutAreaBlipBeforeAccepting(scenePosition, 25f);
            AddMinimumDistanceCheck(20f, scenePosition);

            CalloutMessage = "Petrol Theft";
            CalloutPosition = scenePosition;

            Functions.PlayScannerAudioUsingPosition(
                "CITIZENS_REPORT CRIME_484 IN_OR_ON_POSITION",
                scenePosition
            );

            return base.OnBeforeCalloutDisplayed();
        }
        /// <summary>
        /// Tries 20 random points on a ring 45 to 80 units from center, snaps each to a street and
        /// keeps the first that is still at least 35 units away, since snapping can pull a point
        /// back toward the station. Example: angle 0 and distance 60 give center plus 60 on X
        /// before snapping.
        /// </summary>
        private Vector3 GetSuspectCarSpawnPosition(Vector3 center)
        {
            for (int i = 0; i < 20; i++)
            {
                float angle = (float)(rng.NextDouble() * Math.PI * 2.0);

                float distance = 45f + (float)rng.NextDouble() * 35f;

                Vector3 candidate = new Vector3(
                    center.X + (float)Math.Cos(angle) * distance,
                    center.Y + (float)Math.Sin(angle) * distance,
                    center.Z
                );

                candidate = World.GetNextPositionOnStreet(candidate);

                // dodatkowe zabezpieczenie: nie na samym miejscu gracza/scenki
                if (candidate.DistanceTo(center) >= 35f)
                    return candidate;
            }

            // fallback
            return World.GetNextPositionOnStreet(center + new Vector3(60f, 0f, 0f));
        }
        /// <summary>
        /// Spawns the persistent shopkeeper with a green routed blip, then the persistent suspect
        /// car with its engine on and the driver warped in. Only then does MainLogic start, and its
        /// first pass ends the callout if any of the three is missing.
        /// </summary>
        public override bool OnCalloutAccepted()
        {
            Game.DisplayNotification("~b~Dispatch:~s~ Possible fuel theft reported at a gas station.");

            shopkeeper = new Ped("mp_m_shopkeep_01", currentScene.ShopkeeperPos, currentScene.ShopkeeperHeading);
            shopkeeper.IsPersistent = true;
            shopkeeper.BlockPermanentEvents = true;

            shopkeeperBlip = shopkeeper.AttachBlip();
            shopkeeperBlip.Color = Color.Green;
            shopkeeperBlip.Name = "Shopkeeper";
            shopkeeperBlip.EnableRoute(Color.Green);

            string carModel = carModels[rng.Next(carModels.Length)];
            Vector3 carSpawn = GetSuspectCarSpawnPosition(currentScene.ShopkeeperPos);
            // Whole degrees from 0 to 359.
            float carHeading = rng.Next(0, 360);

            suspectCar = new Vehicle(carModel, carSpawn, carHeading);
            suspectCar.IsPersistent = true;
            suspectCar.CanBeDamaged = true;
            suspectCar.IsDeformationEnabled = true;
            suspectCar.IsEngineOn = true;

            // Created at the origin and warped straight into seat -1, the driver's seat, so the
            // spawn point given here is never where the ped stays.
            driver = new Ped("a_m_m_business_01", Vector3.Zero, 0f);
            driver.IsPersistent = true;
            driver.BlockPermanentEvents = true;
            driver.WarpIntoVehicle(suspectCar, -1);

            calloutRunning = true;
            GameFiber.StartNew(MainLogic);

            return base.OnCalloutAccepted();
        }

        /// <summary>
        /// Runs on its own fiber once per frame until calloutRunning is false or a check ends the
        /// callout. The manual end key and the null, existence and death checks come before any
        /// interaction, so later steps never touch a missing entity. Coming within 18 units drops
        /// the route, and coming within 6 units offers the talk key.
        /// </summary>
        private void MainLogic()
        {
            while (calloutRunning)
            {
                GameFiber.Yield();

                MakeShopkeeperFacePlayer();

                if (PluginConfig.EnableDebugEndKey)
                {
                    if (Game.IsKeyDownRightNow(PluginConfig.DebugEndKey) ||
                        (PluginConfig.EnableControllerBindings && Game.IsControlPressed(0, PluginConfig.DebugEndController)))
                    {
                        Game.DisplayNotification("~y~Callout ended manually.");
                        End();
                        return;
                    }
                }

                if (shopkeeper == null || driver == null || suspectCar == null)
                {
                    End();
                    return;
                }

                if (!shopkeeper.Exists() || !driver.Exists() || !suspectCar.Exists())
                {
                    End();
                    return;
                }

                if (shopkeeper.IsDead || driver.IsDead || suspectCar.IsDead)
                {
                    End();
                    return;
                }

                float distToShopkeeper = Game.LocalPlayer.Character.DistanceTo(shopkeeper);

                if (!playerArrived && distToShopkeeper < 18f)
                {
                    playerArrived = true;

                    if (shopkeeperBlip != null && shopkeeperBlip.Exists())
                        shopkeeperBlip.DisableRoute();

                    Game.DisplayNotification("~y~Shopkeeper spotted you.");
                    Game.DisplayHelp($"~y~{PluginConfig.TalkKey}~s~ / {PluginConfig.TalkController} Talk to shopkeeper");
                }

                // talkedToShopkeeper is set before the conversation starts, so it runs once. The
                // conversation runs on this fiber, so its waits of about 6.5 seconds pause every
                // check in this loop, shopkeeper facing included.
                if (playerArrived && !talkedToShopkeeper && distToShopkeeper < 6f)
                {
                    Game.DisplayHelp($"~y~{PluginConfig.TalkKey}~s~ / {PluginConfig.TalkController} Talk to shopkeeper");

                    if (Game.IsKeyDownRightNow(PluginConfig.TalkKey) ||
                        (PluginConfig.EnableControllerBindings && Game.IsControlPressed(0, PluginConfig.TalkController)))
                    {
                        talkedToShopkeeper = true;
                        StartShopkeeperConversation();
                    }
                }

                // escapeStarted is set only by the fleeing branch of the conversation fiber, so
                // this prompt appears only after the compliance roll fails.
                if (escapeStarted && !pursuitStarted)
                {
                    Game.DisplayHelp($"Hold ~y~{PluginConfig.PursuitKey}~s~ / {PluginConfig.PursuitController} to start pursuit.");

                    if (Game.IsKeyDownRightNow(PluginConfig.PursuitKey) ||
                        (PluginConfig.EnableControllerBindings && Game.IsControlPressed(0, PluginConfig.PursuitController)))
                    {
                        StartPursuit();
                    }
                }

                // Once the player has started a pursuit, the callout ends as soon as LSPDFR
                // reports it finished, whatever the outcome.
                if (pursuitStarted && !Functions.IsPursuitStillRunning(pursuit))
                {
                    End();
                    return;
                }
            }
        }

        /// <summary>
        /// Turns the shopkeeper toward the player on each frame while the player is within 12
        /// units, and skips this if either ped is gone.
        /// </summary>
        private void MakeShopkeeperFacePlayer()
        {
            if (shopkeeper == null || !shopkeeper.Exists() || shopkeeper.IsDead)
                return;

            Ped player = Game.LocalPlayer.Character;
            if (player == null || !player.Exists())
                return;

            float dist = player.DistanceTo(shopkeeper);

            // Only face player when fairly close
            if (dist <= 12f)
            {
                Vector3 dir = player.Position - shopkeeper.Position;

                // Heading in GTA V convention
                float targetHeading = (float)(Math.Atan2(dir.Y, dir.X) * 180.0 / Math.PI);
                targetHeading -= 90f;

                NativeFunction.Natives.SET_ENTITY_HEADING(shopkeeper, targetHeading);

                // Also task them to look at the player
                NativeFunction.Natives.TASK_LOOK_AT_ENTITY(
                    shopkeeper,
                    player,
                    -1,
                    2048,
                    3
                );
            }
        }

        /// <summary>
        /// Plays a two-line exchange, then marks the suspect car with a red routed blip, creating
        /// the blip if it is absent. The outcome is decided on a separate fiber after 2 seconds, so
        /// the main loop resumes at once.
        /// </summary>
        private void StartShopkeeperConversation()
        {
            currentState = PetrolState.Talking;

            Game.DisplaySubtitle("~b~Officer:~s~ What happened here?", 3500);
            GameFiber.Wait(3000);

            Game.DisplaySubtitle($"~o~Shopkeeper:~s~ {shopkeeperLines[rng.Next(shopkeeperLines.Length)]}", 4500);
            GameFiber.Wait(3500);

            Game.DisplayNotification("~y~Shopkeeper points out the suspect vehicle.");

            if (suspectCarBlip == null && suspectCar != null && suspectCar.Exists())
            {
                suspectCarBlip = suspectCar.AttachBlip();
                suspectCarBlip.Color = Color.Red;
                suspectCarBlip.Name = "Suspicious Vehicle";
                suspectCarBlip.EnableRoute(Color.Red);
            }
            else if (suspectCarBlip != null && suspectCarBlip.Exists())
            {
                suspectCarBlip.EnableRoute(Color.Red);
            }

            GameFiber.StartNew(delegate
            {
                GameFiber.Wait(2000);

                // The callout may have ended or the driver or car gone during the wait, so the
                // outcome is skipped.
                if (!calloutRunning || driver == null || suspectCar == null || !driver.Exists() || !suspectCar.Exists())
                    return;

                // Values run from 0 to 99. 0 to 24, 25 in 100, make the driver comply, e.g. 24. 25
                // to 99 make him flee, e.g. 25.
                int roll = rng.Next(0, 100);

                if (roll < 25)
                {
                    currentState = PetrolState.Compliant;

                    Game.DisplayNotification("~g~Driver is complying.");

                    if (driver.IsInVehicle(suspectCar, false))
                        driver.Tasks.LeaveVehicle(LeaveVehicleFlags.LeaveDoorOpen);

                    // Gives the driver time to step out before the hands-up task, which is only
                    // issued if the callout is still running.
                    GameFiber.Wait(1500);

                    if (calloutRunning && driver.Exists())
                    {
                        driver.Tasks.PutHandsUp(-1, Game.LocalPlayer.Character);
                    }

                    GameFiber.Wait(5000);
                    // Ends from this fiber unless the callout has already ended; End clears
                    // calloutRunning so the main loop stops on its next pass.
                    if (calloutRunning)
                        End();
                }
                else
                {
                    currentState = PetrolState.Fleeing;
                    // Hands control back to the main loop, which shows the pursuit prompt every
                    // frame until the key is pressed.
                    escapeStarted = true;

                    Game.DisplayNotification("~r~Driver is fleeing. Hold ~y~ " + PluginConfig.PursuitKey.ToString() + " / " + PluginConfig.PursuitController.ToString() + " ~s~ to start pursuit.");

                    if (suspectCarBlip != null && suspectCarBlip.Exists())
                        suspectCarBlip.EnableRoute(Color.Red);

                    // Flight is an ordinary traffic-following cruise at speed 70. No LSPDFR
                    // pursuit exists until StartPursuit runs.
                    driver.Tasks.CruiseWithVehicle(suspectCar, 70f,
                        VehicleDrivingFlags.FollowTraffic |
                        VehicleDrivingFlags.YieldToCrossingPedestrians |
                        VehicleDrivingFlags.DriveAroundVehicles |
                        VehicleDrivingFlags.DriveAroundPeds |
                        VehicleDrivingFlags.DriveAroundObjects |
                        VehicleDrivingFlags.RespectIntersections
                    );
                }
            });
        }

        /// <summary>
        /// Creates an LSPDFR pursuit with the driver and makes it active for the player. Setting
        /// pursuitStarted stops the prompt and makes the main loop watch the pursuit instead. Does
        /// nothing if a pursuit already started or the driver is gone.
        /// </summary>
        private void StartPursuit()
        {
            if (pursuitStarted || driver == null || !driver.Exists())
                return;

            pursuit = Functions.CreatePursuit();
            Functions.AddPedToPursuit(pursuit, driver);
            Functions.SetPursuitIsActiveForPlayer(pursuit, true);

            pursuitStarted = true;

            Game.DisplayNotification("~r~Pursuit initiated.");
            // Empty help text clears the pursuit prompt.
            Game.DisplayHelp("");
        }

        /// <summary>
        /// Clears calloutRunning before anything else so the main loop and the compliance fiber
        /// stop. Then it deletes both blips, dismisses the three entities and force-ends a pursuit
        /// that is still running.
        /// </summary>
        public override void End()
        {
            calloutRunning = false;
            base.End();

            Game.DisplayHelp("");

            if (shopkeeperBlip != null && shopkeeperBlip.Exists())
            {
                shopkeeperBlip.DisableRoute();
                shopkeeperBlip.Delete();
            }

            if (suspectCarBlip != null && suspectCarBlip.Exists())
            {
                suspectCarBlip.Delete();
            }

            if (shopkeeper != null && shopkeeper.Exists())
                shopkeeper.Dismiss();

            if (driver != null && driver.Exists())
                driver.Dismiss();

            if (suspectCar != null && suspectCar.Exists())
                suspectCar.Dismiss();

            if (pursuitStarted && Functions.IsPursuitStillRunning(pursuit))
                Functions.ForceEndPursuit(pursuit);

            Game.DisplayNotification("~b~Petrol Theft~s~ concluded.");
        }
    }
}
