// InjuredPedCallout.cs
//
// Injured pedestrian medical callout with a drivable ambulance dispatch.

using System;
using System.Drawing;
using LSPD_First_Response.Engine.Scripting.Entities;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;

namespace WestCoastCallouts.Callouts
{
    /// <summary>
    /// Runs a timed medical call: a patient in a random pose is spawned at one of fifteen fixed
    /// spots, and a loop fiber counts down a 90-second stability window while waiting for the
    /// player to request an ambulance. The request starts a chain of fibers, each handing off to
    /// the next. They spawn and drive the ambulance, poll until it has stopped near the scene, walk
    /// two doctors to the patient, then randomly either transport the patient or release them to
    /// wander. If the window runs out first, the patient is killed. All fibers test the shared
    /// calloutRunning flag, which CleanupEntities clears once, so every loop and post-sleep check
    /// stops after teardown.
    /// </summary>
    [CalloutInfo("Injured Ped", CalloutProbability.High)]
    public class InjuredPedCallout : Callout
    {
        /// <summary>
        /// Drives every random choice here: the scene spot, the patient pose, the ambulance spawn
        /// heading and the transport outcome.
        /// </summary>
        private readonly Random rng = new Random();

        /// <summary>
        /// Candidate scenes, each a ground position plus the heading the patient is spawned facing;
        /// one is picked uniformly each time the callout is offered.
        /// </summary>
        private readonly SceneSpot[] sceneSpots = new SceneSpot[]
        {
            new SceneSpot(new Vector3(-469.32f, 2858.04f, 33.92f), 100.37f),
            new SceneSpot(new Vector3(-1485.63f, 1778.10f, 86.43f), 156.56f),
            new SceneSpot(new Vector3(-1822.81f, 808.81f, 138.56f), 70.43f),
            new SceneSpot(new Vector3(-1039.66f, 250.32f, 64.25f), 268.84f),
            new SceneSpot(new Vector3(-757.75f, 151.20f, 63.29f), 186.09f),
            new SceneSpot(new Vector3(-597.00f, 116.18f, 59.82f), 265.66f),
            new SceneSpot(new Vector3(121.81f, -64.71f, 66.32f), 171.85f),
            new SceneSpot(new Vector3(50.06f, -103.16f, 55.80f), 71.81f),
            new SceneSpot(new Vector3(-319.99f, -645.46f, 32.29f), 85.62f),
            new SceneSpot(new Vector3(-873.08f, -851.21f, 18.74f), 131.30f),
            new SceneSpot(new Vector3(-736.37f, -1196.24f, 10.24f), 220.93f),
            new SceneSpot(new Vector3(-214.41f, -1501.55f, 31.06f), 286.29f),
            new SceneSpot(new Vector3(2.63f, -1470.28f, 30.04f), 255.33f),
            new SceneSpot(new Vector3(173.05f, -1513.31f, 28.85f), 238.45f),
            new SceneSpot(new Vector3(367.18f, -1967.12f, 23.98f), 245.77f)
        };

        /// <summary>
        /// A plain value pair, so the chosen spot is copied into sceneSpot whole.
        /// </summary>
        private struct SceneSpot
        {
            public Vector3 Position;
            public float Heading;
            public SceneSpot(Vector3 position, float heading) { Position = position; Heading = heading; }
        }

        /// <summary>
        /// Assigned only in OnBeforeCalloutDisplayed, then read by every later stage as the blip
        /// position, ambulance destination and spawn anchor.
        /// </summary>
        private SceneSpot sceneSpot;
        private Ped injuredPed;
        private Vehicle ambulance;
        private Ped ambulanceDriver;
        private Ped doctor1;
        private Ped doctor2;
        /// <summary>
        /// Recorded when the pose is picked so SpawnMedicalCrew can match the doctors' behavior to
        /// it.
        /// </summary>
        private bool patientStanding = false;

        private Blip sceneBlip;
        private Blip ambulanceBlip;

        /// <summary>
        /// Set just before MainLogic starts and cleared only in CleanupEntities; every loop and
        /// post-sleep check tests it so sleeping fibers stop acting once the scene is torn down.
        /// </summary>
        private bool calloutRunning = false;
        /// <summary>
        /// Latches the first request press, so holding the key across frames starts only one
        /// SpawnAmbulance fiber for the whole callout.
        /// </summary>
        private bool ambulanceRequested = false;
        private bool ambulanceArrived = false;
        /// <summary>
        /// Set only after both doctors exist; a failed doctor spawn leaves it false.
        /// </summary>
        private bool crewSpawned = false;
        /// <summary>
        /// Set by whichever of ResolveMedical or FailMedical runs first, so the other returns early
        /// and MainLogic's timeout no longer fires.
        /// </summary>
        private bool patientResolved = false;
        /// <summary>
        /// Together with patientTransported, decides in CleanupEntities whether the patient is
        /// dismissed into the world or deleted.
        /// </summary>
        private bool patientRecovered = false;
        /// <summary>
        /// One-shot guard: End, the delayed cleanup fiber and the error paths all call
        /// CleanupEntities, and only the first call does the teardown.
        /// </summary>
        private bool cleanupStarted = false;
        /// <summary>
        /// Also makes CleanupEntities dismiss the ambulance regardless of its argument, so it can
        /// drive off with the patient aboard.
        /// </summary>
        private bool patientTransported = false;
        /// <summary>
        /// Game-time millisecond stamps: the countdown is measured from calloutStartTime, and
        /// lastUiUpdate throttles the subtitle refresh.
        /// </summary>
        private uint calloutStartTime = 0;
        private uint lastUiUpdate = 0;
        /// <summary>
        /// Length of the stability window; the countdown shows 90 s at acceptance, and FailMedical
        /// runs once this much game time has passed with the case unresolved.
        /// </summary>
        private const int MedicalDurationMs = 90000;


        private void LogMedical(string msg)
        {
            Game.LogTrivial("[InjuredPedCallout] " + msg);
        }

        /// <summary>
        /// Null-and-exists checks used before entity access, since a handle can outlive the entity
        /// it refers to while a fiber sleeps.
        /// </summary>
        private static bool IsValid(Vehicle vehicle) => vehicle != null && vehicle.Exists();
        private static bool IsValid(Ped ped) => ped != null && ped.Exists();
        private static bool IsValid(Blip blip) => blip != null && blip.Exists();

        /// <summary>
        /// Starts the action on a new game fiber and returns at once; a null action just lets the
        /// fiber finish immediately.
        /// </summary>
        private void SafeStartFiber(string name, Action action)
        {
            GameFiber.StartNew(delegate
            {
                try
                {
                    action?.Invoke();
                }
                catch (Exception e)
                {
                    Game.LogTrivial($"[InjuredPedCallout] Fiber '{name}' failed: {e}");
                    // Any fiber failure ends the callout and tears down the whole scene rather
                    // than leaving half-spawned entities behind.
                    if (calloutRunning) End();
                }
            });
        }

        /// <summary>
        /// Decides whether the callout is offered. It returns false when the config disables it or
        /// its chance roll fails; otherwise it picks a spot and sets up the pre-acceptance area
        /// blip and message.
        /// </summary>
        public override bool OnBeforeCalloutDisplayed()
        {
            if (!PluginConfig.InjuredPedEnabled) return false;
            if (!PluginConfig.RollChance(PluginConfig.InjuredPedChance)) return false;

            // Next(Length) returns 0 to Length - 1, so each spot is equally likely.
            int spotIndex = rng.Next(sceneSpots.Length);
            sceneSpot = sceneSpots[spotIndex];

            ShowCalloutAreaBlipBeforeAccepting(sceneSpot.Position, 40f);
            // The callout is not offered while the player is within 30 units of the chosen spot.
            AddMinimumDistanceCheck(30f, sceneSpot.Position);

            CalloutMessage = "Injured Ped";
            CalloutPosition = sceneSpot.Position;

            return base.OnBeforeCalloutDisplayed();
        }

        /// <summary>
        /// Spawns and poses the patient, routes the player to it, then starts MainLogic. A false
        /// return or a thrown exception cleans up without the loop ever starting.
        /// </summary>
        public override bool OnCalloutAccepted()
        {
            // Stamped before anything is spawned, so the 90-second window counts from acceptance.
            calloutStartTime = Game.GameTime;
            try
            {
                injuredPed = new Ped("a_m_y_business_03", sceneSpot.Position, sceneSpot.Heading);
                if (!IsValid(injuredPed))
                {
                    Game.DisplayNotification("~r~Injured Ped~s~ failed to create the ped.");
                    // calloutRunning is still false here, so no fiber is running yet when End
                    // tears down.
                    End();
                    return false;
                }

                injuredPed.IsPersistent = true;
                // Blocking events and ragdoll keeps the patient in its looping pose instead of
                // reacting to or being knocked out of it by nearby activity.
                injuredPed.BlockPermanentEvents = true;
                injuredPed.IsInvincible = false;
                injuredPed.CanRagdoll = false;

                // The pose step has its own try, so an animation failure only logs and the callout
                // continues with an unposed patient.
                try
                {
                    GameFiber.Sleep(200);

                    // Coin flip: 0 lays the patient slumped on the ground, 1 leaves it standing in
                    // a stupor.
                    if (rng.Next(2) == 0)
                    {
                        patientStanding = false;
                        injuredPed.Tasks.PlayAnimation(
                            new AnimationDictionary("amb@world_human_bum_slumped@male@base"),
                            "base",
                            1.0f,
                            AnimationFlags.Loop
                        );
                    }
                    else
                    {
                        patientStanding = true;
                        injuredPed.Tasks.PlayAnimation(
                            new AnimationDictionary("amb@world_human_stupor@male@base"),
                            "base",
                            1.0f,
                            AnimationFlags.Loop
                        );
                    }
                }
                catch (Exception exInit)
                {
                    LogMedical("Initial injured ped animation failed: " + exInit.Message);
                }
                sceneBlip = new Blip(sceneSpot.Position)
                {
                    Color = Color.Orange,
                    Name = "Injured Ped"
                };
                sceneBlip.EnableRoute(Color.Orange);

                Game.DisplayNotification("~y~Dispatch:~s~ Medical assistance requested.");
                Game.DisplayNotification(
                    $"~y~Press {PluginConfig.AmbulanceRequestKey} or {PluginConfig.AmbulanceRequestController} button~s~ to request ambulance."
                );

                // Set only after every step above succeeded, so MainLogic's loop condition is true
                // when its fiber starts.
                calloutRunning = true;
                SafeStartFiber("MainLogic", MainLogic);
                return base.OnCalloutAccepted();
            }
            catch (Exception e)
            {
                Game.LogTrivial($"[InjuredPedCallout] OnCalloutAccepted failed: {e}");
                CleanupEntities(false);
                return false;
            }
        }

        /// <summary>
        /// Per-tick loop for the whole callout. It handles the debug end key, ends if the patient
        /// vanished, latches the ambulance request, refreshes the countdown subtitle and fails the
        /// patient on timeout. It stays alive after resolution until cleanup clears calloutRunning.
        /// </summary>
        private void MainLogic()
        {
            while (calloutRunning)
            {
                // Yields every pass so the loop runs once per game tick without stalling the game.
                GameFiber.Yield();

                // The keyboard debug key works whenever the debug option is on; the controller
                // button additionally needs controller bindings enabled.
                if (PluginConfig.EnableDebugEndKey &&
                    (Game.IsKeyDownRightNow(PluginConfig.DebugEndKey) ||
                     (PluginConfig.EnableControllerBindings &&
                      Game.IsControlPressed(0, PluginConfig.DebugEndController))))
                {
                    Game.DisplayNotification("~y~Callout ended manually.");
                    End();
                    return;
                }

                if (!IsValid(injuredPed))
                {
                    End();
                    return;
                }

                // Only the first press counts; ambulanceRequested stays true for the rest of the
                // callout, so a failed spawn cannot be requested again.
                if (!ambulanceRequested &&
                    (Game.IsKeyDownRightNow(PluginConfig.AmbulanceRequestKey) ||
                     Game.IsControlPressed(0, PluginConfig.AmbulanceRequestController)))
                {
                    ambulanceRequested = true;
                    Game.DisplayNotification("~b~Ambulance responding.");
                    SafeStartFiber("SpawnAmbulance", SpawnAmbulance);
                }

                // Unsigned subtraction still gives the right elapsed time if GameTime wraps.
                // Example: 30500 ms elapsed gives (90000 - 30500) / 1000 = 59 s, truncated toward
                // zero.
                uint elapsed = Game.GameTime - calloutStartTime;
                int remainingSeconds = (int)(MedicalDurationMs - elapsed) / 1000;

                // Past the window the difference goes negative: for example, 91000 ms elapsed
                // gives -1 s, which is shown as 0.
                if (remainingSeconds < 0)
                    remainingSeconds = 0;

                // The subtitle refreshes roughly every 900 ms and lasts 1000 ms, so each new one
                // replaces the last before it fades.
                if (Game.GameTime - lastUiUpdate > 900)
                {
                    lastUiUpdate = Game.GameTime;
                    Game.DisplaySubtitle(
                        $"~o~Patient stability: ~w~{remainingSeconds.ToString()}s",
                        1000);
                }

                // Once the case is resolved, the countdown keeps showing but no longer kills the
                // patient.
                if (!patientResolved && elapsed >= MedicalDurationMs)
                {
                    FailMedical();
                    End();
                    return;
                }
            }
        }

        /// <summary>
        /// Creates the ambulance on a street near the scene with a random driver, sends it toward
        /// the patient on a separate fiber, and hands off to CheckAmbulanceArrival. If the vehicle
        /// fails to spawn, it returns quietly and the callout keeps running until timeout.
        /// </summary>
        private void SpawnAmbulance()
        {
            try
            {
                if (!calloutRunning || !IsValid(injuredPed))
                    return;

                // Takes a random point around the scene at radius 105 and moves it to the next
                // street position, so the vehicle spawns on a road.
                Vector3 spawnPosition = World.GetNextPositionOnStreet(
                    sceneSpot.Position.Around(105f)
                );

                // The spawn heading is a random whole degree from 0 to 359.
                ambulance = new Vehicle(
                    "AMBULANCE",
                    spawnPosition,
                    rng.Next(0, 360)
                );

                if (!IsValid(ambulance))
                    return;

                ambulance.IsPersistent = true;
                ambulance.IsEngineOn = true;
                ambulance.IsSirenOn = true;

                ambulance.CreateRandomDriver();
                ambulanceDriver = ambulance.Driver;

                if (!IsValid(ambulanceDriver))
                {
                    // Without a driver the ambulance can never arrive, so the whole callout is
                    // torn down and ended.
                    if (calloutRunning) End();
                    return;
                }

                ambulanceDriver.BlockPermanentEvents = true;

                // The driving task is given on its own fiber after 400 ms, re-checking all
                // entities first because the callout may have ended meanwhile.
                GameFiber.StartNew(delegate
                {
                    GameFiber.Sleep(400);

                    if (!calloutRunning || !IsValid(ambulance) || !IsValid(ambulanceDriver) || !IsValid(injuredPed))
                        return;

                    // Drives at speed 10 with an accepted distance of 28. That is inside
                    // CheckAmbulanceArrival's 40-unit radius, so stopping where the task ends
                    // counts as arrival.
                    ambulanceDriver.Tasks.DriveToPosition(
                        ambulance,
                        sceneSpot.Position,
                        10f,
                        VehicleDrivingFlags.YieldToCrossingPedestrians |
                        VehicleDrivingFlags.DriveAroundVehicles |
                        VehicleDrivingFlags.DriveAroundPeds |
                        VehicleDrivingFlags.DriveAroundObjects |
                        VehicleDrivingFlags.AllowWrongWay |
                        VehicleDrivingFlags.AllowMedianCrossing,
                        28f
                    );
                });

                ambulanceBlip = ambulance.AttachBlip();
                if (IsValid(ambulanceBlip))
                {
                    ambulanceBlip.Color = Color.Orange;
                    ambulanceBlip.Name = "Ambulance";
                }

                // Runs as its own fiber; this one ends here once the blip is set.
                SafeStartFiber("CheckAmbulanceArrival", CheckAmbulanceArrival);
            }
            catch (Exception e)
            {
                Game.LogTrivial($"[InjuredPedCallout] SpawnAmbulance failed: {e}");
                if (calloutRunning) End();
            }
        }

        /// <summary>
        /// Polls each tick until the ambulance is within 40 units of the spot and still below speed
        /// 0.8 after a 1.5 s settle. It then turns the siren off and runs SpawnMedicalCrew on this
        /// same fiber. Any invalid entity or ended callout stops it without spawning the crew.
        /// </summary>
        private void CheckAmbulanceArrival()
        {
            try
            {
                LogMedical("CheckAmbulanceArrival started.");

                while (calloutRunning)
                {
                    GameFiber.Yield();

                    if (!IsValid(ambulance) || !IsValid(ambulanceDriver) || !IsValid(injuredPed))
                    {
                        LogMedical("Arrival check aborted due to invalid entity.");
                        return;
                    }

                    float dist = ambulance.DistanceTo(sceneSpot.Position);
                    // Logs on every tick while waiting, so the log grows with travel time.
                    LogMedical($"Ambulance distance={dist:0.00}, speed={ambulance.Speed:0.00}");

                    if (dist < 40f)
                    {
                        LogMedical("Ambulance reached arrival radius.");
                        // The wait lets a braking ambulance settle; if it is still faster than 0.8
                        // afterward, polling resumes and the check repeats on a later tick.
                        GameFiber.Sleep(1500);

                        if (!calloutRunning || !IsValid(ambulance))
                            return;

                        LogMedical($"Post-wait ambulance speed={ambulance.Speed:0.00}");

                        if (ambulance.Speed < 0.8f)
                        {
                            ambulanceArrived = true;
                            LogMedical("Ambulance confirmed stopped. Spawning crew.");
                            break;
                        }
                    }
                }

                // The loop also exits when calloutRunning turns false, so ambulanceArrived tells a
                // confirmed stop apart from a teardown.
                if (!calloutRunning || !ambulanceArrived)
                {
                    LogMedical("Arrival logic exited before crew spawn.");
                    return;
                }

                if (!IsValid(ambulance) || !IsValid(ambulanceDriver) || !IsValid(injuredPed))
                {
                    LogMedical("Entities invalid before SpawnMedicalCrew.");
                    return;
                }

                ambulance.IsSirenOn = false;
                SpawnMedicalCrew();
            }
            catch (Exception e)
            {
                LogMedical("CheckAmbulanceArrival failed: " + e);
                if (calloutRunning) End();
            }
        }

        /// <summary>
        /// Places two doctors 1.5 units to each side of the ambulance and walks them to spots
        /// flanking the patient. It then turns them to face the patient, matches their behavior to
        /// the pose and finally calls ResolveMedical. The sleeps block this fiber for about 19.6 s
        /// in total (0.3 + 9.5 + 1.8 + 8).
        /// </summary>
        private void SpawnMedicalCrew()
        {
            try
            {
                LogMedical($"SpawnMedicalCrew entered. crewSpawned={crewSpawned}, calloutRunning={calloutRunning}, " +
                        $"ambulanceValid={IsValid(ambulance)}, driverValid={IsValid(ambulanceDriver)}, pedValid={IsValid(injuredPed)}");

                // crewSpawned makes any later call return here once doctors exist.
                if (crewSpawned || !calloutRunning || !IsValid(ambulance) || !IsValid(ambulanceDriver) || !IsValid(injuredPed))
                {
                    LogMedical("SpawnMedicalCrew aborted by guard clause.");
                    return;
                }

                Vector3 ambPos = ambulance.Position;
                // RightVector points to the ambulance's right, so doctor1 spawns on the right side
                // and doctor2 on the left.
                Vector3 doctor1Pos = ambPos + ambulance.RightVector * 1.5f;
                Vector3 doctor2Pos = ambPos - ambulance.RightVector * 1.5f;

                LogMedical($"Ambulance position={ambPos}, speed={ambulance.Speed:0.00}, d1Pos={doctor1Pos}, d2Pos={doctor2Pos}");

                doctor1 = new Ped("s_m_m_doctor_01", doctor1Pos, 0f);
                doctor2 = new Ped("s_m_m_doctor_01", doctor2Pos, 0f);

                LogMedical($"Doctor spawn result: d1Valid={IsValid(doctor1)}, d2Valid={IsValid(doctor2)}");

                // If either doctor fails, both are deleted so there is never a lone doctor, and
                // crewSpawned stays false.
                if (!IsValid(doctor1) || !IsValid(doctor2))
                {
                    doctor1?.Delete();
                    doctor2?.Delete();
                    doctor1 = null;
                    doctor2 = null;
                    LogMedical("Doctor spawn failed. Crew will NOT be locked; retry remains possible.");
                    return;
                }

                doctor1.IsPersistent = true;
                doctor1.BlockPermanentEvents = true;

                doctor2.IsPersistent = true;
                doctor2.BlockPermanentEvents = true;

                crewSpawned = true;
                LogMedical("Crew spawn confirmed. crewSpawned set to true.");

                // Entities are re-checked after every sleep in this method, because teardown can
                // happen while the fiber waits.
                GameFiber.Sleep(300);

                if (!calloutRunning || !IsValid(injuredPed) || !IsValid(doctor1) || !IsValid(doctor2))
                {
                    LogMedical("Crew abort after spawn delay due to invalid entity.");
                    return;
                }

                // Targets sit 1.8 units ahead of the patient and 0.9 to either side. Example: a
                // patient at the origin facing north gives targets near (0.9, 1.8) and (-0.9,
                // 1.8).
                Vector3 pedPos1 = injuredPed.Position + injuredPed.ForwardVector * 1.8f + injuredPed.RightVector * 0.9f;
                Vector3 pedPos2 = injuredPed.Position + injuredPed.ForwardVector * 1.8f - injuredPed.RightVector * 0.9f;

                LogMedical($"Assigning movement to injured scene. pedPos1={pedPos1}, pedPos2={pedPos2}");

                // Speed 2.2, ending at the patient's heading; the last argument is the timeout,
                // and -1 leaves the walk unbounded, so the fixed 9.5 s sleep below decides when
                // the walk stage ends.
                doctor1.Tasks.GoStraightToPosition(pedPos1, 2.2f, injuredPed.Heading, 0.5f, -1);
                doctor2.Tasks.GoStraightToPosition(pedPos2, 2.2f, injuredPed.Heading, 0.5f, -1);

                GameFiber.Sleep(9500);

                if (!calloutRunning || !IsValid(doctor1) || !IsValid(doctor2))
                {
                    LogMedical("Crew invalid before animation stage.");
                    return;
                }

                // Clears any unfinished walk so the heading task takes over even if a doctor has
                // not reached its spot.
                doctor1.Tasks.ClearImmediately();
                doctor2.Tasks.ClearImmediately();

                // Headings are computed from current positions, since a doctor may have stopped
                // short of its target.
                float head1 = (injuredPed.Position - doctor1.Position).ToHeading();
                float head2 = (injuredPed.Position - doctor2.Position).ToHeading();

                doctor1.Tasks.AchieveHeading(head1);
                doctor2.Tasks.AchieveHeading(head2);

                // Gives the doctors time to finish turning before the looping task replaces the
                // heading task.
                GameFiber.Sleep(1800);

                // Keep doctor animation consistent with whether the patient is
                // standing or lying down.
                if (!patientStanding)
                {
                    // Lying down: doctors tend to the patient on the ground.
                    doctor1.Tasks.PlayAnimation(
                        new AnimationDictionary("amb@medic@standing@tendtodead@base"),
                        "base",
                        1.0f,
                        AnimationFlags.Loop);

                    doctor2.Tasks.PlayAnimation(
                        new AnimationDictionary("amb@medic@standing@tendtodead@base"),
                        "base",
                        1.0f,
                        AnimationFlags.Loop);
                }
                else
                {
                    // Standing: doctors stand alongside the patient.
                    doctor1.Tasks.StandStill(-1);
                    doctor2.Tasks.StandStill(-1);
                }

                LogMedical("Doctors are on scene and animating.");

                // The doctors work for 8 s before the outcome is decided.
                GameFiber.Sleep(8000);
                ResolveMedical();
            }
            catch (Exception e)
            {
                LogMedical("SpawnMedicalCrew exception: " + e);
                if (calloutRunning) End();
            }
        }
        /// <summary>
        /// Decides the outcome once. A coin flip either hands off to TransportPatient, or releases
        /// the patient, clears the doctors, sends the ambulance off empty and ends the callout 2.5
        /// s later.
        /// </summary>
        private void ResolveMedical()
        {
            try
            {
                if (patientResolved)
                    return;

                patientResolved = true;
                // rng.Next(2) returns 0 or 1, so transport and recovery are equally likely.
                bool needsTransport = rng.Next(2) == 1;

                if (needsTransport)
                {
                    Game.DisplayNotification("~o~Patient is unstable.~s~ Transport to hospital required.");
                    TransportPatient();
                }
                else
                {
                    patientRecovered = true;
                    Game.DisplayNotification("~g~Patient is stable.~s~ No hospital transport needed.");

                    if (IsValid(injuredPed))
                    {
                        injuredPed.Tasks.ClearImmediately();
                        // Dropping event blocking and persistence hands the patient back to normal
                        // game behavior so it can wander off.
                        injuredPed.BlockPermanentEvents = false;
                        injuredPed.IsPersistent = false;
                        injuredPed.CanRagdoll = true;
                        injuredPed.Tasks.Wander();
                    }

                    if (IsValid(doctor1))
                        doctor1.Tasks.ClearImmediately();

                    if (IsValid(doctor2))
                        doctor2.Tasks.ClearImmediately();

                    // patientTransported stays unset here; the patient is still dismissed at
                    // cleanup because patientRecovered is true.
                    SendAmbulanceAway(false);

                    // End after 2.5 s runs cleanup before SendAmbulanceAway's 12 s delayed
                    // cleanup, which then returns at the cleanupStarted guard.
                    SafeStartFiber("DelayedEnd", delegate
                    {
                        GameFiber.Sleep(2500);
                        End();
                    });
                }
            }
            catch (Exception e)
            {
                Game.LogTrivial($"[InjuredPedCallout] ResolveMedical failed: {e}");
                if (calloutRunning) End();
            }
        }

        /// <summary>
        /// Clears the doctors' and patient's tasks, puts the patient in the ambulance, sends it
        /// away with the transport flag and ends the callout after 1.5 s. Without a patient, it
        /// still sends the ambulance off.
        /// </summary>
        private void TransportPatient()
        {
            try
            {
                if (!IsValid(injuredPed))
                {
                    SendAmbulanceAway(true);
                    return;
                }

                if (IsValid(doctor1))
                    doctor1.Tasks.ClearImmediately();

                if (IsValid(doctor2))
                    doctor2.Tasks.ClearImmediately();

                // Drops the looping pose and keeps events blocked so the patient stays put for the
                // warp.
                injuredPed.Tasks.ClearImmediately();
                injuredPed.BlockPermanentEvents = true;

                if (IsValid(ambulance))
                {
                    injuredPed.WarpIntoVehicle(ambulance, -2);
                }

                Game.DisplayNotification("~b~Patient needs hospital care.~s~ Ambulance transporting now.");
                // With an invalid ambulance, SendAmbulanceAway cleans up at once and returns
                // before setting patientTransported, so the patient is then deleted rather than
                // dismissed.
                SendAmbulanceAway(true);

                SafeStartFiber("DelayedEnd", delegate
                {
                    GameFiber.Sleep(1500);
                    End();
                });
            }
            catch (Exception e)
            {
                LogMedical("TransportPatient failed: " + e);
                if (calloutRunning) End();
            }
        }

        /// <summary>
        /// Timeout path: marks the case resolved so ResolveMedical can no longer pick an outcome,
        /// kills the patient and sends any ambulance away; MainLogic calls End right after.
        /// </summary>
        private void FailMedical()
        {
            try
            {
                if (patientResolved)
                    return;

                patientResolved = true;
                patientRecovered = false;

                if (IsValid(injuredPed))
                {
                    injuredPed.Health = 0;
                    injuredPed.Kill();
                }

                // Called even when no ambulance was requested; an invalid ambulance makes
                // SendAmbulanceAway clean up immediately, and the dead patient is then deleted.
                SendAmbulanceAway(false);
            }
            catch (Exception e)
            {
                LogMedical("FailMedical failed: " + e);
                CleanupEntities(false);
            }
        }

        /// <summary>
        /// Drives the ambulance to a street point away from the scene, first replacing a missing
        /// driver, and schedules cleanup 12 s later. A true argument records that the patient rides
        /// along, so cleanup keeps both ambulance and patient in the world.
        /// </summary>
        private void SendAmbulanceAway(bool transportPatient)
        {
            try
            {
                if (!IsValid(ambulance))
                {
                    LogMedical("SendAmbulanceAway skipped: ambulance invalid.");
                    CleanupEntities(false);
                    return;
                }

                // A driver that no longer exists is replaced so the ambulance can still leave; if
                // that fails too, the ambulance stays where it is until cleanup.
                if (!IsValid(ambulanceDriver))
                {
                    LogMedical("Ambulance driver missing. Creating fallback driver for departure.");
                    ambulance.CreateRandomDriver();
                    ambulanceDriver = ambulance.Driver;

                    if (IsValid(ambulanceDriver))
                    {
                        ambulanceDriver.BlockPermanentEvents = true;
                        LogMedical("Fallback driver created successfully.");
                    }
                    else
                    {
                        LogMedical("Fallback driver creation failed.");
                    }
                }

                if (IsValid(ambulanceDriver))
                {
                    // Takes a random point around the scene at radius 300 and moves it to the next
                    // street position.
                    Vector3 leavePos = World.GetNextPositionOnStreet(
                        sceneSpot.Position.Around(300f)
                    );

                    ambulance.IsSirenOn = true;
                    LogMedical($"Sending ambulance away. leavePos={leavePos}, speed={ambulance.Speed:0.00}");

                    // Leaves faster than it arrived (18 versus 10) and considers the drive done
                    // within 20 units of the exit point.
                    ambulanceDriver.Tasks.DriveToPosition(
                        ambulance,
                        leavePos,
                        18f,
                        VehicleDrivingFlags.YieldToCrossingPedestrians |
                        VehicleDrivingFlags.DriveAroundVehicles |
                        VehicleDrivingFlags.DriveAroundPeds |
                        VehicleDrivingFlags.DriveAroundObjects |
                        VehicleDrivingFlags.AllowWrongWay |
                        VehicleDrivingFlags.AllowMedianCrossing,
                        20f
                    );
                }

                if (transportPatient)
                {
                    patientTransported = true;
                }

                // Fallback teardown if nothing calls End first; when End has already run, the
                // cleanupStarted guard makes this a no-op.
                SafeStartFiber("CleanupDelay", delegate
                {
                    GameFiber.Sleep(12000);
                    CleanupEntities(false);
                });
            }
            catch (Exception e)
            {
                LogMedical($"SendAmbulanceAway exception: {e}");
                CleanupEntities(false);
            }
        }

        /// <summary>
        /// Tears the scene down once and clears calloutRunning so every waiting fiber exits at its
        /// next check. Blips and doctors are deleted when they still exist. The patient, driver and
        /// ambulance are deleted or dismissed depending on the outcome flags and the argument.
        /// </summary>
        private void CleanupEntities(bool deleteAmbulance)
        {
            if (cleanupStarted)
                return;

            cleanupStarted = true;
            // Cleared first so every fiber loop and post-sleep check treats the callout as over
            // from here on.
            calloutRunning = false;

            try
            {
                if (IsValid(sceneBlip))
                    sceneBlip.Delete();

                if (IsValid(ambulanceBlip))
                    ambulanceBlip.Delete();

                if (IsValid(doctor1))
                    doctor1.Delete();

                if (IsValid(doctor2))
                    doctor2.Delete();

                // Transported or recovered patients are left in the world, released to the game.
                if (!patientTransported && !patientRecovered)
                {
                    // Reached after a timeout or any end before the case resolved, so a dead or
                    // still-injured patient is not left behind.
                    if (IsValid(injuredPed))
                        injuredPed.Delete();
                }
                else if (IsValid(injuredPed))
                    injuredPed.Dismiss();

                // Dismissed, not deleted, so the driver stays with a transporting ambulance.
                if (IsValid(ambulanceDriver))
                {
                    LogMedical("Dismissing ambulance driver.");
                    ambulanceDriver.Dismiss();
                }

                if (IsValid(ambulance))
                {
                    ambulance.IsPositionFrozen = false;
                    ambulance.IsSirenOn = false;

                    // A transporting ambulance is dismissed, not deleted, so it can finish its drive
                    // before the game removes it.
                    if (!patientTransported)
                    {
                        if (deleteAmbulance)
                        {
                            LogMedical("Deleting ambulance.");
                            ambulance.Delete();
                        }
                        else
                        {
                            LogMedical("Dismissing ambulance.");
                            ambulance.Dismiss();
                        }
                    }
                    else
                    {
                        LogMedical("Patient transported: leaving ambulance active so it can drive away.");
                        ambulance.Dismiss();
                    }
                }
            }
            catch (Exception e)
            {
                Game.LogTrivial($"[InjuredPedCallout] Cleanup failed: {e}");
            }
        }

        /// <summary>
        /// Runs cleanup before LSPDFR's own end so entities are released first. Fibers may call
        /// this more than once, and the cleanup part of any repeat returns at once.
        /// </summary>
        public override void End()
        {
            CleanupEntities(false);
            base.End();
            Game.DisplayNotification("~b~Injured Ped~s~ concluded.");
        }
    }
}
