/*
 * Runs an air-support callout as a state machine on a background game fiber. Accepting the callout
 * starts ProcessCallout, which polls every frame. It spawns the helicopter once the player is
 * within 200 m and moves to InPursuit when the player boards. Within 450 m of the target area it
 * spawns a fleeing suspect with a pursuit and backup, then builds up tracking and lost time in
 * HandlePursuitLogic. Success sets Arresting and starts a second fiber that switches to
 * ReturningToBase after 10 seconds, and landing near the heliport calls End, which sets Ended to
 * stop both fibers and cleans up.
 */
namespace WestCoastCallouts.Callouts
{
    using System;
    using System.Drawing;
    using LSPD_First_Response;
    using LSPD_First_Response.Mod.API;
    using LSPD_First_Response.Mod.Callouts;
    using Rage;
    using Rage.Native;

    /// <summary>
    /// Air-support callout triggered during an active high-speed pursuit. The player boards the police
    /// helicopter spawned at the heliport, provides visual tracking for a target fleeing at high speed,
    /// and — on successful tracking — returns to base.
    /// </summary>
    [CalloutInfo("Helicopter Pursuit Support", CalloutProbability.Medium)]
    internal class HelicopterPursuitSupport : Callout
    {
        // --- Positions & Constants ---
        private readonly Vector3 heliSpawn = new Vector3(442.89f, -1018.79f, 28.41f);
        private readonly float heliHeading = 104.79f;
        /// <summary>
        /// suspectSpawn is used as the callout position, the centre of the pre-accept area blip,
        /// the last-known-location blip and the centre of the 450 m suspect spawn trigger.
        /// </summary>
        private readonly Vector3 suspectSpawn = new Vector3(899.67f, -1841.73f, 30.37f);
        
        /// <summary>
        /// None is the value before acceptance, and Ended is the loop's exit condition. Arresting
        /// has no case in the switch, so while in it the loop only runs the shared failure checks
        /// until the delayed fiber in Success moves on.
        /// </summary>
        private enum PursuitState { None, GoToHeli, InPursuit, Arresting, ReturningToBase, Ended }
        private PursuitState state = PursuitState.None;

        // --- Runtime State ---
        private Ped player;
        private Vehicle heli;
        private Vehicle suspectVehicle;
        private Ped suspectDriver;
        private LHandle pursuit;
        private Blip heliBlip;
        private Blip suspectBlip;
        private Blip returnBlip;
        
        /// <summary>
        /// Both are seconds added up from Game.FrameTime, and only after trackingStarted has
        /// latched.
        /// </summary>
        private float followTime = 0f;
        private float lostTime = 0f;

        // Thresholds for the Time-based tracking mechanics
        private const float WinThreshold = 80f;  // Complete mission after 80 seconds of visual tracking
        private const float FailThreshold = 40f; // Lose visual if out of range for 40 seconds

        /// <summary>
        /// heliSpawned keeps the helicopter-loss check from touching heli before it exists.
        /// suspectSpawned gates the suspect-loss check and is cleared after a ground arrest so that
        /// check stops firing. trackingStarted latches once and is never reset.
        /// </summary>
        private bool heliSpawned = false;
        private bool suspectSpawned = false;
        private bool trackingStarted = false;

        /// <summary>
        /// Returning false skips this callout entirely. When both gates pass, the area blip (200 m
        /// radius), message, position and scanner audio are set up before deferring to the base
        /// class.
        /// </summary>
        public override bool OnBeforeCalloutDisplayed()
        {
            // Gate: must pass this callout's own enable switch and chance roll.
            if (!PluginConfig.HelicopterPursuitSupportEnabled) return false;
            if (!PluginConfig.RollChance(PluginConfig.HelicopterPursuitSupportChance)) return false;

            // This cached ped is used for distance checks and as the PutHandsUp target. The death
            // check in the loop reads Game.LocalPlayer.Character fresh on each pass.
            player = Game.LocalPlayer.Character;
            ShowCalloutAreaBlipBeforeAccepting(suspectSpawn, 200f);
            CalloutMessage = "High-Speed Pursuit (Air Support Required)";
            CalloutPosition = suspectSpawn;
            
            Functions.PlayScannerAudioUsingPosition("WE_HAVE_PURSUIT_IN_PROGRESS_AIR_SUPPORT_REQUIRED", suspectSpawn);
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            // The state is set before the fiber starts, so the loop's first pass already runs the
            // GoToHeli case. The blip below marks only the coordinate until the helicopter spawns
            // and replaces it.
            state = PursuitState.GoToHeli;
            
            // Marker at the base to encourage the player to reach it first
            heliBlip = new Blip(heliSpawn);
            heliBlip.IsRouteEnabled = true;
            heliBlip.Color = Color.Blue;
            heliBlip.Name = "Police Helicopter";
            Game.DisplayNotification("~b~Get to the helicopter~s~ and provide air support for the upcoming pursuit.");

            GameFiber.StartNew(ProcessCallout);
            return base.OnCalloutAccepted();
        }

        /// <summary>
        /// Each pass yields first, then runs checks in a fixed order: player death, helicopter
        /// loss, suspect loss, debug key, and only then the per-state step. Because the failure
        /// checks come first, the state code never works with a helicopter or suspect that has just
        /// been destroyed or removed.
        /// </summary>
        private void ProcessCallout()
        {
            while (state != PursuitState.Ended)
            {
                GameFiber.Yield();
                if (Game.LocalPlayer.Character.IsDead) { End(); return; }

                // Handle Heli destruction failure
                if (heliSpawned && state != PursuitState.GoToHeli && (!heli.Exists() || heli.IsDead))
                {
                    // The helicopter is invincible and unboarded during GoToHeli, so its loss only
                    // counts after boarding. End sets Ended, and the return leaves the fiber at
                    // once.
                    End(); return;
                }

                // Handle suspect death or despawn
                if (suspectSpawned && (!suspectDriver.Exists() || suspectDriver.IsDead))
                {
                    // The suspect dying or disappearing during the pursuit is treated as a
                    // ground-unit arrest, and the loop goes on to the return-to-base step. In any
                    // other state, such as Arresting, it just ends the callout.
                    if (state == PursuitState.InPursuit) { Success(true); suspectSpawned = false; continue; }
                    else End();
                    return;
                }

                // Debug emergency exit
                if (PluginConfig.EnableDebugEndKey)
                {
                    // This is polled every frame: a keyboard key, or a controller button on
                    // controller index 0 when controller bindings are enabled.
                    if (Game.IsKeyDownRightNow(PluginConfig.DebugEndKey) ||
                        (PluginConfig.EnableControllerBindings && Game.IsControlPressed(0, PluginConfig.DebugEndController)))
                    {
                        End();
                        return;
                    }
                }

                switch (state)
                {
                    case PursuitState.GoToHeli:
                        // Spawn heli when player nears the parked location
                        if (!heliSpawned && Vector3.Distance(player.Position, heliSpawn) < 200f)
                        {
                            Game.LogTrivial("WestCoastCallouts: Approaching spawn area, loading model and requesting collision.");

                            // LoadAndWait blocks this fiber until the model is loaded. If the
                            // vehicle fails to spawn, heliSpawned stays false and the block runs
                            // again on the next frame while the player is still within 200 m.
                            var heliModel = new Model("POLMAV");
                            heliModel.LoadAndWait();

                            // Request map chunk collision so the heli spawns on the rooftop, not underground
                            NativeFunction.Natives.REQUEST_COLLISION_AT_COORD(heliSpawn.X, heliSpawn.Y, heliSpawn.Z);
                            // This sleeps only this fiber, not the game, giving the requested
                            // collision time to stream in before the vehicle is created.
                            GameFiber.Sleep(500);

                            heli = new Vehicle(heliModel, heliSpawn, heliHeading);
                            if (heli.Exists())
                            {
                                heli.IsPersistent = true;
                                heli.IsEngineOn = false;
                                heli.IsInvincible = true; // Protect until player boards
                                
                                // The coordinate blip is swapped for one attached to the vehicle,
                                // so the route follows the actual helicopter.
                                if (heliBlip.Exists()) heliBlip.Delete();
                                heliBlip = heli.AttachBlip();
                                heliBlip.IsRouteEnabled = true;
                                heliBlip.Color = Color.Blue;
                                heliBlip.Name = "Police Helicopter";
                                heliSpawned = true;
                                Game.LogTrivial("WestCoastCallouts: Heli successfully spawned at " + heli.Position.ToString());
                            }
                            else
                            {
                                Game.LogTrivial("WestCoastCallouts: ERROR - Heli failed to spawn at " + heliSpawn.ToString());
                            }
                            // The model is released once the vehicle exists or has failed to
                            // spawn. The IsValid guard avoids dismissing an invalid model.
                            if (heliModel.IsValid) { heliModel.Dismiss(); }
                        }

                        // Check if player enters
                        if (heliSpawned && heli.Exists() && player.IsInVehicle(heli, false))
                        {
                            // From here the helicopter is no longer invincible, so its destruction
                            // ends the callout through the loss check at the top of the loop.
                            state = PursuitState.InPursuit;
                            if (heliBlip.Exists()) heliBlip.Delete();
                            heli.IsInvincible = false;
                            
                            // This fixed-position route blip stands in until the suspect spawns,
                            // when it is replaced by a blip attached to the driver.
                            suspectBlip = new Blip(suspectSpawn);
                            suspectBlip.Color = Color.Red;
                            suspectBlip.Scale = 0.7f;
                            suspectBlip.IsRouteEnabled = true;
                            suspectBlip.Name = "Suspect Last Known Location";
                            Game.DisplayNotification("~y~Air Support En-Route~s~\nFly to the suspect's last known location.");
                        }
                        break;

                    case PursuitState.InPursuit:
                        if (!suspectSpawned)
                        {
                            // Spawn suspect vehicle when player is within 450m of the last known location
                            if (Vector3.Distance(heli.Position, suspectSpawn) < 450f)
                            {
                                // Next(4) returns an index from 0 to 3, so each of the four models
                                // can be picked. If the vehicle fails to spawn, a new pick is made
                                // on the next frame while still within 450 m.
                                string[] fleeingCars = { "ZENTORNO", "ORACLE", "CHEETAH", "INFERNUS" };
                                string model = fleeingCars[new Random().Next(fleeingCars.Length)];
                                suspectVehicle = new Vehicle(model, suspectSpawn);
                                if (suspectVehicle.Exists())
                                {
                                    suspectVehicle.IsPersistent = true;
                                    suspectVehicle.IsEngineOn = true;
                                    // The driver is made persistent so the game keeps it during
                                    // the chase. If it dies or disappears, the suspect-loss check
                                    // at the top of the loop handles it.
                                    suspectDriver = suspectVehicle.CreateRandomDriver();
                                    suspectDriver.IsPersistent = true;
                                    suspectDriver.BlockPermanentEvents = false;
                                    
                                    if (suspectBlip.Exists()) suspectBlip.Delete();
                                    suspectBlip = suspectDriver.AttachBlip();
                                    suspectBlip.Color = Color.Red;
                                    suspectBlip.Scale = 0.7f;
                                    suspectBlip.Name = "Suspect";
                                    
                                    // Driving flags for running systematically from police
                                    suspectDriver.Tasks.CruiseWithVehicle(suspectVehicle, 30f, (VehicleDrivingFlags)262710);
                                    
                                    // The loop polls this handle with IsPursuitStillRunning, and a
                                    // pursuit that ends on its own is treated as a ground-unit
                                    // arrest.
                                    pursuit = Functions.CreatePursuit();
                                    Functions.AddPedToPursuit(pursuit, suspectDriver);
                                    Functions.SetPursuitIsActiveForPlayer(pursuit, true);
                                    
                                    // Backup attached to the suspect
                                    Functions.RequestBackup(suspectDriver.Position, EBackupResponseType.Pursuit, EBackupUnitType.LocalUnit);
                                    Functions.RequestBackup(suspectDriver.Position, EBackupResponseType.Pursuit, EBackupUnitType.LocalUnit);
                                    Functions.RequestBackup(suspectDriver.Position, EBackupResponseType.Pursuit, EBackupUnitType.AirUnit);
                                        
                                    // This flag is set only after the vehicle, driver, blip,
                                    // pursuit and backup are all in place. Until then the spawn
                                    // branch keeps retrying.
                                    suspectSpawned = true;
                                }
                            }
                            else
                            {
                                // Navigation notice while flying to target
                                Game.DisplaySubtitle("~y~Flying to target location...", 1000); 
                            }
                        }
                        else if (pursuit != null && !Functions.IsPursuitStillRunning(pursuit))
                        {
                            // If ground units caught them!
                            Success(true);
                            // Success has already changed the state to Arresting, so this break
                            // leaves the InPursuit case for good.
                            break;
                        }
                        else
                        {
                            // Vector3.Distance is three-dimensional, so altitude counts: hovering
                            // 90 m straight above the suspect gives a distance of 90 m.
                            float distance = Vector3.Distance(heli.Position, suspectDriver.Position);
                            
                            // Initial lock-on detection indicator
                            if (!trackingStarted && distance < 100f)
                            {
                                // Lock-on needs the helicopter within 100 m only once. After that
                                // HandlePursuitLogic runs every frame at any distance and uses its
                                // own 130 m range for progress.
                                trackingStarted = true;
                                Game.DisplayNotification("~g~Visual Contact Confirmed~s~");
                            }
                            
                            if (trackingStarted)
                            {
                                HandlePursuitLogic(distance);
                            }
                        }
                        break;

                    case PursuitState.ReturningToBase:
                        // This is also a 3D distance. For example, hovering 25 m above the pad
                        // keeps distToBase at least 25, so the player must descend below 20 m to
                        // finish.
                        float distToBase = Vector3.Distance(heli.Position, heliSpawn);
                        // The 100 ms subtitle is redrawn every frame, so it stays on screen until
                        // this state ends.
                        Game.DisplaySubtitle($"Return to ~y~Heliport~s~. Distance: ~b~{Math.Round(distToBase)}m", 100);
                        
                        if (distToBase < 20f)
                        {
                            Game.DisplayNotification("~g~Dispatch:~s~ You are back at base. Great job today!");
                            End();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Called every frame after lock-on, this method adds each frame's duration to one of two
        /// timers and checks both against their thresholds.
        /// </summary>
        private void HandlePursuitLogic(float distance)
        {
            // Turn on searchlight if within 150m
            if (distance < 150f)
            {
                // This is called again on every frame within 150 m, and nothing in this class
                // turns the searchlight off.
                NativeFunction.Natives.SET_VEHICLE_SEARCHLIGHT(heli, true, true);
            }

            // Determine Tracking (Within 130 meters gives you the visual marker)
            bool visualTracking = distance < 130f;

            if (visualTracking)
            {
                // At 60 fps a frame adds about 0.0167 s, so 80 s spent within 130 m (about 4800
                // frames) reaches WinThreshold. The time does not need to be continuous.
                followTime += Game.FrameTime;
                // Lost time drains at half speed and stops at zero. Clearing 10 s of lost time
                // takes 20 s of tracking.
                lostTime = Math.Max(0f, lostTime - (Game.FrameTime * 0.5f)); // Recover lost time at half rate
                // For example, followTime of 20 shows 20 / 80 * 100 = 25%. The ":0" format rounds
                // to a whole number.
                Game.DisplaySubtitle($"Tracking Suspect: ~g~{(followTime / WinThreshold * 100f):0}%");
            }
            else
            {
                // Being out of range does not reduce followTime, so tracking progress is kept. A
                // lostTime of 10 shows 10 / 40 * 100 = 25%.
                lostTime += Game.FrameTime;
                Game.DisplaySubtitle($"~r~Visual Lost: {(lostTime / FailThreshold * 100f):0}%");
            }

            // Win conditions
            if (followTime >= WinThreshold) Success(false);
            
            // Loss condition
            if (lostTime >= FailThreshold)
            {
                // End clears the blips and entities and sets Ended, so the loop exits at its next
                // check.
                Game.DisplayNotification("~r~Dispatch:~s~ Visual lost. Ground units are unable to proceed.");
                End();
            }
        }

        /// <summary>
        /// Called with true when the pursuit ends by itself or the suspect dies during InPursuit,
        /// and with false when tracking time reaches WinThreshold. Setting Arresting first stops
        /// further InPursuit processing on the next frame.
        /// </summary>
        private void Success(bool caughtByGroundAI)
        {
            state = PursuitState.Arresting;
            
            if (caughtByGroundAI)
            {
                Game.DisplayNotification("~g~Dispatch:~s~ Ground units have successfully apprehended the target!");
            }
            else
            {
                Game.DisplayNotification("~g~Dispatch:~s~ Target tracking complete. Ground units locking it down!");
                // The suspect may already be gone, so every step is guarded by Exists.
                if (suspectDriver.Exists())
                {
                    suspectDriver.Tasks.Clear();
                    if (suspectDriver.IsInAnyVehicle(false))
                    {
                        Vehicle veh = suspectDriver.CurrentVehicle;
                        if (veh.Exists())
                        {
                            // After the tasks are cleared, a cruise task at speed 0 plus the
                            // handbrake bring the vehicle to a stop.
                            suspectDriver.Tasks.CruiseWithVehicle(veh, 0f, VehicleDrivingFlags.None); // Brake
                            NativeFunction.Natives.SET_VEHICLE_HANDBRAKE(veh, true);
                        }
                    }
                    else
                    {
                        // A duration of -1 keeps the hands-up task running with no timeout, facing
                        // the player.
                        suspectDriver.Tasks.PutHandsUp(-1, player);
                    }
                }
            }

            // The red blip is removed here. The Exists checks in End still let it run safely
            // afterwards.
            if (suspectBlip.Exists()) suspectBlip.Delete();
            
            // Begin transitioning back
            GameFiber.StartNew(delegate
            {
                // This delay runs on its own fiber while the main loop keeps making its failure
                // checks. If End runs during the 10 seconds, the Ended check stops the fiber from
                // creating a blip or changing the state after cleanup.
                GameFiber.Sleep(10000); // 10 seconds to let ground units move in and player observe
                if (state == PursuitState.Ended) return;
                state = PursuitState.ReturningToBase;
                // This yellow route blip is deleted by End once the player lands within 20 m.
                returnBlip = new Blip(heliSpawn);
                returnBlip.Color = Color.Yellow;
                returnBlip.Name = "Heliport Base";
                returnBlip.IsRouteEnabled = true;
                Game.DisplayNotification("~b~Dispatch:~s~ Operation successful. Return the helicopter to the base to conclude the shift.");
            });
        }

        public override void End()
        {
            // Ended is set first, so the main loop exits at its next condition check and the
            // delayed fiber in Success returns without acting.
            state = PursuitState.Ended;
            if (suspectBlip.Exists()) suspectBlip.Delete();
            if (heliBlip.Exists()) heliBlip.Delete();
            if (returnBlip.Exists()) returnBlip.Delete();
            // Dismiss hands the entities back to the game rather than deleting them, and each call
            // is guarded because any of them may never have been spawned.
            if (suspectDriver.Exists()) suspectDriver.Dismiss();
            if (suspectVehicle.Exists()) suspectVehicle.Dismiss();
            if (heli.Exists()) heli.Dismiss();

            Game.DisplayNotification("Helicopter Pursuit Support ~r~Concluded.:~s~");
            // The base call finishes the callout after this class's own cleanup.
            base.End();
        }
    }
}
