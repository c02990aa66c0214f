/*
 * Runs a hostage callout: a suspect holds a pistol on a cowering victim at one of ten fixed spots,
 * and the player negotiates when close enough. OnBeforeCalloutDisplayed checks the plugin's toggle
 * and chance roll, then picks a scene. OnCalloutAccepted spawns both peds and starts MainLogic on
 * its own game fiber. MainLogic polls each tick for arrival, the talk key and ending conditions.
 * StartNegotiation plays three subtitled lines and rolls one of five outcomes; each outcome sets
 * currentState and flags that MainLogic and delayed fibers read. Every ending goes through End,
 * which calls Cleanup; Cleanup does its work only on the first call.
 */
using System;
using System.Drawing;
using LSPD_First_Response.Engine.Scripting.Entities;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;

namespace WestCoastCallouts.Callouts
{
    /// <summary>
    /// Registered with LSPD First Response as "Hostage" at medium probability, and gated further by
    /// the plugin's own toggle and chance roll in OnBeforeCalloutDisplayed.
    /// </summary>
    [CalloutInfo("Hostage", CalloutProbability.Medium)]
    public class HostageCallout : Callout
    {
        /// <summary>
        /// Waiting is the start state. Only Pursuit and Hostile are ever read back, to keep a
        /// fleeing or already hostile suspect from being turned on the player again.
        /// </summary>
        private enum HostageState
        {
            Waiting,
            Negotiating,
            Hostile,
            Pursuit,
            Surrendered,
            Resolved
        }

        /// <summary>
        /// One generator is shared by scene choice, dialogue line picks and the outcome roll.
        /// </summary>
        private readonly Random rng = new Random();

        /// <summary>
        /// A spawn spot and the facing given to the suspect. SpawnScene places the victim relative
        /// to it.
        /// </summary>
        private struct HostageScene
        {
            public Vector3 SuspectPos;
            public float SuspectHeading;

            public HostageScene(Vector3 suspectPos, float suspectHeading)
            {
                SuspectPos = suspectPos;
                SuspectHeading = suspectHeading;
            }
        }

        /// <summary>
        /// Ten fixed scenes. OnBeforeCalloutDisplayed draws from them at random and retries to
        /// avoid one near the player.
        /// </summary>
        private readonly HostageScene[] scenes = new HostageScene[]
        {
            new HostageScene(new Vector3(883.74f, 426.21f, 119.28f), 305.17f),
            new HostageScene(new Vector3(681.81f, 574.83f, 130.46f), 178.35f),
            new HostageScene(new Vector3(646.96f, 126.34f, 90.38f), 341.21f),
            new HostageScene(new Vector3(351.82f, -192.35f, 57.06f), 247.96f),
            new HostageScene(new Vector3(-258.56f, -138.35f, 43.79f), 81.59f),
            new HostageScene(new Vector3(-506.61f, -448.88f, 33.81f), 78.92f),
            new HostageScene(new Vector3(-724.72f, -419.94f, 34.62f), 90.88f),
            new HostageScene(new Vector3(-1539.11f, -421.79f, 42.61f), 316.36f),
            new HostageScene(new Vector3(-1263.39f, -730.5f, 21.55f), 39.14f),
            new HostageScene(new Vector3(-143.72f, -1789.29f, 29.43f), 57.12f)
        };

        /// <summary>
        /// Each entry pairs an English line with its German text. Both are handed to
        /// LocalizationManager.T, which returns the one to show.
        /// </summary>
        private (string Player, string German)[] playerLines = new (string, string)[]
        {
            ("Police! Drop the gun and step away from the victim!", "Polizei! Waffe fallen lassen und vom Opfer weg!"),
            ("Put the weapon down. This is over.", "Waffe runter. Das ist vorbei."),
            ("Let the victim go. Now.", "Lassen Sie das Opfer sofort frei."),
            ("Keep calm and don't make this worse.", "Bleiben Sie ruhig und verschlimmern Sie es nicht.")
        };

        private (string Suspect, string German)[] suspectLines = new (string, string)[]
        {
            ("Back off! I swear I will kill everyone here!", "Zurück! Ich schwöre, ich töte hier jeden!"),
            ("Don't come any closer!", "Kommen Sie nicht näher!"),
            ("One wrong move and this ends badly!", "Eine falsche Bewegung und es endet schlecht!"),
            ("I am not going back to prison!", "Ich gehe nicht zurück ins Gefängnis!")
        };

        private (string Victim, string German)[] victimLines = new (string, string)[]
        {
            ("Please help me!", "Bitte helfen Sie mir!"),
            ("Do not let him shoot!", "Lassen Sie ihn nicht schießen!"),
            ("I don't want to die!", "Ich will nicht sterben!"),
            ("Please do something!", "Tun Sie bitte etwas!")
        };

        private readonly string[] surrenderLines = new string[]
        {
            "Okay! Okay! I am done!",
            "Don't shoot! I am dropping it!",
            "I give up!",
            "I surrender!"
        };

        private HostageScene currentScene;
        private HostageState currentState = HostageState.Waiting;

        private Ped suspect;
        private Ped victim;

        private Blip sceneBlip;
        private Blip suspectBlip;

        /// <summary>
        /// calloutRunning keeps MainLogic looping and lets the delayed End timers fire.
        /// cleanupStarted makes Cleanup run once. suspectHandedToPolice keeps Cleanup from giving
        /// an arrested suspect a wander task.
        /// </summary>
        private bool calloutRunning;
        private bool playerArrived;
        private bool talkPromptShown;
        private bool dialogueStarted;
        private bool pursuitStarted;
        private bool suspectHandedToPolice;
        private bool cleanupStarted;

        /// <summary>
        /// Set only by the run outcome. It is read only when pursuitStarted is true.
        /// </summary>
        private LHandle pursuit;

        /// <summary>
        /// Within 35 units of the suspect the player counts as arrived and the route is turned off.
        /// The talk prompt and talk key need 14 units.
        /// </summary>
        private const float SearchDistance = 35.0f;
        private const float TalkDistance = 14.0f;
        private const float PursuitDistance = 25.0f;

        public override bool OnBeforeCalloutDisplayed()
        {
            // Returning false here withdraws the callout before it is offered.
            if (!PluginConfig.HostageEnabled)
            {
                return false;
            }

            if (!PluginConfig.RollChance(PluginConfig.HostageChance))
            {
                return false;
            }

            Vector3 playerPos = Game.LocalPlayer.Character.Position;
            // Tries up to 20 random scenes and stops at the first one at least 180 units from the
            // player. If all 20 picks are closer, the last pick is used anyway.
            int attempts = 0;

            do
            {
                currentScene = scenes[rng.Next(scenes.Length)];
                attempts++;
            }
            while (currentScene.SuspectPos.DistanceTo(playerPos) < 180.0f && attempts < 20);

            // The area blip has a 30-unit radius. The minimum distance check for the scene is set
            // at 20 units.
            ShowCalloutAreaBlipBeforeAccepting(currentScene.SuspectPos, 30.0f);
            AddMinimumDistanceCheck(20.0f, currentScene.SuspectPos);

            CalloutMessage = LocalizationManager.T("Hostage", "Geisel");
            CalloutPosition = currentScene.SuspectPos;

            Functions.PlayScannerAudioUsingPosition(
                "DISP_ATTENTION_UNIT WE_HAVE CRIME_ROBBERY IN_OR_ON_POSITION",
                currentScene.SuspectPos
            );

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            // If spawning throws, the error is logged and Cleanup removes whatever was created.
            // Returning false then refuses the callout instead of leaving a half-built scene.
            try
            {
                Game.DisplayNotification(
                    LocalizationManager.T(
                        "~b~Dispatch:~s~ Possible hostage situation. Approach with caution.",
                        "~b~Leitstelle:~s~ Mögliche Geisellage. Vorsichtig vorgehen."
                    )
                );

                // An orange blip with a route guides the player. MainLogic turns the route off
                // once the player is within SearchDistance.
                sceneBlip = new Blip(currentScene.SuspectPos)
                {
                    Color = Color.Orange,
                    Name = LocalizationManager.T("Hostage Scene", "Geiselsituation")
                };
                sceneBlip.EnableRoute(Color.Orange);

                SpawnScene();

                // Set before the fiber starts, so MainLogic's loop condition holds on its first
                // pass.
                calloutRunning = true;
                GameFiber.StartNew(MainLogic);

                return base.OnCalloutAccepted();
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[HostageCallout] OnCalloutAccepted failed: " + ex);
                Cleanup();
                return false;
            }
        }

        private void SpawnScene()
        {
            // Persistent keeps the game from removing the ped. BlockPermanentEvents stops him
            // reacting on his own, so the scripted aim task holds.
            suspect = new Ped("a_m_m_business_01", currentScene.SuspectPos, currentScene.SuspectHeading)
            {
                IsPersistent = true,
                BlockPermanentEvents = true
            };

            // A pistol with 120 rounds, equipped at once so he can aim it right away.
            suspect.Inventory.GiveNewWeapon("WEAPON_PISTOL", 120, true);

            // The victim stands 1.25 units along the suspect's forward vector. Its heading points
            // from the victim back to the suspect, so the two face each other.
            Vector3 victimPos = currentScene.SuspectPos + suspect.ForwardVector * 1.25f;
            float victimHeading = (currentScene.SuspectPos - victimPos).ToHeading();

            victim = new Ped("a_m_m_business_01", victimPos, victimHeading)
            {
                IsPersistent = true,
                BlockPermanentEvents = true
            };

            // The tasks are only issued to peds that actually spawned.
            if (victim.Exists())
            {
                victim.Tasks.Cower(-1);
            }

            if (suspect.Exists() && victim.Exists())
            {
                suspect.Tasks.AimWeaponAt(victim, -1);
            }

            // A red blip marks the suspect himself, apart from the orange scene blip.
            suspectBlip = suspect.AttachBlip();
            suspectBlip.Color = Color.Red;
            suspectBlip.Name = LocalizationManager.T("Hostage Suspect", "Geiselnehmer");
        }

        /// <summary>
        /// Runs on its own fiber, one pass per tick, until calloutRunning is false or a branch ends
        /// the callout. The missing and dead checks come before any distance work, so the rest of a
        /// pass can use both peds.
        /// </summary>
        private void MainLogic()
        {
            while (calloutRunning)
            {
                // Yielding each pass hands control back to the game. Without it this loop would
                // freeze the game.
                GameFiber.Yield();

                // Debug exit: the keyboard key always counts, the controller button only when
                // controller bindings are enabled.
                if (PluginConfig.EnableDebugEndKey)
                {
                    bool keyboardPressed = Game.IsKeyDownRightNow(PluginConfig.DebugEndKey);
                    bool controllerPressed =
                        PluginConfig.EnableControllerBindings &&
                        Game.IsControlPressed(0, PluginConfig.DebugEndController);

                    if (keyboardPressed || controllerPressed)
                    {
                        Game.DisplayNotification(
                            LocalizationManager.T("~y~Callout ended manually.", "~y~Einsatz manuell beendet.")
                        );

                        End();
                        break;
                    }
                }

                // If either ped is missing or was removed, the callout ends, since nothing below
                // can run without them.
                if (suspect == null || victim == null)
                {
                    End();
                    return;
                }

                if (!suspect.Exists() || !victim.Exists())
                {
                    End();
                    return;
                }

                // A dead victim turns the suspect on the player unless he is fleeing. The task is
                // cleared and issued once, as the state then stays Hostile.
                if (victim.IsDead)
                {
                    if (suspect.Exists() && !suspect.IsDead && currentState != HostageState.Pursuit && currentState != HostageState.Hostile)
                    {
                        suspect.Tasks.ClearImmediately();
                        suspect.Tasks.FightAgainst(Game.LocalPlayer.Character);
                        currentState = HostageState.Hostile;
                    }
                }

                // Also fires after the self-kill and kill-both outcomes, so their delayed fibers
                // find the callout ended and do not call End again.
                if (suspect.IsDead)
                {
                    End();
                    return;
                }

                // Distance is measured to the suspect, not the scene point, so the thresholds
                // follow him if he moves.
                float playerDistance = Game.LocalPlayer.Character.DistanceTo(suspect);

                // Fires once at 35 units: turns off the route and shows the negotiate help. The
                // branch below shows the same help again at 14 units.
                if (!playerArrived && playerDistance <= SearchDistance)
                {
                    playerArrived = true;

                    if (sceneBlip != null && sceneBlip.Exists())
                    {
                        sceneBlip.DisableRoute();
                    }

                    Game.DisplayNotification(
                        LocalizationManager.T("~y~Hostage scene located.", "~y~Geiselsituation lokalisiert.")
                    );

                    Game.DisplayHelp(
                        LocalizationManager.T(
                            string.Format("Press ~y~{0}~s~ to negotiate.", PluginConfig.TalkKey),
                            string.Format("Drücke ~y~{0}~s~ für Verhandlungen.", PluginConfig.TalkKey)
                        )
                    );
                }

                if (playerArrived && !talkPromptShown && playerDistance <= TalkDistance)
                {
                    talkPromptShown = true;

                    Game.DisplayHelp(
                        LocalizationManager.T(
                            string.Format("Press ~y~{0}~s~ to negotiate.", PluginConfig.TalkKey),
                            string.Format("Drücke ~y~{0}~s~ für Verhandlungen.", PluginConfig.TalkKey)
                        )
                    );
                }

                // The talk key is only read within TalkDistance, and dialogueStarted lets
                // negotiation start once. StartNegotiation waits on this fiber, so the loop pauses
                // until it returns.
                if (!dialogueStarted && playerDistance <= TalkDistance)
                {
                    bool keyboardPressed = Game.IsKeyDownRightNow(PluginConfig.TalkKey);
                    bool controllerPressed = Game.IsControlPressed(0, PluginConfig.TalkController);

                    if (keyboardPressed || controllerPressed)
                    {
                        dialogueStarted = true;
                        StartNegotiation();
                    }
                }

                // When LSPD First Response reports the flee outcome's pursuit as over, the callout
                // ends.
                if (pursuitStarted && !Functions.IsPursuitStillRunning(pursuit))
                {
                    End();
                    break;
                }
            }
        }

        /// <summary>
        /// Runs on MainLogic's fiber and blocks it for three 2.5 s waits. The roll 0 to 99 picks
        /// the outcome: under 20 kill the victim and fight (20%), under 40 self-kill (20%), under
        /// 55 kill both (15%), under 85 flee (30%), otherwise surrender (15%). For example, a roll
        /// of 47 fails the first two tests and passes "&lt; 55", so StartKillBoth runs.
        /// </summary>
        private void StartNegotiation()
        {
            if (suspect == null || victim == null || !suspect.Exists() || !victim.Exists())
            {
                return;
            }

            currentState = HostageState.Negotiating;

            var playerLine = playerLines[rng.Next(playerLines.Length)];
            Game.DisplaySubtitle(
                "~b~Officer:~s~ " + LocalizationManager.T(playerLine.Player, playerLine.German),
                4000
            );

            // Each wait is shorter than the subtitle's display time, so the next speaker's line
            // replaces the previous one before it fades.
            GameFiber.Wait(2500);

            var victimLine = victimLines[rng.Next(victimLines.Length)];
            Game.DisplaySubtitle(
                "~o~Victim:~s~ " + LocalizationManager.T(victimLine.Victim, victimLine.German),
                4000
            );

            GameFiber.Wait(2500);

            var suspectLine = suspectLines[rng.Next(suspectLines.Length)];
            Game.DisplaySubtitle(
                "~r~Suspect:~s~ " + LocalizationManager.T(suspectLine.Suspect, suspectLine.German),
                4500
            );

            GameFiber.Wait(2500);

            int roll = rng.Next(0, 100);

            if (roll < 20)
            {
                StartKillVictimThenAttackPlayer();
            }
            else if (roll < 40)
            {
                StartSuspectSelfKill();
            }
            else if (roll < 55)
            {
                StartKillBoth();
            }
            else if (roll < 85)
            {
                StartRunAndPursuit();
            }
            else
            {
                StartSurrender();
            }
        }

        /// <summary>
        /// Sets Hostile first, so MainLogic's dead-victim branch does not clear and reissue the
        /// fight task on the next tick. No timer is started; MainLogic ends the callout once the
        /// suspect is dead.
        /// </summary>
        private void StartKillVictimThenAttackPlayer()
        {
            currentState = HostageState.Hostile;

            Game.DisplayNotification(
                LocalizationManager.T(
                    "~r~The suspect is firing!",
                    "~r~Der Verdächtige eröffnet das Feuer!"
                )
            );

            if (victim != null && victim.Exists() && !victim.IsDead)
            {
                victim.Kill();
            }

            if (suspect != null && suspect.Exists() && !suspect.IsDead)
            {
                suspect.Tasks.ClearImmediately();
                suspect.Tasks.FightAgainst(Game.LocalPlayer.Character);
            }
        }

        /// <summary>
        /// Marks Resolved and kills the suspect, so MainLogic's next pass sees him dead and ends
        /// the callout. The 5 s fiber then finds calloutRunning false and does nothing.
        /// </summary>
        private void StartSuspectSelfKill()
        {
            currentState = HostageState.Resolved;

            Game.DisplayNotification(
                LocalizationManager.T(
                    "~r~The suspect has taken his own life.",
                    "~r~Der Verdächtige hat sich selbst das Leben genommen."
                )
            );

            if (suspect != null && suspect.Exists() && !suspect.IsDead)
            {
                suspect.Kill();
            }

            // A surviving victim gets normal reactions back and walks off.
            if (victim != null && victim.Exists() && !victim.IsDead)
            {
                victim.BlockPermanentEvents = false;
                victim.Tasks.ClearImmediately();
                victim.Tasks.Wander();
            }

            GameFiber.StartNew(() =>
            {
                GameFiber.Wait(5000);
                if (calloutRunning) End();
            });
        }

        /// <summary>
        /// Kills the victim first, then the suspect. With the suspect dead, MainLogic's dead-victim
        /// branch does not retask him and its dead-suspect check ends the callout. The 4 s timer
        /// only calls End if that has not happened.
        /// </summary>
        private void StartKillBoth()
        {
            currentState = HostageState.Resolved;

            Game.DisplayNotification(
                LocalizationManager.T(
                    "~r~The suspect has killed the hostage and himself.",
                    "~r~Der Verdächtige hat die Geisel und sich selbst getötet."
                )
            );

            if (victim != null && victim.Exists() && !victim.IsDead)
            {
                victim.Kill();
            }

            if (suspect != null && suspect.Exists() && !suspect.IsDead)
            {
                suspect.Kill();
            }

            GameFiber.StartNew(() =>
            {
                GameFiber.Wait(4000);
                if (calloutRunning) End();
            });
        }

        /// <summary>
        /// Sets Pursuit before anything else, so a later dead victim does not turn the fleeing
        /// suspect back on the player. pursuitStarted lets MainLogic end the callout once LSPD
        /// First Response reports the pursuit over.
        /// </summary>
        private void StartRunAndPursuit()
        {
            currentState = HostageState.Pursuit;
            pursuitStarted = true;

            Game.DisplayNotification(
                LocalizationManager.T(
                    "~r~The suspect is running!",
                    "~r~Der Verdächtige flieht!"
                )
            );

            if (suspect != null && suspect.Exists() && !suspect.IsDead)
            {
                // Re-enables normal reactions and swaps the aim task for fleeing from the player
                // out to 250 units with no time limit. The pursuit is handed to LSPD First
                // Response and made active for the player.
                suspect.BlockPermanentEvents = false;
                suspect.Tasks.ClearImmediately();
                suspect.Tasks.Flee(Game.LocalPlayer.Character, 250.0f, -1);

                pursuit = Functions.CreatePursuit();
                Functions.AddPedToPursuit(pursuit, suspect);
                Functions.SetPursuitIsActiveForPlayer(pursuit, true);
            }

            // The victim stays in place for 5 s, then wanders. This runs on its own fiber so
            // MainLogic keeps polling the pursuit.
            GameFiber.StartNew(() =>
            {
                GameFiber.Wait(5000);

                if (victim != null && victim.Exists() && !victim.IsDead)
                {
                    victim.BlockPermanentEvents = false;
                    victim.Tasks.ClearImmediately();
                    victim.Tasks.Wander();
                }
            });
        }

        /// <summary>
        /// Runs on MainLogic's fiber, so the 500 ms wait before hands-up pauses the loop too. A
        /// separate fiber arrests the suspect after 4 s, marking him handed to police, and ends the
        /// callout 15 s later: about 19 s in all.
        /// </summary>
        private void StartSurrender()
        {
            currentState = HostageState.Surrendered;

            Game.DisplayNotification(
                LocalizationManager.T(
                    "~g~The suspect is surrendering.",
                    "~g~Der Verdächtige ergibt sich."
                )
            );

            if (suspect != null && suspect.Exists() && !suspect.IsDead)
            {
                suspect.Tasks.ClearImmediately();
                suspect.BlockPermanentEvents = true;

                // Weapons are removed before the hands-up task, so the surrendered suspect holds
                // nothing.
                suspect.Inventory.Weapons.Clear();
                GameFiber.Wait(500);

                suspect.Tasks.PutHandsUp(-1, Game.LocalPlayer.Character);
            }

            if (victim != null && victim.Exists() && !victim.IsDead)
            {
                victim.BlockPermanentEvents = false;
                victim.Tasks.ClearImmediately();
                victim.Tasks.Wander();
            }

            GameFiber.StartNew(() =>
            {
                GameFiber.Wait(4000);

                if (calloutRunning && suspect != null && suspect.Exists() && !suspect.IsDead)
                {
                    suspectHandedToPolice = true;
                    Functions.SetPedAsArrested(suspect, true, true);
                }

                GameFiber.Wait(15000);
                if (calloutRunning) End();
            });
        }

        /// <summary>
        /// Only the first call does anything, so End can be reached from the loop, the timers and
        /// the accept failure path without double work. Clearing calloutRunning stops MainLogic and
        /// the pending timers. Errors are logged, not thrown, so End still reaches base.End.
        /// </summary>
        private void Cleanup()
        {
            if (cleanupStarted)
            {
                return;
            }

            cleanupStarted = true;
            calloutRunning = false;

            try
            {
                if (sceneBlip != null && sceneBlip.Exists())
                {
                    sceneBlip.DisableRoute();
                    sceneBlip.Delete();
                }

                if (suspectBlip != null && suspectBlip.Exists())
                {
                    suspectBlip.Delete();
                }

                // A living victim is released to wander. A dead one only has its event block
                // lifted.
                if (victim != null && victim.Exists())
                {
                    victim.BlockPermanentEvents = false;

                    if (!victim.IsDead)
                    {
                        victim.Tasks.ClearImmediately();
                        victim.Tasks.Wander();
                    }
                }

                if (suspect != null && suspect.Exists())
                {
                    suspect.BlockPermanentEvents = false;

                    // Never dismiss or delete the suspect here, and leave an arrested one alone.
                    if (!suspectHandedToPolice && !Functions.IsPedArrested(suspect))
                    {
                        suspect.Tasks.ClearImmediately();
                        suspect.Tasks.Wander();
                    }
                }

                // Only a pursuit still running is force-ended.
                if (pursuitStarted && pursuit != null && Functions.IsPursuitStillRunning(pursuit))
                {
                    Functions.ForceEndPursuit(pursuit);
                }
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[HostageCallout] Cleanup failed: " + ex);
            }
        }

        /// <summary>
        /// Cleanup runs first, so calloutRunning is false before base.End. Any fiber still waiting
        /// then skips its own End call.
        /// </summary>
        public override void End()
        {
            Cleanup();

            base.End();
            Game.DisplayHelp("");
            Game.DisplayNotification(
                LocalizationManager.T("~b~Hostage~s~ concluded.", "~b~Geisel-Einsatz beendet.")
            );
        }
    }
}
