/*
 * Runs a "Suspicious Person" callout that places a wandering suspect on a street away from the
 * player, guides the player there with a route blip, and then reacts on its own game fiber as the
 * player closes in. Once accepted, MainLogic polls every frame: it drops the route within 45
 * units, shows an officer line within 12, and within 10 rolls one of seven suspect behaviours. For
 * the fleeing, carjacking and fake-compliance states, holding a key starts an LSPDFR pursuit. End
 * stops the loop through isHandling and cleans up the blip, the suspect and any pursuit.
 */
using RAGENativeUI;
using Rage;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using System;
using System.Drawing;
using System.Linq;

namespace WestCoastCallouts.Callouts
{
    [CalloutInfo("Suspicious Person", CalloutProbability.Medium)]
    public class SuspiciousPersonCallout : Callout
    {
        private const string CalloutDisplayName = "Suspicious Person";

        private Vector3 spawnPoint;
        private Ped suspect;
        private Blip suspectBlip;
        private LHandle pursuit;

        /// <summary>
        /// Condition of the MainLogic loop: set true just before the fiber starts, and set false
        /// first thing in End so the loop exits.
        /// </summary>
        private bool isHandling;
        /// <summary>
        /// Each of these flags latches a step that MainLogic or HandleManualPursuitPrompt must run
        /// only once per callout, even though they are checked every frame.
        /// </summary>
        private bool routeCleared;
        private bool pursuitCreated;
        private bool decisionMade;
        private bool pursuitPromptShown;
        private bool playerTalked;

        /// <summary>
        /// Shared by the behaviour roll, the vehicle choice and every dialogue pick.
        /// </summary>
        private readonly Random rng = new Random();

        /// <summary>
        /// Only Fleeing, Carjacking and FakeCompliance are read back, to gate the pursuit prompt;
        /// Idle holds until the player first comes within 10 units.
        /// </summary>
        private enum SuspectState
        {
            Idle,
            Compliant,
            Nervous,
            Fleeing,
            ArmedAttack,
            KnifeAttack,
            Carjacking,
            FakeCompliance
        }

        /// <summary>
        /// Written only by PickSuspectBehavior and StartVehicleEscape, and never reset during a
        /// callout.
        /// </summary>
        private SuspectState currentState = SuspectState.Idle;

        /// <summary>
        /// The suspect line pools are drawn from uniformly by SpeakRandomLine.
        /// </summary>
        private readonly string[] compliantLines =
        {
            "Alright officer, calm down!",
            "I didn't do anything wrong!",
            "Okay okay, I surrender!",
            "Don't shoot!"
        };

        private readonly string[] nervousLines =
        {
            "Why are you looking at me like that?",
            "This doesn't concern you...",
            "I gotta go...",
            "Leave me alone."
        };

        private readonly string[] fleeingLines =
        {
            "You're not catching me!",
            "Get away from me!",
            "I didn't do anything!",
            "Leave me alone!"
        };

        private readonly string[] armedLines =
        {
            "Back off!",
            "Don't come closer!",
            "I'll do it!",
            "Stay away from me!"
        };

        private readonly string[] fakeComplianceLines =
        {
            "Okay officer, okay!",
            "I'm surrendering!",
            "Relax! I'm listening!",
            "Don't hurt me!"
        };

        private readonly string[] officerLines =
        {
            "Police! Let me see your hands!",
            "Stay where you are!",
            "Do not move!",
            "Talk to me!"
        };

        /// <summary>
        /// Returns false, so the callout is not offered, when the callout is disabled or the
        /// configured chance roll fails; only after both pass is a spawn point chosen.
        /// </summary>
        public override bool OnBeforeCalloutDisplayed()
        {
            if (!PluginConfig.SuspiciousPersonEnabled)
                return false;

            if (!PluginConfig.RollChance(PluginConfig.SuspiciousPersonChance))
                return false;

            // The spawn point is kept for OnCalloutAccepted, which creates the suspect there.
            spawnPoint = GetFarSpawnPoint(350f, 700f);

            ShowCalloutAreaBlipBeforeAccepting(spawnPoint, 30f);
            AddMinimumDistanceCheck(20f, spawnPoint);

            CalloutMessage = CalloutDisplayName;
            CalloutPosition = spawnPoint;

            Functions.PlayScannerAudioUsingPosition("CITIZENS_REPORT CRIME_SUSPICIOUS_PERSON", spawnPoint);

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Game.DisplayNotification("Respond to ~y~Suspicious Person~s~.");

            // Persistence keeps the game from removing the ped mid-callout, and
            // BlockPermanentEvents makes it keep its given tasks instead of reacting to world
            // events on its own.
            suspect = new Ped(spawnPoint)
            {
                IsPersistent = true,
                BlockPermanentEvents = true
            };

            suspectBlip = suspect.AttachBlip();
            suspectBlip.Color = Color.Yellow;
            suspectBlip.Name = "Suspect";
            suspectBlip.EnableRoute(Color.Yellow);

            suspect.Tasks.Wander();

            // Must be set before the fiber starts, or the while loop in MainLogic would exit on
            // its first check.
            isHandling = true;
            GameFiber.StartNew(MainLogic);

            return base.OnCalloutAccepted();
        }

        /// <summary>
        /// Tries up to 20 times to snap a point, offset from the player by maxDistance, onto a
        /// street and keeps the first one at least minDistance away. For example, a snapped point
        /// 340 units away fails the 350 check and is retried. After 20 failures, it returns one
        /// more point without checking, so the result can be closer than minDistance.
        /// </summary>
        private Vector3 GetFarSpawnPoint(float minDistance, float maxDistance)
        {
            for (int i = 0; i < 20; i++)
            {
                Vector3 point = World.GetNextPositionOnStreet(
                    Game.LocalPlayer.Character.Position.Around(maxDistance)
                );

                if (Game.LocalPlayer.Character.DistanceTo(point) >= minDistance)
                {
                    return point;
                }
            }

            return World.GetNextPositionOnStreet(
                Game.LocalPlayer.Character.Position.Around(maxDistance)
            );
        }

        /// <summary>
        /// Runs on its own GameFiber; the Yield at the top of each pass hands control back to the
        /// game once per frame.
        /// </summary>
        private void MainLogic()
        {
            while (isHandling)
            {
                GameFiber.Yield();

                if (PluginConfig.EnableDebugEndKey)
                {
                    bool keyboardPressed =
                        Game.IsKeyDownRightNow(PluginConfig.DebugEndKey);

                    bool controllerPressed =
                        PluginConfig.EnableControllerBindings &&
                        Game.IsControlPressed(0, PluginConfig.DebugEndController);

                    if (keyboardPressed || controllerPressed)
                    {
                        Game.DisplayNotification("~y~Callout ended manually.");
                        End();
                        return;
                    }
                }

                // A deleted, despawned, killed or arrested suspect ends the callout. This must run
                // before any use of suspect below, which would otherwise touch an invalid entity.
                if (suspect == null || !suspect.Exists() || suspect.IsDead || Functions.IsPedArrested(suspect))
                {
                    End();
                    return;
                }

                // The thresholds run in falling order: 45 clears the route, 12 speaks, 10 decides.
                // If the player goes from 50 to 8 units between two frames, all three fire in that
                // same pass in that order.
                float distance = Game.LocalPlayer.Character.DistanceTo(suspect);

                if (!routeCleared && distance < 45f)
                {
                    if (suspectBlip != null && suspectBlip.Exists())
                    {
                        suspectBlip.DisableRoute();
                    }

                    routeCleared = true;
                }

                if (!playerTalked && distance < 12f)
                {
                    playerTalked = true;
                    SpeakOfficerLine();
                }

                if (distance < 10f && !decisionMade)
                {
                    decisionMade = true;
                    PickSuspectBehavior();
                }

                // Checked every frame after the decision, so the prompt and key polling stay live
                // for as long as one of these states holds.
                if (currentState == SuspectState.Fleeing ||
                    currentState == SuspectState.Carjacking ||
                    currentState == SuspectState.FakeCompliance)
                {
                    HandleManualPursuitPrompt();
                }

                // Once a pursuit exists, the callout ends when LSPDFR reports that the pursuit is
                // no longer running.
                if (pursuitCreated)
                {
                    if (!Functions.IsPursuitStillRunning(pursuit))
                    {
                        End();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// rng.Next(0, 7) yields 0 to 6, so each branch has a one-in-seven chance; 6 falls through
        /// to the knife attack. Pick 4 can still end up Fleeing if no vehicle is near.
        /// </summary>
        private void PickSuspectBehavior()
        {
            int pick = rng.Next(0, 7);

            if (pick == 0)
            {
                currentState = SuspectState.Compliant;
                Game.DisplayNotification("~g~Suspect is complying.");

                SpeakRandomLine(compliantLines);

                suspect.Tasks.PutHandsUp(-1, Game.LocalPlayer.Character);
            }
            else if (pick == 1)
            {
                currentState = SuspectState.Nervous;
                Game.DisplayNotification("~y~Suspect looks nervous.");

                SpeakRandomLine(nervousLines);

                suspect.Tasks.Wander();
            }
            else if (pick == 2)
            {
                currentState = SuspectState.Fleeing;
                Game.DisplayNotification($"~r~Suspect is fleeing! Hold ~y~{PluginConfig.PursuitKey}~s~ to request pursuit.");

                SpeakRandomLine(fleeingLines);

                suspect.Tasks.Flee(Game.LocalPlayer.Character, 300f, -1);
            }
            else if (pick == 3)
            {
                currentState = SuspectState.ArmedAttack;
                Game.DisplayNotification("~r~Suspect is armed!");

                SpeakRandomLine(armedLines);

                suspect.Inventory.GiveNewWeapon("WEAPON_PISTOL", 60, true);
                suspect.Tasks.FightAgainst(Game.LocalPlayer.Character);
            }
            else if (pick == 4)
            {
                StartVehicleEscape();
            }
            else if (pick == 5)
            {
                currentState = SuspectState.FakeCompliance;
                Game.DisplayNotification("~y~Suspect appears compliant.");

                SpeakRandomLine(fakeComplianceLines);

                // The hands-up duration matches the 3000 ms wait below, so the suspect breaks off
                // and runs right as the gesture ends.
                suspect.Tasks.PutHandsUp(3000, Game.LocalPlayer.Character);

                GameFiber.StartNew(() =>
                {
                    GameFiber.Wait(3000);

                    // The suspect is checked again because the callout may have ended, or the
                    // suspect died, during the wait.
                    if (suspect != null && suspect.Exists() && !suspect.IsDead)
                    {
                        Game.DisplayNotification("~r~Suspect is fleeing!");
                        suspect.Tasks.Flee(Game.LocalPlayer.Character, 300f, -1);
                    }
                });
            }
            else
            {
                currentState = SuspectState.KnifeAttack;
                Game.DisplayNotification("~r~Suspect is attacking!");
                suspect.Inventory.GiveNewWeapon("WEAPON_KNIFE", 1, true);
                suspect.Tasks.FightAgainst(Game.LocalPlayer.Character);
            }
        }

        /// <summary>
        /// Picks a random vehicle among all entities within 40 units of the suspect. With none
        /// found, it falls back to the on-foot flee and sets Fleeing, so the pursuit prompt still
        /// applies.
        /// </summary>
        private void StartVehicleEscape()
        {
            Vehicle[] nearbyVehicles = World
                .GetEntities(suspect.Position, 40f, GetEntitiesFlags.All)
                .OfType<Vehicle>()
                .Where(v => v.Exists())
                .ToArray();

            if (nearbyVehicles.Length == 0)
            {
                currentState = SuspectState.Fleeing;
                Game.DisplayNotification("~r~No vehicles nearby. Suspect is fleeing on foot!");
                SpeakRandomLine(fleeingLines);
                suspect.Tasks.Flee(Game.LocalPlayer.Character, 300f, -1);
                return;
            }

            // rng.Next(Length) returns an index from 0 to Length - 1; the empty case has already
            // returned above.
            Vehicle targetVehicle = nearbyVehicles[rng.Next(nearbyVehicles.Length)];

            currentState = SuspectState.Carjacking;
            Game.DisplayNotification("~r~Suspect is attempting to steal a vehicle!");

            suspect.Tasks.EnterVehicle(targetVehicle, -1);

            // After 4 seconds, a suspect who made it into a vehicle drives off, and one who did
            // not flees on foot. Either way the state stays Carjacking, so the pursuit prompt
            // remains available.
            GameFiber.StartNew(() =>
            {
                GameFiber.Wait(4000);

                if (suspect != null && suspect.Exists() && !suspect.IsDead && suspect.IsInAnyVehicle(false))
                {
                    suspect.Tasks.CruiseWithVehicle(suspect.CurrentVehicle, 80f, (VehicleDrivingFlags)262710);
                    Game.DisplayNotification($"~r~Vehicle pursuit may be required. Hold ~y~{PluginConfig.PursuitKey}~s~.");
                }
                else if (suspect != null && suspect.Exists() && !suspect.IsDead)
                {
                    suspect.Tasks.Flee(Game.LocalPlayer.Character, 300f, -1);
                }
            });
        }

        /// <summary>
        /// The help prompt is shown once, while the key and controller are polled every frame until
        /// a pursuit exists. The suspect is added to the new pursuit, which is marked active for
        /// the player, and then the help text is cleared.
        /// </summary>
        private void HandleManualPursuitPrompt()
        {
            if (!pursuitPromptShown)
            {
                Game.DisplayHelp($"Hold ~y~{PluginConfig.PursuitKey}~s~ to activate pursuit.");
                pursuitPromptShown = true;
            }

            if (!pursuitCreated)
            {
                bool keyboardHeld =
                    Game.IsKeyDownRightNow(PluginConfig.PursuitKey);

                bool controllerHeld =
                    PluginConfig.EnableControllerBindings &&
                    Game.IsControlPressed(0, PluginConfig.PursuitController);

                if (keyboardHeld || controllerHeld)
                {
                    pursuit = Functions.CreatePursuit();
                    Functions.AddPedToPursuit(pursuit, suspect);
                    Functions.SetPursuitIsActiveForPlayer(pursuit, true);

                    // Setting this stops further polling here and lets MainLogic and End check the
                    // pursuit handle.
                    pursuitCreated = true;
                    Game.DisplayNotification("~r~Pursuit initiated.");
                    Game.DisplayHelp("");
                }
            }
        }

        private void SpeakRandomLine(string[] lines)
        {
            // Guards the empty case, where rng.Next(0) returns 0 and indexing the array would
            // throw.
            if (lines.Length == 0) return;

            string line = lines[rng.Next(lines.Length)];
            Game.DisplaySubtitle("~o~Suspect: ~s~" + line, 4000);
        }

        /// <summary>
        /// Shown for 3.5 seconds, slightly shorter than the suspect lines.
        /// </summary>
        private void SpeakOfficerLine()
        {
            string line = officerLines[rng.Next(officerLines.Length)];
            Game.DisplaySubtitle("~b~Officer: ~s~" + line, 3500);
        }

        /// <summary>
        /// Clears isHandling first so that, when called from MainLogic, the loop stops right after
        /// the return. It clears any help prompt, removes the blip and its route, and dismisses the
        /// suspect so the game may clean it up.
        /// </summary>
        public override void End()
        {
            isHandling = false;

            base.End();

            Game.DisplayHelp("");

            if (suspectBlip != null && suspectBlip.Exists())
            {
                suspectBlip.DisableRoute();
                suspectBlip.Delete();
            }

            if (suspect != null && suspect.Exists())
            {
                suspect.Dismiss();
            }

            // pursuitCreated ensures the pursuit handle was assigned before it is queried or
            // force-ended.
            if (pursuitCreated && Functions.IsPursuitStillRunning(pursuit))
            {
                Functions.ForceEndPursuit(pursuit);
            }

            Game.DisplayNotification("~b~Suspicious Person~s~ concluded.");
        }
    }
}
