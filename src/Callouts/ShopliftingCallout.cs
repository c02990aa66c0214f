/*
 * Runs a shoplifting callout. When it is offered, it picks a random store scene and uses that
 * scene's security position as the callout spot. On acceptance it spawns a shopkeeper, a suspect
 * with a blip and, 60% of the time, a security ped, then starts MainLogic on its own fiber.
 * MainLogic polls every frame: it ends the callout if a key ped is missing or dead, marks arrival
 * at 24 units and opens the talk or order choice at 10 units. The chosen branch sets currentState
 * to compliant, fleeing or hostile; fleeing and hostile lead to a pursuit prompt, and the callout
 * ends when the pursuit stops or shortly after compliance. End clears calloutRunning first, which
 * stops both the loop and any delayed End fibers.
 */
using System;
using Rage;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using WestCoastCallouts;

namespace WestCoastCallouts.Callouts
{
    [CalloutInfo("Shoplifting", CalloutProbability.Medium)]
    public class ShopliftingCallout : Callout
    {
        /// <summary>
        /// Used both as the callout position and for every distance check in MainLogic. It is the
        /// scene's security spot whether or not a security ped spawns.
        /// </summary>
        private Vector3 scenePosition;
        private StoreScene currentScene;

        private Ped shopkeeper;
        private Ped offender;
        private Ped security;

        private Blip sceneBlip;
        private Blip offenderBlip;

        /// <summary>
        /// Cleared by End. The MainLogic loop and the delayed End fibers both check it, so clearing
        /// it is what stops them.
        /// </summary>
        private bool calloutRunning;
        private bool playerArrived;
        private bool sceneStarted;
        private bool pursuitPromptShown;
        private bool pursuitStarted;
        /// <summary>
        /// Set before a branch runs, so the talk and order keys act only once even if a key is
        /// still held on later frames.
        /// </summary>
        private bool resolved;

        private LHandle pursuit;

        private readonly Random rng = new Random();

        private readonly string[] officerLines =
        {
            "Police. Talk to me.",
            "What happened here?",
            "Step back and tell me what you saw.",
            "Keep calm and speak clearly."
        };

        private readonly string[] shopkeeperLines =
        {
            "That person just stole items from the store!",
            "They tried to leave without paying!",
            "I saw them hide merchandise!",
            "Please stop them!"
        };

        private readonly string[] offenderLines =
        {
            "I did not steal anything.",
            "Leave me alone.",
            "You have no proof.",
            "This is nonsense."
        };

        private readonly string[] complyLines =
        {
            "Alright, alright.",
            "Fine, I am stopping.",
            "Okay officer.",
            "I am not causing trouble."
        };

        /// <summary>
        /// Only Fleeing and Hostile are read back, by MainLogic, to decide whether to show the
        /// pursuit prompt; the other values are set but never tested.
        /// </summary>
        private ShopliftingState currentState = ShopliftingState.Waiting;

        private enum ShopliftingState
        {
            Waiting,
            Talking,
            Compliant,
            Fleeing,
            Hostile
        }

        public override bool OnBeforeCalloutDisplayed()
        {
            // Returning false here keeps the callout from being offered at all.
            if (!PluginConfig.ShopliftingEnabled)
                return false;

            if (!PluginConfig.RollChance(PluginConfig.ShopliftingChance))
                return false;

            // Scenes must hold at least one entry: with an empty array, Next returns 0 and
            // indexing throws.
            currentScene = StoreSceneDatabase.Scenes[rng.Next(StoreSceneDatabase.Scenes.Length)];
            scenePosition = currentScene.SecurityPos;

            ShowCalloutAreaBlipBeforeAccepting(scenePosition, 30f);
            // Adds LSPDFR's check against offering the callout while the player is within 20 units
            // of the scene.
            AddMinimumDistanceCheck(20f, scenePosition);

            CalloutMessage = currentScene.Name + " Shoplifting";
            CalloutPosition = scenePosition;

            Functions.PlayScannerAudioUsingPosition("WE_HAVE CRIME_484 IN_OR_ON_POSITION", scenePosition);

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Game.DisplayNotification("~b~Dispatch:~s~ Shoplifting reported at " + currentScene.Name + ".");

            sceneBlip = new Blip(scenePosition);
            sceneBlip.Color = System.Drawing.Color.Yellow;
            sceneBlip.Name = currentScene.Name + " Shoplifting";
            sceneBlip.EnableRoute(System.Drawing.Color.Yellow);

            // Peds are spawned before the loop starts, so MainLogic's first null and Exists checks
            // already see them.
            SpawnScene();

            calloutRunning = true;
            // MainLogic runs on its own game fiber, so its per-frame Yield and the dialogue Waits
            // never block the accept call.
            GameFiber.StartNew(MainLogic);

            return base.OnCalloutAccepted();
        }

        private void SpawnScene()
        {
            shopkeeper = new Ped("mp_m_shopkeep_01", currentScene.ShopkeeperPos, currentScene.ShopkeeperHeading);
            shopkeeper.IsPersistent = true;
            shopkeeper.BlockPermanentEvents = true;
            // BlockPermanentEvents with an endless StandStill keeps the ped in place and ignoring
            // ambient reactions until a branch clears its tasks.
            shopkeeper.Tasks.StandStill(-1);

            offender = new Ped("a_m_m_business_01", currentScene.OffenderPos, currentScene.OffenderHeading);
            offender.IsPersistent = true;
            offender.BlockPermanentEvents = true;
            offender.Tasks.StandStill(-1);

            offenderBlip = offender.AttachBlip();
            offenderBlip.Color = System.Drawing.Color.OrangeRed;
            offenderBlip.Name = "Suspect";

            // Optional store security
            if (rng.Next(0, 100) < 60)
            {
                // Next(0, 100) below 60 means 60 of the 100 possible values. Otherwise security
                // stays null, and End skips it through its null check.
                security = new Ped("s_m_y_cop_01", currentScene.SecurityPos, currentScene.SecurityHeading);
                security.IsPersistent = true;
                security.BlockPermanentEvents = true;
                security.Tasks.StandStill(-1);
            }
        }

        private void MainLogic()
        {
            while (calloutRunning)
            {
                // Yield gives one frame back to the game on each pass; without it the loop would
                // stall the game.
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
                
                // A missing, removed or dead shopkeeper or offender ends the callout. The checks
                // run in this order so that Exists and IsDead are never read on null.
                if (shopkeeper == null || offender == null)
                {
                    End();
                    break;
                }
                
                if (!shopkeeper.Exists() || !offender.Exists())
                {
                    End();
                    break;
                }
                
                if (shopkeeper.IsDead || offender.IsDead)
                {
                    End();
                    break;
                }

                float distance = Game.LocalPlayer.Character.DistanceTo(scenePosition);

                // Arrival fires once, at 24 units: the route blip is removed and the key help is
                // shown.
                if (!playerArrived && distance < 24f)
                {
                    playerArrived = true;

                    if (sceneBlip != null && sceneBlip.Exists())
                    {
                        sceneBlip.DisableRoute();
                        sceneBlip.Delete();
                    }

                    Game.DisplayNotification("~y~Shoplifting scene located.");
                    Game.DisplayHelp(
                        "~y~" + PluginConfig.TalkKey.ToString() + "~s~ Talk / ~y~" +
                        PluginConfig.NegotiateKey.ToString() + "~s~ Order suspect to stop"
                    );
                }
                
                // The scene starts once the already-arrived player is within 10 units, and the
                // help is shown again at that point.
                if (playerArrived && !sceneStarted && distance < 10f)
                {
                    sceneStarted = true;

                    Game.DisplayHelp(
                        "~y~" + PluginConfig.TalkKey.ToString() + "~s~ Talk / ~y~" +
                        PluginConfig.NegotiateKey.ToString() + "~s~ Order suspect to stop"
                    );
                }

                // Talk is checked first, so if both keys are down on the same frame the talk
                // branch wins. Controller input is read here whether or not
                // EnableControllerBindings is on.
                if (sceneStarted && !resolved && distance < 10f)
                {
                    if (Game.IsKeyDownRightNow(PluginConfig.TalkKey) ||
                        Game.IsControlPressed(0, PluginConfig.TalkController))
                    {
                        resolved = true;
                        // Runs on this fiber, so its waits of 2500, 2500 and 2000 ms pause the
                        // whole loop for about seven seconds of dialogue.
                        StartTalkBranch();
                    }
                    else if (Game.IsKeyDownRightNow(PluginConfig.NegotiateKey) ||
                             Game.IsControlPressed(0, PluginConfig.NegotiateController))
                    {
                        resolved = true;
                        StartOrderBranch();
                    }
                }

                // Compliant never reaches this point, so the pursuit prompt runs only after a
                // fleeing or hostile outcome, and only until a pursuit exists.
                if ((currentState == ShopliftingState.Fleeing ||
                    currentState == ShopliftingState.Hostile) && !pursuitStarted)
                {
                    HandlePursuitPrompt();
                }

                if (pursuitStarted)
                {
                    // Once a pursuit exists, the callout ends as soon as LSPDFR reports that the
                    // pursuit is no longer running.
                    if (!Functions.IsPursuitStillRunning(pursuit))
                    {
                        End();
                        break;
                    }
                }
            }
        }

        private void StartTalkBranch()
        {
            currentState = ShopliftingState.Talking;

            // Each wait is shorter than its subtitle's display time, so the lines follow each
            // other closely: officer, shopkeeper, then suspect.
            Game.DisplaySubtitle("~b~Officer:~s~ " + officerLines[rng.Next(officerLines.Length)], 3500);
            GameFiber.Wait(2500);

            Game.DisplaySubtitle("~o~Shopkeeper:~s~ " + shopkeeperLines[rng.Next(shopkeeperLines.Length)], 4500);
            GameFiber.Wait(2500);

            Game.DisplaySubtitle("~o~Suspect:~s~ " + offenderLines[rng.Next(offenderLines.Length)], 3500);
            GameFiber.Wait(2000);

            // An offender that died or was removed during the dialogue is left to MainLogic.
            if (!offender.Exists() || offender.IsDead)
                return;

            // Next(0, 4) gives 0 to 3 with equal odds. 0 complies (25%), 1 and 3 flee (50%
            // together) and 2 turns hostile with a knife (25%).
            int outcome = rng.Next(0, 4);

            if (outcome == 0)
            {
                currentState = ShopliftingState.Compliant;
                Game.DisplayNotification("~g~Suspect is complying.");

                // ClearImmediately drops the endless StandStill from spawn, so the new task takes
                // effect at once.
                offender.Tasks.ClearImmediately();
                offender.Tasks.PutHandsUp(-1, Game.LocalPlayer.Character);

                // End runs on a separate fiber after a delay so the surrender animation can play
                // while the main loop keeps running; it is skipped if the callout ended meanwhile.
                GameFiber.StartNew(delegate ()
                {
                    GameFiber.Wait(4000);
                    if (calloutRunning)
                        End();
                });
            }
            else if (outcome == 1)
            {
                currentState = ShopliftingState.Fleeing;
                Game.DisplayNotification("~r~Suspect is fleeing! Hold ~y~B~s~ to start pursuit.");

                offender.Tasks.ClearImmediately();
                offender.Tasks.Flee(Game.LocalPlayer.Character, 200f, -1);
            }
            else if (outcome == 2)
            {
                currentState = ShopliftingState.Hostile;
                Game.DisplayNotification("~r~Suspect became aggressive!");

                offender.Tasks.ClearImmediately();
                // A knife with 1 ammo is given and equipped at once, before FightAgainst, so the
                // suspect attacks armed.
                offender.Inventory.GiveNewWeapon("WEAPON_KNIFE", 1, true);
                offender.Tasks.FightAgainst(Game.LocalPlayer.Character);
            }
            else
            {
                currentState = ShopliftingState.Fleeing;
                Game.DisplayNotification("~r~Suspect runs for it! Hold ~y~B~s~ to start pursuit.");

                offender.Tasks.ClearImmediately();
                offender.Tasks.Flee(Game.LocalPlayer.Character, 200f, -1);
            }
        }

        private void StartOrderBranch()
        {
            Game.DisplayNotification("~y~Suspect ordered to stop.");

            // Uses two separate rolls. 70% comply; of the remaining 30%, a second Next(0, 100)
            // below 50 flees. That gives about 15% fleeing and 15% hostile.
            if (rng.Next(0, 100) < 70)
            {
                currentState = ShopliftingState.Compliant;
                offender.Tasks.ClearImmediately();
                offender.Tasks.PutHandsUp(-1, Game.LocalPlayer.Character);

                // After an order, compliance ends the callout 3 seconds later, compared with 4
                // seconds after the talk branch.
                GameFiber.StartNew(delegate ()
                {
                    GameFiber.Wait(3000);
                    if (calloutRunning)
                        End();
                });
            }
            else if (rng.Next(0, 100) < 50)
            {
                currentState = ShopliftingState.Fleeing;
                 Game.DisplayNotification("~r~Suspect is fleeing! Hold ~y~B~s~ to start pursuit.");

                offender.Tasks.ClearImmediately();
                offender.Tasks.Flee(Game.LocalPlayer.Character, 200f, -1);
            }
            else
            {
                currentState = ShopliftingState.Hostile;
                Game.DisplayNotification("~r~Suspect is resisting!");

                offender.Tasks.ClearImmediately();
                offender.Inventory.GiveNewWeapon("WEAPON_KNIFE", 1, true);
                offender.Tasks.FightAgainst(Game.LocalPlayer.Character);
            }
        }

        private void HandlePursuitPrompt()
        {
            // Help is shown only on the first call; later frames only poll the pursuit key or
            // control.
            if (!pursuitPromptShown)
            {
                Game.DisplayHelp(
                    "Hold ~y~" + PluginConfig.PursuitKey.ToString() +
                    " or " + PluginConfig.PursuitController.ToString() +
                    "~s~ to start pursuit."
                );
                pursuitPromptShown = true;
            }

            if (Game.IsKeyDownRightNow(PluginConfig.PursuitKey) ||
                Game.IsControlPressed(0, PluginConfig.PursuitController))
            {
                StartPursuit();
            }
        }

        private void StartPursuit()
        {
            // Guards against creating a second pursuit while the key stays held across frames, and
            // against an offender that no longer exists.
            if (pursuitStarted || offender == null || !offender.Exists())
                return;

            pursuit = Functions.CreatePursuit();
            Functions.AddPedToPursuit(pursuit, offender);
            // The pursuit is created, given the offender and made active for the player before
            // pursuitStarted is set. Setting the flag hands the loop over to watching the pursuit.
            Functions.SetPursuitIsActiveForPlayer(pursuit, true);

            pursuitStarted = true;

            Game.DisplayNotification("~r~Pursuit initiated.");
            // An empty help string clears the pursuit prompt.
            Game.DisplayHelp("");
        }

        public override void End()
        {
            // Cleared before base.End, so the loop and any pending delayed End fiber see the
            // callout as over.
            calloutRunning = false;
            base.End();

            Game.DisplayHelp("");

            if (sceneBlip != null && sceneBlip.Exists())
            {
                sceneBlip.DisableRoute();
                sceneBlip.Delete();
            }

            if (offenderBlip != null && offenderBlip.Exists())
            {
                offenderBlip.Delete();
            }

            // Dismiss hands each ped back to the game rather than deleting it. Each ped is checked
            // for null and Exists because End can run after a ped was removed or never spawned.
            if (shopkeeper != null && shopkeeper.Exists())
                shopkeeper.Dismiss();

            if (offender != null && offender.Exists())
                offender.Dismiss();

            if (security != null && security.Exists())
                security.Dismiss();

            // pursuitStarted is set only after the pursuit handle was created, so the handle is
            // valid whenever this check passes.
            if (pursuitStarted && Functions.IsPursuitStillRunning(pursuit))
                Functions.ForceEndPursuit(pursuit);

            Game.DisplayNotification("~b~Shoplifting~s~ concluded.");
        }
    }
}
