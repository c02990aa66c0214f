/*
 * Spawns an armed gang (a leader plus members) around fixed cars at one location and runs it as a
 * callout that turns hostile when the player or police get close. The callout is offered only if
 * config enables it and a chance roll passes. On acceptance, SpawnScene creates the entities, then
 * two fibers share state: MainLogic checks end conditions and proximity every frame and flips
 * one-shot flags that start combat, while the watchdog re-issues fight tasks every two seconds to
 * whoever is already engaged. End and a failed accept both go through Cleanup, which clears
 * calloutRunning to stop both loops and releases the spawned entities.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;

namespace WestCoastCallouts.Callouts
{
    /// <summary>
    /// The attribute's medium probability only makes the callout a candidate;
    /// OnBeforeCalloutDisplayed applies a second, config-driven roll on top of it.
    /// </summary>
    [CalloutInfo("Interpol Red Notice", CalloutProbability.Medium)]
    public class InterpolRedNoticeCallout : Callout
    {
        /// <summary>
        /// Indices match carSpots one to one; an entry may be null or not exist if its spawn
        /// failed, so every later use checks before touching it.
        /// </summary>
        private Vehicle[] sceneCars;
        private Ped leader;
        private Blip sceneBlip;
        private Blip leaderBlip;
        /// <summary>
        /// Loop condition for both MainLogic and the watchdog; it is cleared only in Cleanup, which
        /// is how both fibers are told to stop.
        /// </summary>
        private bool calloutRunning = false;
        private bool playerCloseToScene = false;
        /// <summary>
        /// Like groupEngaged and policeConfrontationStarted, this only goes from false to true, so
        /// each trigger fires at most once; the watchdog reads the two engaged flags to choose
        /// which peds to keep pushing into combat.
        /// </summary>
        private bool leaderEngaged = false;
        private bool policeConfrontationStarted = false;
        private bool cleanupStarted = false;
        private bool combatWatchdogStarted = false;

        /// <summary>
        /// Leader and scene-search distances are measured from the player to the leader, the police
        /// distance from any ped to leaderSpot, and the member distance from the player to each
        /// member.
        /// </summary>
        private const float LeaderEngageDistance = 18f;
        private const float PoliceAlertDistance = 35f;
        private const float SceneSearchRadius = 55f;
        private const float MemberEngageDistance = 14f;
        private bool groupEngaged = false;

        /// <summary>
        /// One SULTAN is spawned per entry, at that spot's position and heading.
        /// </summary>
        private readonly Spot[] carSpots = new Spot[]
        {
            new Spot(new Vector3(-1806.30f, 391.44f, 112.05f), 57.82f),
            new Spot(new Vector3(-1796.15f, 391.15f, 112.39f), 101.93f),
            new Spot(new Vector3(-1793.86f, 399.88f, 112.40f), 184.98f),
            new Spot(new Vector3(-1806.14f, 399.85f, 112.28f), 106.34f),
        };

        /// <summary>
        /// One member is spawned per entry; entry 0 also anchors the orange scene blip.
        /// </summary>
        private readonly Spot[] memberSpots = new Spot[]
        {
            new Spot(new Vector3(-1788.54f, 395.60f, 112.79f), 86.19f),
            new Spot(new Vector3(-1788.35f, 404.00f, 113.09f), 114.44f),
            new Spot(new Vector3(-1791.01f, 405.75f, 113.32f), 116.27f),
            new Spot(new Vector3(-1793.96f, 407.16f, 113.41f), 140.41f),
            new Spot(new Vector3(-1797.20f, 406.34f, 113.36f), 179.79f),
            new Spot(new Vector3(-1783.07f, 411.13f, 113.65f), 126.30f),
            new Spot(new Vector3(-1778.69f, 417.57f, 113.64f), 166.02f),
            new Spot(new Vector3(-1785.32f, 418.61f, 116.83f), 195.35f),
            new Spot(new Vector3(-1778.10f, 419.74f, 120.03f), 147.02f),
            new Spot(new Vector3(-1778.35f, 426.70f, 122.44f), 199.19f),
            new Spot(new Vector3(-1782.03f, 421.63f, 122.64f), 173.45f),
            new Spot(new Vector3(-1773.45f, 431.54f, 127.27f), 254.52f),
            new Spot(new Vector3(-1761.33f, 430.52f, 127.33f), 126.30f),
            new Spot(new Vector3(-1761.49f, 440.92f, 127.38f), 151.95f),
            new Spot(new Vector3(-1776.76f, 446.17f, 127.41f), 206.45f),
            new Spot(new Vector3(-1803.06f, 448.46f, 128.51f), 26.66f),
            new Spot(new Vector3(-1810.30f, 449.43f, 128.51f), 325.16f),
            new Spot(new Vector3(-1804.36f, 404.24f, 113.20f), 176.82f),
            new Spot(new Vector3(-1803.27f, 409.56f, 116.20f), 187.32f),
            new Spot(new Vector3(-1819.56f, 406.87f, 119.47f), 191.68f),
            new Spot(new Vector3(-1821.23f, 419.47f, 121.52f), 178.90f)
        };

        /// <summary>
        /// Serves as the callout position, the centre of the pre-accept area blip and
        /// minimum-distance check, and the centre of the police search.
        /// </summary>
        private readonly Spot leaderSpot = new Spot(new Vector3(-1804.84f, 438.10f, 128.71f), 358.50f);
        /// <summary>
        /// One line is picked at random and shown when police first come near.
        /// </summary>
        private readonly string[] memberWarnings = new string[] { "Fuck off.", "You're in the wrong place.", "Get lost.", "This is not your business." };
        private readonly Random rng = new Random();
        private readonly List<Ped> members = new List<Ped>();
        private readonly List<Ped> deadBodiesToDelete = new List<Ped>();

        public override bool OnBeforeCalloutDisplayed()
        {
            if (!PluginConfig.InterpolRedNoticeEnabled) return false;

            if (!PluginConfig.RollChance(PluginConfig.InterpolRedNoticeChance)) return false;

            // The area radius equals SceneSearchRadius, so the circle shown before accepting
            // matches the distance at which "Target location reached" later fires.
            ShowCalloutAreaBlipBeforeAccepting(leaderSpot.Position, SceneSearchRadius);
            // Asks LSPDFR for a minimum distance of 25 units between the player and the leader's
            // spot for this callout.
            AddMinimumDistanceCheck(25f, leaderSpot.Position);

            CalloutMessage = "Interpol Red Notice";
            CalloutPosition = leaderSpot.Position;

            Functions.PlayScannerAudioUsingPosition("DISP_ATTENTION_UNIT WE_HAVE CRIME_ROBBERY IN_OR_ON_POSITION", leaderSpot.Position);

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            try
            {
                Game.DisplayNotification("~b~Dispatch:~s~ Interpol red notice target confirmed. Approach with caution.");

                // Entities must exist before calloutRunning is set and the fibers start, because
                // both loops read leader and members immediately.
                SpawnScene();
                // Set before the watchdog fiber starts, so its first loop check sees it true.
                calloutRunning = true;
                StartCombatWatchdog();

                GameFiber.StartNew(MainLogic);
                return base.OnCalloutAccepted();
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[InterpolRedNoticeCallout] OnCalloutAccepted failed: " + ex);
                Cleanup();
                return false;
            }
        }

        private void SpawnScene()
        {
            sceneCars = new Vehicle[carSpots.Length];
            for (int i = 0; i < carSpots.Length; i++)
            {
                sceneCars[i] = new Vehicle("SULTAN", carSpots[i].Position, carSpots[i].Heading);
                if (sceneCars[i] != null && sceneCars[i].Exists())
                {
                    sceneCars[i].IsPersistent = true;
                    sceneCars[i].IsEngineOn = false;
                    sceneCars[i].CanBeDamaged = true;
                }
            }

            // BlockPermanentEvents keeps the leader from reacting to ambient events, so
            // StandStill(-1) holds it in place indefinitely until a fight task replaces it.
            leader = new Ped("g_m_y_salvagoon_01", leaderSpot.Position, leaderSpot.Heading);
            leader.IsPersistent = true;
            leader.BlockPermanentEvents = true;
            leader.Inventory.GiveNewWeapon("WEAPON_PISTOL", 120, true);
            if (leader.Exists()) leader.Tasks.StandStill(-1);

            leaderBlip = leader.AttachBlip();
            leaderBlip.Color = Color.Red;
            leaderBlip.Name = "Target Leader";

            for (int i = 0; i < memberSpots.Length; i++)
            {
                Ped member = new Ped("g_m_y_salvagoon_01", memberSpots[i].Position, memberSpots[i].Heading);
                member.IsPersistent = true;
                member.BlockPermanentEvents = true;
                member.Inventory.GiveNewWeapon("WEAPON_PISTOL", 120, true);
                if (member.Exists()) member.Tasks.StandStill(-1);
                members.Add(member);
            }

            // The route points at the first member rather than the leader; MainLogic disables it
            // once the player is within SceneSearchRadius of the leader.
            sceneBlip = new Blip(memberSpots[0].Position);
            sceneBlip.Color = Color.Orange;
            sceneBlip.Name = "Interpol Target";
            sceneBlip.EnableRoute(Color.Orange);
        }

        /// <summary>
        /// Yields once per frame, runs the end checks first, then the proximity triggers. Example:
        /// approaching the leader, at 55 units the route is dropped; at 14 units from any living
        /// member, or 18 from the leader, the group turns hostile; at 18 from the leader the leader
        /// attacks too, so both can fire in the same frame.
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
                        return;
                    }
                }

                // Only the leader's state ends the callout; members still alive do not keep it
                // running.
                if (leader == null || !leader.Exists())
                {
                    End();
                    return;
                }

                if (leader.IsDead)
                {
                    End();
                    return;
                }

                Ped player = Game.LocalPlayer.Character;
                float playerDistance = player.DistanceTo(leader);

                if (!playerCloseToScene && playerDistance <= SceneSearchRadius)
                {
                    playerCloseToScene = true;
                    if (sceneBlip != null && sceneBlip.Exists()) sceneBlip.DisableRoute();
                    Game.DisplayNotification("~y~Target location reached.");
                }

                if (!groupEngaged && IsPlayerCloseToGroup())
                {
                    groupEngaged = true;
                    Game.DisplaySubtitle("~r~Members:~s~ Get him!", 2500);
                    StartGroupHostility();
                }

                // Scans every ped in the world each frame until police are found once.
                if (!policeConfrontationStarted && ArePoliceNearby())
                {
                    StartPoliceConfrontation();
                }

                if (!leaderEngaged && playerDistance <= LeaderEngageDistance)
                {
                    StartLeaderAttack();
                }
            }
        }

        /// <summary>
        /// Reapplies the event block and fight task; exceptions are swallowed so a ped that becomes
        /// invalid between the check and the call cannot stop the watchdog fiber.
        /// </summary>
        private void ForcePedToFightPlayer(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead) return;

            try
            {
                ped.BlockPermanentEvents = true;
                ped.Tasks.FightAgainst(Game.LocalPlayer.Character);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The started flag makes a second call a no-op. Each pass sleeps 2000 ms and then rechecks
        /// calloutRunning, so the fiber exits within one sleep of Cleanup.
        /// </summary>
        private void StartCombatWatchdog()
        {
            if (combatWatchdogStarted) return;
            combatWatchdogStarted = true;

            GameFiber.StartNew(delegate()
            {
                while (calloutRunning)
                {
                    GameFiber.Sleep(2000);
                    if (!calloutRunning) break;

                    if (leaderEngaged && leader != null && leader.Exists() && !leader.IsDead)
                    {
                        ForcePedToFightPlayer(leader);
                    }

                    if (groupEngaged)
                    {
                        for (int i = 0; i < members.Count; i++)
                        {
                            Ped member = members[i];
                            if (member != null && member.Exists() && !member.IsDead)
                                ForcePedToFightPlayer(member);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Returns true if the living leader is within 18 units or any living member is within 14;
        /// dead or missing peds are skipped rather than counted.
        /// </summary>
        private bool IsPlayerCloseToGroup()
        {
            Ped player = Game.LocalPlayer.Character;

            if (leader != null && leader.Exists() && !leader.IsDead)
            {
                if (player.DistanceTo(leader) <= LeaderEngageDistance)
                    return true;
            }

            for (int i = 0; i < members.Count; i++)
            {
                Ped member = members[i];
                if (member == null || !member.Exists() || member.IsDead) continue;
                if (player.DistanceTo(member) <= MemberEngageDistance)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Guarded by leaderEngaged so the subtitle and task are issued once, whether MainLogic or
        /// the police-confrontation fiber gets here first.
        /// </summary>
        private void StartLeaderAttack()
        {
            if (leaderEngaged || leader == null || !leader.Exists() || leader.IsDead) return;
            leaderEngaged = true;

            Game.DisplaySubtitle("~r~Leader:~s~ Stay back!", 2500);
            try
            {
                leader.BlockPermanentEvents = true;
                leader.Tasks.FightAgainst(Game.LocalPlayer.Character);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Skips the leader and any ped farther than 35 units from leaderSpot; IsPedACop is wrapped
        /// so that a failure on one ped just moves on to the next.
        /// </summary>
        private bool ArePoliceNearby()
        {
            Ped[] peds = World.GetAllPeds();
            for (int i = 0; i < peds.Length; i++)
            {
                Ped ped = peds[i];
                if (ped == null || !ped.Exists() || ped.IsDead) continue;
                if (ped == leader) continue;

                if (ped.DistanceTo(leaderSpot.Position) > PoliceAlertDistance) continue;

                try
                {
                    if (Functions.IsPedACop(ped))
                        return true;
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Shows a warning only when members exist, then after 1.2 s starts both leader and group
        /// combat unless the callout ended during the delay. This path does not set groupEngaged,
        /// so the watchdog keeps members fighting only once MainLogic's proximity trigger has also
        /// fired.
        /// </summary>
        private void StartPoliceConfrontation()
        {
            if (policeConfrontationStarted) return;
            policeConfrontationStarted = true;

            if (members.Count > 0)
            {
                int index = rng.Next(memberWarnings.Length);
                Game.DisplaySubtitle("~o~Member:~s~ " + memberWarnings[index], 2500);
            }

            GameFiber.StartNew(delegate
            {
                GameFiber.Sleep(1200);
                if (!calloutRunning) return;
                StartLeaderAttack();
                StartGroupHostility();
            });
        }

        /// <summary>
        /// Gives every living member a fight task against the player; a failure on one member is
        /// swallowed so the others still turn hostile.
        /// </summary>
        private void StartGroupHostility()
        {
            for (int i = 0; i < members.Count; i++)
            {
                Ped member = members[i];
                if (member == null || !member.Exists() || member.IsDead) continue;

                try
                {
                    member.BlockPermanentEvents = true;
                    member.Tasks.FightAgainst(Game.LocalPlayer.Character);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Runs on its own fiber after a 7 s delay and dismisses only dead peds; living ones are
        /// already released directly by Cleanup.
        /// </summary>
        private void StartDeadBodyCleanup()
        {
            GameFiber.StartNew(delegate()
            {
                GameFiber.Sleep(7000);
                try
                {
                    for (int i = 0; i < members.Count; i++)
                    {
                        Ped member = members[i];
                        if (member != null && member.Exists() && member.IsDead) member.Dismiss();
                    }

                    if (leader != null && leader.Exists() && leader.IsDead)
                        leader.Dismiss();
                }
                catch (Exception exCleanup)
                {
                    Game.LogTrivial("[InterpolRedNoticeCallout] Dead body cleanup failed: " + exCleanup);
                }
            });
        }

        /// <summary>
        /// The cleanupStarted guard makes repeat calls harmless, since both End and the
        /// failed-accept path call it. Clearing calloutRunning first lets the two loops exit.
        /// </summary>
        private void Cleanup()
        {
            if (cleanupStarted) return;
            cleanupStarted = true;
            calloutRunning = false;

            StartDeadBodyCleanup();

            try
            {
                if (sceneBlip != null && sceneBlip.Exists())
                {
                    sceneBlip.DisableRoute();
                    sceneBlip.Delete();
                }
                if (leaderBlip != null && leaderBlip.Exists()) leaderBlip.Delete();

                // Living peds get permanent events re-enabled and their fight task cleared before
                // wandering, so they stop forcing combat on the player once the callout is over,
                // and are dismissed so the game can remove them.
                if (leader != null && leader.Exists())
                {
                    leader.BlockPermanentEvents = false;
                    leader.Tasks.ClearImmediately();
                    leader.Tasks.Wander();
                    if (!leader.IsDead) leader.Dismiss();
                }

                for (int i = 0; i < members.Count; i++)
                {
                    Ped member = members[i];
                    if (member != null && member.Exists())
                    {
                        member.BlockPermanentEvents = false;
                        member.Tasks.ClearImmediately();
                        member.Tasks.Wander();
                        if (!member.IsDead) member.Dismiss();
                    }
                }

                // Cars are dismissed rather than deleted, handing them back to the game.
                if (sceneCars != null)
                {
                    for (int i = 0; i < sceneCars.Length; i++)
                    {
                        Vehicle car = sceneCars[i];
                        if (car != null && car.Exists()) car.Dismiss();
                    }
                }
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[InterpolRedNoticeCallout] Cleanup failed: " + ex);
            }
        }

        /// <summary>
        /// Cleanup runs before base.End so the fibers and entities are released before the callout
        /// is marked finished.
        /// </summary>
        public override void End()
        {
            Cleanup();
            base.End();
            Game.DisplayHelp("");
            Game.DisplayNotification("~b~Interpol Red Notice~s~ concluded.");
        }

        /// <summary>
        /// Pairs a world position with the heading used when spawning a car or ped there.
        /// </summary>
        private struct Spot
        {
            public Vector3 Position;
            public float Heading;

            public Spot(Vector3 position, float heading)
            {
                Position = position;
                Heading = heading;
            }
        }
    }
}
