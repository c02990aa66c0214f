/*
 * Runs a Person With Knife callout. It places a scene on a street near the player, spawns an armed
 * suspect and five civilians, then runs two game fibers that share the suspect, the civilians,
 * currentState and calloutRunning. MainLogic watches for arrival, the officer's dialogue keys and
 * the end conditions. AttackNearbyPedsLogic keeps pointing the suspect at the nearest living
 * civilian while the state is Attacking. Either dialogue moves the suspect out of Attacking, which
 * stops the civilian attacks. End clears calloutRunning so both loops stop, then removes the blips
 * and dismisses every spawned ped.
 */
using System;
using System.Drawing;
using System.Linq;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;

namespace WestCoastCallouts.Callouts
{
    [CalloutInfo("Person With Knife", CalloutProbability.Medium)]
    public class PersonWithKnifeCallout : Callout
    {
        /// <summary>
        /// One generator serves spawning and both fibers. It picks models, headings, civilian
        /// behaviours, dialogue lines and the comply roll.
        /// </summary>
        private readonly Random rng = new Random();

        private readonly string[] suspectModels =
        {
            "a_m_m_business_01",
            "a_m_y_business_02",
            "a_m_y_hipster_01",
            "a_m_y_genstreet_01",
            "a_m_y_skater_01"
        };

        private readonly string[] civilianModels =
        {
            "a_f_y_business_02",
            "a_f_y_bevhills_01",
            "a_f_y_tourist_01",
            "a_m_y_business_01",
            "a_m_m_bevhills_01"
        };

        /// <summary>
        /// Spoken by the officer only, in CalmDownDialogue.
        /// </summary>
        private readonly string[] calmLines =
        {
            "Calm down!",
            "Relax!",
            "Police! Stop!",
            "Drop the knife!"
        };

        private readonly string[] surrenderLines =
        {
            "Okay officer!",
            "Don't hurt me!",
            "I am done!",
            "Please don't shoot!"
        };

        private readonly string[] hostileLines =
        {
            "Stay back!",
            "You are dead!",
            "Get away from me!",
            "I will kill you!"
        };

        /// <summary>
        /// The suspect starts in Attacking. Compliant comes only from the 75% branch of
        /// PutKnifeDownDialogue, and Hostile from CalmDownDialogue or the other 25%. No shown path
        /// returns the suspect to Attacking.
        /// </summary>
        private enum KnifeState
        {
            Attacking,
            Compliant,
            Hostile
        }

        private Vector3 scenePosition;
        private Ped suspect;
        private Ped[] civilians;
        private Blip sceneBlip;
        private Blip suspectBlip;

        /// <summary>
        /// Set true on acceptance and false in End. Both fiber loops test it on every pass.
        /// </summary>
        private bool calloutRunning;
        /// <summary>
        /// Once set it is never reset, so the arrival notice and help text appear only once.
        /// </summary>
        private bool playerArrived;
        /// <summary>
        /// Allows a single dialogue per callout, whichever key is pressed first.
        /// </summary>
        private bool dialogueUsed;
        private KnifeState currentState = KnifeState.Attacking;

        public override bool OnBeforeCalloutDisplayed()
        {
            // The callout is offered only if it is enabled and then passes its configured chance
            // roll. Returning false suppresses it.
            if (!PluginConfig.PersonWithKnifeEnabled)
                return false;

            if (!PluginConfig.RollChance(PluginConfig.PersonWithKnifeChance))
                return false;

            Vector3 playerPos = Game.LocalPlayer.Character.Position;

            int attempts = 0;

            // Retries until a street point falls between 120 and 650 units from the player.
            do
            {
                scenePosition = World.GetNextPositionOnStreet(playerPos.Around(280f));
                attempts++;
            }
            // The loop also stops after 20 attempts. The 20th point is then used even if it is
            // still outside the range.
            while ((scenePosition.DistanceTo(playerPos) < 120f ||
                    scenePosition.DistanceTo(playerPos) > 650f) &&
                   attempts < 20);

            ShowCalloutAreaBlipBeforeAccepting(scenePosition, 35f);
            AddMinimumDistanceCheck(25f, scenePosition);

            CalloutMessage = "Person With Knife";
            CalloutPosition = scenePosition;

            Functions.PlayScannerAudioUsingPosition(
                "DISP_ATTENTION_UNIT WE_HAVE CRIME_PERSONCARRYINGKNIFE IN_OR_ON_POSITION",
                scenePosition);

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Game.DisplayNotification("~b~Dispatch:~s~ Reports of a person attacking civilians with a knife.");

            // SpawnScene must run before the fibers start, because both fibers read suspect and
            // civilians right away.
            SpawnScene();

            calloutRunning = true;

            // The two fibers are scheduled cooperatively, each giving up control through Yield or
            // Wait.
            GameFiber.StartNew(MainLogic);
            GameFiber.StartNew(AttackNearbyPedsLogic);

            return base.OnCalloutAccepted();
        }

        private void SpawnScene()
        {
            // rng.Next(0, 360) gives a heading from 0 to 359 degrees.
            suspect = new Ped(
                suspectModels[rng.Next(suspectModels.Length)],
                scenePosition,
                rng.Next(0, 360));

            suspect.IsPersistent = true;
            // Blocking permanent events keeps the suspect on scripted tasks. The civilians leave
            // this false so they can react to the attack.
            suspect.BlockPermanentEvents = true;

            suspect.Inventory.GiveNewWeapon(
                new WeaponAsset("WEAPON_KNIFE"),
                1,
                true);

            suspectBlip = suspect.AttachBlip();
            suspectBlip.Color = Color.Red;
            suspectBlip.Name = "Knife Suspect";

            sceneBlip = new Blip(scenePosition);
            sceneBlip.Color = Color.Yellow;
            sceneBlip.Name = "Knife Scene";
            sceneBlip.EnableRoute(Color.Yellow);

            // The civilian count is fixed at five. AttackNearbyPedsLogic picks its targets only
            // from this array.
            civilians = new Ped[5];

            for (int i = 0; i < civilians.Length; i++)
            {
                // rng.Next(4, 9) gives a radius of 4 to 8 units around the scene.
                Vector3 pos =
                    scenePosition.Around2D(rng.Next(4, 9));

                Ped ped = new Ped(
                    civilianModels[rng.Next(civilianModels.Length)],
                    pos,
                    rng.Next(0, 360));

                ped.IsPersistent = true;
                ped.BlockPermanentEvents = false;

                // Draws 0 to 3, giving each of the four behaviours a 25% chance.
                int behavior = rng.Next(0, 4);

                switch (behavior)
                {
                    case 0:
                        ped.Tasks.Wander();
                        break;

                    case 1:
                        ped.Tasks.StandStill(-1);
                        break;

                    case 2:
                        // Behaviour 2 walks the ped to a point 10 units from its spawn, at speed
                        // 1.
                        Vector3 target =
                            pos.Around2D(10f);

                        ped.Tasks.FollowNavigationMeshToPosition(
                            target,
                            ped.Heading,
                            1f,
                            1);
                        break;

                    case 3:
                        ped.Tasks.AchieveHeading(
                            rng.Next(0, 360));
                        break;
                }

                civilians[i] = ped;
            }
        }

        private void MainLogic()
        {
            // The checks run each frame in this order: debug end, suspect existence, suspect
            // death, arrival, dialogue keys, then the compliance end.
            while (calloutRunning)
            {
                GameFiber.Yield();

                if (PluginConfig.EnableDebugEndKey)
                {
                    // && binds tighter than ||, so the debug key alone ends the callout. The
                    // controller button counts only when controller bindings are enabled.
                    if (Game.IsKeyDownRightNow(PluginConfig.DebugEndKey) ||

                        PluginConfig.EnableControllerBindings &&
                        Game.IsControlPressed(
                            0,
                            PluginConfig.DebugEndController)
                            )
                    {
                        Game.DisplayNotification(
                            "~y~Callout ended manually.");

                        End();

                        return;
                    }
                }

                // A suspect that no longer exists ends the callout with no notification.
                if (suspect == null ||
                    !suspect.Exists())
                {
                    End();
                    return;
                }

                if (suspect.IsDead)
                {
                    Game.DisplayNotification(
                        "~b~Suspect neutralized.");

                    End();
                    return;
                }

                float distance =
                    Game.LocalPlayer.Character.DistanceTo(
                        scenePosition);

                // Arrival is the first frame the player is within 30 units. It removes the scene
                // blip and shows the key help once.
                if (!playerArrived &&
                    distance < 30f)
                {
                    playerArrived = true;

                    if (sceneBlip != null &&
                        sceneBlip.Exists())
                    {
                        sceneBlip.DisableRoute();
                        sceneBlip.Delete();
                    }

                    Game.DisplayNotification(
                        "~r~Suspect attacking nearby civilians!");

                    Game.DisplayHelp(
                        $"~y~{PluginConfig.CalmKey}~s~ / " +
                        $"{PluginConfig.CalmController} Calm Down    " +
                        $"~y~{PluginConfig.SurrenderKey}~s~ / " +
                        $"{PluginConfig.SurrenderController} Put Knife Down");
                }

                // INTERACTION
                if (playerArrived && !dialogueUsed)
                {
                    // The dialogue methods run on this fiber. Their 1.5 second wait pauses the
                    // rest of this loop, including the end checks.
                    if (distance < 12f)
                    {
                        if (Game.IsKeyDownRightNow(
                                PluginConfig.CalmKey) ||

                            Game.IsControlPressed(
                                0,
                                PluginConfig.CalmController))
                        {
                            // The flag is set before the call so later frames cannot start a
                            // second dialogue.
                            dialogueUsed = true;

                            CalmDownDialogue();
                        }

                        if (Game.IsKeyDownRightNow(
                                PluginConfig.SurrenderKey) ||

                            Game.IsControlPressed(
                                0,
                                PluginConfig.SurrenderController))
                        {
                            dialogueUsed = true;

                            PutKnifeDownDialogue();
                        }
                    }
                }

                // Only a Compliant suspect ends the callout by being cuffed. A Hostile suspect
                // ends it only through the death check or the debug key.
                if (currentState ==
                    KnifeState.Compliant)
                {
                    if (suspect.IsCuffed ||
                        suspect.IsDead)
                    {
                        Game.DisplayNotification(
                            "~g~Situation under control.");

                        End();
                        return;
                    }
                }
            }
        }

        private void AttackNearbyPedsLogic()
        {
            while (calloutRunning)
            {
                GameFiber.Yield();

                try
                {
                    // This fiber ends quietly when the suspect is gone or dead. MainLogic then
                    // calls End.
                    if (suspect == null ||
                        !suspect.Exists() ||
                        suspect.IsDead)
                    {
                        return;
                    }

                    // In any other state the loop only yields each frame, skipping the 2.5 second
                    // wait.
                    if (currentState !=
                        KnifeState.Attacking)
                    {
                        continue;
                    }

                    Ped closestPed = null;
                    // The 999 sentinel means civilians 999 or more units away are never chosen.
                    float closestDistance = 999f;

                    foreach (Ped ped in civilians)
                    {
                        if (ped == null ||
                            !ped.Exists() ||
                            ped.IsDead)
                        {
                            continue;
                        }

                        float distance =
                            suspect.DistanceTo(ped);

                        if (distance < closestDistance)
                        {
                            closestDistance = distance;
                            closestPed = ped;
                        }
                    }

                    if (closestPed != null)
                    {
                        // The fight task is issued again every pass, even when the nearest
                        // civilian has not changed. If every civilian is dead or gone, no new task
                        // is given.
                        suspect.Tasks.FightAgainst(
                            closestPed);
                    }

                    // Retargets at most once every 2.5 seconds. A state change made during this
                    // wait is seen on the next pass.
                    GameFiber.Wait(2500);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// If the suspect is still alive after the wait, this always turns the suspect Hostile.
        /// </summary>
        private void CalmDownDialogue()
        {
            Game.DisplaySubtitle(
                "~b~Officer:~s~ " +
                calmLines[rng.Next(calmLines.Length)],
                3000);

            // This wait runs on MainLogic's fiber, between the officer line and the suspect's
            // reaction.
            GameFiber.Wait(1500);

            if (suspect != null &&
                suspect.Exists() &&
                !suspect.IsDead)
            {
                currentState =
                    KnifeState.Hostile;

                // Clearing tasks first drops the civilian fight so that the attack on the player
                // takes over.
                suspect.Tasks.ClearImmediately();

                suspect.Tasks.FightAgainst(
                    Game.LocalPlayer.Character);

                Game.DisplaySubtitle(
                    "~o~Suspect:~s~ " +
                    hostileLines[
                        rng.Next(hostileLines.Length)],
                    3000);

                Game.DisplayNotification(
                    "~r~Suspect charging officer!");
            }
        }

        private void PutKnifeDownDialogue()
        {
            Game.DisplaySubtitle(
                "~b~Officer:~s~ Put the knife down!",
                3000);

            GameFiber.Wait(1500);

            // A suspect that died or was removed during the wait is left to MainLogic.
            if (suspect == null || !suspect.Exists() || suspect.IsDead)
                return;

            // result is 0 to 99. Below 75 the suspect complies (for example 74), and from 75 up
            // the suspect attacks, a 75% to 25% split.
            int result = rng.Next(0, 100);

            if (result < 75)
            {
                currentState =
                    KnifeState.Compliant;

                suspect.Tasks.ClearImmediately();

                // Clearing the inventory takes the knife away before the hands-up task.
                if (suspect.Inventory.Weapons.Any())
                {
                    suspect.Inventory.Weapons.Clear();
                }

                Game.DisplaySubtitle(
                    "~o~Suspect:~s~ " +
                    surrenderLines[
                        rng.Next(surrenderLines.Length)],
                    4000);

                // A duration of -1 keeps the hands up until another task replaces it, facing the
                // player.
                suspect.Tasks.PutHandsUp(
                    -1,
                    Game.LocalPlayer.Character);

                Game.DisplayNotification(
                    "~g~Suspect complied.");
            }
            else
            {
                currentState =
                    KnifeState.Hostile;

                // As in the calm path, clearing first replaces any fight against a civilian with
                // one against the player.
                suspect.Tasks.ClearImmediately();

                suspect.Tasks.FightAgainst(
                    Game.LocalPlayer.Character);

                Game.DisplaySubtitle(
                    "~o~Suspect:~s~ " +
                    hostileLines[
                        rng.Next(hostileLines.Length)],
                    3000);

                Game.DisplayNotification(
                    "~r~Suspect attacking officer!");
            }
        }

        public override void End()
        {
            // Cleared first so both fibers leave their loops on their next check.
            calloutRunning = false;

            base.End();

            // An empty help string removes the key prompt shown on arrival.
            Game.DisplayHelp("");

            // The scene blip may already be gone after arrival, so its existence is checked before
            // deletion.
            if (sceneBlip != null &&
                sceneBlip.Exists())
            {
                sceneBlip.DisableRoute();
                sceneBlip.Delete();
            }

            if (suspectBlip != null &&
                suspectBlip.Exists())
            {
                suspectBlip.Delete();
            }

            if (suspect != null &&
                suspect.Exists())
            {
                // Dismiss hands the ped back to the game rather than deleting it. The civilians
                // below are treated the same way.
                suspect.Dismiss();
            }

            if (civilians != null)
            {
                foreach (Ped ped in civilians)
                {
                    if (ped != null &&
                        ped.Exists())
                    {
                        ped.Dismiss();
                    }
                }
            }

            Game.DisplayNotification(
                "~b~Person With Knife~s~ concluded.");
        }
    }
}
