/*
 * Runs a callout where a police officer and an armed suspect are spawned fighting at a street spot
 * near the player, with a police bike parked beside the officer when a clear spot is found.
 * OnBeforeCalloutDisplayed chooses and announces the location. OnCalloutAccepted builds the scene
 * and starts MainLogic on its own GameFiber. That loop polls once per tick and turns the fight
 * into an LSPDFR pursuit once the player comes within PursuitStartDistance of the suspect. It ends
 * the callout when a ped disappears, the suspect dies, the pursuit finishes or the debug end input
 * is pressed. Cleanup runs on every exit and stops the loop by clearing the shared calloutRunning
 * flag.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;
using GameControl = Rage.GameControl;

namespace WestCoastCallouts.Callouts
{
    [CalloutInfo("Officer Under Fire", CalloutProbability.Medium)]
    public class OfficerUnderFireCallout : Callout
    {
        /// <summary>
        /// Chosen once in OnBeforeCalloutDisplayed, then reused by SpawnScene for the officer, the
        /// suspect's nearby spot and the route blip.
        /// </summary>
        private Vector3 scenePosition;
        private Ped officer;
        private Ped suspect;
        private Blip sceneBlip;
        private Blip suspectBlip;
        private Vehicle policeBike;
        /// <summary>
        /// Loop condition for MainLogic. It is set true only after SpawnScene returns and is
        /// cleared by Cleanup, so an End from any path stops the fiber at its next check.
        /// </summary>
        private bool calloutRunning;
        /// <summary>
        /// One-shot latch so the arrival route change and messages happen a single time.
        /// </summary>
        private bool playerArrived;
        /// <summary>
        /// Set at the start of StartPursuit and reset there only on failure. It gates the suspect
        /// re-tasking, the pursuit start and the pursuit-finished check in MainLogic.
        /// </summary>
        private bool pursuitStarted;
        private LHandle pursuit;
        private readonly Random rng = new Random();

        /// <summary>
        /// One radius serves two checks: re-tasking the suspect to fight, and starting the pursuit.
        /// </summary>
        private const float PursuitStartDistance = 25f;

        public override bool OnBeforeCalloutDisplayed()
        {
            // Returning false keeps the callout from being offered; both the enabled switch and
            // the configured chance roll must pass.
            if (!PluginConfig.OfficerUnderFireEnabled) return false;
            if (!PluginConfig.RollChance(PluginConfig.OfficerUnderFireChance)) return false;

            var playerPos = Game.LocalPlayer.Character.Position;
            // The random point within 500 of the player is snapped to the nearest street, so the
            // scene spawns on a road.
            scenePosition = World.GetNextPositionOnStreet(playerPos.Around(500f));

            ShowCalloutAreaBlipBeforeAccepting(scenePosition, 30f);
            AddMinimumDistanceCheck(20f, scenePosition);

            CalloutMessage = LocalizationManager.T("Officer Under Fire", "Polizist unter Beschuss");
            CalloutPosition = scenePosition;

            Functions.PlayScannerAudioUsingPosition("WE_HAVE CRIME_ROBBERY IN_OR_ON_POSITION", scenePosition);

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            try
            {
                Game.DisplayNotification(LocalizationManager.T("~b~Dispatch:~s~ Officer under fire, backup requested.", "~b~Leitstelle:~s~ Polizist unter Beschuss, Verstärkung angefordert."));

                // An exception from spawning reaches the catch below, which logs it and releases
                // whatever was already created before reporting failure.
                SpawnScene();

                // Set only after the scene exists, so MainLogic never starts against a half-built
                // scene.
                calloutRunning = true;
                GameFiber.StartNew(MainLogic);

                return base.OnCalloutAccepted();
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[OfficerUnderFireCallout] OnCalloutAccepted failed: " + ex);
                // Cleanup checks each object for null, so it handles partly spawned peds, bike or
                // blips whichever step threw.
                Cleanup();
                return false;
            }
        }

        private void SpawnScene()
        {
            officer = new Ped("s_m_y_cop_01", scenePosition, rng.Next(0, 360))
            {
                IsPersistent = true,
                BlockPermanentEvents = true
            };

            // Placed around 18 away from the officer, so the two peds do not spawn on the same
            // spot.
            suspect = new Ped("a_m_m_business_01", scenePosition.Around(18f), rng.Next(0, 360))
            {
                IsPersistent = true,
                BlockPermanentEvents = true
            };

            // Runs after the officer is created because the bike spot is measured from the
            // officer's position and heading; it may leave policeBike null.
            SpawnPoliceBikeNearOfficer();

            // 120 rounds with the pistol equipped at once, so the suspect is armed before the
            // fight tasks are issued.
            suspect.Inventory.GiveNewWeapon("WEAPON_PISTOL", 120, true);

            // Each ped is tasked against the other only if it was actually created.
            if (officer.Exists())
            {
                officer.Tasks.FightAgainst(suspect);
            }

            if (suspect.Exists())
            {
                suspect.Tasks.FightAgainst(officer);
            }

            sceneBlip = new Blip(scenePosition)
            {
                Color = Color.Orange,
                Name = "Officer Under Fire"
            };
            sceneBlip.EnableRoute(Color.Orange);

            // This blip follows the suspect, while sceneBlip stays at the fixed scene position.
            suspectBlip = suspect.AttachBlip();
            suspectBlip.Color = Color.Red;
            suspectBlip.Name = "Armed Suspect";
        }

        /// <summary>
        /// Returns without spawning when the officer is missing or no clear spot exists, leaving
        /// policeBike null, which Cleanup accepts. The bike is made persistent so it stays until
        /// Cleanup deletes it.
        /// </summary>
        private void SpawnPoliceBikeNearOfficer()
        {
            if (!IsValid(officer)) return;

            Vector3 preferredPosition;
            if (!TryGetPoliceBikeSpawnPosition(officer, out preferredPosition)) return;

            policeBike = new Vehicle("POLICEB", preferredPosition);
            if (policeBike == null || !policeBike.Exists()) return;

            policeBike.IsPersistent = true;
            policeBike.IsInvincible = false;
        }

        /// <summary>
        /// Tries four points 5.5 from the officer in the order rear, left, right, front. It snaps
        /// each one to the nearest street and returns the first snapped spot with no vehicle within
        /// 3. On failure the out value is Vector3.Zero and the caller skips spawning.
        /// </summary>
        private bool TryGetPoliceBikeSpawnPosition(Ped referencePed, out Vector3 spawnPosition)
        {
            float distanceFromOfficer = 5.5f;
            Vector3 officerPosition = referencePed.Position;
            float heading = referencePed.Heading;

            // Arguments are (forward, right): -5.5 forward puts this spot behind the officer, and
            // -5.5 right puts the next one to the officer's left.
            Vector3 rearSide = GetOffsetPosition(officerPosition, heading, -distanceFromOfficer, 0f);
            Vector3 leftSide = GetOffsetPosition(officerPosition, heading, 0f, -distanceFromOfficer);
            Vector3 rightSide = GetOffsetPosition(officerPosition, heading, 0f, distanceFromOfficer);
            Vector3 frontSide = GetOffsetPosition(officerPosition, heading, distanceFromOfficer, 0f);

            Vector3[] preferredPositions = new[] { rearSide, leftSide, rightSide, frontSide };

            foreach (Vector3 candidate in preferredPositions)
            {
                // Snapping can move a candidate away from its offset, so the clear-space test runs
                // on the snapped spot, not the raw offset.
                Vector3 streetPosition = World.GetNextPositionOnStreet(candidate);
                if (!IsBikeSpawnClear(streetPosition)) continue;

                spawnPosition = streetPosition;
                return true;
            }

            // Out parameters must be assigned on every path; the caller checks the return value
            // before using this.
            spawnPosition = Vector3.Zero;
            return false;
        }

        /// <summary>
        /// Builds a point from an origin, a heading in degrees and offsets along the facing and
        /// right-hand directions, keeping the origin's height. Example: heading 0 gives forward (0,
        /// 1) and right (1, 0). A forwardOffset of -5.5 then moves the point 5.5 down the Y axis,
        /// and a rightOffset of 5.5 moves it 5.5 along X.
        /// </summary>
        private static Vector3 GetOffsetPosition(Vector3 origin, float headingDegrees, float forwardOffset, float rightOffset)
        {
            // GTA/Rage heading uses degrees. Convert heading to radians for
            // local forward/right-vector placement around the officer.
            double radians = headingDegrees * (Math.PI / 180d);

            float forwardX = (float)Math.Sin(radians);
            float forwardY = (float)Math.Cos(radians);

            // Right vector is 90 degrees to the right of the forward vector.
            float rightX = forwardY;
            float rightY = -forwardX;

            // Z is copied unchanged; the caller fixes height by snapping the result to a street.
            return new Vector3(
                origin.X + (forwardX * forwardOffset) + (rightX * rightOffset),
                origin.Y + (forwardY * forwardOffset) + (rightY * rightOffset),
                origin.Z);
        }

        /// <summary>
        /// Scans every vehicle in the world, so cost grows with vehicle count. A vehicle strictly
        /// closer than 3 blocks the spot, and with no vehicles the spot counts as clear.
        /// </summary>
        private static bool IsBikeSpawnClear(Vector3 position)
        {
            foreach (Vehicle vehicle in World.GetAllVehicles())
            {
                if (vehicle == null || !vehicle.Exists()) continue;

                if (vehicle.Position.DistanceTo(position) < 3.0f) return false;
            }

            return true;
        }

        /// <summary>
        /// Each pass yields first so the game keeps running. The checks then go in order: debug
        /// end, missing peds, dead suspect, suspect re-tasking, arrival, pursuit start, pursuit
        /// end. The exit checks come first, so the later steps only run while both peds still
        /// exist.
        /// </summary>
        private void MainLogic()
        {
            while (calloutRunning)
            {
                GameFiber.Yield();

                // Manual end works from the keyboard key, or from the controller input when
                // controller bindings are also enabled.
                if (PluginConfig.EnableDebugEndKey)
                {
                    bool endPressed = Game.IsKeyDownRightNow(PluginConfig.DebugEndKey)
                        || (PluginConfig.EnableControllerBindings && Game.IsControlPressed(0, PluginConfig.DebugEndController));

                    if (endPressed)
                    {
                        Game.DisplayNotification(LocalizationManager.T("~y~Callout ended manually.", "~y~Einsatz manuell beendet."));
                        End();
                        return;
                    }
                }

                // A missing ped ends the callout, but a dead officer does not; only the suspect's
                // death ends it below.
                if (!IsValid(officer) || !IsValid(suspect))
                {
                    End();
                    return;
                }

                if (suspect.IsDead)
                {
                    End();
                    return;
                }

                // Before the pursuit starts, the suspect's fight task is re-issued on every pass.
                // It targets the player within 25, then the officer if the officer is also within
                // 25, and the officer task is issued second. When the player is within 25,
                // StartPursuit runs later in this same pass and clears these tasks.
                if (!pursuitStarted && suspect != null && suspect.Exists() && !suspect.IsDead)
                {
                    if (Game.LocalPlayer.Character.DistanceTo(suspect) <= PursuitStartDistance)
                    {
                        suspect.Tasks.FightAgainst(Game.LocalPlayer.Character);
                    }

                    if (officer != null && officer.Exists() && !officer.IsDead && officer.DistanceTo(suspect) <= PursuitStartDistance)
                    {
                        suspect.Tasks.FightAgainst(officer);
                    }
                }

                // Measured to the suspect rather than the scene position, so arrival follows the
                // suspect if it has moved.
                float playerDistance = Game.LocalPlayer.Character.DistanceTo(suspect);

                // The arrival radius of 35 is wider than the pursuit radius of 25, so arrival
                // normally fires first. If the player is already within 25, both happen in the
                // same pass.
                if (!playerArrived && playerDistance < 35f)
                {
                    playerArrived = true;

                    if (sceneBlip != null && sceneBlip.Exists()) sceneBlip.DisableRoute();

                    Game.DisplayNotification(LocalizationManager.T("~y~Officer under fire.", "~y~Polizist unter Beschuss."));
                    Game.DisplayHelp(LocalizationManager.T("Move closer to trigger pursuit.", "Nähern Sie sich, um die Verfolgung auszulösen."));
                }

                if (!pursuitStarted && playerDistance <= PursuitStartDistance)
                {
                    StartPursuit();
                }

                // Once LSPDFR reports the pursuit no longer running, the callout ends.
                if (pursuitStarted && !Functions.IsPursuitStillRunning(pursuit))
                {
                    End();
                    return;
                }
            }
        }

        /// <summary>
        /// Called from MainLogic, so the 300 ms wait pauses that fiber's loop. The flag is set
        /// before the try so a repeat call cannot start a second pursuit. If any step throws, the
        /// flag is reset and the next pass of MainLogic tries again.
        /// </summary>
        private void StartPursuit()
        {
            if (pursuitStarted || !IsValid(suspect)) return;

            pursuitStarted = true;

            try
            {
                // The fight task is cleared first so the flee order replaces it; the fiber then
                // waits 300 ms before issuing that order.
                suspect.Tasks.ClearImmediately();
                GameFiber.Wait(300);

                suspect.Tasks.Flee(Game.LocalPlayer.Character, 500f, -1);

                pursuit = Functions.CreatePursuit();
                Functions.AddPedToPursuit(pursuit, suspect);
                Functions.SetPursuitIsActiveForPlayer(pursuit, true);

                Game.DisplayNotification(LocalizationManager.T("~r~Pursuit initiated.", "~r~Verfolgung eingeleitet."));
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[OfficerUnderFireCallout] StartPursuit failed: " + ex);
                pursuitStarted = false;
            }
        }

        private static bool IsValid(Ped ped)
        {
            return ped != null && ped.Exists();
        }

        /// <summary>
        /// Peds are released to wander and dismissed rather than deleted, so they stay in the world
        /// until the game removes them; only the bike and the blips are removed.
        /// </summary>
        private void Cleanup()
        {
            // Cleared first so MainLogic's loop stops at its next check, including when Cleanup is
            // reached from the failed-accept path.
            calloutRunning = false;

            if (sceneBlip != null && sceneBlip.Exists()) sceneBlip.Delete();
            if (suspectBlip != null && suspectBlip.Exists()) suspectBlip.Delete();

            if (officer != null && officer.Exists())
            {
                // Re-enabling permanent events and clearing the fight task lets each ped act on
                // its own again before it is handed back to the game.
                officer.BlockPermanentEvents = false;
                officer.Tasks.ClearImmediately();
                officer.Tasks.Wander();
                officer.Dismiss();
            }

            if (suspect != null && suspect.Exists())
            {
                suspect.BlockPermanentEvents = false;
                suspect.Tasks.ClearImmediately();
                suspect.Tasks.Wander();
                suspect.Dismiss();
            }


            if (policeBike != null && policeBike.Exists())
            {
                policeBike.Delete();
            }

            // The handle exists only after StartPursuit has set pursuitStarted. It is force-ended
            // only while still running, then dropped.
            if (pursuitStarted)
            {
                if (pursuit != null && Functions.IsPursuitStillRunning(pursuit)) Functions.ForceEndPursuit(pursuit);
                pursuit = null;
            }
        }

        public override void End()
        {
            // Cleanup runs first, so the blips, bike, peds and any pursuit are released before the
            // base class ends the callout.
            Cleanup();
            base.End();
            Game.DisplayHelp("");
            Game.DisplayNotification(LocalizationManager.T("~b~Officer Under Fire~s~ concluded.", "~b~Polizist unter Beschuss~s~ beendet."));
        }
    }
}
