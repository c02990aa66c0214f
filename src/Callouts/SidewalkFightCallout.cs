/*
 * Runs a sidewalk fight callout. When it is offered, it picks one of a fixed list of spots. On
 * acceptance it rolls one of four scenarios, spawns two peds facing each other and starts
 * MainLogic on its own fiber. The scenario decides the spawn behaviour (argument animations, a
 * timed fight, or nothing extra) and what happens when the player presses the search key within 10
 * units. MainLogic polls every frame: it ends the callout if either ped is missing or dead, plays
 * arrival dialogue once within 20 units and then resolves the scene once. Each outcome ends the
 * callout through a delayed fiber that checks calloutRunning, which End clears.
 */
using System;
using Rage;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using WestCoastCallouts;

namespace WestCoastCallouts.Callouts
{
    [CalloutInfo("Sidewalk Fight", CalloutProbability.Medium)]
    public class SidewalkFightCallout : Callout
    {
        /// <summary>
        /// Copied from the chosen spot. Every distance check and both spawn positions are taken
        /// relative to it.
        /// </summary>
        private Vector3 scenePosition;
        private float sceneHeading;

        private Ped pedA;
        private Ped pedB;

        private Blip sceneBlip;

        private bool calloutRunning;
        private readonly Random rng = new Random();

        private bool playerArrived;
        private bool resolved;
        /// <summary>
        /// Set on the same arrival as playerArrived, so the dispatch subtitle appears only once.
        /// </summary>
        private bool dispatchUpdateShown;
        /// <summary>
        /// Rolled once on acceptance and read by both SpawnFighters and MainLogic.
        /// </summary>
        private int scenarioType;

        private struct FightSpot
        {
            public Vector3 Position;
            public float Heading;

            public FightSpot(Vector3 pos, float heading)
            {
                Position = pos;
                Heading = heading;
            }
        }

        /// <summary>
        /// A spot is chosen uniformly by index. Position is the midpoint between the two fighters,
        /// and Heading is pedA's spawn heading.
        /// </summary>
        private readonly FightSpot[] spots =
        {
            new FightSpot(new Vector3(332.43f, -1000.04f, 28.86f), 139.12f),
            new FightSpot(new Vector3(294.59f, -1226.63f, 28.99f), 291.90f),
            new FightSpot(new Vector3(12.40f, -1668.34f, 28.83f), 186.72f),
            new FightSpot(new Vector3(629.44f, -1450.36f, 29.96f), 274.00f),
            new FightSpot(new Vector3(1726.02f, 3659.76f, 34.56f), 114.96f),
            new FightSpot(new Vector3(905.16f, 3609.92f, 32.42f), 331.04f),
            new FightSpot(new Vector3(214.75f, -793.48f, 30.45f), 133.82f),
            new FightSpot(new Vector3(1.46f, -731.68f, 31.79f), 11.25f),
            new FightSpot(new Vector3(-1028.96f, -886.89f, 5.58f), 317.04f),
            new FightSpot(new Vector3(-1036.70f, -1009.83f, 1.75f), 149.52f),
            new FightSpot(new Vector3(393.36f, -758.94f, 28.89f), 235.81f),
            new FightSpot(new Vector3(947.02f, -912.00f, 42.80f), 273.26f),
            new FightSpot(new Vector3(908.07f, -1054.64f, 32.43f), 130.98f),
            new FightSpot(new Vector3(782.68f, -1834.20f, 28.89f), 182.06f),
            new FightSpot(new Vector3(862.55f, -2093.84f, 29.82f), 62.80f),
            new FightSpot(new Vector3(587.11f, -2663.33f, 5.76f), 260.11f),
            new FightSpot(new Vector3(792.86f, -3048.51f, 5.45f), 180.65f)
        };

        private readonly string[] shoutLinesA =
        {
            "You started this!",
            "Get away from me!",
            "I said stop!"
        };

        private readonly string[] shoutLinesB =
        {
            "No, you're crazy!",
            "Back off!",
            "I did nothing!"
        };
        private readonly string[] falseCallLinesA =
        {
            "Officer, it's just a misunderstanding.",
            "We are fine, really.",
            "There is no fight here."
        };

        private readonly string[] falseCallLinesB =
        {
            "Yeah, we were just arguing.",
            "It's nothing serious.",
            "We can handle it."
        };

        public override bool OnBeforeCalloutDisplayed()
        {
            if (!PluginConfig.SidewalkFightEnabled)
                return false;

            if (!PluginConfig.RollChance(PluginConfig.SidewalkFightChance))
                return false;

            // spots has 17 entries, so Next(17) gives an index from 0 to 16.
            int index = rng.Next(spots.Length);
            scenePosition = spots[index].Position;
            sceneHeading = spots[index].Heading;

            ShowCalloutAreaBlipBeforeAccepting(scenePosition, 25f);
            AddMinimumDistanceCheck(20f, scenePosition);

            CalloutMessage = "Sidewalk Fight";
            CalloutPosition = scenePosition;

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            sceneBlip = new Blip(scenePosition);
            sceneBlip.Color = System.Drawing.Color.Yellow;
            sceneBlip.Name = "Fight Scene";
            sceneBlip.EnableRoute(System.Drawing.Color.Yellow);

            // Next(0, 4) gives 0 to 3 with equal odds, so each scenario comes up 25% of the time.
            scenarioType = rng.Next(0, 4);
            // 0 = loud argument
            // 1 = weapon brandished
            // 2 = fight already started
            // 3 = false call
            SpawnFighters();

            calloutRunning = true;
            GameFiber.StartNew(MainLogic);

            return base.OnCalloutAccepted();
        }

        private void SpawnFighters()
        {
            // The fighters stand at offsets (-1.5, 0.8) and (1.5, -0.8), one on each side of the
            // spot and about 3.4 units apart.
            Vector3 aPos = scenePosition + new Vector3(-1.5f, 0.8f, 0.0f);
            Vector3 bPos = scenePosition + new Vector3(1.5f, -0.8f, 0.0f);

            pedA = new Ped("a_m_m_business_01", aPos, sceneHeading);
            // pedB spawns at the opposite heading. sceneHeading + 180 can pass 360, but the
            // heading tasks below turn both peds to face each other anyway.
            pedB = new Ped("a_m_m_bevhills_02", bPos, sceneHeading + 180.0f);

            pedA.IsPersistent = true;
            pedB.IsPersistent = true;
            pedA.BlockPermanentEvents = true;
            pedB.BlockPermanentEvents = true;

            // With the spawn offsets, A to B is (3, -1.6). Atan2(-3, -1.6) is about -118.1°, which
            // wraps to 241.9°. B to A gives 61.9°, exactly 180° apart.
            float headingA = GetHeadingToTarget(pedA.Position, pedB.Position);
            float headingB = GetHeadingToTarget(pedB.Position, pedA.Position);

            pedA.Tasks.AchieveHeading(headingA);
            pedB.Tasks.AchieveHeading(headingB);

            // SpawnFighters is called from OnCalloutAccepted, so this 250 ms wait pauses
            // acceptance before the heading tasks are issued again.
            GameFiber.Wait(250);

            pedA.Tasks.AchieveHeading(headingA);
            pedB.Tasks.AchieveHeading(headingB);

            // Scenarios 0 and 3 play the same looped berating and pointing animations, so a false
            // call looks like an argument until the dialogue. Scenario 1 gets no spawn-time
            // behaviour.
            if (scenarioType == 0 || scenarioType == 3)
            {
                pedA.Tasks.PlayAnimation(
                    "misscarsteal4@actor",
                    "actor_berating_loop",
                    1.0f,
                    AnimationFlags.Loop
                );

                pedB.Tasks.PlayAnimation(
                    "gestures@m@standing@casual",
                    "gesture_point",
                    1.0f,
                    AnimationFlags.Loop
                );
            }
            else if (scenarioType == 2)
            {
                // The fight starts on a timer of 4 to 8 seconds, so it can begin before or after
                // the player arrives; it is skipped once the scene is resolved, the callout has
                // ended or either ped is gone.
                GameFiber.StartNew(delegate ()
                {
                    GameFiber.Wait(rng.Next(4000, 8000));

                    if (!resolved && calloutRunning && pedA.Exists() && pedB.Exists())
                    {
                        pedA.Tasks.FightAgainst(pedB);
                        pedB.Tasks.FightAgainst(pedA);
                    }
                });
            }
        }

        /// <summary>
        /// Returns a heading in degrees within 0 to 360 from the X and Y offset. Atan2(-x, y) is
        /// used so that +Y gives 0 and +X gives 270, the game's way; (1, 1) gives 315.
        /// </summary>
        private float GetHeadingToTarget(Vector3 from, Vector3 to)
        {
            float x = to.X - from.X;
            float y = to.Y - from.Y;

            float heading = (float)(Math.Atan2(-x, y) * 180.0 / Math.PI);

            // Atan2 returns -180 to 180, so adding 360 to negative results maps every heading into
            // the range 0 to 360; for example, -118.1 becomes 241.9.
            if (heading < 0f)
                heading += 360f;

            return heading;
        }

        private void MainLogic()
        {
            while (calloutRunning)
            {
                // Gives the game one frame on each pass while the loop polls.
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
                
                // Any missing, removed or dead fighter ends the callout. The checks run in this
                // order so that Exists and IsDead are never read on null.
                if (pedA == null || pedB == null)
                {
                    End();
                    break;
                }
                
                if (!pedA.Exists() || !pedB.Exists())
                {
                    End();
                    break;
                }
                
                if (pedA.IsDead || pedB.IsDead)
                {
                    End();
                    break;
                }

                // Arrival happens once, within 20 units. The dialogue's 1500 ms wait runs on this
                // fiber and pauses the loop.
                if (!playerArrived && Game.LocalPlayer.Character.DistanceTo(scenePosition) < 20f)
                {
                    playerArrived = true;

                    if (!dispatchUpdateShown)
                    {
                        dispatchUpdateShown = true;
                        Game.DisplaySubtitle("~b~Dispatch:~s~ Units advised of a sidewalk disturbance.", 3500);
                    }

                    if (sceneBlip != null && sceneBlip.Exists())
                    {
                        sceneBlip.DisableRoute();
                        sceneBlip.Delete();
                    }

                    // Both fighters turn to face the player on arrival.
                    pedA.Face(Game.LocalPlayer.Character);
                    pedB.Face(Game.LocalPlayer.Character);

                    // The false call uses calmer lines and help text that offers to clear it; both
                    // prompts use the same search key.
                    if (scenarioType == 3)
                    {
                        Game.DisplaySubtitle("~o~Person A:~s~ " + falseCallLinesA[rng.Next(falseCallLinesA.Length)], 3500);
                        GameFiber.Wait(1500);
                        Game.DisplaySubtitle("~o~Person B:~s~ " + falseCallLinesB[rng.Next(falseCallLinesB.Length)], 3500);

                        Game.DisplayHelp("~y~" + PluginConfig.SearchKey.ToString() + "~s~ Clear false call");
                    }
                    else
                    {
                        Game.DisplaySubtitle("~o~Person A:~s~ " + shoutLinesA[rng.Next(shoutLinesA.Length)], 3500);
                        GameFiber.Wait(1500);
                        Game.DisplaySubtitle("~o~Person B:~s~ " + shoutLinesB[rng.Next(shoutLinesB.Length)], 3500);

                        Game.DisplayHelp("~y~" + PluginConfig.SearchKey.ToString() + "~s~ Intervene");
                    }
                }

                // Resolution needs the player within 10 units, closer than the 20-unit arrival
                // radius. Controller input counts here only when EnableControllerBindings is on.
                if (playerArrived && !resolved && Game.LocalPlayer.Character.DistanceTo(scenePosition) < 10f)
                {
                    if (Game.IsKeyDownRightNow(PluginConfig.SearchKey) ||
                        (PluginConfig.EnableControllerBindings && Game.IsControlPressed(0, PluginConfig.SearchController)))
                    {
                        // Set first so the scenario 2 fight timer and all later frames see the
                        // scene as resolved.
                        resolved = true;

                        // Clears animations, heading tasks or a running fight before the outcome's
                        // own tasks are given.
                        pedA.Tasks.ClearImmediately();
                        pedB.Tasks.ClearImmediately();

                        if (scenarioType == 3)
                        {
                            Game.DisplaySubtitle("~b~Officer:~s~ Dispatch, this is a false call. No further action required.", 4000);
                            Game.DisplayNotification("~b~Dispatch updated~s~: false call cleared.");

                            GameFiber.StartNew(delegate ()
                            {
                                GameFiber.Wait(2500);
                                if (calloutRunning)
                                    End();
                            });
                        }
                        else if (scenarioType == 1)
                        {
                            // Next(0, 2) is 0 or 1, so a knife is pulled half the time.
                            bool knifeOut = rng.Next(0, 2) == 0;

                            if (knifeOut)
                            {
                                Game.DisplayNotification("~r~Knife pulled!");
                                // Only pedA arms itself and attacks the player; pedB is left with
                                // its tasks cleared.
                                pedA.Inventory.GiveNewWeapon("WEAPON_KNIFE", 1, true);
                                pedA.Tasks.FightAgainst(Game.LocalPlayer.Character);

                                // Every outcome ends the callout after a delay: 2.5 seconds for a
                                // false call and 5 seconds otherwise. End then dismisses both
                                // peds, whatever they are doing.
                                GameFiber.StartNew(delegate ()
                                {
                                    GameFiber.Wait(5000);
                                    if (calloutRunning)
                                        End();
                                });
                            }
                            else
                            {
                                Game.DisplayNotification("~o~Suspect fled on foot!");
                                // In this outcome both peds flee the player, not just one.
                                pedA.Tasks.ReactAndFlee(Game.LocalPlayer.Character);
                                pedB.Tasks.ReactAndFlee(Game.LocalPlayer.Character);

                                GameFiber.StartNew(delegate ()
                                {
                                    GameFiber.Wait(5000);
                                    if (calloutRunning)
                                        End();
                                });
                            }
                        }
                        else
                        {
                            // Scenarios 0 and 2 end up here: a short apology, then both peds put
                            // their hands up toward the player.
                            Game.DisplaySubtitle("~o~Person A:~s~ Sorry, officer.", 3000);
                            // This 1200 ms wait runs on the loop fiber, so a ped can die or vanish
                            // before the next step.
                            GameFiber.Wait(1200);
                            Game.DisplaySubtitle("~o~Person B:~s~ Yeah... we're done.", 3000);

                            // A fighter that died or was removed during the wait is left to the
                            // checks at the top of the loop.
                            if (!pedA.Exists() || !pedB.Exists() || pedA.IsDead || pedB.IsDead)
                                continue;

                            pedA.Tasks.PutHandsUp(-1, Game.LocalPlayer.Character);
                            pedB.Tasks.PutHandsUp(-1, Game.LocalPlayer.Character);

                            Game.DisplayNotification("~g~Fight stopped.");

                            GameFiber.StartNew(delegate ()
                            {
                                GameFiber.Wait(5000);
                                if (calloutRunning)
                                    End();
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Also called by the delayed fibers while the callout still runs; the Exists checks cover
        /// peds that are already dismissed or removed.
        /// </summary>
        public override void End()
        {
            // Cleared before base.End, so the loop exits and any pending delayed fibers skip their
            // End call.
            calloutRunning = false;
            base.End();

            // An empty help string clears the intervene or clear-call prompt.
            Game.DisplayHelp("");

            if (sceneBlip != null && sceneBlip.Exists())
            {
                sceneBlip.DisableRoute();
                sceneBlip.Delete();
            }

            // Dismiss hands each fighter back to the game. The null and Exists checks let End run
            // whatever state the peds are in.
            if (pedA != null && pedA.Exists())
            {
                pedA.Dismiss();
            }

            if (pedB != null && pedB.Exists())
            {
                pedB.Dismiss();
            }

            Game.DisplayNotification("~b~Sidewalk Fight~s~ concluded.");
        }
    }
}
