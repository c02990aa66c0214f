/*
 * Runs a callout scene in which a woman waits at a street spot and an NPC client car drives up to
 * her, while the player watches, talks to her or orders her away. Once accepted, MainLogic loops
 * on its own fiber every frame and reacts to distances, keys and entity state. Short fibers
 * started by the handlers do the delayed steps: the drive order, the accept-or-decline roll, the
 * replacement car and the timed endings. All of these share the boolean flags, the SceneState
 * value and the entity fields. Each delayed fiber checks calloutRunning before acting, and End
 * runs its cleanup once, no matter which path calls it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Rage;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;

namespace WestCoastCallouts.Callouts
{
    /// <summary>
    /// The attribute gives LSPDFR the callout's display name and a medium selection weight.
    /// </summary>
    [CalloutInfo("Solicitation", CalloutProbability.Medium)]
    public class SolicitationCallout : Callout
    {
        /// <summary>
        /// Copied from the chosen scene's HookerPos; it serves as the callout position, the route
        /// blip target and the centre of the fail-zone blip.
        /// </summary>
        private Vector3 scenePosition;
        /// <summary>
        /// Picked in OnBeforeCalloutDisplayed; every later spawn reads its positions and headings
        /// from this copy.
        /// </summary>
        private SolicitationScene currentScene;

        private Ped hooker;
        private Vehicle clientVehicle;
        private Ped clientDriver;
        private Blip sceneBlip;
        private Blip hookerBlip;
        private Blip vehicleBlip;
        private Blip failZoneBlip;

        /// <summary>
        /// This is the MainLogic loop condition, and every delayed fiber checks it before acting;
        /// only End sets it back to false.
        /// </summary>
        private bool calloutRunning = false;
        private bool playerArrived = false;
        /// <summary>
        /// Set when either the talk key or the order-away key is acted on, so only one of the two
        /// dialogues can ever run per callout.
        /// </summary>
        private bool talkDone = false;
        /// <summary>
        /// Set only by the acceptance fiber after its 2.5 s check; once true, the stuck check and
        /// the loiter zone stop applying and the traffic-stop key becomes live.
        /// </summary>
        private bool hookerInCar = false;
        private bool carApproaching = false;
        private bool carStopped = false;
        /// <summary>
        /// Limits the traffic-stop handling to one attempt per car; it is reset whenever a new car
        /// is spawned.
        /// </summary>
        private bool stopAttempted = false;
        private bool pursuitStarted = false;
        private bool failed = false;

        /// <summary>
        /// A car counts as stuck only after staying below speed 1.0 continuously for this long.
        /// </summary>
        private const int CarStuckTimeoutMs = 20000;
        /// <summary>
        /// A value of -1 means no slow period is being timed.
        /// </summary>
        private int carStuckStartTick = -1;
        /// <summary>
        /// Counts every spawn of a client car, including stuck respawns and replacements after a
        /// refusal. StartConversation's delayed retry spawns a car only while this is below 5.
        /// </summary>
        private int approachAttempt = 0;

        /// <summary>
        /// Used as the blip radius and as the player-to-woman distance that starts the loiter
        /// timer. It is also passed as the cruise speed when the car leaves with her.
        /// </summary>
        private const float FailZoneRadius = 24f;
        private const int FailZoneGraceMs = 8000;
        /// <summary>
        /// Holds the tick at which the player came within the zone, or -1 while the player is
        /// outside it.
        /// </summary>
        private int failZoneEnteredAt = -1;
        /// <summary>
        /// Holds the tick of the last countdown hint, so that the help text is refreshed at most
        /// once a second.
        /// </summary>
        private int failZoneLastHintTick = 0;

        /// <summary>
        /// End can be reached from the loop and from several timed fibers; this flag makes its
        /// cleanup run a single time.
        /// </summary>
        private bool cleanupScheduled = false;
        /// <summary>
        /// The pursuit handle is only meaningful once pursuitStarted is true.
        /// </summary>
        private LHandle pursuit;
        private readonly Random rng = new Random();

        /// <summary>
        /// Each entry holds a standing spot and heading for the woman plus a vehicle spot and
        /// heading. The client car spawns on a ring around HookerPos and faces VehicleHeading.
        /// </summary>
        private readonly SolicitationScene[] scenes = new SolicitationScene[]
        {
            new SolicitationScene(new Vector3(321.52f, -209.21f, 54.08f), 160.00f, new Vector3(315.10f, -207.30f, 54.08f), 340.00f),
            new SolicitationScene(new Vector3(-43.80f, -1756.10f, 29.42f), 90.00f, new Vector3(-50.30f, -1756.00f, 29.42f), 270.00f),
            new SolicitationScene(new Vector3(115.20f, -1028.15f, 29.28f), 180.00f, new Vector3(108.90f, -1029.00f, 29.28f), 0.00f),
            new SolicitationScene(new Vector3(-268.85f, 6238.50f, 31.49f), 280.00f, new Vector3(-261.85f, 6241.50f, 31.49f), 100.00f),
            new SolicitationScene(new Vector3(1695.50f, 4792.25f, 42.00f), 30.00f, new Vector3(1702.60f, 4797.10f, 42.00f), 210.00f),
            new SolicitationScene(new Vector3(810.20f, -1034.50f, 26.10f), 15.00f, new Vector3(817.20f, -1031.80f, 26.10f), 195.00f),
            new SolicitationScene(new Vector3(-708.85f, -913.10f, 19.22f), 140.00f, new Vector3(-716.50f, -912.20f, 19.22f), 320.00f),
            new SolicitationScene(new Vector3(2568.40f, 383.80f, 108.46f), 180.00f, new Vector3(2561.80f, 386.60f, 108.46f), 0.00f),
        };

        private readonly string[] hookerModels = new string[] { "s_f_y_hooker_01", "s_f_y_hooker_02", "a_f_y_tourist_01", "a_f_y_business_02" };
        private readonly string[] clientModels = new string[] { "a_m_m_business_01", "a_m_y_business_02", "a_m_y_hipster_01", "a_m_y_genstreet_01" };
        private readonly string[] clientVehicles = new string[] { "ASEA", "BLISTA", "ASTEROPE", "FELON", "SULTAN", "WINDSOR", "F620", "TAILGATER" };
        private readonly string[] officerLines = new string[] { "Police department. Talk to me.", "Step away from the vehicle.", "What is going on here?", "Stay calm and keep your hands visible." };
        private readonly string[] hookerLines = new string[] { "You need something officer?", "I am just standing here.", "Leave me alone.", "I did not do anything." };
        /// <summary>
        /// HandleVehicleArrival acts only in CarApproaching. The loop's loiter check is skipped in
        /// HookerAccepted and VehicleLeaving. A refusal moves the state to HookerDeclined and later
        /// back to WaitingForCar.
        /// </summary>
        private enum SceneState { WaitingForCar, CarApproaching, CarStopped, HookerAccepted, HookerDeclined, VehicleLeaving, Pursuit, Completed, Failed }
        private SceneState currentState = SceneState.WaitingForCar;

        private struct SolicitationScene
        {
            public Vector3 HookerPos;
            public float HookerHeading;
            public Vector3 VehiclePos;
            public float VehicleHeading;

            public SolicitationScene(Vector3 hookerPos, float hookerHeading, Vector3 vehiclePos, float vehicleHeading)
            {
                HookerPos = hookerPos;
                HookerHeading = hookerHeading;
                VehiclePos = vehiclePos;
                VehicleHeading = vehicleHeading;
            }
        }

        /// <summary>
        /// Writes to the RAGE log with a fixed prefix, so that this callout's lines can be picked
        /// out.
        /// </summary>
        private void Log(string message) { Game.LogTrivial("[Solicitation1] " + message); }

        /// <summary>
        /// Picks a uniform angle and a distance in [minDist, maxDist) and returns that point on a
        /// flat ring around basePos. For example, an angle of 0 and a distance of 100 give X + 100
        /// with Y unchanged. Z is copied from basePos, so the point is not adjusted to the ground
        /// height.
        /// </summary>
        private Vector3 GetOffsetSpawnPosition(Vector3 basePos, float minDist, float maxDist)
        {
            float angle = (float)(rng.NextDouble() * Math.PI * 2.0);
            float dist = minDist + (float)rng.NextDouble() * (maxDist - minDist);
            return new Vector3(basePos.X + (float)Math.Cos(angle) * dist, basePos.Y + (float)Math.Sin(angle) * dist, basePos.Z);
        }

        /// <summary>
        /// Returning false before base is called cancels the offer. This happens when the callout
        /// is disabled, when the configured chance roll fails, or when no scene at least 140 units
        /// from the player is found.
        /// </summary>
        public override bool OnBeforeCalloutDisplayed()
        {
            if (!PluginConfig.SolicitationEnabled) return false;
            if (!PluginConfig.RollChance(PluginConfig.SolicitationChance)) return false;
            Log("OnBeforeCalloutDisplayed");
            Vector3 playerPos = Game.LocalPlayer.Character.Position;
            int tries = 0;
            // The scenes are drawn at random with replacement, up to 20 times. A player standing
            // at one scene makes only that scene fail the distance test, so repeated draws usually
            // find another.
            do { currentScene = scenes[rng.Next(scenes.Length)]; scenePosition = currentScene.HookerPos; tries++; }
            while (scenePosition.DistanceTo(playerPos) < 140f && tries < 20);
            // Rechecked because the loop also stops after 20 tries, and the last draw may still be
            // too close.
            if (scenePosition.DistanceTo(playerPos) < 140f) return false;
            ShowCalloutAreaBlipBeforeAccepting(scenePosition, 30f);
            AddMinimumDistanceCheck(20f, scenePosition);
            CalloutMessage = "Solicitation";
            CalloutPosition = scenePosition;
            Functions.PlayScannerAudioUsingPosition("CITIZENS_REPORT CRIME_SUSPICIOUS_PERSON IN_OR_ON_POSITION", scenePosition);
            return base.OnBeforeCalloutDisplayed();
        }

        /// <summary>
        /// Places the route blip and spawns both parties before the loop starts, so MainLogic's
        /// first pass finds the woman, the car and the driver already set.
        /// </summary>
        public override bool OnCalloutAccepted()
        {
            Log("OnCalloutAccepted");
            Game.DisplayNotification("~b~Dispatch:~s~ Suspicious solicitation reported.");
            sceneBlip = new Blip(scenePosition);
            sceneBlip.Color = Color.OrangeRed;
            sceneBlip.Name = "Solicitation";
            sceneBlip.EnableRoute(Color.OrangeRed);
            SpawnHooker();
            SpawnClientVehicle();
            // This must be true before the fiber starts, because MainLogic runs only while the
            // flag is set and would otherwise exit at once.
            calloutRunning = true;
            GameFiber.StartNew(delegate { MainLogic(); });
            return base.OnCalloutAccepted();
        }

        /// <summary>
        /// Keeps the woman persistent and blocks permanent events, so she stays put and does not
        /// react on her own. It then builds the fail zone, which is centred on scenePosition, the
        /// same point as her position.
        /// </summary>
        private void SpawnHooker()
        {
            hooker = new Ped(hookerModels[rng.Next(hookerModels.Length)], currentScene.HookerPos, currentScene.HookerHeading);
            hooker.IsPersistent = true;
            hooker.BlockPermanentEvents = true;
            hookerBlip = hooker.AttachBlip();
            hookerBlip.Color = Color.HotPink;
            hookerBlip.Name = "Suspicious Person";
            CreateFailZone();
        }

        /// <summary>
        /// Runs every frame from MainLogic, only while a car is approaching and she is not in it.
        /// The first slow frame starts the timer and any frame at speed 1.0 or above clears it. For
        /// example, a car crawling at 0.5 from tick 1000 gives stuckFor 20001 at tick 21001 and is
        /// replaced.
        /// </summary>
        private void CheckVehicleStuck()
        {
            if (!carApproaching || hookerInCar || clientVehicle == null || !clientVehicle.Exists()) return;

            float speed = clientVehicle.Speed;
            bool movingSlowly = speed < 1.0f;

            if (movingSlowly)
            {
                if (carStuckStartTick < 0) carStuckStartTick = Environment.TickCount;
                int stuckFor = Environment.TickCount - carStuckStartTick;
                if (stuckFor > CarStuckTimeoutMs)
                {
                    Log("Vehicle stuck (speed-based) → respawning.");
                    Game.DisplayNotification("~r~Client vehicle stuck in traffic. Spawning replacement.");
                    ForceRespawnClientVehicle();
                    // The timer is cleared so that the replacement car gets a fresh 20-second
                    // window.
                    carStuckStartTick = -1;
                }
            }
            else
            {
                carStuckStartTick = -1;
            }
        }

        /// <summary>
        /// Unlike CleanupClientVehicleOnly, this deletes the car and driver outright instead of
        /// dismissing them. After resetting the flags to WaitingForCar it calls SpawnClientVehicle,
        /// which sets CarApproaching again and raises approachAttempt. An exception is only logged,
        /// and whatever was already removed stays removed.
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

                if (clientDriver != null && clientDriver.Exists())
                {
                    clientDriver.Delete();
                    clientDriver = null;
                }

                if (clientVehicle != null && clientVehicle.Exists())
                {
                    clientVehicle.Delete();
                    clientVehicle = null;
                }

                carApproaching = false;
                carStopped = false;
                stopAttempted = false;
                currentState = SceneState.WaitingForCar;

                SpawnClientVehicle();
            }
            catch (Exception e)
            {
                Log("ForceRespawnClientVehicle error: " + e.Message);
            }
        }

        /// <summary>
        /// Any earlier zone is removed first, so only one zone blip exists at a time. If the radius
        /// blip cannot be made, the field stays null; the loop's loiter check measures distance
        /// itself and does not need the blip.
        /// </summary>
        private void CreateFailZone()
        {
            RemoveFailZone();
            try
            {
                failZoneBlip = new Blip(scenePosition, FailZoneRadius);
                failZoneBlip.Color = Color.Red;
                failZoneBlip.Name = "Restricted Area";
            }
            catch
            {
                failZoneBlip = null;
            }
        }

        /// <summary>
        /// The loiter timer, the hint throttle and the help text are cleared even when no blip
        /// exists. The handoff branch of MainLogic calls this every frame, so the help line is
        /// blanked each frame while she is in the car.
        /// </summary>
        private void RemoveFailZone()
        {
            failZoneEnteredAt = -1;
            failZoneLastHintTick = 0;
            Game.DisplayHelp("");
            if (failZoneBlip != null && failZoneBlip.Exists())
            {
                try { failZoneBlip.Delete(); } catch { }
                failZoneBlip = null;
            }
        }

        private void SpawnClientVehicle()
        {
            Log("SpawnClientVehicle start");
            // A car replaced here (after a refusal or a talk) is released, not left persistent.
            CleanupClientVehicleOnly();
            // Spawns 80 to 140 units from her in a random direction; for example, a distance of
            // 100 at 90 degrees puts the car 100 units along +Y from her spot.
            Vector3 spawnPos = GetOffsetSpawnPosition(currentScene.HookerPos, 80f, 140f);
            clientVehicle = new Vehicle(clientVehicles[rng.Next(clientVehicles.Length)], spawnPos, currentScene.VehicleHeading);
            clientVehicle.IsPersistent = true;
            clientVehicle.IsEngineOn = true;
            clientDriver = new Ped(clientModels[rng.Next(clientModels.Length)], spawnPos, currentScene.VehicleHeading);
            clientDriver.IsPersistent = true;
            clientDriver.BlockPermanentEvents = true;
            // Seat index -1 is the driver's seat.
            clientDriver.WarpIntoVehicle(clientVehicle, -1);

            if (vehicleBlip != null && vehicleBlip.Exists()) vehicleBlip.Delete();
            if (clientVehicle != null && clientVehicle.Exists())
            {
                vehicleBlip = clientVehicle.AttachBlip();
                vehicleBlip.Color = Color.Yellow;
                vehicleBlip.Name = "Client Vehicle";
            }

            // These flags are what MainLogic uses to treat this car as approaching, so they are
            // set only after the car, driver and blip exist.
            carApproaching = true;
            approachAttempt++;
            currentState = SceneState.CarApproaching;
            Log("SpawnClientVehicle done: " + clientVehicle.Model.Name + " / " + clientDriver.Model.Name);

            // IMPORTANT: do not command the new vehicle immediately. The game needs a few frames to create peds/blips.
            GameFiber.StartNew(delegate
            {
                GameFiber.Wait(1800);
                // The fields are read when the wait ends. If the car was replaced in the meantime,
                // the drive order goes to the current car; if the callout ended, nothing happens.
                if (!calloutRunning || clientVehicle == null || !clientVehicle.Exists() || clientDriver == null || !clientDriver.Exists())
                {
                    Log("Delayed cruise skipped because vehicle/driver invalid.");
                    return;
                }
                try
                {
                    // The car drives at speed 15 toward her spot. Arrival itself is detected in
                    // MainLogic once the car is within 10 units of her.
                    clientDriver.Tasks.DriveToPosition(currentScene.HookerPos, 15f, VehicleDrivingFlags.Normal);
                    Log("Client driver started drive.");
                }
                catch (Exception e)
                {
                    Log("Cruise error: " + e.Message);
                }
            });
        }

        /// <summary>
        /// Each pass yields one frame. It first runs the ending checks: the debug key, a failed or
        /// missing woman, and a missing car or driver. It then measures distances, checks for a
        /// stuck car, and handles arrival, the loiter zone, the dialogue keys, the hand-off and the
        /// end of a pursuit, in that order. Every exit calls End before leaving the loop.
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
                        Game.DisplayNotification("~y~Callout ended manually.");
                        End();
                        break;
                    }
                }

                // failed is set by the loiter timeout; the woman's field becomes null only in End.
                if (failed || hooker == null)
                {
                    Log("Ending because failed or hooker null.");
                    End();
                    break;
                }

                if (!hooker.Exists() || hooker.IsDead)
                {
                    Log("Ending because hooker missing or dead.");
                    End();
                    break;
                }

                // Important: null/missing client vehicle must NEVER instantly erase the callout.
                // It can be a temporary cleanup frame. Only explicit deletion/end should clear these.
                if (clientVehicle == null || clientDriver == null)
                {
                    Log("Vehicle/driver missing temporarily. state=" + currentState + ", hookerInCar=" + hookerInCar);
                    GameFiber.Wait(250);
                    continue;
                }

                // While still in WaitingForCar and she is not in a car, a lost car only makes the
                // loop wait. In any other state it ends the callout.
                if (!clientVehicle.Exists() || !clientDriver.Exists() || clientVehicle.IsDead || clientDriver.IsDead)
                {
                    if (!hookerInCar && currentState == SceneState.WaitingForCar)
                    {
                        Log("Client vehicle/driver gone while waiting. Spawning replacement car.");
                        GameFiber.Wait(250);
                        continue;
                    }
                    Log("Ending because client vehicle/driver missing after pickup started.");
                    End();
                    break;
                }

                if (hooker.IsDead || clientDriver.IsDead || clientVehicle.IsDead)
                {
                    Log("Ending: hooker dead.");
                    End();
                    break;
                }

                // Both distances are computed once per frame and reused by the checks below.
                float playerToHooker = Game.LocalPlayer.Character.DistanceTo(hooker);
                float playerToVehicle = Game.LocalPlayer.Character.DistanceTo(clientVehicle);
                CheckVehicleStuck();

                // Coming within 40 units counts as arrival, which happens once: the route blip is
                // removed and the key hints are shown.
                if (!playerArrived && playerToHooker < 40f)
                {
                    playerArrived = true;
                    if (sceneBlip != null && sceneBlip.Exists()) { sceneBlip.DisableRoute(); sceneBlip.Delete(); }
                    Game.DisplayNotification("~y~Suspicious solicitation observed.");
                    Game.DisplayHelp("~y~X~s~ Talk    ~y~Y~s~ Order away");
                }

                // Player loitering/waiting near the area can make her leave after a short grace period.
                if (!hookerInCar && currentState != SceneState.HookerAccepted && currentState != SceneState.VehicleLeaving)
                {
                    // For example, if the player entered at tick 10000 and it is now 13500,
                    // zonePassed is 3500 and the hint shows (8000 − 3500) / 1000 = 4 seconds,
                    // since integer division rounds down. Once more than 8000 ms have passed, the
                    // callout fails.
                    if (playerToHooker < FailZoneRadius)
                    {
                        if (failZoneEnteredAt < 0) failZoneEnteredAt = Environment.TickCount;
                        int zonePassed = Environment.TickCount - failZoneEnteredAt;
                        int zoneRemaining = Math.Max(0, (FailZoneGraceMs - zonePassed) / 1000);

                        // failZoneLastHintTick starts at 0, so the first hint normally appears as
                        // soon as the player enters the zone.
                        if (Environment.TickCount - failZoneLastHintTick > 1000)
                        {
                            failZoneLastHintTick = Environment.TickCount;
                            Game.DisplayHelp("Leave the area: ~y~" + zoneRemaining + "~s~s remaining before failure.");
                        }

                        if (zonePassed > FailZoneGraceMs)
                        {
                            failed = true;
                            Game.DisplayNotification("~r~Girl noticed police presence and left.");
                            End();
                            break;
                        }
                    }
                    else
                    {
                        failZoneEnteredAt = -1;
                    }
                }

                // The talk keys are read only within 10 units and after arrival, and talkDone
                // closes this branch after the first key is acted on.
                if (playerArrived && !talkDone && playerToHooker < 10f)
                {
                    int dialogueStartTick = Environment.TickCount;
                    if (Game.IsKeyDownRightNow(PluginConfig.TalkKey) || Game.IsControlPressed(0, PluginConfig.TalkController))
                    {
                        talkDone = true;
                        // StartConversation and OrderAway wait on this fiber, so the loop pauses
                        // during the dialogue; the loiter timer is moved on by that time below.
                        StartConversation();
                    }
                    else if (Game.IsKeyDownRightNow(PluginConfig.OrderAwayKey) || Game.IsControlPressed(0, PluginConfig.OrderAwayController))
                    {
                        talkDone = true;
                        OrderAway();
                    }
                    // For example, a talk lasting 5000 ms moves the entry tick forward by 5000, so
                    // the dialogue time does not count toward the 8000 ms grace period.
                    if (failZoneEnteredAt >= 0) failZoneEnteredAt += Environment.TickCount - dialogueStartTick;
                }

                // HandleVehicleArrival sets carApproaching to false at once, so this fires a
                // single time per car.
                if (carApproaching && !hookerInCar && clientVehicle.DistanceTo(hooker) < 10f)
                {
                    HandleVehicleArrival();
                }

                if (hookerInCar && !pursuitStarted && !failed)
                {
                    // Runs on every frame of the hand-off, which keeps the timer cleared and the
                    // help line blank.
                    RemoveFailZone();

                    // Do not attempt Official Traffic Stop automatically.
                    // LSPDFR auto-stop spawns its own driver and disturbs this custom callout.
                    // Manual key only: lets the player/other mods handle the stop normally.
                    if (!stopAttempted && IsTrafficStopKeyPressed() && playerToVehicle < 40f)
                    {
                        stopAttempted = true;
                        HandleTrafficStopAttempt();
                    }
                }

                // Once the LSPDFR pursuit stops running, the callout ends.
                if (pursuitStarted && !Functions.IsPursuitStillRunning(pursuit))
                {
                    Log("Ending: pursuit finished.");
                    End();
                    break;
                }
            }

            // Runs after the loop has exited and orders the driver back toward her spot if the car
            // is still marked as approaching and is more than 25 units away.
            if (carApproaching && clientDriver != null && clientDriver.Exists() && clientVehicle != null)
            {
                if (clientVehicle.DistanceTo(currentScene.HookerPos) > 25f)
                {
                    try { clientDriver.Tasks.DriveToPosition(currentScene.HookerPos, 15f, VehicleDrivingFlags.Normal); } catch { }
                }
            }
        }

        /// <summary>
        /// Accepts either the configured keyboard key or the controller control, read on controller
        /// index 0.
        /// </summary>
        private bool IsTrafficStopKeyPressed()
        {
            return Game.IsKeyDownRightNow(PluginConfig.TrafficStopKey) || Game.IsControlPressed(0, PluginConfig.TrafficStopController);
        }

        /// <summary>
        /// The state guard stops a second trigger for the same car. A fiber waits 1.5 s and then
        /// rolls. On acceptance she gets into the front passenger seat; after a 2.5 s check the car
        /// is routed and then drives off. On refusal the car cruises away and a separate fiber
        /// spawns a replacement after 7 s.
        /// </summary>
        private void HandleVehicleArrival()
        {
            if (currentState != SceneState.CarApproaching) return;
            carApproaching = false;
            carStopped = true;
            currentState = SceneState.CarStopped;
            // Clear, not ClearImmediately, which would pull the driver out of the car.
            try { clientDriver.Tasks.Clear(); } catch { }
            try { clientVehicle.IsEngineOn = false; } catch { }
            Game.DisplayNotification("~y~Client vehicle stopped near the girl.");

            GameFiber.StartNew(delegate
            {
                GameFiber.Wait(1500);
                if (!calloutRunning || hooker == null || !hooker.Exists() || clientVehicle == null || !clientVehicle.Exists()) return;

                // rng.Next(0, 100) returns 0 to 99, so 35 of the 100 values mean she accepts.
                bool accepted = rng.Next(0, 100) < 35;
                if (accepted)
                {
                    Log("Vehicle arrived, roll accepted=" + accepted);
                    currentState = SceneState.HookerAccepted;
                    Game.DisplayNotification("~g~Girl accepted the ride.");
                    // Seat index 0 is the front passenger seat.
                    try { hooker.Tasks.EnterVehicle(clientVehicle, 0); } catch { }

                    // Give the game time for the enter task to actually put her in the car before we remove the zone.
                    GameFiber.Wait(2500);
                    if (hooker != null && hooker.Exists())
                        hookerInCar = hooker.IsInAnyVehicle(false);

                    if (hookerInCar)
                    {
                        RemoveFailZone();
                    }
                    else
                    {
                        // She is not in the car, so it cannot leave with her and nothing else
                        // would end the scene.
                        End();
                        return;
                    }

                    Game.DisplayNotification("~b~Girl entered the car.");
                    if (vehicleBlip != null && vehicleBlip.Exists())
                    {
                        // The blip turns red and gets a route, so the player can follow the car.
                        vehicleBlip.Color = Color.Red;
                        vehicleBlip.Name = "Client Vehicle";
                        vehicleBlip.EnableRoute(Color.Red);
                    }
                    GameFiber.Wait(1000);
                    if (clientVehicle != null && clientVehicle.Exists())
                    {
                        try
                        {
                            clientVehicle.IsEngineOn = true;
                        } catch { }
                        // The cruise speed here is FailZoneRadius, 24.
                        try { clientDriver.Tasks.CruiseWithVehicle(clientVehicle, FailZoneRadius, VehicleDrivingFlags.Normal); } catch { }
                        carStopped = false;
                        currentState = SceneState.VehicleLeaving;
                    }
                }
                else
                {
                    currentState = SceneState.HookerDeclined;
                    Log("Girl declined, vehicle leaving, waiting for replacement.");
                    Game.DisplayNotification("~y~Girl declined. Waiting for another car.");

                    try
                    {
                        // The earlier stop order is cleared before the cruise order, so the car
                        // actually pulls away at speed 22.
                        clientDriver.Tasks.Clear();
                        clientDriver.Tasks.CruiseWithVehicle(clientVehicle, 22f, VehicleDrivingFlags.Normal);
                    }
                    catch (Exception e)
                    {
                        Log("Declined branch cruise error: " + e.Message);
                    }

                    // IMPORTANT: do not use a blocking wait here, otherwise the loop may not respawn.
                    GameFiber.StartNew(delegate
                    {
                        GameFiber.Wait(7000);
                        if (!calloutRunning)
                        {
                            Log("Replacement spawn canceled because calloutRunning=false.");
                            return;
                        }
                        // A replacement is spawned only when she is present and not in any
                        // vehicle, so a late entry blocks it.
                        if (hooker != null && hooker.Exists() && !hooker.IsInAnyVehicle(false))
                        {
                            Log("Spawning replacement vehicle.");
                            // The flags are reset before spawning so the new car starts from a
                            // clean approach.
                            carApproaching = false;
                            carStopped = false;
                            stopAttempted = false;
                            currentState = SceneState.WaitingForCar;
                            SpawnClientVehicle();
                        }
                        else
                        {
                            Log("Replacement spawn skipped because hooker missing or already in car.");
                        }
                    });
                }
            });
        }

        /// <summary>
        /// rng.Next(0, 100) below 75 means the car stops: the driver's tasks are cut at once, the
        /// engine goes off, and the callout ends 5 s later unless a pursuit has begun. The other 25
        /// values start a pursuit.
        /// </summary>
        private void HandleTrafficStopAttempt()
        {
            if (clientVehicle == null || !clientVehicle.Exists() || clientDriver == null || !clientDriver.Exists()) return;
            if (rng.Next(0, 100) < 75)
            {
                Game.DisplayNotification("~g~Vehicle is stopping.");
                try { clientDriver.Tasks.ClearImmediately(); } catch { }
                try { clientVehicle.IsEngineOn = false; } catch { }
                currentState = SceneState.CarStopped;
                GameFiber.StartNew(delegate
                {
                    GameFiber.Wait(5000);
                    if (!calloutRunning) return;
                    if (!pursuitStarted) End();
                });
            }
            else
            {
                Game.DisplayNotification("~r~Driver is fleeing!");
                StartPursuit();
            }
        }

        /// <summary>
        /// Blocks the calling fiber for about 5 s while the two subtitle lines show, and checks
        /// calloutRunning afterwards. On values 0 to 54 she heads for a car, and a new one is
        /// spawned only if none is approaching and she is not in one. Otherwise she stands still
        /// with no time limit. One delayed retry after 5 s spawns a car only if none is approaching
        /// and fewer than 5 attempts have been made.
        /// </summary>
        private void StartConversation()
        {
            Game.DisplaySubtitle("~b~Officer:~s~ " + officerLines[rng.Next(officerLines.Length)], 3500);
            GameFiber.Wait(2500);
            Game.DisplaySubtitle("~o~Hooker:~s~ " + hookerLines[rng.Next(hookerLines.Length)], 3500);
            GameFiber.Wait(2500);
            if (!calloutRunning) return;

            if (rng.Next(0, 100) < 55)
            {
                Game.DisplayNotification("~y~The girl is going to the car.");
                if (!carApproaching && !hookerInCar)
                {
                    SpawnClientVehicle();
                }
            }
            else
            {
                Game.DisplayNotification("~g~Girl is waiting for another car.");
                if (hooker != null && hooker.Exists())
                {
                    try { hooker.Tasks.ClearImmediately(); hooker.Tasks.StandStill(-1); } catch { }
                }

                // Retry once so this explains the callout better than "nothing happens".
                GameFiber.StartNew(delegate
                {
                    GameFiber.Wait(5000);
                    if (calloutRunning && !hookerInCar && !carApproaching)
                    {
                        if (approachAttempt < 5) SpawnClientVehicle();
                    }
                });
            }
        }

        /// <summary>
        /// Blocks the calling fiber for about 2 s, sends her wandering, then ends the callout 6 s
        /// later on a separate fiber if it is still running.
        /// </summary>
        private void OrderAway()
        {
            Game.DisplaySubtitle("~b~Officer:~s~ Move along. Do not cause trouble here.", 3500);
            GameFiber.Wait(2000);
            Game.DisplaySubtitle("~o~Hooker:~s~ Fine officer.", 2500);
            if (hooker != null && hooker.Exists())
            {
                try { hooker.Tasks.ClearImmediately(); hooker.Tasks.Wander(); } catch { }
            }
            GameFiber.StartNew(delegate { GameFiber.Wait(6000); if (calloutRunning) End(); });
        }

        /// <summary>
        /// The guard prevents a second pursuit. The woman is added only if she is inside a vehicle.
        /// Setting pursuitStarted makes MainLogic watch the pursuit and end the callout when it
        /// finishes.
        /// </summary>
        private void StartPursuit()
        {
            if (pursuitStarted || clientDriver == null || !clientDriver.Exists()) return;
            pursuit = Functions.CreatePursuit();
            Functions.AddPedToPursuit(pursuit, clientDriver);
            if (hooker != null && hooker.Exists() && hooker.IsInAnyVehicle(false))
            {
                try { Functions.AddPedToPursuit(pursuit, hooker); } catch { }
            }
            Functions.SetPursuitIsActiveForPlayer(pursuit, true);
            pursuitStarted = true;
            currentState = SceneState.Pursuit;
            Game.DisplayNotification("~r~Pursuit initiated.");
            Game.DisplayHelp("");
        }

        /// <summary>
        /// The route is turned off before the blip is deleted. Dismiss releases the car and driver
        /// to the game instead of deleting them. The fields are nulled so that MainLogic's null
        /// check waits instead of touching released entities.
        /// </summary>
        private void CleanupClientVehicleOnly()
        {
            // This is only for the car/driver created by this callout.
            if (vehicleBlip != null && vehicleBlip.Exists())
            {
                vehicleBlip.DisableRoute();
                vehicleBlip.Delete();
                vehicleBlip = null;
            }

            if (clientDriver != null && clientDriver.Exists())
            {
                clientDriver.Dismiss();
                clientDriver = null;
            }

            if (clientVehicle != null && clientVehicle.Exists())
            {
                clientVehicle.Dismiss();
                clientVehicle = null;
            }
        }

        /// <summary>
        /// The log line is written on every call, but the guard lets only the first call clean up.
        /// Clearing calloutRunning stops the loop and makes any pending fiber skip its action. The
        /// blips and entities are then released, and a still-running pursuit is forced to end. A
        /// failed run shows an extra notification before the concluded notice.
        /// </summary>
        public override void End()
        {
            Log("End called. failed=" + failed + ", pursuitStarted=" + pursuitStarted + ", hookerInCar=" + hookerInCar);
            if (cleanupScheduled) return;
            cleanupScheduled = true;
            calloutRunning = false;
            base.End();

            Game.DisplayHelp("");

            if (sceneBlip != null && sceneBlip.Exists()) { sceneBlip.DisableRoute(); sceneBlip.Delete(); sceneBlip = null; }
            if (hookerBlip != null && hookerBlip.Exists()) { hookerBlip.Delete(); hookerBlip = null; }
            if (failZoneBlip != null && failZoneBlip.Exists()) { failZoneBlip.Delete(); failZoneBlip = null; }

            CleanupClientVehicleOnly();

            if (hooker != null && hooker.Exists()) { hooker.Dismiss(); hooker = null; }
            if (pursuitStarted && Functions.IsPursuitStillRunning(pursuit)) Functions.ForceEndPursuit(pursuit);
            if (failed) Game.DisplayNotification("~r~Solicitation~s~ failed.");
            Game.DisplayNotification("~b~Solicitation~s~ concluded.");
            currentState = SceneState.Completed;
        }
    }
}
