/*
 * Runs an LSPDFR domestic disturbance callout. It picks a scene point pushed off a street some
 * hundreds of units from the player, then spawns an arguing pair and sometimes a witness. It then
 * plays scripted dialogue that ends in one of six randomly rolled outcomes.
 * OnBeforeCalloutDisplayed chooses the location, and OnCalloutAccepted spawns the scene and starts
 * MainLogic on its own GameFiber. MainLogic polls every tick for arrival, proximity, key presses,
 * arrest or death, while dialogue and witness behaviour run on further fibers that share the
 * class's boolean flags. End sets calloutRunning false and endRequested true, which those loops
 * and waits check, then removes blips and dismisses the peds.
 */
using System;
using System.Linq;
using Rage;
using Rage.Native;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;

namespace WestCoastCallouts.Callouts
{
    /// <summary>
    /// LSPDFR registers the class through this attribute with Medium probability;
    /// OnBeforeCalloutDisplayed can still refuse the offer through the plugin's own enable flag and
    /// chance roll.
    /// </summary>
    [CalloutInfo("Domestic Disturbance", CalloutProbability.Medium)]
    public class DomesticDisturbanceCallout : Callout
    {
        /// <summary>
        /// One generator serves every random choice in the class: placement, line picking, witness
        /// gestures and the outcome roll.
        /// </summary>
        private readonly Random rng = new Random();

        /// <summary>
        /// Set by OnBeforeCalloutDisplayed and snapped to the street again by SpawnScene; spawn
        /// searches and the arrival distance are measured from it.
        /// </summary>
        private Vector3 scenePosition;

        /// <summary>
        /// The three scene peds exist only after SpawnScene runs; witness stays null in about half
        /// of the scenes.
        /// </summary>
        private Ped suspect;
        private Ped victim;
        private Ped witness;

        /// <summary>
        /// Route blip created on acceptance; its route is turned off on arrival and the blip is
        /// deleted in End.
        /// </summary>
        private Blip areaBlip;
        private Blip suspectBlip;

        /// <summary>
        /// Stays true from acceptance until End; the MainLogic loop, both witness fibers and
        /// AbortRequested all read it.
        /// </summary>
        private bool calloutRunning = false;
        /// <summary>
        /// playerArrived flips once at 25 units and also stops the witness's pre-arrival gesture
        /// loop; playerTalked lets only one dialogue fiber start; sceneStarted marks that the talk
        /// prompt was shown and the talk key is now read.
        /// </summary>
        private bool playerArrived = false;
        private bool playerTalked = false;
        private bool sceneStarted = false;

        private bool suspectRevealed = false;
        private bool suspectArrested = false;

        /// <summary>
        /// fleeStarted is set only by the flee outcome and unlocks the pursuit key; pursuitStarted
        /// keeps StartPursuit from creating a second pursuit.
        /// </summary>
        private bool pursuitStarted = false;
        private bool fleeStarted = false;
        /// <summary>
        /// Written by End and read through AbortRequested from the dialogue fiber; isEnding makes
        /// End run its cleanup only once.
        /// </summary>
        private volatile bool endRequested = false;
        private bool isEnding = false;

        /// <summary>
        /// scenarioType is rolled 0 to 5 in SpawnScene; lastFaceRefreshTime holds the TickCount of
        /// the last pre-arrival facing refresh.
        /// </summary>
        private int scenarioType = 0;
        private int lastFaceRefreshTime = 0;

        /// <summary>
        /// Set when the witness approach starts; whenever a witness was spawned, the talk prompt
        /// waits for this.
        /// </summary>
        private bool witnessTalkStarted = false;

        /// <summary>
        /// The handle returned by LSPDFR when StartPursuit creates the pursuit; pursuitStartTime
        /// records TickCount at that moment.
        /// </summary>
        private LHandle pursuitHandle;
        private int pursuitStartTime;
        private const int PursuitGraceMs = 7000;

        /// <summary>
        /// Last index shown from each line set, where -1 means none yet so the first pick is
        /// unrestricted; the victim and suspect slots are each shared by two arrays.
        /// </summary>
        private int lastPoliceIndex = -1;
        private int lastVictimIndex = -1;
        private int lastSuspectIndex = -1;
        private int lastWitnessIndex = -1;

        /// <summary>
        /// Every line array is read through GetNonRepeating, so each needs at least one entry; an
        /// array with one entry simply repeats it.
        /// </summary>
        private readonly string[] policeLines = new string[]
        {
            "Police department. I need a clear explanation of what is happening here.",
            "Keep your distance from each other. Talk to me one at a time.",
            "I was called for a disturbance. Start from the beginning.",
            "Slow everything down. Who initiated the argument?",
            "Step back and lower your voices. This can escalate quickly."
        };

        private readonly string[] victimLines = new string[]
        {
            "He started yelling again and throwing things around the room.",
            "I was just trying to talk, then everything escalated instantly.",
            "I feel unsafe when he gets like this, it happens too often.",
            "She keeps denying it, but I can’t even speak without being interrupted.",
            "It wasn’t just an argument, it turned aggressive very fast."
        };

        private readonly string[] suspectLines = new string[]
        {
            "That’s not how it happened, she is exaggerating everything.",
            "I didn’t touch anything, she’s twisting the story.",
            "You always believe her without hearing my side.",
            "This is ridiculous, I’m the one being provoked here.",
            "I am not the aggressor, she started shouting first."
        };

        /// <summary>
        /// Shown in alternation with argumentSuspectLines by PlayArgumentExchange, three lines
        /// each, before the officer speaks.
        /// </summary>
        private readonly string[] argumentVictimLines = new string[]
        {
            "You never listen until things get out of control!",
            "Stop interrupting me every single time!",
            "This is exactly why we always end up arguing!",
            "I asked you to calm down, not escalate it further!"
        };

        private readonly string[] argumentSuspectLines = new string[]
        {
            "You keep pushing me until I react!",
            "I am done being blamed for everything!",
            "You twist every situation against me!",
            "Stop acting like I am the only problem here!"
        };

        /// <summary>
        /// Shown three times as subtitles once the witness has walked up to the player.
        /// </summary>
        private readonly string[] witnessLines = new string[]
        {
            "Officer, over here! It started getting loud a few minutes ago.",
            "I called because they were shouting and it sounded serious.",
            "Please check — it looked like things were about to get worse.",
            "They have been arguing nonstop. I thought someone might get hurt.",
            "I saw the two of them going at each other before you arrived."
        };

        public override bool OnBeforeCalloutDisplayed()
        {
            // Both the enable flag and the chance roll can reject the offer before any placement
            // work is done.
            if (!PluginConfig.DomesticDisturbanceEnabled) return false;
            if (!PluginConfig.RollChance(PluginConfig.DomesticDisturbanceChance)) return false;

            Vector3 playerPosForSpawn = Game.LocalPlayer.Character.Position;

            // Up to 40 attempts widen the search ring by 25 units each; scenePosition stays zero
            // as the marker that nothing was found.
            int attempt = 0;
            scenePosition = Vector3.Zero;

            while (attempt < 40)
            {
                // Attempt 0 searches 350 units out, attempt 20 reaches 850 and attempt 39 reaches
                // 1325; from attempt 21 on the ring lies past the 850 limit below, so only street
                // snapping that pulls the point inward can pass.
                float distance = 350f + (attempt * 25f);
                Vector3 testPos = World.GetNextPositionOnStreet(playerPosForSpawn.Around(distance));

                Vector3 directionFromPlayer = testPos - playerPosForSpawn;
                directionFromPlayer.Normalize();

                // Perpendicular to the player-to-street direction in the horizontal plane, scaled
                // by 12 to 19 (Next's upper bound is exclusive) to push the scene off to one side
                // of the road, with a coin flip choosing the side.
                Vector3 lateralOffset = new Vector3(-directionFromPlayer.Y, directionFromPlayer.X, 0);
                float sideDistance = rng.Next(12, 20);

                if (rng.Next(2) == 0)
                    lateralOffset *= -1f;

                Vector3 candidate = testPos + (lateralOffset * sideDistance);
                // When no ground height is found, the candidate keeps the street point's Z.
                candidate.Z = World.GetGroundZ(candidate) ?? candidate.Z;

                float distanceFromPlayer = candidate.DistanceTo(playerPosForSpawn);

                // Keeps the scene between 180 and 850 units from the player.
                if (distanceFromPlayer < 180f || distanceFromPlayer > 850f)
                {
                    attempt++;
                    continue;
                }

                // The push can come out shorter than 12 because lateralOffset comes from a
                // normalized 3D direction, so a large height difference shrinks its horizontal
                // length; this requires at least 11 units off the street point.
                if (candidate.DistanceTo(testPos) < 11f)
                {
                    attempt++;
                    continue;
                }

                // Rejects candidates whose height is below -5.
                if (candidate.Z < -5f)
                {
                    attempt++;
                    continue;
                }

                scenePosition = candidate;
                break;
            }

            // If all 40 attempts fail, the scene falls back to a street point near a spot 600
            // units away, with none of the distance checks above.
            if (scenePosition == Vector3.Zero)
            {
                scenePosition = World.GetNextPositionOnStreet(playerPosForSpawn.Around(600f));
            }

            // Shows a 35-unit area blip while the offer is pending and registers LSPDFR's 25-unit
            // minimum distance check against the scene.
            ShowCalloutAreaBlipBeforeAccepting(scenePosition, 35f);
            AddMinimumDistanceCheck(25f, scenePosition);

            CalloutMessage = "Domestic Disturbance";
            CalloutPosition = scenePosition;

            Functions.PlayScannerAudioUsingPosition(
                "WE_HAVE CRIME_DOMESTIC_DISTURBANCE IN_OR_ON_POSITION",
                scenePosition
            );

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Game.DisplayNotification("~b~Dispatch:~s~ Reports of shouting and disturbance.");

            // victim is only assigned in SpawnScene, which runs after this, so here the blip is
            // placed at scenePosition before SpawnScene snaps it to the street.
            if (victim != null && victim.Exists())
            {
                areaBlip = new Blip(victim.Position);
            }
            else
            {
                areaBlip = new Blip(scenePosition);
            }
 
            areaBlip.Color = System.Drawing.Color.Yellow;
            areaBlip.EnableRoute(System.Drawing.Color.Yellow);

            // SpawnScene must finish before the fiber starts, because MainLogic ends the callout
            // at once if suspect is null.
            SpawnScene();

            // calloutRunning has to be true before MainLogic starts, or its loop would exit on the
            // first check.
            calloutRunning = true;
            GameFiber.StartNew(MainLogic);

            return base.OnCalloutAccepted();
        }

        /// <summary>
        /// Redraws until the index differs from the previous pick for this slot, then records it;
        /// e.g. with lastIndex 2 on a five-line array, a draw of 2 is rejected and a draw of 4 is
        /// returned. A one-line array skips the rule, and an empty array would fail on arr[0].
        /// </summary>
        private string GetNonRepeating(string[] arr, ref int lastIndex)
        {
            int idx;

            do
            {
                idx = rng.Next(arr.Length);
            }
            while (arr.Length > 1 && idx == lastIndex);

            lastIndex = idx;
            return arr[idx];
        }

        /// <summary>
        /// Dialogue and outcome steps check this between waits so they stop once the callout ended
        /// or either main ped was removed; death is not checked here.
        /// </summary>
        private bool IsSceneAlive()
        {
            return calloutRunning
                && victim != null && victim.Exists()
                && suspect != null && suspect.Exists();
        }

        /// <summary>
        /// The key counts while held, the controller button only on the frame it is pressed and
        /// only when controller bindings are enabled.
        /// </summary>
        private bool IsPursuitPressed()
        {
            return Game.IsKeyDownRightNow(PluginConfig.PursuitKey)
                || (PluginConfig.EnableControllerBindings && Game.IsControlJustPressed(0, PluginConfig.PursuitController));
        }

        private bool IsWitnessAlive()
        {
            return calloutRunning
                && witness != null
                && witness.Exists()
                && !witness.IsDead;
        }

        /// <summary>
        /// True once the callout stops running or End has been requested; the dialogue steps poll
        /// it.
        /// </summary>
        private bool AbortRequested => !calloutRunning || endRequested;

        /// <summary>
        /// Sleeps in 50 ms steps so End interrupts within about one step, and returns false when
        /// aborted; elapsed counts nominal steps, so 4000 ms means 80 waits, and real time runs
        /// longer if frames are slow.
        /// </summary>
        private bool WaitInterruptible(int ms)
        {
            int elapsed = 0;
            while (elapsed < ms)
            {
                if (AbortRequested) return false;
                GameFiber.Wait(50);
                elapsed += 50;
            }
            return !AbortRequested;
        }

        /// <summary>
        /// Tries up to six rings around center, with all eight directions in a fresh random order
        /// on each ring, and returns the first point that the native safe-coordinate lookup
        /// accepts, sits at or above -5 and passes IsSpawnAreaClear.
        /// </summary>
        private Vector3 FindSpawnPoint(Vector3 center, float minDistance, float maxDistance)
        {
            Vector3[] dirs = new Vector3[]
            {
                new Vector3(1f, 0f, 0f),   // East
                new Vector3(-1f, 0f, 0f),  // West
                new Vector3(0f, 1f, 0f),   // North
                new Vector3(0f, -1f, 0f),  // South
                new Vector3(0.7f, 0.7f, 0f),  // North-East
                new Vector3(-0.7f, 0.7f, 0f), // North-West
                new Vector3(0.7f, -0.7f, 0f), // South-East
                new Vector3(-0.7f, -0.7f, 0f) // South-West
            };

            for (int attempt = 0; attempt < 6; attempt++)
            {
                // Ring radius grows by 1.5 per attempt but is capped at maxDistance; for the
                // victim's 2.0 to 4.0 range that gives 2.0, 3.5, then 4.0 for the last four rings.
                float currentDist = Math.Min(minDistance + (attempt * 1.5f), maxDistance);

                // Ordering by a random key per element shuffles the directions on each ring.
                foreach (var d in dirs.OrderBy(_ => rng.Next()))
                {
                    Vector3 dir = d;
                    // Normalizing gives the 0.7 diagonals unit length, so every direction uses the
                    // same radius.
                    dir.Normalize();

                    Vector3 candidate = center + (dir * currentDist);
                    
                    Vector3 roadPos = World.GetNextPositionOnStreet(candidate);
                    // Snaps to the street only when the street point is within 15 units, so a
                    // distant road does not drag the ped away from the scene.
                    if (roadPos != Vector3.Zero && roadPos.DistanceTo(candidate) < 15f)
                    {
                        candidate = roadPos;
                    }

                    float? groundZ = World.GetGroundZ(candidate);
                    if (groundZ.HasValue)
                        candidate.Z = groundZ.Value;

                    // The native writes an adjusted position back into candidate through ref; when
                    // it reports failure, the direction is skipped.
                    if (!NativeFunction.Natives.GET_SAFE_COORD_FOR_PED<bool>(
                        candidate.X, candidate.Y, candidate.Z, false, ref candidate, 16))
                        continue;

                    if (candidate.Z < -5f) continue;

                    if (IsSpawnAreaClear(candidate))
                        return candidate;
                }
            }

            // Used when all 48 candidates fail: a street point near a random spot at maxDistance,
            // grounded but not checked for clearance.
            Vector3 fallback = World.GetNextPositionOnStreet(center.Around(maxDistance));
            float? fbZ = World.GetGroundZ(fallback);
            if (fbZ.HasValue)
                fallback.Z = fbZ.Value;

            return fallback;
        }

        /// <summary>
        /// Rejects a point when the natives report a mission entity inside a 2-unit box around it
        /// or an occupied position within a 2-unit radius, under the flags shown.
        /// </summary>
        private bool IsSpawnAreaClear(Vector3 pos)
        {
            if (NativeFunction.Natives.IS_POINT_OBSCURED_BY_A_MISSION_ENTITY<bool>(
                pos.X, pos.Y, pos.Z,
                2f, 2f, 2f,
                0))
                return false;

            if (NativeFunction.Natives.IS_POSITION_OCCUPIED<bool>(
                pos.X, pos.Y, pos.Z,
                2f,
                false, true, true, false, false, 0, false))
                return false;

            return true;
        }

        private void StartPursuit()
        {
            // Returns early if a pursuit already exists or the suspect is missing or dead, so
            // repeated key presses create only one pursuit.
            if (pursuitStarted || suspect == null || !suspect.Exists() || suspect.IsDead)
                return;

            pursuitStarted = true;
            pursuitStartTime = Environment.TickCount;

            Game.DisplayNotification("~r~Pursuit initiated.");

            if (suspectBlip != null && suspectBlip.Exists())
            {
                suspectBlip.Delete();
                suspectBlip = null;
            }

            // Clearing BlockPermanentEvents and the current tasks returns the suspect to AI
            // control before LSPDFR adds it to the pursuit.
            suspect.BlockPermanentEvents = false;
            suspect.Tasks.ClearImmediately();

            // GameFiber.Wait means this must run on a fiber; MainLogic is the caller.
            GameFiber.Wait(200);

            pursuitHandle = Functions.CreatePursuit();
            Functions.AddPedToPursuit(pursuitHandle, suspect);
            Functions.SetPursuitIsActiveForPlayer(pursuitHandle, true);
        }

        /// <summary>
        /// Snaps the scene to the street, places victim and suspect 2 to 5 units from it, sets them
        /// arguing with looped animations, optionally adds a witness 6 to 10 units away and rolls
        /// the outcome.
        /// </summary>
        private void SpawnScene()
        {
            Vector3 roadPos = World.GetNextPositionOnStreet(scenePosition);
            if (roadPos != Vector3.Zero)
                scenePosition = roadPos;

            Vector3 victimPos = FindSpawnPoint(scenePosition, 2.0f, 4.0f);
            Vector3 suspectPos = FindSpawnPoint(scenePosition, 2.5f, 5.0f);

            victim = new Ped("a_f_y_business_02", victimPos, 0f);
            suspect = new Ped("a_m_m_business_01", suspectPos, 0f);

            // Persistence keeps the game from removing the peds while the callout runs, and End
            // dismisses them; blocking permanent events keeps them on their scripted tasks instead
            // of reacting to their surroundings.
            victim.IsPersistent = true;
            suspect.IsPersistent = true;

            victim.BlockPermanentEvents = true;
            suspect.BlockPermanentEvents = true;

            FaceEachOther();

            // The pause sits between the turn tasks and the looped animations assigned next, and
            // it blocks the calling fiber for half a second.
            GameFiber.Wait(500);

            victim.Tasks.PlayAnimation("gestures@f@standing@casual", "gesture_point", 1f, AnimationFlags.Loop);
            suspect.Tasks.PlayAnimation("misscarsteal4@actor", "actor_berating_loop", 1f, AnimationFlags.Loop);

            // 50% witness
            if (rng.Next(0, 100) < 50)
            {
                // The witness ring starts farther out than the pair's, so the witness stands apart
                // from the argument.
                Vector3 witnessPos = FindSpawnPoint(scenePosition, 6.0f, 10.0f);
                witness = new Ped("a_m_y_business_01", witnessPos, 0f);

                witness.IsPersistent = true;
                witness.BlockPermanentEvents = true;

                witness.Tasks.StandStill(-1);
                // The pre-arrival fiber keeps turning the witness toward the player and gesturing
                // until playerArrived is set.
                StartWitnessPreArrivalBehavior();

                // An even split between two looped animations.
                if (rng.Next(0, 100) < 50)
                {
                    witness.Tasks.PlayAnimation("gestures@f@standing@casual", "gesture_come_here_soft", 1f, AnimationFlags.Loop);
                }
                else
                {
                    witness.Tasks.PlayAnimation("missfam4", "base", 1f, AnimationFlags.Loop);
                }
            }

            // Next(0, 6) yields 0 to 5, one for each branch of StartScenario, each with a
            // one-in-six chance.
            scenarioType = rng.Next(0, 6);
        }

        /// <summary>
        /// On its own fiber, every 1.8 to 3.2 seconds, turns the witness to the player and plays a
        /// one-shot gesture, the beckon three times in four on average. It stops on arrival, at
        /// End, or when the witness dies or is removed.
        /// </summary>
        private void StartWitnessPreArrivalBehavior()
        {
            if (witness == null || !witness.Exists())
                return;

            GameFiber.StartNew(() =>
            {
                while (calloutRunning
                    && !playerArrived
                    && witness != null
                    && witness.Exists()
                    && !witness.IsDead)
                {
                    FaceWitnessToOfficer();

                    if (rng.Next(100) < 75)
                    {
                        witness.Tasks.PlayAnimation("gestures@f@standing@casual", "gesture_come_here_soft", 1f, AnimationFlags.None);
                    }
                    else
                    {
                        witness.Tasks.PlayAnimation("gestures@f@standing@casual", "gesture_point", 1f, AnimationFlags.None);
                    }

                    GameFiber.Wait(rng.Next(1800, 3200));
                }
            });
        }

        /// <summary>
        /// Turns the witness and points its head at the player's character with no time limit; does
        /// nothing if either ped is missing.
        /// </summary>
        private void FaceWitnessToOfficer()
        {
            if (witness != null
                && witness.Exists()
                && Game.LocalPlayer != null
                && Game.LocalPlayer.Character != null
                && Game.LocalPlayer.Character.Exists())
            {
                NativeFunction.Natives.TASK_TURN_PED_TO_FACE_ENTITY(
                    witness,
                    Game.LocalPlayer.Character,
                    -1
                );

                NativeFunction.Natives.TASK_LOOK_AT_ENTITY(
                    witness,
                    Game.LocalPlayer.Character,
                    -1,
                    2048,
                    3
                );
            }
        }

        private void StartWitnessApproachAndTalk()
        {
            if (witness == null || !witness.Exists() || witness.IsDead)
                return;

            GameFiber.StartNew(() =>
            {
                if (!calloutRunning || witness == null || !witness.Exists() || witness.IsDead)
                    return;

                Vector3 approachTarget = Game.LocalPlayer.Character.Position.Around2D(2.0f);
                approachTarget.Z = World.GetGroundZ(approachTarget) ?? approachTarget.Z;

                NativeFunction.Natives.TASK_GO_TO_ENTITY(
                    witness,
                    Game.LocalPlayer.Character,
                    -1,
                    2.0f,
                    1.5f,
                    1.0f,
                    0,
                    0
                );

                // Polls every 200 ms until the witness is within 3 units; the loop has no time
                // limit.
                while (calloutRunning
                    && witness != null
                    && witness.Exists()
                    && !witness.IsDead
                    && witness.DistanceTo(Game.LocalPlayer.Character) > 3.0f)
                {
                    FaceWitnessToOfficer();
                    GameFiber.Wait(200);
                }

                if (!calloutRunning || witness == null || !witness.Exists() || witness.IsDead)
                    return;

                // Replaces the walk task with standing still, so the witness stays put while
                // speaking.
                witness.Tasks.Clear();
                witness.Tasks.StandStill(-1);

                FaceWitnessToOfficer();
                GameFiber.Wait(250);

                for (int i = 0; i < 3; i++)
                {
                    if (!calloutRunning || witness == null || !witness.Exists() || witness.IsDead)
                        return;

                    FaceWitnessToOfficer();

                    string line = GetNonRepeating(witnessLines, ref lastWitnessIndex);
                    Game.DisplaySubtitle("~y~Witness: ~s~" + line, 3500);
                    GameFiber.Wait(3600);
                }
            });
        }

        /// <summary>
        /// Runs once per game tick on the fiber started by OnCalloutAccepted. It checks the end
        /// conditions first, then arrival, the prompt, the talk key, the pursuit key and arrest,
        /// and returns right after calling End.
        /// </summary>
        private void MainLogic()
        {
            while (calloutRunning)
            {
                GameFiber.Yield();

                // The debug end key counts while held, the controller button while pressed.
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
               
                // A missing or dead suspect ends the callout in any phase, including during an
                // outcome.
                if (suspect == null || !suspect.Exists())
                {
                    End();
                    return;
                }

                if (suspect.IsDead)
                {
                    Game.DisplayNotification("~r~Suspect is deceased.");
                    End();
                    return;
                }

                // Arrival runs once, at the same 25 units used by the minimum distance check: the
                // pair stop arguing and face the player, the route is turned off and the witness
                // approach begins.
                if (!playerArrived &&
                    Game.LocalPlayer.Character.DistanceTo(scenePosition) < 25f)
                {
                    playerArrived = true;

                    // Clearing both peds' tasks stops the looped argument animations before the
                    // turn-to-officer tasks are issued.
                    victim.Tasks.ClearImmediately();
                    suspect.Tasks.ClearImmediately();

                    GameFiber.Wait(100);

                    FaceOfficer();

                    if (areaBlip != null && areaBlip.Exists())
                    {
                        areaBlip.DisableRoute();
                    }

                   
                    Game.DisplayNotification("~y~Dispatch:~s~ You hear shouting nearby.");

                    victim.Tasks.PlayAnimation(
                        "gestures@f@standing@casual",
                        "gesture_come_here_soft",
                        1f,
                        AnimationFlags.Loop
                    );

                    // witnessTalkStarted makes sure the approach fiber starts only once.
                    if (witness != null && witness.Exists() && !witnessTalkStarted)
                    {
                        witnessTalkStarted = true;
                        StartWitnessApproachAndTalk();
                    }
                }

                // Before arrival, the turn-to-face tasks are re-issued at most every 1500 ms, so
                // the pair keep facing each other.
                if (!playerArrived &&
                    victim != null &&
                    suspect != null &&
                    victim.Exists() &&
                    suspect.Exists())
                {
                    int now = Environment.TickCount;
                    if (now - lastFaceRefreshTime > 1500)
                    {
                        lastFaceRefreshTime = now;
                        FaceEachOther();
                    }
                }

                // The prompt needs the player within 8 units of the suspect and, when a witness
                // was spawned, the witness approach to have begun.
                if (playerArrived &&
                    !sceneStarted &&
                    (witness == null || witnessTalkStarted) &&
                    Game.LocalPlayer.Character.DistanceTo(suspect) < 8f)
                {
                    sceneStarted = true;
                    Game.DisplayHelp(
                        "~b~Press~s~ " + PluginConfig.TalkKey.ToString() + " / " + PluginConfig.TalkController.ToString() + " ~b~to initiate questioning."
                    );
                }

                if (sceneStarted && !playerTalked)
                {
                    // Dialogue runs on a separate fiber so this loop keeps polling for end
                    // conditions while lines are shown; playerTalked makes this happen once.
                    if (Game.IsKeyDown(PluginConfig.TalkKey) ||
                        (PluginConfig.EnableControllerBindings && Game.IsControlJustPressed(0, PluginConfig.TalkController)))
                    {
                        playerTalked = true;
                        GameFiber.StartNew(StartDialogue);
                    }
                }

                // A pursuit can be started by key only once the flee outcome has run.
                if (sceneStarted &&
                    fleeStarted &&
                    !pursuitStarted &&
                    IsPursuitPressed())
                {
                    StartPursuit();
                }

                // Cuffing the suspect ends the callout in any outcome.
                if (suspect != null &&
                    suspect.Exists() &&
                    suspect.IsCuffed)
                {
                    Game.DisplayNotification("~g~Suspect arrested.");
                    End();
                    return;
                }
            }
        }

        /// <summary>
        /// Plays three argument rounds (about 15 s), then officer, victim and suspect statements of
        /// 4, 5 and 4.5 s, about 28.5 s in all, and then runs the rolled outcome. Each step returns
        /// early if End was requested or a main ped is gone.
        /// </summary>
        private void StartDialogue()
        {
            if (AbortRequested || !IsSceneAlive()) return;

            PlayArgumentExchange();

            if (AbortRequested || !IsSceneAlive()) return;

            FaceOfficer();

            if (AbortRequested || !IsSceneAlive()) return;

            string policeLine = GetNonRepeating(policeLines, ref lastPoliceIndex);
            Game.DisplaySubtitle("~b~Officer: ~s~" + policeLine, 4000);
            if (!WaitInterruptible(4000)) return;

            string victimLine = GetNonRepeating(victimLines, ref lastVictimIndex);
            Game.DisplaySubtitle("~o~Victim: ~s~" + victimLine, 5000);
            if (!WaitInterruptible(5000)) return;

            string suspectLine = GetNonRepeating(suspectLines, ref lastSuspectIndex);
            Game.DisplaySubtitle("~r~Suspect: ~s~" + suspectLine, 4500);
            if (!WaitInterruptible(4500)) return;

            if (!IsSceneAlive()) return;
            StartScenario();
        }

        /// <summary>
        /// Each round shows a victim line, then a suspect line, for 2.5 s each and re-issues the
        /// facing tasks; because the index slots are shared, a later statement only avoids the same
        /// position as the last argument line.
        /// </summary>
        private void PlayArgumentExchange()
        {
            if (!IsSceneAlive()) return;

            FaceEachOther();

            for (int i = 0; i < 3; i++)
            {
                if (AbortRequested || !IsSceneAlive()) return;

                string victimLine = GetNonRepeating(argumentVictimLines, ref lastVictimIndex);
                Game.DisplaySubtitle("~o~Victim: ~s~" + victimLine, 2500);
                if (!WaitInterruptible(2500)) return;

                if (AbortRequested || !IsSceneAlive()) return;

                string suspectLine = GetNonRepeating(argumentSuspectLines, ref lastSuspectIndex);
                Game.DisplaySubtitle("~r~Suspect: ~s~" + suspectLine, 2500);
                if (!WaitInterruptible(2500)) return;

                if (AbortRequested || !IsSceneAlive()) return;

                FaceEachOther();
            }
        }

        /// <summary>
        /// Issues turn and head-tracking tasks so victim and suspect face each other; does nothing
        /// if either is missing.
        /// </summary>
        private void FaceEachOther()
        {
            if (victim != null && suspect != null &&
                victim.Exists() && suspect.Exists())
            {
                NativeFunction.Natives.TASK_TURN_PED_TO_FACE_ENTITY(
                    victim,
                    suspect,
                    -1
                );

                NativeFunction.Natives.TASK_TURN_PED_TO_FACE_ENTITY(
                    suspect,
                    victim,
                    -1
                );

                NativeFunction.Natives.TASK_LOOK_AT_ENTITY(
                    victim,
                    suspect,
                    -1,
                    2048,
                    3
                );

                NativeFunction.Natives.TASK_LOOK_AT_ENTITY(
                    suspect,
                    victim,
                    -1,
                    2048,
                    3
                );
            }
        }

        /// <summary>
        /// Same pattern as FaceEachOther, with the player's character as the target for both peds.
        /// </summary>
        private void FaceOfficer()
        {
            if (victim != null && suspect != null &&
                victim.Exists() && suspect.Exists())
            {
                NativeFunction.Natives.TASK_TURN_PED_TO_FACE_ENTITY(
                    victim,
                    Game.LocalPlayer.Character,
                    -1
                );

                NativeFunction.Natives.TASK_TURN_PED_TO_FACE_ENTITY(
                    suspect,
                    Game.LocalPlayer.Character,
                    -1
                );

                NativeFunction.Natives.TASK_LOOK_AT_ENTITY(
                    victim,
                    Game.LocalPlayer.Character,
                    -1,
                    2048,
                    3
                );

                NativeFunction.Natives.TASK_LOOK_AT_ENTITY(
                    suspect,
                    Game.LocalPlayer.Character,
                    -1,
                    2048,
                    3
                );
            }
        }

        /// <summary>
        /// Applies the outcome rolled in SpawnScene. Only the calm outcome ends the callout itself;
        /// the others leave the suspect wandering, fighting, armed or fleeing, and MainLogic ends
        /// the callout on arrest, death or removal.
        /// </summary>
        private void StartScenario()
        {
            if (!IsSceneAlive()) return;

            if (scenarioType == 0)
            {
                // CALM
                Game.DisplayNotification("~g~Situation calming down.");
                if (!IsSceneAlive()) return;

                // Hands up for 3 seconds, then a 5-second interruptible wait before End.
                suspect.Tasks.PutHandsUp(3000, Game.LocalPlayer.Character);
                if (!WaitInterruptible(5000)) return;

                if (!IsSceneAlive()) return;
                End();
            }
            else if (scenarioType == 1)
            {
                Game.DisplayNotification("~y~Observation:~s~ Suspect appears intoxicated.");
                if (!IsSceneAlive()) return;
                suspect.Tasks.Wander();
            }
            else if (scenarioType == 2)
            {
                Game.DisplayNotification("~r~Suspect became violent!");
                if (!IsSceneAlive()) return;
                suspect.Tasks.FightAgainst(Game.LocalPlayer.Character);
            }
            else if (scenarioType == 3)
            {
                Game.DisplayNotification("~r~Suspect pulled a weapon!");
                if (!IsSceneAlive()) return;
                // Knife with 1 ammo, equipped at once through the third argument, followed by a
                // fight task against the player.
                suspect.Inventory.GiveNewWeapon("WEAPON_KNIFE", 1, true);
                if (!IsSceneAlive()) return;
                suspect.Tasks.FightAgainst(Game.LocalPlayer.Character);
            }
            else if (scenarioType == 4)
            {
                Game.DisplayNotification("~r~Suspect fleeing! Press ~b~" + PluginConfig.PursuitKey.ToString() + " ~r~/ ~b~" + PluginConfig.PursuitController.ToString() + " ~r~to start pursuit.");
                if (!IsSceneAlive()) return;
                // Flees from the player up to 400 units with no time limit; fleeStarted then lets
                // MainLogic accept the pursuit key.
                suspect.Tasks.Flee(
                    Game.LocalPlayer.Character,
                    400f,
                    -1
                );
                fleeStarted = true;
            }
            else if (scenarioType == 5)
            {
                Game.DisplayNotification("~r~Suspect armed!");
                if (!IsSceneAlive()) return;
                // Pistol with 120 rounds, equipped immediately, then the same fight task as the
                // other violent outcomes.
                suspect.Inventory.GiveNewWeapon("WEAPON_PISTOL", 120, true);
                if (!IsSceneAlive()) return;
                suspect.Tasks.FightAgainst(Game.LocalPlayer.Character);
            }
        }

        public override void End()
        {
            // Can be reached from MainLogic, the dialogue fiber or LSPDFR; isEnding makes every
            // later call return at once.
            if (isEnding)
                return;

            isEnding = true;
            // Setting the flags first stops MainLogic, the witness fibers and any interruptible
            // wait before the cleanup below.
            endRequested = true;
            calloutRunning = false;

            base.End();

            Game.DisplayHelp("");

            if (areaBlip != null && areaBlip.Exists())
            {
                areaBlip.Delete();
            }

            if (suspectBlip != null && suspectBlip.Exists())
            {
                suspectBlip.Delete();
            }

            // Dismiss releases the persistent peds back to the game instead of deleting them.
            if (suspect != null && suspect.Exists())
            {
                suspect.Dismiss();
            }

            if (victim != null && victim.Exists())
            {
                victim.Dismiss();
            }

            if (witness != null && witness.Exists())
            {
                witness.Dismiss();
            }

            Game.DisplayNotification("~b~Domestic disturbance concluded.");
        }
    }
}
