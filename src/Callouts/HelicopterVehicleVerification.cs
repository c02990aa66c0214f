/*
 * Runs a callout in which the player flies a police helicopter to a marked zone, opens a
 * free-moving camera, and aims it at a parked SUV to confirm it by its plate and model. Once the
 * callout is accepted, a GameFiber runs ProcessCallout, which polls every frame and hands control
 * to one handler per state: GoToHeli, then InHeliSearchZone, CameraActive, GroundUnitsEnRoute and
 * ReturnToHeli. The state field is shared by every handler and moves forward through SetState.
 * Confirming the target spawns two cruisers and two foot officers at the SUV. EndCallout sets
 * Ended, which stops the loop, and then frees the camera, entities and blips.
 */
using System;
using Rage;
using Rage.Native;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using System.Windows.Forms;
using System.Drawing;

namespace WestCoastCallouts.Callouts
{
    [CalloutInfo("Helicopter Vehicle Verification", CalloutProbability.Medium)]
    internal class HelicopterVehicleVerification : Callout
    {
        /// <summary>
        /// Helicopter spawn point, reused as the callout position, the center of the area blip, and
        /// the pad checked in HandleGoToHeli (within 15 units) and HandleReturn (within 14 units).
        /// </summary>
        private Vector3 heliSpawn = new Vector3(442.89f, -1018.79f, 28.41f);
        private float heliHeading = 104.79f;

        /// <summary>
        /// Suspect vehicle spawn point and center of the search zone. HandleSearchZone measures
        /// zone entry from this fixed point, not from where the vehicle is now.
        /// </summary>
        private Vector3 suspectSpawn = new Vector3(899.67f, -1841.73f, 30.37f);
        private float suspectHeading = 354.68f;

        private Ped player;
        private Vehicle heli;
        private Vehicle suspectVehicle;
        /// <summary>
        /// Latches once the target is confirmed, so TargetConfirmed runs only once and HandleCamera
        /// ignores later verify presses.
        /// </summary>
        private bool targetConfirmed = false;

        private Blip heliBlip;
        private Blip zoneBlip;
        private Blip suspectBlip;

        /// <summary>
        /// ProcessCallout has a case for five of these states. None and Cinematic match no case and
        /// do nothing on a tick, and Ended makes the loop stop.
        /// </summary>
        internal enum HeliVerifyState
        {
            None,
            GoToHeli,
            InHeliSearchZone,
            CameraActive,
            GroundUnitsEnRoute,
            Cinematic,
            ReturnToHeli,
            Ended
        }

        /// <summary>
        /// Written both by SetState and directly, and read by the fiber loop on every frame.
        /// Setting Ended is the only way the loop condition stops it.
        /// </summary>
        private HeliVerifyState state = HeliVerifyState.None;
        /// <summary>
        /// One radius serves both the pre-accept area blip around the heli pad and the yellow
        /// search zone around suspectSpawn.
        /// </summary>
        private float zoneRadius = 350f;
        private bool cameraActive = false;
        private bool zoneHelpShown = false;
        private bool cameraHelpShown = false;

        private Rage.Camera heliCamera;
        /// <summary>
        /// Set only by ActivateCamera, so ExitCameraMode and EndCallout unfreeze the helicopter
        /// only when the camera was the thing that froze it.
        /// </summary>
        private bool heliFrozenByCamera = false;

        private Rage.Object searchZoneMarker;
        private Rage.Blip calloutAreaBlip;

        private const float CameraMinFov = 25.0f;
        private const float CameraMaxFov = 80.0f;
        private const float CameraZoomStep = 1.5f;
        /// <summary>
        /// World units added to the camera position per frame for each held movement key, so
        /// holding W and D together moves about 1.6 times the square root of 2 diagonally.
        /// </summary>
        private const float CameraMoveSpeed = 1.6f;
        /// <summary>
        /// Screen point the hidden cursor is snapped back to after every mouse-look tick; the
        /// per-frame offset from it is the look delta.
        /// </summary>
        private System.Drawing.Point cameraCenter;
        /// <summary>
        /// Cleared whenever a camera is created or closed, so the next mouse-look call recenters
        /// the cursor before it reads any delta.
        /// </summary>
        private bool mouseLookInitialized = false;
        private const float MouseLookSensitivity = 0.08f;
        private const float MouseZoomSensitivity = 0.05f;

        // Ground units
        private Ped suspectDriver;
        private Vehicle policeCar1;
        private Vehicle policeCar2;
        private Ped driver1;
        private Ped driver2;
        private Ped runner1;
        private Ped runner2;
        private Rage.Blip policeBlip1;
        private Rage.Blip policeBlip2;
        /// <summary>
        /// Game.GameTime in milliseconds at which ground units were spawned; HandleGroundUnits
        /// subtracts it to run its 10-second fallback.
        /// </summary>
        private uint groundUnitsDispatchedTime = 0;
        private bool exitPromptShown = false;

        /// <summary>
        /// Gatekeeper run before the callout is offered. Returning false early, when the callout is
        /// disabled in config or the chance roll fails, keeps the callout from being shown at all.
        /// </summary>
        public override bool OnBeforeCalloutDisplayed()
        {
            if (!PluginConfig.HelicopterVehicleVerificationEnabled)
                return false;

            if (!PluginConfig.RollChance(PluginConfig.HelicopterVehicleVerificationChance))
                return false;

            // The player ped is cached here and used by every later handler and by EndCallout, so
            // it must be set before acceptance.
            player = Game.LocalPlayer.Character;

            // Translucent cyan radius blip shown while the offer is pending; it is removed on
            // decline, when the player boards the heli, or at cleanup.
            calloutAreaBlip = new Blip(heliSpawn, zoneRadius)
            {
                Color = Color.Cyan,
                Alpha = 0.25f
            };

            CalloutMessage = "Suspect Vehicle Verification (Air Unit Required)";
            CalloutPosition = heliSpawn;

            Functions.PlayScannerAudioUsingPosition(
                "WE_HAVE CRIME_SUSPECT_LAST_SEEN_IN_AIR_SUPPORT_REQUIRED",
                heliSpawn);

            return base.OnBeforeCalloutDisplayed();
        }

        /// <summary>
        /// Spawns the helicopter and the suspect SUV, routes the player to the heli, resets the
        /// per-run flags, and then starts ProcessCallout on its own fiber. The fiber must start
        /// after the flags and state are set, because its first tick reads them.
        /// </summary>
        public override bool OnCalloutAccepted()
        {
            Log("Callout accepted.");

            state = HeliVerifyState.GoToHeli;

            SpawnHeli();
            SpawnSuspectVehicle();

            // Removes any earlier heli blip before making a new one, so only one routed blip
            // exists.
            if (heliBlip != null)
            {
                heliBlip.Delete();
                heliBlip = null;
            }

            heliBlip = new Blip(heliSpawn)
            {
                Color = Color.Blue,
                Name = "Police Helicopter",
                IsRouteEnabled = true,
                Scale = 0.8f
            };

            heliBlip.EnableRoute(Color.Blue);

            zoneHelpShown = false;
            cameraHelpShown = false;
            targetConfirmed = false;
            cameraActive = false;

            SetState(HeliVerifyState.GoToHeli, "Player accepted callout.");

            Game.DisplayNotification("~b~Go to the helicopter and take off.");
            Log("Starting process fiber.");
            // ProcessCallout runs on a separate fiber and yields every frame, so this call returns
            // at once and acceptance is not blocked.
            GameFiber.StartNew(ProcessCallout);
            return base.OnCalloutAccepted();
        }

        /// <summary>
        /// Only the pending area blip exists at this point; nothing else is spawned until the
        /// callout is accepted.
        /// </summary>
        public override void OnCalloutNotAccepted()
        {
            calloutAreaBlip?.Delete();
            base.OnCalloutNotAccepted();
        }

        private void Log(string message)
        {
            Game.LogTrivial($"[WestCoastCallouts][HelicopterVehicleVerification] {message}");
        }

        /// <summary>
        /// Logs each transition with the old and new state before it overwrites the field, which
        /// gives a trace of the callout's progress.
        /// </summary>
        private void SetState(HeliVerifyState newState, string reason = "")
        {
            Log($"State: {state} -> {newState}. {reason}");
            state = newState;
        }

        private void RemoveCalloutAreaBlip()
        {
            if (calloutAreaBlip != null)
            {
                calloutAreaBlip.Delete();
                calloutAreaBlip = null;
                Log("Callout area blip removed.");
            }
        }

        private
        void ShowCameraControls()
        {
            Game.DisplayNotification(
                "~b~Camera controls:\n" +
                "~w~Mouse~s~ look around\n" +
                "~w~W/A/S/D~s~ move camera\n" +
                "~w~R/F~s~ up/down\n" +
                "~w~Mouse Wheel~s~ zoom\n" +
                "~w~" + PluginConfig.SearchKey + "~s~ verify vehicle\n" +
                "~w~CapsLock~s~ exit camera");
        }

        /// <summary>
        /// Called every camera frame, because a disable only lasts for the current frame. It keeps
        /// vehicle exit, the phone and frontend navigation from firing while WASD, R/F and the
        /// mouse drive the camera.
        /// </summary>
        private void DisableCameraControls()
        {
            Game.DisableControlAction(0, GameControl.VehicleExit, true);
            Game.DisableControlAction(0, GameControl.Phone, true);
            Game.DisableControlAction(0, GameControl.CellphoneUp, true);
            Game.DisableControlAction(0, GameControl.CellphoneDown, true);
            Game.DisableControlAction(0, GameControl.CellphoneLeft, true);
            Game.DisableControlAction(0, GameControl.CellphoneRight, true);
            Game.DisableControlAction(0, GameControl.CellphoneSelect, true);
            Game.DisableControlAction(0, GameControl.CellphoneCancel, true);
            Game.DisableControlAction(0, GameControl.CellphoneOption, true);
            Game.DisableControlAction(0, GameControl.CellphoneExtraOption, true);
            Game.DisableControlAction(0, GameControl.CellphoneScrollForward, true);
            Game.DisableControlAction(0, GameControl.CellphoneScrollBackward, true);
            Game.DisableControlAction(0, GameControl.FrontendUp, true);
            Game.DisableControlAction(0, GameControl.FrontendDown, true);
            Game.DisableControlAction(0, GameControl.FrontendLeft, true);
            Game.DisableControlAction(0, GameControl.FrontendRight, true);
        }

        /// <summary>
        /// First call after the camera opens only hides the cursor, centers it and returns. Each
        /// later call turns the cursor's offset from center into a rotation and snaps the cursor
        /// back. For example, a 50-pixel move right gives dx = 50, so yaw drops by 50 × 0.08 = 4
        /// degrees.
        /// </summary>
        private void UpdateCameraMouseLook()
        {
            if (heliCamera == null || !heliCamera.Exists())
                return;
            // Initialize mouse capture once
            if (!mouseLookInitialized)
            {
                cameraCenter = new System.Drawing.Point(
                    Game.Resolution.Width / 2,
                    Game.Resolution.Height / 2);

                System.Windows.Forms.Cursor.Hide();
                System.Windows.Forms.Cursor.Position = cameraCenter;

                mouseLookInitialized = true;
                return;
            }

            System.Drawing.Point currentMouse =
                System.Windows.Forms.Cursor.Position;

            int dx = currentMouse.X - cameraCenter.X;
            int dy = currentMouse.Y - cameraCenter.Y;

            // With no movement since the last recenter there is nothing to apply, and the cursor
            // is already centered.
            if (dx == 0 && dy == 0)
                return;

            Rage.Rotator rot = heliCamera.Rotation;

            rot.Yaw -= dx * MouseLookSensitivity;
            rot.Pitch -= dy * MouseLookSensitivity;

            // Pitch is clamped to ±89 degrees so the view can never flip past straight up or
            // straight down.
            if (rot.Pitch > 89.0f) rot.Pitch = 89.0f;
            if (rot.Pitch < -89.0f) rot.Pitch = -89.0f;

            heliCamera.Rotation = rot;

            // Recenter cursor every frame
            System.Windows.Forms.Cursor.Position = cameraCenter;
        }

        /// <summary>
        /// Shared teardown for leaving the camera. It deletes the camera, unfreezes the heli, drops
        /// the police car blips, restores the cursor, and then picks the next state: ReturnToHeli
        /// after the arrest scene, or InHeliSearchZone for a plain exit, which lets the player open
        /// the camera again.
        /// </summary>
        private void ExitCameraMode(bool returnToHeli)
        {
            Log($"ExitCameraMode called. returnToHeli={returnToHeli}");
            
            cameraActive = false;
            
            if (heliCamera != null)
            {
                try
                {
                    heliCamera.Active = false;
                    heliCamera.Delete();
                }
                catch (Exception ex)
                {
                    Log("Camera cleanup exception: " + ex);
                }
                
                heliCamera = null;
            }

            // Delete all cameras to ensure gameplay control returns
            Rage.Camera.DeleteAllCameras();
            
            // Unfrozen only if ActivateCamera froze it, so a freeze from anything else is left in
            // place.
            if (heli != null && heli.Exists() && heliFrozenByCamera)
            {
                heli.IsPositionFrozen = false;
                heliFrozenByCamera = false;
                Log("Heli unfrozen.");
            }
            
            if (policeBlip1 != null && policeBlip1.Exists())
            {
                policeBlip1.Delete();
                policeBlip1 = null;
            }

            if (policeBlip2 != null && policeBlip2.Exists())
            {
                policeBlip2.Delete();
                policeBlip2 = null;
            }
            
            Cursor.Show();
            // Reset so that the next ActivateCamera and mouse-look call hides and recenters the
            // cursor again.
            mouseLookInitialized = false;
            
            if (returnToHeli)
            {
                SetState(HeliVerifyState.ReturnToHeli,
                    "Player exited camera after arrest scene.");

                Game.DisplayNotification("~b~Return to the helicopter base.");
            }
            else
            {
                SetState(HeliVerifyState.InHeliSearchZone,
                    "Player exited camera mode.");

                Game.DisplayNotification(
                    "~b~Camera closed. Fly the heli again.");
            }
        }
        
        /// <summary>
        /// Does nothing if a helicopter already exists, so HandleGoToHeli can call it again as a
        /// respawn. It tries POLMAV first and then MAVERICK, and makes the result persistent so the
        /// game does not clean it up.
        /// </summary>
        private void SpawnHeli()
        {
            if (heli != null && heli.Exists())
            {
                Log("Heli already exists.");
                return;
            }

            try
            {
                Log($"Spawning heli at {heliSpawn} heading {heliHeading}.");

                heli = new Vehicle("POLMAV", heliSpawn, heliHeading);

                if (!heli.Exists())
                {
                    Log("POLMAV failed, falling back to MAVERICK");
                    heli = new Vehicle("MAVERICK", heliSpawn, heliHeading);
                }

                // If both models fail, heli may be a non-existent handle. Callers check Exists()
                // again after calling.
                if (heli == null || !heli.Exists())
                {
                    Log("Heli spawn failed.");
                    Game.DisplayNotification("~r~Failed to spawn helicopter.");
                    return;
                }

                heli.IsPersistent = true;
                heli.IsDriveable = true;

                Log("Heli spawned successfully.");
            }
            catch (Exception ex)
            {
                Log("SpawnHeli exception: " + ex);
                Game.DisplayNotification("~r~Helicopter spawn error.");
            }
        }

        /// <summary>
        /// Main per-frame loop. Each tick runs the failure checks (player dead, heli dead or at
        /// zero health, heli upside down and almost still at under 0.1 speed, debug end key) before
        /// the state handler. Any of them calls EndCallout with force and breaks out, so no handler
        /// runs after cleanup.
        /// </summary>
        private void ProcessCallout()
        {
            while (state != HeliVerifyState.Ended)
            {
                GameFiber.Yield();

                // Player Death Check
                if (player != null && player.Exists() && player.IsDead)
                {
                    Log("Player died. Ending callout.");
                    EndCallout(true);
                    break;
                }

                // Heli Destroyed Check
                if (heli != null && heli.Exists())
                {
                    if (heli.IsDead || heli.Health <= 0)
                    {
                        Log("Helicopter destroyed. Ending callout.");
                        Game.DisplayNotification("~r~The helicopter has been destroyed. ~w~The mission is a failure.");
                        EndCallout(true);
                        break;
                    }

                    // Being upside down alone does not end the callout; the heli must also have
                    // come to rest, so a brief roll in flight does not count as a crash.
                    if (heli.IsUpsideDown && heli.Speed < 0.1f)
                    {
                        Log("Helicopter flipped. Ending callout.");
                        Game.DisplayNotification("~r~The helicopter has crashed.");
                        EndCallout(true);
                        break;
                    }
                }

                // Debug key to end callout instantly
                if (PluginConfig.EnableDebugEndKey)
                {
                    if (Game.IsKeyDownRightNow(PluginConfig.DebugEndKey) || 
                       (PluginConfig.EnableControllerBindings && Game.IsControlPressed(0, PluginConfig.DebugEndController)))
                    {
                        EndCallout(true);
                        break;
                    }
                }

                switch (state)
                {
                    case HeliVerifyState.GoToHeli:
                        HandleGoToHeli();
                        break;

                    case HeliVerifyState.InHeliSearchZone:
                        HandleSearchZone();
                        break;

                    case HeliVerifyState.CameraActive:
                        HandleCamera();
                        break;

                    case HeliVerifyState.GroundUnitsEnRoute:
                        HandleGroundUnits();
                        break;

                    case HeliVerifyState.ReturnToHeli:
                        HandleReturn();
                        break;
                }
            }
        }

        /// <summary>
        /// Spawns the BALLER2 target with plate 8KX247, persistent and not driveable.
        /// TryVerifyVehicle needs both that plate and an SUV model, so this vehicle passes both
        /// checks.
        /// </summary>
        private
        void SpawnSuspectVehicle()
        {
            if (suspectVehicle != null && suspectVehicle.Exists())
            {
                Log("Suspect vehicle already exists.");
                return;
            }

            try
            {
                string modelName = "BALLER2";

                Log($"Spawning suspect vehicle {modelName} at {suspectSpawn} heading {suspectHeading}.");

                suspectVehicle = new Rage.Vehicle(modelName, suspectSpawn, suspectHeading);

                // Validation 
                if (suspectVehicle == null || !suspectVehicle.Exists())
                {
                    Log("Suspect vehicle spawn failed.");
                    Game.DisplayNotification("~r~Failed to spawn suspect vehicle.");
                    return;
                }

                suspectVehicle.IsPersistent = true;
                suspectVehicle.IsDriveable = false;
                suspectVehicle.IsPositionFrozen = false;

                // Important for verification 
                suspectVehicle.LicensePlate = "8KX247";

                Log("Suspect vehicle spawned successfully: " +
                    suspectVehicle.Model.Name +
                    " plate=" +
                    suspectVehicle.LicensePlate);
            }
            catch (Exception ex)
            {
                Log("SpawnSuspectVehicle exception: " + ex);
                Game.DisplayNotification("~r~Suspect vehicle spawn error.");
            }
        }
        
        /// <summary>
        /// Compares the upper-cased model name with a fixed list of seven SUVs. A null or deleted
        /// vehicle returns false.
        /// </summary>
        private bool IsSUV(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists())
                return false;

            string model = vehicle.Model.Name.ToUpperInvariant();

            return model == "BALLER" ||
                   model == "BALLER2" ||
                   model == "GRANGER" ||
                   model == "CAVALCADE" ||
                   model == "CAVALCADE2" ||
                   model == "ROCOTO" ||
                   model == "HUNTLEY";
        }

        /// <summary>
        /// Waits until the player is inside the heli and within 15 units of its spawn. It then
        /// removes the route and area blips, draws the search zone, and moves to InHeliSearchZone.
        /// If the heli vanished, it respawns it first.
        /// </summary>
        private void HandleGoToHeli()
        {
            if (heli == null || !heli.Exists())
            {
                Log("Heli missing in GoToHeli, respawning.");
                SpawnHeli();

                if (heli == null || !heli.Exists())
                    return;
            }

            // Both conditions are required, so a player who already took off before this tick
            // stays in GoToHeli until back within 15 units.
            if (player.DistanceTo(heliSpawn) < 15f &&
                player.IsInVehicle(heli, false))
            {
                heliBlip?.DisableRoute();
                heliBlip?.Delete();
                heliBlip = null;

                RemoveCalloutAreaBlip();

                Log("Player entered heli. Creating search zone.");
            
                CreateSearchZone();
            
                state = HeliVerifyState.InHeliSearchZone;

                SetState(HeliVerifyState.InHeliSearchZone,
                 "Player is in helicopter.");

                Game.DisplayNotification(
                    "~b~Search area marked. Fly into the zone to activate camera.");
            }
        }

        private
        void CreateSearchZone()
        {
            Log($"Creating search zone at {suspectSpawn} radius {zoneRadius:0.0}");

            zoneBlip = new Rage.Blip(suspectSpawn, zoneRadius)
            {
                Color = System.Drawing.Color.Yellow,
                Alpha = 0.4f
            };
        }

        /// <summary>
        /// Runs each tick while flying. It respawns the SUV if it is gone, ignores the heli while
        /// it is 350 or more units from suspectSpawn, shows the camera prompt once on entry, and
        /// opens the camera while the search key or controller button is held.
        /// </summary>
        private void HandleSearchZone()
        {
            if (heli == null || !heli.Exists())
            {
                Log("HandleSearchZone: heli missing.");
                return;
            }

            if (suspectVehicle == null || !suspectVehicle.Exists())
            {
                Log("Suspect vehicle is missing. Respawning now.");
                SpawnSuspectVehicle();

                if (suspectVehicle == null || !suspectVehicle.Exists())
                    return;
            }

            float heliDist = heli.DistanceTo(suspectSpawn);

            Log($"SearchZone tick | heliDist={heliDist:0.0} | state={state}");

            // Outside the zone the tick ends here. zoneHelpShown only limits the log line to once,
            // and no notification is shown.
            if (heliDist >= zoneRadius)
            {
                if (!zoneHelpShown)
                {
                    zoneHelpShown = true;
                    Log("Heli is outside search zone.");
                }

                return;
            }

            if (!cameraHelpShown)
            {
                cameraHelpShown = true;

                Game.DisplayNotification(
                    $"~y~Press {PluginConfig.SearchKey} to activate camera.\n" +
                    $"Keyboard: ~w~{PluginConfig.SearchKey}\n" +
                    $"Controller: ~w~{PluginConfig.SearchController}");

                Log("Player entered search zone. Waiting for E.");
            }

            // Holding E is sampled every frame. The verification check in HandleCamera reads only
            // a fresh press, so the press that opens the camera does not also verify.
            bool pressed =
                Game.IsKeyDownRightNow(PluginConfig.SearchKey) ||
                (PluginConfig.EnableControllerBindings &&
                 Game.IsControlPressed(0, PluginConfig.SearchController));

            if (!pressed)
                return;

            Log("E pressed inside search zone.");
            ActivateCamera();
        }

        /// <summary>
        /// Replaces any old camera with a new one 5 units above the heli, level (pitch and roll
        /// zero) and facing the heli's heading at 60 FOV. It freezes the heli so it holds still
        /// while the player is in the camera, then enters CameraActive.
        /// </summary>
        private void ActivateCamera()
        {
            Log("ActivateCamera called.");
            if (heli == null || !heli.Exists())
            {
                Log("ActivateCamera failed: heli missing.");
                return;
            }
            // Clean up old camera
            if (heliCamera != null)
            {
                try
                {
                    heliCamera.Active = false;
                    heliCamera.Delete();
                }
                catch
                {
                }

                heliCamera = null;
            }

            try
            {
                // Create camera only after player confirms.
                Vector3 camPos =
                    heli.Position + new Vector3(0.0f, 0.0f, 5.0f);

                Rotator camRot = heli.Rotation;
                camRot.Roll = 0.0f;
                camRot.Pitch = 0.0f;
                camRot.Yaw = heli.Heading;

                heliCamera = new Rage.Camera(false);
                heliCamera.Position = camPos;
                heliCamera.Rotation = camRot;
                heliCamera.FOV = 60.0f;

                heliCamera.Active = true;

                heli.IsPositionFrozen = true;
                heliFrozenByCamera = true;

                // Cleared so the first UpdateCameraMouseLook call captures and centers the cursor
                // without turning the fresh camera.
                mouseLookInitialized = false;
                
                cameraActive = true;

                SetState(HeliVerifyState.CameraActive,
                    "Camera created after E press.");

                ShowCameraControls();

                Log($"Camera created successfully | pos={camPos} rot={camRot}");
            }
            catch (Exception ex)
            {
                Log("ActivateCamera exception: " + ex);
                Game.DisplayNotification("~r~Camera could not be opened.");
            }
        }
        
        /// <summary>
        /// Picks the nearest vehicle, other than the heli, within 200 units of the camera and
        /// within 3.5 units of the view ray. The ray is built 1200 units long, but the 200-unit
        /// range filter means only vehicles near its first part can match.
        /// </summary>
        private Vehicle GetVehicleUnderCameraCrosshair()
        {
            if (heliCamera == null)
                return null;

            Vector3 start = heliCamera.Position;

            Vector3 end =
                start + (heliCamera.Direction * 1200.0f);

            Vehicle[] vehicles = World.GetAllVehicles();
            Vehicle nearest = null;

            // Of the vehicles that pass both tests, the one nearest the camera is returned. The
            // helicopter itself is skipped, as the camera sits just above it.
            foreach (Vehicle veh in vehicles)
            {
                if (!veh.Exists() || veh == heli)
                    continue;

                if (veh.DistanceTo(start) > 200.0f)
                    continue;

                bool nearLine =
                    IsPointNearLine(
                        veh.Position,
                        start,
                        end,
                        3.5f);

                // Among the candidates that pass, the one with the smallest distance to the camera
                // replaces the current pick, so a closer vehicle wins when several lie near the
                // ray.
                if (nearLine && (nearest == null || veh.DistanceTo(start) < nearest.DistanceTo(start)))
                    nearest = veh;
            }

            return nearest;
        }
        
        /// <summary>
        /// Projects the point onto the segment, clamps the projection to the segment, and compares
        /// the gap to the threshold. For example, a segment from (0,0,0) to (0,1200,0) and the
        /// point (2,600,0) give t = 0.5, closest point (0,600,0), and distance 2, which is within
        /// 3.5.
        /// </summary>
        private
        bool IsPointNearLine(
            Vector3 point,
            Vector3 lineStart,
            Vector3 lineEnd,
            float threshold)
        {
            Vector3 line = lineEnd - lineStart;
            Vector3 pointDir = point - lineStart;

            float t =
                Vector3.Dot(pointDir, line) /
                Vector3.Dot(line, line);

            // Clamping to 0..1 makes a point behind the camera measure against the camera position
            // itself, and not against the infinite line.
            t = MathHelper.Clamp(t, 0.0f, 1.0f);

            Vector3 closest =
                lineStart + (line * t);

            return point.DistanceTo(closest) <= threshold;
        }

        /// <summary>
        /// Per-frame handler for CameraActive. It applies the camera controls, exits on Backspace
        /// or CapsLock, and on a verify press checks the vehicle under the crosshair. The exit
        /// check comes first, so the player can always leave even after the target is confirmed.
        /// </summary>
        private void HandleCamera()
        {
            ProcessCameraControls();

            if (Game.IsKeyDownRightNow(System.Windows.Forms.Keys.Back) ||
                Game.IsKeyDownRightNow(System.Windows.Forms.Keys.Capital))
            {
                ExitCameraMode(false);
                return;
            }

            if (targetConfirmed)
                return;

            bool verifyPressed =
                Game.IsKeyDown(PluginConfig.SearchKey) ||
                (PluginConfig.EnableControllerBindings &&
                 Game.IsControlJustPressed(0, PluginConfig.SearchController));

            if (!verifyPressed)
                return;

            Log("E pressed in camera mode.");

            Vehicle targetVehicle =
                GetVehicleUnderCameraCrosshair();

            if (targetVehicle == null ||
                !targetVehicle.Exists())
            {
                Log("No vehicle detected under crosshair.");

                Game.DisplayNotification(
                    "~y~Dispatch: No vehicle detected.");

                return;
            }

            Log("Vehicle detected: " +
                targetVehicle.Model.Name +
                " plate=" +
                targetVehicle.LicensePlate);

            TryVerifyVehicle(targetVehicle);
        }
        
        /// <summary>
        /// Grades the aimed vehicle. A plate containing 8KX247 (case-insensitive) together with an
        /// SUV model confirms it. One of the two gives a possible match, and neither gives a
        /// negative. Only the full match changes state.
        /// </summary>
        private
        void TryVerifyVehicle(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists())
                return;

            bool plateMatch =
                !string.IsNullOrWhiteSpace(vehicle.LicensePlate) &&
                vehicle.LicensePlate
                    .ToUpperInvariant()
                    .Contains("8KX247");

            bool suvMatch = IsSUV(vehicle);

            if (plateMatch && suvMatch)
            {
                Game.DisplayNotification(
                    "~g~Dispatch: Confirmed. Air Unit has identified the target vehicle.");

                TargetConfirmed();
            }
            else if (plateMatch || suvMatch)
            {
                Game.DisplayNotification(
                    "~y~Dispatch: Possible match. Continue surveillance.");
            }
            else
            {
                Game.DisplayNotification(
                    "~r~Dispatch: Negative. Continue searching.");
            }
        }
        
        /// <summary>
        /// Applies mouse look, WASD/R/F movement along the camera's own axes, and wheel zoom for
        /// one frame. The FOV is clamped to 25..80. For example, a wheel delta of 120 takes 120 ×
        /// 0.05 = 6 off the FOV, so 60 becomes 54.
        /// </summary>
        private void ProcessCameraControls()
        {
            if (heliCamera == null ||
                !heliCamera.Exists())
                return;

            DisableCameraControls();
            UpdateCameraMouseLook();

            Vector3 move = Vector3.Zero;

            if (Game.IsKeyDownRightNow(System.Windows.Forms.Keys.W))
                move += heliCamera.Direction * CameraMoveSpeed;

            if (Game.IsKeyDownRightNow(System.Windows.Forms.Keys.S))
                move -= heliCamera.Direction * CameraMoveSpeed;

            if (Game.IsKeyDownRightNow(System.Windows.Forms.Keys.A))
                move -= heliCamera.RightVector * CameraMoveSpeed;

            if (Game.IsKeyDownRightNow(System.Windows.Forms.Keys.D))
                move += heliCamera.RightVector * CameraMoveSpeed;

            if (Game.IsKeyDownRightNow(System.Windows.Forms.Keys.R))
                move += heliCamera.UpVector * CameraMoveSpeed;

            if (Game.IsKeyDownRightNow(System.Windows.Forms.Keys.F))
                move -= heliCamera.UpVector * CameraMoveSpeed;

            // Movement only moves the camera; the heli stays frozen where it was.
            if (move != Vector3.Zero)
                heliCamera.Position += move;

            int wheel = Game.GetMouseWheelDelta();

            if (wheel != 0)
            {
                heliCamera.FOV = MathHelper.Clamp(
                    heliCamera.FOV - (wheel * MouseZoomSensitivity),
                    CameraMinFov,
                    CameraMaxFov);
            }
        }

        /// <summary>
        /// Runs once per callout. It removes the zone blip, unfreezes the SUV, spawns the ground
        /// units and then moves to GroundUnitsEnRoute, whose handler keeps the camera under player
        /// control.
        /// </summary>
        private void TargetConfirmed()
        {
            if (targetConfirmed) return;

            targetConfirmed = true;

            // Remove help marker
            zoneBlip?.Delete();
            zoneBlip = null;

            // Allow the SUV to move now
            if (suspectVehicle != null && suspectVehicle.Exists())
                suspectVehicle.IsPositionFrozen = false;

            SpawnGroundUnits();

            Game.DisplayNotification("~b~Target confirmed. Ground units responding.");

            SetState(
                HeliVerifyState.GroundUnitsEnRoute,
                "Target confirmed. Units dispatched.");
        }

        private
        bool IsConfirmedTarget()
        {
            if (suspectVehicle == null)
                return false;

            return suspectVehicle.LicensePlate.Contains("8KX");
        }
        
        /// <summary>
        /// Spawns two sirened cruisers and two foot officers near the SUV's current position, or
        /// near suspectSpawn if the SUV is gone, and sends them all to that point. The dispatch
        /// time is stamped last, after every spawn, so it marks when the units started moving.
        /// </summary>
        private void SpawnGroundUnits()
        {
            // Remove the suspect map blip if it exists
            suspectBlip?.Delete();

            try
            {
                // Determine target position
                Vector3 targetPos = suspectVehicle != null && 
                                    suspectVehicle.Exists() ? 
                                    suspectVehicle.Position : 
                                    suspectSpawn;

                // Spawn Positions 
                Vector3 police1Pos =
                    World.GetNextPositionOnStreet(
                        targetPos.Around(20f));

                Vector3 police2Pos =
                    World.GetNextPositionOnStreet(
                        targetPos.Around(35f));

                // Foot runners spawn directly beside suspect
                Vector3 runnerStart =
                    World.GetNextPositionOnStreet(
                        targetPos.Around(10f));

                // Fallback in case no street found
                if (police1Pos == Vector3.Zero)
                    police1Pos = targetPos.Around(15f);

                if (police2Pos == Vector3.Zero)
                    police2Pos = targetPos.Around(25f);

                if (runnerStart == Vector3.Zero)
                    runnerStart = targetPos.Around(5f);


                // Unit 1 Cruiser
                policeCar1 =
                    new Vehicle("POLICE",
                                police1Pos,
                                0f);

                // Unit 2 Cruiser
                policeCar2 =
                    new Vehicle("POLICE2",
                                police2Pos,
                                0f);

                if (policeCar1.Exists())
                {
                    policeCar1.IsPersistent = true;
                    policeCar1.IsSirenOn = true;
                }

                if (policeCar2.Exists())
                {
                    policeCar2.IsPersistent = true;
                    policeCar2.IsSirenOn = true;
                }

                if (policeCar1 != null && policeCar1.Exists())
                {
                    policeBlip1 = policeCar1.AttachBlip();
                    policeBlip1.Color = System.Drawing.Color.Blue;
                    policeBlip1.Scale = 0.6f;
                }

                if (policeCar2 != null && policeCar2.Exists())
                {
                    policeBlip2 = policeCar2.AttachBlip();
                    policeBlip2.Color = System.Drawing.Color.Blue;
                    policeBlip2.Scale = 0.6f;
                }

                // Driver 1
                if (policeCar1 != null && policeCar1.Exists())
                {
                    driver1 =
                        new Ped("S_M_Y_COP_01",
                                police1Pos,
                                0f);

                    driver1.WarpIntoVehicle(policeCar1, -1);
                    driver1.BlockPermanentEvents = true;

                    // The first cruiser drives with the listed traffic-obeying flags, while the
                    // second below uses VehicleDrivingFlags.Emergency. Both aim at the target
                    // position captured above, not at the SUV if it moves.
                    driver1.Tasks.DriveToPosition(
                        targetPos,
                        20f,
                        VehicleDrivingFlags.FollowTraffic |
                        VehicleDrivingFlags.YieldToCrossingPedestrians |
                        VehicleDrivingFlags.DriveAroundVehicles |
                        VehicleDrivingFlags.DriveAroundPeds |
                        VehicleDrivingFlags.DriveAroundObjects |
                        VehicleDrivingFlags.StopAtTrafficLights |
                        VehicleDrivingFlags.AllowWrongWay);
                }

                // Driver 2
                if (policeCar2 != null && policeCar2.Exists())
                {
                    driver2 =
                        new Ped("S_M_Y_COP_01",
                                police2Pos,
                                0f);

                    driver2.WarpIntoVehicle(policeCar2, -1);
                    driver2.BlockPermanentEvents = true;

                    driver2.Tasks.DriveToPosition(
                        targetPos,
                        20f,
                        VehicleDrivingFlags.Emergency);
                }

                // Spawn them close together
                runner1 =
                    new Ped("S_M_Y_COP_01",
                            runnerStart,
                            0f);

                runner2 =
                    new Ped("S_M_Y_COP_01",
                            runnerStart.Around(2f),
                            0f);

                // Foot Officer 1
                if (runner1 != null && runner1.Exists())
                {
                    runner1.BlockPermanentEvents = true;

                    // Foot officers go by navmesh to the target point; BlockPermanentEvents, set
                    // just above, keeps ambient events from pulling them off this task.
                    NativeFunction.Natives.TASK_FOLLOW_NAV_MESH_TO_COORD(
                        runner1,
                        targetPos.X,
                        targetPos.Y,
                        targetPos.Z,
                        2f,
                        -1,
                        1f,
                        true,
                        0f);
                }

                // Foot Officer 2
                if (runner2 != null && runner2.Exists())
                {
                    runner2.BlockPermanentEvents = true;

                    NativeFunction.Natives.TASK_FOLLOW_NAV_MESH_TO_COORD(
                        runner2,
                        targetPos.X,
                        targetPos.Y,
                        targetPos.Z,
                        2f,
                        -1,
                        1f,
                        true,
                        0f);
                }

                // Start timer for the prompt
                groundUnitsDispatchedTime = Game.GameTime;
                exitPromptShown = false;

                Log("Ground units spawned safely and moving towards suspect.");
            }
            catch (Exception ex)
            {
                Log("SpawnGroundUnits exception: " + ex);
            }
        }

        /// <summary>
        /// Keeps the camera under player control while the units approach. The return prompt
        /// appears once a cruiser is within 15 units or a foot officer within 5 units of the SUV,
        /// or 10 seconds after dispatch. After that, Backspace or CapsLock closes the camera and
        /// moves to ReturnToHeli.
        /// </summary>
        private void HandleGroundUnits()
        {
            Log("GroundUnits tick.");
            // Keep camera active 
            ProcessCameraControls();

            if (exitPromptShown)
            {
                if (Game.IsKeyDownRightNow(System.Windows.Forms.Keys.Back) ||
                    Game.IsKeyDownRightNow(System.Windows.Forms.Keys.Capital))
                {
                    ExitCameraMode(true);
                }
                return;
            }

            // Both values are unsigned milliseconds, so the difference is the time since dispatch;
            // for example, 10000 ms means 10 seconds.
            uint elapsed =
                Game.GameTime - groundUnitsDispatchedTime;

            bool unitsArrived = false;
            
            Vector3 targetPos =
                suspectVehicle != null && suspectVehicle.Exists() ?
                suspectVehicle.Position : suspectSpawn;

            if (policeCar1 != null &&
                policeCar1.Exists() &&
                policeCar1.DistanceTo(targetPos) < 15.0f)
                unitsArrived = true;

            if (policeCar2 != null &&
                policeCar2.Exists() &&
                policeCar2.DistanceTo(targetPos) < 15.0f)
                unitsArrived = true;

            if (runner1 != null &&
                runner1.Exists() &&
                runner1.DistanceTo(targetPos) < 5.0f)
                unitsArrived = true;

            if (runner2 != null &&
                runner2.Exists() &&
                runner2.DistanceTo(targetPos) < 5.0f)
                unitsArrived = true;

            // Show prompt if arrived, or if 10 seconds passed
            if (unitsArrived || elapsed >= 10000)
            {
                exitPromptShown = true;

                Game.DisplayNotification(
                    "~b~Units are on scene. Press CapsLock to return to the helicopter.");

                Log($"Prompt shown. UnitsArrived={unitsArrived}, Elapsed={elapsed}ms");
            }
        }
        
        /// <summary>
        /// Ends the callout normally once the player is back in the heli within 14 units of its
        /// spawn point.
        /// </summary>
        private void HandleReturn()
        {
            if (player.IsInVehicle(heli, false) &&
                heli.DistanceTo(heliSpawn) < 14f)
            {
                EndCallout();
            }
        }

        /// <summary>
        /// Deletes each blip, the marker object and the suspect driver that is set, and nulls every
        /// field, so a second call does nothing more.
        /// </summary>
        private void CleanupMarkers()
        {
            if (heliBlip != null)
            {
                heliBlip.Delete();
                heliBlip = null;
            }

            if (zoneBlip != null)
            {
                zoneBlip.Delete();
                zoneBlip = null;
            }

            if (suspectBlip != null)
            {
                suspectBlip.Delete();
                suspectBlip = null;
            }

            if (searchZoneMarker != null)
            {
                searchZoneMarker.Delete();
                searchZoneMarker = null;
            }

            if (suspectDriver != null)
            {
                try
                {
                    suspectDriver.Delete();
                }
                catch
                {
                }

                suspectDriver = null;
            }

            try
            {
                RemoveCalloutAreaBlip();
            }
            catch
            {
                Log("RemoveCalloutAreaBlip() not available in this build.");
            }
        }

        /// <summary>
        /// Teardown for both normal and forced endings. Setting Ended first makes the fiber loop
        /// stop after this tick. The heli is deleted only if the player is not sitting in it; the
        /// other spawned vehicles and peds are dismissed, and the blips are deleted before End() is
        /// called.
        /// </summary>
        private void EndCallout(bool force = false)
        {
            Log($"EndCallout called. force={force}");
            state = HeliVerifyState.Ended;
            cameraActive = false;

            if (heliCamera != null)
            {
                try
                {
                    heliCamera.Active = false;
                    heliCamera.Delete();
                }
                catch (Exception ex)
                {
                    Log("Camera cleanup exception: " + ex);
                }

                heliCamera = null;
            }

            // Delete all cameras to ensure gameplay control returns
            Rage.Camera.DeleteAllCameras();

            // A camera still open at the end froze the helicopter and hid the cursor; undo both.
            if (heliFrozenByCamera && heli != null && heli.Exists())
                heli.IsPositionFrozen = false;
            if (mouseLookInitialized)
                Cursor.Show();
            
            if (suspectVehicle != null)
            {
                suspectVehicle.IsPersistent = false;
            }

            // A player still inside the heli keeps it, so ending in flight does not drop them out
            // of the air.
            if (heli != null &&
                !player.IsInVehicle(heli, false))
            {
                heli.Delete();
            }
            
            // Cleanup for cars and peds
            if (policeCar1 != null && policeCar1.Exists()) policeCar1.Dismiss();
            if (policeCar2 != null && policeCar2.Exists()) policeCar2.Dismiss();
            if (suspectVehicle != null && suspectVehicle.Exists()) suspectVehicle.Dismiss();
            if (driver1 != null && driver1.Exists()) driver1.Dismiss();
            if (driver2 != null && driver2.Exists()) driver2.Dismiss();
            if (runner1 != null && runner1.Exists()) runner1.Dismiss();
            if (runner2 != null && runner2.Exists()) runner2.Dismiss();
            policeBlip1?.Delete();
            policeBlip2?.Delete();
            calloutAreaBlip?.Delete();
            CleanupMarkers();

            Game.DisplayNotification("~g~Callout ended.");

            End();
            Log("Callout fully ended.");
        }
    }
}
