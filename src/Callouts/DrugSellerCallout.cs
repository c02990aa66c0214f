/*
 * Runs an LSPD First Response callout: a seller waits at one of eight fixed spots, a buyer car
 * drives in and the seller gets in. The player may then try to stop the car, which either halts or
 * flees into a pursuit. OnBeforeCalloutDisplayed picks the scene and OnCalloutAccepted starts the
 * MainLogic fiber. MainLogic polls distances, keys and entity state on every pass and calls the
 * spawn, arrival, conversation, stop and pursuit helpers. Several short-lived GameFibers share the
 * boolean flags and entity fields with MainLogic, and each checks calloutRunning before acting.
 * End tears everything down once, which also stops the loop.
 */
using System;
using Rage;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using System.Drawing;

namespace WestCoastCallouts.Callouts
{
    /// <summary>
    /// Registers the callout with LSPD First Response under the name DrugSeller with medium
    /// probability; OnBeforeCalloutDisplayed can still reject each offer.
    /// </summary>
    [CalloutInfo("DrugSeller", CalloutProbability.Medium)]
    public class DrugSellerCallout : Callout
    {
        /// <summary>
        /// Set to the chosen scene's seller position and used for the area blip, the scene blip,
        /// the scanner audio and the 80-unit arrival check.
        /// </summary>
        private Vector3 scenePosition;
        /// <summary>
        /// The scene picked at display time; the seller spawn, the buyer spawn ring and the buyer's
        /// drive target all read from it.
        /// </summary>
        private DrugScene currentScene;

        /// <summary>
        /// Set to null after the seller is dismissed in End; MainLogic treats a null seller after
        /// sellerSpawned as a reason to end.
        /// </summary>
        private Ped seller;
        /// <summary>
        /// The buyer car and its driver are replaced together by ForceRespawnClientVehicle and
        /// released together by CleanupClientVehicleOnly.
        /// </summary>
        private Vehicle buyerVehicle;
        private Ped buyerDriver;

        /// <summary>
        /// sceneBlip routes the player in and is deleted once the seller spawns; sellerBlip and
        /// vehicleBlip are attached to their entities.
        /// </summary>
        private Blip sceneBlip;
        private Blip sellerBlip;
        private Blip vehicleBlip;

        /// <summary>
        /// Loop flag for MainLogic and the guard each delayed fiber checks before acting; only End
        /// clears it.
        /// </summary>
        private bool calloutRunning;
        private bool playerArrived;
        /// <summary>
        /// Set by either the talk key or the order-away key, so only one of the two choices is ever
        /// offered.
        /// </summary>
        private bool talkDone;
        private bool sellerSpawned;
        /// <summary>
        /// Set only when the seller is confirmed inside the buyer car before the entry timeout; it
        /// unlocks the traffic-stop key and stops the stuck and arrival checks.
        /// </summary>
        private bool sellerInCar;
        /// <summary>
        /// True from a car spawn until HandleVehicleArrival runs; gates the stuck check and the
        /// arrival check, and makes the delayed fallback spawns skip.
        /// </summary>
        private bool carApproaching;
        private bool carStopped;
        /// <summary>
        /// Limits the traffic-stop roll to one per car; ForceRespawnClientVehicle resets it for a
        /// replacement car.
        /// </summary>
        private bool stopAttempted;
        private bool pursuitStarted;
        /// <summary>
        /// Set by SetFailure; MainLogic ends the callout on its next pass when it sees this flag.
        /// </summary>
        private bool failed;
        /// <summary>
        /// Lets End run its teardown only once, even when several fibers call it.
        /// </summary>
        private bool cleanupScheduled;

        // Car stuck detection (speed-based, not distance-based)
        private const int CarStuckTimeoutMs = 45000;

        // Seller entering vehicle coordination
        private bool sellerEnteringVehicle;
        private int approachAttempt;
        /// <summary>
        /// Handle from Functions.CreatePursuit, used only while pursuitStarted is set and in End.
        /// </summary>
        private LHandle pursuit;

        /// <summary>
        /// Once set, MainLogic skips all scene checks except the debug end key, which the help text
        /// asks the player to press. Only End or the cleanup branch runs until the loop stops.
        /// </summary>
        private bool awaitingPostPursuitCleanup;
        /// <summary>
        /// Ensures the post-pursuit task reset runs only once.
        /// </summary>
        private bool postPursuitTasksCleared;
        /// <summary>
        /// Holds -1 until the pursuit ends, then the Environment.TickCount value from which the
        /// 7000 ms delay is measured.
        /// </summary>
        private int postPursuitStartTick = -1;
        private const int PostPursuitTaskClearDelayMs = 7000;
        /// <summary>
        /// Also used by HandleVehicleArrival as its 1500 ms pause before the seller walks to the
        /// car.
        /// </summary>
        private const int PostPursuitEndHelpDelayMs = 1500;

        /// <summary>
        /// Either argument may be null or blank, in which case only the other is shown; subtitles
        /// stay up for 3200 ms.
        /// </summary>
        private void SceneFeedback(string notification, string subtitle)
        {
            if (!string.IsNullOrWhiteSpace(notification)) Game.DisplayNotification(notification);
            if (!string.IsNullOrWhiteSpace(subtitle)) Game.DisplaySubtitle(subtitle, 3200);
        }

        /// <summary>
        /// Short tag for why the scene stopped, set by SetFailure and set to "manual" by the end
        /// key.
        /// </summary>
        private string failReason = string.Empty;

        /// <summary>
        /// Only records the failure and notifies the player; ending is left to MainLogic, which
        /// checks failed on each pass, or to a fiber the caller starts.
        /// </summary>
        private void SetFailure(string reason, string notification)
        {
            failed = true;
            failReason = reason;
            SceneFeedback(notification, null);
        }

        /// <summary>
        /// Builds text such as "~b~Officer:~s~ Step away from the vehicle.", where ~s~ resets the
        /// text color after the colored speaker tag.
        /// </summary>
        private void Say(string speakerTag, string line, int duration = 3000)
        {
            Game.DisplaySubtitle(speakerTag + ":~s~ " + line, duration);
        }

        /// <summary>
        /// Prefixes each entry so this callout's lines can be picked out of the shared game log.
        /// </summary>
        private void Log(string message)
        {
            Game.LogTrivial("[DrugSeller1] " + message);
        }

        // Tick when the buyer vehicle started standing still
        private int carStuckStartTick = -1;

        /// <summary>
        /// One generator shared by the scene, model, dialogue, speed and outcome rolls on all
        /// fibers.
        /// </summary>
        private readonly Random rng = new Random();

        /// <summary>
        /// Layout of one deal spot: where and which way the seller stands, plus a vehicle position
        /// and heading; the heading is used when the buyer car spawns.
        /// </summary>
        private struct DrugScene
        {
            public Vector3 SellerPos;
            public float SellerHeading;
            public Vector3 VehiclePos;
            public float VehicleHeading;

            public DrugScene(Vector3 sellerPos, float sellerHeading, Vector3 vehiclePos, float vehicleHeading)
            {
                SellerPos = sellerPos;
                SellerHeading = sellerHeading;
                VehiclePos = vehiclePos;
                VehicleHeading = vehicleHeading;
            }
        }

        /// <summary>
        /// Eight candidate spots; one is drawn uniformly and redrawn while it lies within 140 units
        /// of the player.
        /// </summary>
        private readonly DrugScene[] scenes = new DrugScene[]
        {
            new DrugScene(new Vector3(373.45f, 325.12f, 103.57f), 180f, new Vector3(365.2f, 326.8f, 103.57f), 0f),
            new DrugScene(new Vector3(-1193.2f, -891.75f, 14.0f), 95f, new Vector3(-1184.1f, -892.2f, 14.0f), 275f),
            new DrugScene(new Vector3(1181.35f, -330.44f, 69.18f), 270f, new Vector3(1173.10f, -329.90f, 69.18f), 90f),
            new DrugScene(new Vector3(-428.12f, 6020.55f, 31.49f), 220f, new Vector3(-420.30f, 6016.40f, 31.49f), 40f),
            new DrugScene(new Vector3(1727.44f, 6419.92f, 35.04f), 140f, new Vector3(1735.80f, 6421.90f, 35.04f), 320f),
            new DrugScene(new Vector3(2671.85f, 3263.41f, 55.24f), 15f, new Vector3(2663.90f, 3261.60f, 55.24f), 195f),
            new DrugScene(new Vector3(-69.50f, -1822.35f, 27.80f), 50f, new Vector3(-61.20f, -1818.70f, 27.80f), 230f),
            new DrugScene(new Vector3(824.10f, -1041.60f, 26.28f), 180f, new Vector3(816.20f, -1040.30f, 26.28f), 0f),
        };

        /// <summary>
        /// Model pools; each spawn draws one uniformly with rng.Next(length).
        /// </summary>
        private readonly string[] sellerModels = new string[]
        {
            "a_m_y_hipster_01",
            "a_m_y_hipster_02",
            "a_m_m_skidrow_01",
            "a_m_m_soucent_01",
            "a_f_y_hipster_02",
            "a_f_y_business_02"
        };

        private readonly string[] buyerModels = new string[]
        {
            "a_m_m_business_01",
            "a_m_y_business_02",
            "a_m_y_genstreet_01",
            "a_m_y_roadcyc_01"
        };

        private readonly string[] clientVehicles = new string[]
        {
            "ASEA",
            "BLISTA",
            "ASTEROPE",
            "FELON",
            "SULTAN",
            "TAILGATER",
            "F620",
            "SCHAFTER2"
        };

        /// <summary>
        /// Dialogue pools for StartConversation and the conversation steps; one line is drawn from
        /// each pool per step.
        /// </summary>
        private readonly string[] officerLines = new string[]
        {
            "Police department. Talk to me.",
            "Step away from the vehicle.",
            "What is going on here?",
            "Stay calm and keep your hands visible."
        };

        private readonly string[] sellerLines = new string[]
        {
            "You need something?",
            "I am just waiting here.",
            "Leave me alone.",
            "I did not do anything."
        };

        private readonly string[] officerFollowUpLines = new string[]
        {
            "Keep your hands where I can see them.",
            "Nobody moves until I say so.",
            "Stay calm and do not make this worse."
        };

        private readonly string[] sellerNervousLines = new string[]
        {
            "Alright, alright.",
            "I am just standing here.",
            "No need to get heated."
        };

        private readonly string[] sellerStallLines = new string[]
        {
            "We are waiting on somebody.",
            "Not my problem if they are late.",
            "I already said I am just here."
        };

        /// <summary>
        /// Written at each step of the deal, but read in only two places: HandleVehicleArrival
        /// requires CarApproaching, and MainLogic's vehicle-gone check waits instead of ending
        /// while the state is WaitingForSpawn.
        /// </summary>
        private enum SceneState
        {
            WaitingForSpawn,    // buyerVehicle == null, but about to spawn
            CarApproaching,     // buyerVehicle spawned, plain driving (not flee mode)
            CarStopped,         // seller near buyer car, car has stopped
            SellerEntered,      // seller is walking toward / entering car
            VehicleLeaving,     // seller in car, vehicle driving away
            Pursuit,
            Completed,
            Failed
        }
        private SceneState currentState = SceneState.WaitingForSpawn;

        /// <summary>
        /// Picks a point on a flat ring around basePos, using a uniform angle in [0, 2π) and a
        /// uniform distance in [minDist, maxDist). With 80 and 140 and draws of 0.25 and 0.5, the
        /// angle is π/2 and the distance 110, giving about basePos plus (0, 110). Z is kept as
        /// given.
        /// </summary>
        private Vector3 GetOffsetSpawnPosition(Vector3 basePos, float minDist, float maxDist)
        {
            float angle = (float)(rng.NextDouble() * Math.PI * 2.0);
            float dist = minDist + (float)rng.NextDouble() * (maxDist - minDist);
            return new Vector3(
                basePos.X + (float)Math.Cos(angle) * dist,
                basePos.Y + (float)Math.Sin(angle) * dist,
                basePos.Z
            );
        }

        /// <summary>
        /// Returning false cancels this offer. The callout is rejected when disabled or when the
        /// chance roll fails. Otherwise scenes are drawn up to 20 times, looking for one at least
        /// 140 units from the player. If the twentieth draw is still too close, it also returns
        /// false.
        /// </summary>
        public override bool OnBeforeCalloutDisplayed()
        {
            if (!PluginConfig.DrugSellerEnabled)
                return false;

            if (!PluginConfig.RollChance(PluginConfig.DrugSellerChance))
                return false;

            Log("OnBeforeCalloutDisplayed");

            Vector3 playerPos = Game.LocalPlayer.Character.Position;
            int attempts = 0;

            do
            {
                currentScene = scenes[rng.Next(scenes.Length)];
                scenePosition = currentScene.SellerPos;
                attempts++;
            }
            while (scenePosition.DistanceTo(playerPos) < 140f && attempts < 20);

            if (scenePosition.DistanceTo(playerPos) < 140f)
                return false;

            // Shows a 30-unit area before acceptance, and registers a 20-unit minimum distance
            // from the scene with the base callout.
            ShowCalloutAreaBlipBeforeAccepting(scenePosition, 30f);
            AddMinimumDistanceCheck(20f, scenePosition);

            CalloutMessage = "Suspicious Deal";
            CalloutPosition = scenePosition;
            Functions.PlayScannerAudioUsingPosition("CITIZENS_REPORT CRIME_SUSPICIOUS_PERSON IN_OR_ON_POSITION", scenePosition);

            return base.OnBeforeCalloutDisplayed();
        }

        /// <summary>
        /// Sets calloutRunning before starting MainLogic, because the loop exits at once while the
        /// flag is false. The route blip guides the player until MainLogic sees them within 80
        /// units.
        /// </summary>
        public override bool OnCalloutAccepted()
        {
            Log("OnCalloutAccepted");

            SceneFeedback("~b~Dispatch:~s~ Suspicious meeting reported.", "~b~Dispatch:~s~ Units, possible street-level transaction in progress.");

            sceneBlip = new Blip(scenePosition);
            sceneBlip.Color = Color.OrangeRed;
            sceneBlip.Name = "Suspicious Meeting";
            sceneBlip.EnableRoute(Color.OrangeRed);

            calloutRunning = true;
            GameFiber.StartNew(MainLogic);

            return base.OnCalloutAccepted();
        }

        /// <summary>
        /// Does nothing once sellerSpawned is set, and that flag is set last. BlockPermanentEvents
        /// and KeepTasks keep the seller on the scripted stand-still task instead of reacting to
        /// the world around it.
        /// </summary>
        private void SpawnSeller()
        {
            if (sellerSpawned) return;

            seller = new Ped(sellerModels[rng.Next(sellerModels.Length)], currentScene.SellerPos, currentScene.SellerHeading);
            seller.IsPersistent = true;
            seller.BlockPermanentEvents = true;
            seller.CanBeTargetted = false;
            seller.KeepTasks = true;

            sellerBlip = seller.AttachBlip();
            sellerBlip.Color = Color.HotPink;
            sellerBlip.Name = "Suspicious Seller";

            // A failed stand-still task is ignored; the seller still counts as spawned.
            try { seller.Tasks.StandStill(-1); } catch { }

            SceneFeedback("~y~Suspect located.", "~y~Keep eyes on the seller. A buyer may arrive shortly.");
            sellerSpawned = true;
        }

        // Speed-based stuck detection instead of distance-based
        private void CheckVehicleStuck()
        {
            // Only watches a car that is approaching before the seller boards. The first tick
            // below speed 1.0 starts the timer, and after more than 45000 ms without speeding up,
            // the car is replaced. Any tick at 1.0 or above resets the timer, so a car that speeds
            // up at least once every 45 seconds is never replaced.
            if (!carApproaching || sellerInCar || buyerVehicle == null || !buyerVehicle.Exists()) return;

            float vehicleSpeed = buyerVehicle.Speed;
            bool barelyMoving = vehicleSpeed < 1.0f;

            if (barelyMoving)
            {
                if (carStuckStartTick < 0)
                    carStuckStartTick = Environment.TickCount;

                int stuckTime = Environment.TickCount - carStuckStartTick;
                if (stuckTime > CarStuckTimeoutMs)
                {
                    Log("Vehicle stuck (speed-based) -> respawning.");
                    Game.DisplayNotification("~r~Buyer vehicle stuck in traffic. Spawning replacement.");
                    ForceRespawnClientVehicle();
                    // Reset after the replacement so the new car gets the full 45 seconds.
                    carStuckStartTick = -1;
                }
            }
            else
            {
                carStuckStartTick = -1; // reset when vehicle is moving
            }
        }

        /// <summary>
        /// Deletes the blip, driver and car outright, clears the per-car flags so the arrival and
        /// stop logic start over, then spawns a new car. The state passes through WaitingForSpawn
        /// before SpawnClientVehicle sets CarApproaching again. An exception is only logged; if it
        /// leaves the car fields null, MainLogic spawns a car on a later pass.
        /// </summary>
        private void ForceRespawnClientVehicle()
        {
            try
            {
                if (vehicleBlip != null && vehicleBlip.Exists())
                {
                    vehicleBlip.Delete();
                    vehicleBlip = null;
                }

                if (buyerDriver != null && buyerDriver.Exists())
                {
                    buyerDriver.Delete();
                    buyerDriver = null;
                }

                if (buyerVehicle != null && buyerVehicle.Exists())
                {
                    buyerVehicle.Delete();
                    buyerVehicle = null;
                }

                carApproaching = false;
                carStopped = false;
                stopAttempted = false;

                currentState = SceneState.WaitingForSpawn;
                SpawnClientVehicle();
            }
            catch (Exception ex)
            {
                Log("ForceRespawnClientVehicle error: " + ex.Message);
            }
        }

        /// <summary>
        /// Spawns the buyer 80 to 140 units from the seller, snapped to a street by
        /// World.GetNextPositionOnStreet, and warps the driver into seat -1, the driver's seat. The
        /// car first cruises at 12. A separate fiber waits 1800 ms and then sends the driver toward
        /// the seller, but only if the callout is still running and both entities exist.
        /// </summary>
        private void SpawnClientVehicle()
        {
            Log("SpawnClientVehicle start");

            Vector3 spawnPos = World.GetNextPositionOnStreet(GetOffsetSpawnPosition(currentScene.SellerPos, 80f, 140f));

            buyerVehicle = new Vehicle(clientVehicles[rng.Next(clientVehicles.Length)], spawnPos, currentScene.VehicleHeading);
            buyerVehicle.IsPersistent = true;
            buyerVehicle.IsEngineOn = true;

            buyerDriver = new Ped(buyerModels[rng.Next(buyerModels.Length)], spawnPos, currentScene.VehicleHeading);
            buyerDriver.IsPersistent = true;
            buyerDriver.BlockPermanentEvents = true;

            buyerDriver.WarpIntoVehicle(buyerVehicle, -1);

            // Plain cruise first; the drive to the seller starts after a short delay
            buyerDriver.Tasks.CruiseWithVehicle(buyerVehicle, 12.0f, VehicleDrivingFlags.Normal);
            buyerDriver.BlockPermanentEvents = true;
            buyerDriver.KeepTasks = true;

            // The previous vehicle blip is removed first, so only one buyer blip is shown.
            if (vehicleBlip != null && vehicleBlip.Exists()) vehicleBlip.Delete();
            if (buyerVehicle != null && buyerVehicle.Exists())
            {
                vehicleBlip = buyerVehicle.AttachBlip();
                vehicleBlip.Color = Color.Yellow;
                vehicleBlip.Name = "Buyer Vehicle";
            }

            // Starts the stuck and arrival checks for this car, and makes the delayed fallback
            // spawns see that a car is already on its way.
            carApproaching = true;
            currentState = SceneState.CarApproaching;

            SceneFeedback("~y~Suspicious vehicle incoming.", "~y~Likely buyer approaching the scene.");
            Log("SpawnClientVehicle done: " + buyerVehicle.Model.Name + " / " + buyerDriver.Model.Name);

            // Short delay so the drive-to-position task doesn't conflict with the cruise spawn
            GameFiber.StartNew(delegate
            {
                GameFiber.Wait(1800);
                if (calloutRunning && buyerVehicle != null && buyerVehicle.Exists() && buyerDriver != null && buyerDriver.Exists())
                {
                    try
                {
                    // rng.Next(8, 15) returns an integer from 8 to 14.
                    float approachSpeed = rng.Next(8, 15);
                    buyerDriver.Tasks.DriveToPosition(currentScene.SellerPos, approachSpeed, VehicleDrivingFlags.Normal);
                        Log("Buyer driver started drive.");
                    }
                    catch (Exception ex) { Log("Drive error: " + ex.Message); }
                }
                else
                {
                    Log("Delayed drive skipped because vehicle/driver invalid.");
                }
            });
        }

        /// <summary>
        /// Main polling loop on its own fiber. Each pass yields, then handles the post-pursuit
        /// wait, the end key and the failure exits. Before the seller exists, it waits for the
        /// player to come within 80 units; afterwards it checks car presence, stuck state, talk
        /// keys, arrival, traffic stop and pursuit end. StartConversation and OrderAway run inline
        /// here, so their waits pause the loop. It exits through End or once calloutRunning turns
        /// false.
        /// </summary>
        private void MainLogic()
        {
            while (calloutRunning)
            {
                // Yielding on every pass lets the game and the other fibers run between checks.
                GameFiber.Yield();

                // Handle post-pursuit cleanup loop
                if (awaitingPostPursuitCleanup)
                {
                    // Runs once, 7000 ms after the pursuit ended: if it ended at tick 100000, this
                    // fires on the first pass at or after 107000. The postPursuitStartTick > 0
                    // test keeps the initial -1 from triggering it.
                    if (!postPursuitTasksCleared && postPursuitStartTick > 0 &&
                        (Environment.TickCount - postPursuitStartTick) >= PostPursuitTaskClearDelayMs)
                    {
                        // Restore normal behavior for seller and buyer after units have had a chance to respond
                        if (buyerDriver != null && buyerDriver.Exists())
                        {
                            try
                            {
                                // Clearing tasks immediately stops the pursuit driving; the flags
                                // then keep the driver from picking up reactions to the world.
                                buyerDriver.Tasks.ClearImmediately();
                                buyerDriver.BlockPermanentEvents = true;
                                buyerDriver.KeepTasks = true;
                            }
                            catch { }
                        }

                        if (buyerVehicle != null && buyerVehicle.Exists())
                        {
                            try
                            {
                                buyerVehicle.IsEngineOn = false;
                            }
                            catch { }
                        }

                        if (seller != null && seller.Exists())
                        {
                            try
                            {
                                // The seller gets the same reset so both suspects stay put until
                                // the player ends the callout.
                                seller.Tasks.ClearImmediately();
                                seller.BlockPermanentEvents = true;
                                seller.KeepTasks = true;
                            }
                            catch { }
                        }

                        postPursuitTasksCleared = true;
                        SceneFeedback("~y~Suspects secured.", "~b~Press~s~ End when you are ready to finish.");
                    }

                    // This polls slowly and never re-enters the scene logic below; only the debug
                    // end check just below still runs, so the player can end the callout here.
                    GameFiber.Wait(250);
                }

                // Debug manual end key (keyboard key OR controller button)
                if (PluginConfig.EnableDebugEndKey)
                {
                    // The controller button counts only when controller bindings are enabled; the
                    // keyboard key counts whenever the debug end key is on.
                    if (Game.IsKeyDownRightNow(PluginConfig.DebugEndKey) ||
                        (PluginConfig.EnableControllerBindings && Game.IsControlPressed(0, PluginConfig.DebugEndController)))
                    {
                        Game.DisplayNotification("~y~Callout ended manually.");
                        failReason = "manual";
                        End();
                        break;
                    }
                }

                // While waiting after a pursuit, nothing past the end-key check runs.
                if (awaitingPostPursuitCleanup)
                    continue;

                // Ends on a recorded failure, or when the seller reference was cleared after
                // spawning.
                if (failed || (sellerSpawned && seller == null))
                {
                    Log("Ending because failed or seller null.");
                    End();
                    break;
                }

                // A seller who has despawned or died also ends the scene; the null test just above
                // keeps these calls off a null reference.
                if (sellerSpawned && (!seller.Exists() || seller.IsDead))
                {
                    Log("Ending because seller missing or dead.");
                    End();
                    break;
                }

                if (!sellerSpawned)
                {
                    // Until the seller exists, only the player's distance to the scene matters.
                    // Within 80 units the seller spawns, the route blip is removed and the key
                    // help is shown.
                    float distSeller = Game.LocalPlayer.Character.Position.DistanceTo(scenePosition);

                    if (distSeller < 80f)
                    {
                        playerArrived = true;
                        SpawnSeller();
                        if (sceneBlip != null && sceneBlip.Exists())
                        {
                            sceneBlip.DisableRoute();
                            sceneBlip.Delete();
                        }

                        Game.DisplayNotification("~y~Suspicious deal in progress.");
                        Game.DisplayHelp(
                            "~b~Talk:~s~ " + PluginConfig.TalkKey.ToString() + " / " + PluginConfig.TalkController.ToString() +
                            "   ~b~Order Away:~s~ " + PluginConfig.OrderAwayKey.ToString() + " / " + PluginConfig.OrderAwayController.ToString()
                        );

                        // If player doesn't interact, spawn the client car automatically
                        GameFiber.StartNew(delegate
                        {
                            GameFiber.Wait(15000);
                            // These checks keep the fallback from adding a second car when one was
                            // spawned during the 15 seconds.
                            if (calloutRunning && !carApproaching && !sellerInCar && buyerVehicle == null)
                            {
                                SpawnClientVehicle();
                            }
                        });
                    }
                }
                else
                {
                    // Car should exist by now if spawn succeeded
                    if (buyerVehicle == null || buyerDriver == null)
                    {
                        // If seller is still not in the car, spawn a replacement
                        if (!sellerInCar && !failed)
                        {
                            // Spawns when either reference is missing before pickup, unless a
                            // failure has been recorded.
                            SpawnClientVehicle();
                        }
                        // The one-second wait spaces repeated spawn attempts and gives a new car
                        // time to exist before the checks below.
                        GameFiber.Wait(1000);
                        continue;
                    }

                    // When the seller is not in the car and the state is still WaitingForSpawn,
                    // the loop only waits 250 ms and polls again. In any other case a missing or
                    // dead car or driver ends the callout.
                    if (!buyerVehicle.Exists() || !buyerDriver.Exists() || buyerVehicle.IsDead || buyerDriver.IsDead)
                    {
                        if (!sellerInCar && currentState == SceneState.WaitingForSpawn)
                        {
                            // Car gone before approaching — keep waiting instead of ending
                            Log("Buyer vehicle/driver gone while waiting. Spawning replacement car.");
                            GameFiber.Wait(250);
                            continue;
                        }

                        Log("Ending because buyer vehicle/driver missing after pickup started.");
                        End();
                        break;
                    }

                    // These distances gate the talk keys at 10 units and the traffic-stop key at
                    // 40 units.
                    float distPlayerToSeller = Game.LocalPlayer.Character.DistanceTo(seller);
                    float distPlayerToCar = Game.LocalPlayer.Character.DistanceTo(buyerVehicle);

                    // Speed-based stuck detection
                    CheckVehicleStuck();

                    // Both keys are checked on each pass, and whichever is down first sets
                    // talkDone, so the other choice is never run.
                    if (playerArrived && !talkDone && distPlayerToSeller < 10f)
                    {
                        if (Game.IsKeyDownRightNow(PluginConfig.TalkKey) || Game.IsControlPressed(0, PluginConfig.TalkController))
                        {
                            talkDone = true;
                            StartConversation();
                        }
                        else if (Game.IsKeyDownRightNow(PluginConfig.OrderAwayKey) || Game.IsControlPressed(0, PluginConfig.OrderAwayController))
                        {
                            talkDone = true;
                            OrderAway();
                        }
                    }

                    // Check if car has arrived near seller (speed-based)
                    if (carApproaching && !sellerInCar)
                    {
                        float dist = buyerVehicle.DistanceTo(seller);
                        float spd = buyerVehicle.Speed;
                        // Arrival means the car is within 12 units of the seller and moving slower
                        // than 0.5. HandleVehicleArrival ignores repeated calls because it
                        // requires CarApproaching and clears carApproaching.
                        if (dist < 12f && spd < 0.5f)
                        {
                            HandleVehicleArrival();
                        }
                    }

                    if (sellerInCar && !sellerEnteringVehicle && !pursuitStarted && !failed)
                    {
                        // A stop can be tried once per car, and only after the seller is confirmed
                        // inside, not while boarding, with the player within 40 units of the car.
                        if (!stopAttempted && IsTrafficStopKeyPressed() && distPlayerToCar < 40f)
                        {
                            stopAttempted = true;
                            HandleTrafficStopAttempt();
                        }
                    }

                    // When LSPD First Response reports the pursuit over, the loop switches to the
                    // post-pursuit wait and starts the 7000 ms timer.
                    if (pursuitStarted && !Functions.IsPursuitStillRunning(pursuit))
                    {
                        Log("Pursuit finished. Waiting for cleanup.");
                        pursuitStarted = false;
                        awaitingPostPursuitCleanup = true;
                        postPursuitTasksCleared = false;
                        postPursuitStartTick = Environment.TickCount;
                        SceneFeedback("~g~Pursuit ended.", "~y~Allow units time to secure suspects. ~b~Press~s~ End when done.");
                        Game.DisplayHelp("~g~Scene secured. ~b~Press~s~ " + PluginConfig.DebugEndKey.ToString() + " / " + PluginConfig.DebugEndController.ToString() + " ~b~to end the callout.");
                    }
                }
            }

            // After the loop ends, a car still marked as approaching that is more than 25 units
            // from the seller spot is sent there again at speed 15.
            if (carApproaching && buyerDriver != null && buyerDriver.Exists() && buyerVehicle != null && buyerVehicle.Exists())
            {
                if (buyerVehicle.DistanceTo(currentScene.SellerPos) > 25f)
                {
                    try { buyerDriver.Tasks.DriveToPosition(currentScene.SellerPos, 15f, VehicleDrivingFlags.Normal); } catch { }
                }
            }
        }

        /// <summary>
        /// True while either the keyboard key or the controller button for the traffic stop is
        /// held.
        /// </summary>
        private bool IsTrafficStopKeyPressed()
        {
            return Game.IsKeyDownRightNow(PluginConfig.TrafficStopKey)
                || Game.IsControlPressed(0, PluginConfig.TrafficStopController);
        }

        // ─── Stop flow ─────────────────────────────────────────────

        private void HandleVehicleArrival()
        {
            // Only the first arrival while in CarApproaching goes on from here; clearing
            // carApproaching also ends the stuck check and later arrival checks.
            if (currentState != SceneState.CarApproaching)
                return;

            carApproaching = false;
            carStopped = true;
            currentState = SceneState.CarStopped;

            try { buyerVehicle.IsEngineOn = false; } catch { }   // car parks and kills engine

            try { buyerVehicle.IsEngineOn = false; } catch { }
            Game.DisplayNotification("~y~Buyer vehicle stopped near the seller.");

            // Runs on its own fiber so MainLogic keeps polling. After a 1500 ms pause the seller
            // is sent to seat 0 of the buyer car and polled each tick, for up to 10000 ms, until
            // inside. On success the car becomes a red route target and drives off at 24. On
            // timeout the seller wanders away, and the callout fails and ends.
            GameFiber.StartNew(delegate
            {
                GameFiber.Wait(PostPursuitEndHelpDelayMs);

                if (!calloutRunning || seller == null || !seller.Exists() || buyerVehicle == null || !buyerVehicle.Exists())
                    return;

                currentState = SceneState.SellerEntered;
                Game.DisplayNotification("~g~Seller is entering the vehicle.");

                bool sellerGotIn = false;
                try
                {
                    SceneFeedback(
                        "~y~Buyer vehicle stopped near the seller.",
                        "~y~The seller is approaching the vehicle."
                    );

                    Game.DisplaySubtitle("~o~Seller:~s~ Hold on.", 2000);

                    // Set before the task so that stop attempts are ignored while the seller is
                    // boarding; it is cleared once the wait loop below finishes.
                    sellerEnteringVehicle = true;
                    seller.Tasks.EnterVehicle(buyerVehicle, 0);
                }
                catch (Exception ex)
                {
                    Log("EnterVehicle error: " + ex.Message);
                    return;
                }

                // The deadline is ten seconds from now. The loop also stops early if the callout
                // ends or either entity disappears, and that counts as a failed boarding.
                var timeout = Environment.TickCount + 10000;
                while (calloutRunning && seller != null && seller.Exists() && buyerVehicle != null && buyerVehicle.Exists())
                {
                    GameFiber.Yield();
                    if (!calloutRunning || seller == null || !seller.Exists() || buyerVehicle == null || !buyerVehicle.Exists())
                        break;

                    if (seller.IsInVehicle(buyerVehicle, false))
                    {
                        sellerGotIn = true;
                        break;
                    }

                    if (Environment.TickCount > timeout)
                        break;
                }

                // sellerInCar is set only after boarding is confirmed, so the traffic-stop key
                // stays locked until then.
                sellerInCar = sellerGotIn;
                sellerEnteringVehicle = false;

                if (sellerInCar)
                {
                    // Only now start driving away
                    SceneFeedback(
                        "~b~Seller entered the car.",
                        "~r~Stop the vehicle now!"
                    );

                    if (vehicleBlip != null && vehicleBlip.Exists())
                    {
                        vehicleBlip.Color = Color.Red;
                        vehicleBlip.Name = "Buyer Vehicle";
                        vehicleBlip.EnableRoute(Color.Red);
                    }

                    // Brief pause before driving away — natural feel
                    GameFiber.Wait(1000);

                    if (buyerVehicle != null && buyerVehicle.Exists())
                    {
                        try
                        {
                            buyerVehicle.IsEngineOn = true;
                        }
                        catch { }

                        try
                        {
                            // Cruising at 24 lets the car drive off without a fixed destination,
                            // giving the player a moving target to stop.
                            buyerDriver.Tasks.CruiseWithVehicle(buyerVehicle, 24f, VehicleDrivingFlags.Normal);
                        }
                        catch { }

                        carStopped = false;
                        currentState = SceneState.VehicleLeaving;
                    }
                }
                else
                {
                    // SetFailure lets MainLogic end the callout on its next pass. The 4000 ms
                    // fiber is a second route to End, and End ignores whichever call comes later.
                    currentState = SceneState.Failed;
                    Log("Seller failed to enter vehicle in time.");

                    // Seller gives up and walks away
                    if (seller != null && seller.Exists())
                    {
                        try
                        {
                            seller.Tasks.Clear();
                            seller.Tasks.Wander();
                        }
                        catch { }
                    }

                    SetFailure("seller_refused", "~r~Seller backed out of the deal.");
                    GameFiber.StartNew(delegate
                    {
                        GameFiber.Wait(4000);
                        if (calloutRunning) End();
                    });
                }
            });
        }

        /// <summary>
        /// Resolves one stop attempt. rng.Next(0, 100) gives 0 to 99, so values 0 to 74, 75 of the
        /// 100, make the driver halt, and the rest start a pursuit. The halt is a cruise task at
        /// speed 0, and the help text then points to the end key as the way to finish.
        /// </summary>
        private void HandleTrafficStopAttempt()
        {
            if (buyerVehicle == null || !buyerVehicle.Exists() || buyerDriver == null || !buyerDriver.Exists())
                return;

            // Ignore stop attempts while the seller is still getting in
            if (sellerEnteringVehicle)
                return;

            if (rng.Next(0, 100) < 75)
            {
                Game.DisplayNotification("~g~Vehicle is stopping.");
                try
                {
                    buyerDriver.BlockPermanentEvents = true;
                    buyerDriver.KeepTasks = true;
                    buyerDriver.Tasks.CruiseWithVehicle(buyerVehicle, 0f, VehicleDrivingFlags.None);
                }
                catch (Exception ex) { Log("Traffic stop error: " + ex.Message); }

                carStopped = true;
                currentState = SceneState.CarStopped;
                Game.DisplayHelp("~g~Vehicle stopped. ~b~Press~s~ " + PluginConfig.DebugEndKey.ToString() + " / " + PluginConfig.DebugEndController.ToString() + " ~b~when done.");
            }
            else
            {
                Game.DisplayNotification("~r~Driver is fleeing!");
                StartPursuit();
            }
        }

        /// <summary>
        /// Plays four alternating lines on the calling fiber, pausing 1800, 1400, 1200 and 1000 ms
        /// (5400 ms in total), and returns early if the callout ended during a pause. A roll of 0
        /// to 94 then keeps the seller standing and spawns a buyer after 2500 ms; a roll of 95 to
        /// 99 delays the spawn to 5000 ms.
        /// </summary>
        private void StartConversation()
        {
            Say("~b~Officer", officerLines[rng.Next(officerLines.Length)], 3000);
            GameFiber.Wait(1800);
            if (!calloutRunning) return;

            Say("~o~Seller", sellerLines[rng.Next(sellerLines.Length)], 3000);
            GameFiber.Wait(1400);
            if (!calloutRunning) return;

            Say("~b~Officer", officerFollowUpLines[rng.Next(officerFollowUpLines.Length)], 2800);
            GameFiber.Wait(1200);
            if (!calloutRunning) return;

            Say("~o~Seller", sellerNervousLines[rng.Next(sellerNervousLines.Length)], 2600);
            GameFiber.Wait(1000);
            if (!calloutRunning) return;

            SceneFeedback("~y~Seller is checking for the buyer.", "~y~Stay on scene.");

            if (rng.Next(0, 100) < 95)
            {
                if (seller != null && seller.Exists())
                {
                    try
                    {
                        seller.Tasks.ClearImmediately();
                        seller.Tasks.StandStill(-1);
                    }
                    catch { }
                }

                SceneFeedback("~y~Seller is moving to the vehicle.", "~y~Watch the exchange closely.");

                // A spawn is scheduled only if no car has appeared yet, and the delayed check
                // repeats the test in case one spawned during the wait.
                if (buyerVehicle == null && !carApproaching && !sellerInCar)
                {
                    GameFiber.StartNew(delegate
                    {
                        GameFiber.Wait(2500);
                        if (calloutRunning && buyerVehicle == null && !carApproaching && !sellerInCar)
                            SpawnClientVehicle();
                    });
                }
            }
            else
            {
                SceneFeedback("~g~Seller is waiting for another buyer vehicle.", "~g~The deal is delayed.");

                if (seller != null && seller.Exists())
                {
                    try
                    {
                        seller.Tasks.ClearImmediately();
                        seller.Tasks.StandStill(-1);
                    }
                    catch { }
                }

                GameFiber.StartNew(delegate
                {
                    GameFiber.Wait(5000);
                    if (calloutRunning && !sellerInCar && !carApproaching && buyerVehicle == null)
                        SpawnClientVehicle();
                });
            }
        }

        /// <summary>
        /// Sends the seller off without recording a failure: the seller wanders away and End is
        /// called 6000 ms later if the callout is still running. The 1800 ms pause runs on the
        /// calling fiber.
        /// </summary>
        private void OrderAway()
        {
            Say("~b~Officer", "Move along. Do not cause trouble here.", 3200);
            GameFiber.Wait(1800);
            Say("~o~Seller", "Fine. I am leaving.", 2500);

            if (seller != null && seller.Exists())
            {
                try
                {
                    seller.Tasks.ClearImmediately();
                    seller.Tasks.Wander();
                }
                catch { }
            }

            SceneFeedback("~g~Suspect is dispersing.", "~g~Scene is clearing up.");

            GameFiber.StartNew(delegate
            {
                GameFiber.Wait(6000);
                if (calloutRunning) End();
            });
        }

        /// <summary>
        /// Creates one pursuit with the buyer driver, adds the seller only when seated in a
        /// vehicle, and makes it active for the player. Calls after pursuitStarted is set do
        /// nothing. MainLogic then watches the handle to detect the end of the pursuit.
        /// </summary>
        private void StartPursuit()
        {
            if (pursuitStarted || buyerDriver == null || !buyerDriver.Exists())
                return;

            pursuit = Functions.CreatePursuit();
            Functions.AddPedToPursuit(pursuit, buyerDriver);

            if (seller != null && seller.Exists() && seller.IsInAnyVehicle(false))
            {
                try { Functions.AddPedToPursuit(pursuit, seller); } catch { }
            }

            Functions.SetPursuitIsActiveForPlayer(pursuit, true);
            pursuitStarted = true;
            currentState = SceneState.Pursuit;

            Game.DisplayNotification("~r~Pursuit initiated.");
            // An empty help string clears the stop prompt left by the traffic-stop flow.
            Game.DisplayHelp(""); // clear help message
        }

        // Cleans up the buyer vehicle only; the seller is handled separately
        private void CleanupClientVehicleOnly()
        {
            // Dismiss hands the entities back to the game rather than deleting them at once,
            // unlike ForceRespawnClientVehicle; each field is set to null afterwards.
            if (vehicleBlip != null && vehicleBlip.Exists()) { vehicleBlip.DisableRoute(); vehicleBlip.Delete(); vehicleBlip = null; }
            if (buyerDriver != null && buyerDriver.Exists()) { buyerDriver.Dismiss(); buyerDriver = null; }
            if (buyerVehicle != null && buyerVehicle.Exists()) { buyerVehicle.Dismiss(); buyerVehicle = null; }
        }

        /// <summary>
        /// Tears down only on the first call, guarded by cleanupScheduled; later calls only log.
        /// Clearing calloutRunning stops MainLogic and makes the delayed fibers' calloutRunning
        /// checks fail. Blips are deleted, the driver, car and seller are dismissed, and a pursuit
        /// still running is force-ended.
        /// </summary>
        public override void End()
        {
            Log("End called. failed=" + failed + ", pursuitStarted=" + pursuitStarted + ", sellerInCar=" + sellerInCar);

            if (cleanupScheduled) return;
            cleanupScheduled = true;
            calloutRunning = false;

            base.End();
            Game.DisplayHelp(""); // clear any lingering help text

            if (sceneBlip != null && sceneBlip.Exists()) { sceneBlip.DisableRoute(); sceneBlip.Delete(); sceneBlip = null; }
            if (sellerBlip != null && sellerBlip.Exists()) { sellerBlip.Delete(); sellerBlip = null; }

            CleanupClientVehicleOnly();

            if (seller != null && seller.Exists()) { seller.Dismiss(); seller = null; }
            // The pursuit handle is used only while pursuitStarted is still set; MainLogic clears
            // that flag once the pursuit has ended on its own.
            if (pursuitStarted && Functions.IsPursuitStillRunning(pursuit)) Functions.ForceEndPursuit(pursuit);

            // A failed scene shows the failure notice followed by the concluded notice; otherwise
            // only the concluded notice appears.
            if (failed) Game.DisplayNotification("~r~Drug deal~s~ failed.");
            Game.DisplayNotification("~b~Drug deal~s~ concluded.");

            currentState = SceneState.Completed;
        }
    }
}
