/*
 * Runs an LSPDFR store-robbery callout. On offer it picks a random StoreScene and marks its
 * shopkeeper position; on acceptance it spawns a cowering clerk and an armed robber and starts
 * MainLogic on its own GameFiber. MainLogic polls each frame: it ends the callout on the debug key
 * or if either ped disappears or dies, and it steps through arrival prompts by distance. Within 10
 * units a talk or order key picks one random outcome: surrender, a fight, fleeing on foot, or a
 * vehicle escape. Fleeing states let the player start a pursuit, and End releases every spawned
 * entity.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using LSPD_First_Response;
using LSPD_First_Response.Mod;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;

namespace WestCoastCallouts.Callouts
{
    [CalloutInfo("Store Robbery", CalloutProbability.Medium)]
    public class StoreRobberyCallout : Callout
    {
        private readonly Random rng = new Random();
        /// <summary>
        /// Copied from the chosen scene's ShopkeeperPos in OnBeforeCalloutDisplayed; all arrival
        /// distances in MainLogic are measured to this point.
        /// </summary>
        private Vector3 scenePosition;

        private StoreScene currentScene;
        private Ped clerk;
        private Ped robber;
        private Vehicle escapeVehicle;
        private Blip sceneBlip;
        private LHandle pursuit;
        private Blip robberBlip;

        /// <summary>
        /// One-way latches read by MainLogic. Only calloutRunning is ever reset, by End, which
        /// stops the polling loop and the delayed End calls in the surrender branches.
        /// </summary>
        private bool calloutRunning;
        private bool playerArrived;
        private bool sceneStarted;
        private bool pursuitPromptShown;
        private bool pursuitStarted;
        private bool routeCleared;
        private bool robberyResolved;

        /// <summary>
        /// Each subtitle in StartTalkBranch picks one entry at random with rng.Next(length), so any
        /// line of a set can repeat across callouts.
        /// </summary>
        private readonly string[] officerLines =
        {
            "Police. Hands visible.",
            "Do not move.",
            "Drop the weapon.",
            "Step away from the clerk."
        };

        private readonly string[] clerkLines =
        {
            "He came in yelling and demanded money!",
            "Please get him away from here!",
            "He has a gun!",
            "He grabbed the cash from the register!"
        };

        private readonly string[] robberLines =
        {
            "Get back! This is over!",
            "I am not going back to prison!",
            "Stay away from me!",
            "You are not taking me in!"
        };

        private readonly string[] surrenderLines =
        {
            "Okay, okay! I am done!",
            "Do not shoot!",
            "I surrender!",
            "I am giving up!"
        };

        /// <summary>
        /// Only Fleeing and VehicleEscape make MainLogic offer the pursuit prompt. Compliant and
        /// Hostile wait for surrender or death to end the callout.
        /// </summary>
        private enum RobberyState
        {
            Waiting,
            Talking,
            Compliant,
            Fleeing,
            Hostile,
            VehicleEscape
        }

        private RobberyState currentState = RobberyState.Waiting;
        public Vector3 EscapeExitPos = Vector3.Zero;

        /// <summary>
        /// Returning false withdraws the offer. The feature switch comes first, then a chance roll,
        /// and only then is a scene chosen, so a refused roll spawns nothing.
        /// </summary>
        public override bool OnBeforeCalloutDisplayed()
        {
            if (!PluginConfig.StoreRobberyEnabled)
                return false;
            if (!PluginConfig.RollChance(PluginConfig.StoreRobberyChance))
                return false;
    
            // rng.Next(n) returns 0 to n-1, so each scene in the database is equally likely.
            currentScene = StoreSceneDatabase.Scenes[rng.Next(StoreSceneDatabase.Scenes.Length)];
            scenePosition = currentScene.ShopkeeperPos;

            ShowCalloutAreaBlipBeforeAccepting(scenePosition, 30f);
            // LSPDFR withholds the offer while the player is closer than 20 units to the scene.
            AddMinimumDistanceCheck(20f, scenePosition);

            CalloutMessage = currentScene.Name + " Robbery";
            CalloutPosition = scenePosition;

            Functions.PlayScannerAudioUsingPosition("WE_HAVE CRIME_ROBBERY IN_OR_ON_POSITION", scenePosition);
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Game.DisplayNotification("~b~Dispatch:~s~ " + currentScene.Name + " robbery in progress.");

            // This route blip is removed once the player comes within 24 units, or in End.
            sceneBlip = new Blip(scenePosition);
            sceneBlip.Color = Color.Red;
            sceneBlip.Name = currentScene.Name + " Robbery";
            sceneBlip.EnableRoute(Color.Red);

            SpawnScene();
            calloutRunning = true;
            // MainLogic runs on a separate fiber so its Yield and Wait calls do not block the
            // callout's own update.
            GameFiber.StartNew(MainLogic);

            return base.OnCalloutAccepted();
        }

        /// <summary>
        /// Both peds are persistent and ignore ambient events, so they hold their scripted tasks
        /// until a branch or End changes them. The -1 durations keep the cower and aim tasks
        /// running indefinitely.
        /// </summary>
        private void SpawnScene()
        {
            clerk = new Ped("a_m_m_business_01", currentScene.ShopkeeperPos, currentScene.ShopkeeperHeading);
            clerk.IsPersistent = true;
            clerk.BlockPermanentEvents = true;

            robber = new Ped("a_m_m_business_01", currentScene.RobberPos, currentScene.RobberHeading);
            robber.IsPersistent = true;
            robber.BlockPermanentEvents = true;

            clerk.Tasks.Cower(-1);
            robber.Inventory.GiveNewWeapon("WEAPON_PISTOL", 60, true);
            robber.Tasks.AimWeaponAt(clerk, -1);

            // Kept so End can delete the blip; it follows the robber through any flee or escape.
            robberBlip = robber.AttachBlip();
            robberBlip.Color = Color.Red;
            robberBlip.Name = "Robber";
            
            // Next(0, 100) yields 0 to 99, so values 0 to 34 give a 35 percent chance of the
            // looping berating animation.
            if (rng.Next(0, 100) < 35)
            {
                robber.Tasks.PlayAnimation("misscarsteal4@actor", "actor_berating_loop", 1f, AnimationFlags.Loop);
            }
        }

        /// <summary>
        /// The checks run in a fixed order each frame: manual end, missing peds, deaths, distance
        /// prompts, branch keys, pursuit prompt, and pursuit end. Every branch that ends the
        /// callout returns at once, so no later check touches released entities.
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

                // Checked before Exists so that the later calls never run on a null reference.
                if (clerk == null || robber == null)
                {
                    End();
                    return;
                }

                if (!clerk.Exists() || !robber.Exists())
                {
                    End();
                    return;
                }

                if (robber.IsDead)
                {
                    // Recorded so the cleanup fiber in End can delete the body after its delay.
                    deadBodies.Add(robber);
                }
                if (clerk.IsDead || robber.IsDead)
                {
                    Game.DisplayNotification("~r~One of the involved people is dead.");
                    End();
                    return;
                }

                float distance = Game.LocalPlayer.Character.DistanceTo(scenePosition);

                // The three thresholds form stages at 24, 18 and 10 units. Each is latched by its
                // own flag, so its notification or help shows once.
                if (!playerArrived && distance < 24f)
                {
                    playerArrived = true;
                    if (sceneBlip != null && sceneBlip.Exists())
                    {
                        sceneBlip.DisableRoute();
                        sceneBlip.Delete();
                    }
                    Game.DisplayNotification("~y~Stop the robbery.");
                    Game.DisplayHelp("~y~" + PluginConfig.TalkKey.ToString() + "~s~ or ~y~" + PluginConfig.TalkController.ToString() + "~s~ Talk / ~y~" + PluginConfig.OrderAwayKey.ToString() + "~s~ or ~y~" + PluginConfig.OrderAwayController.ToString() + "~s~ Order down");
                }

                if (!routeCleared && distance < 18f)
                {
                    routeCleared = true;
                    
                    if (sceneBlip != null && sceneBlip.Exists())
                        sceneBlip.DisableRoute();
                }

                if (playerArrived && !sceneStarted && distance < 10f)
                {
                    sceneStarted = true;
                    Game.DisplayHelp("~y~" + PluginConfig.TalkKey.ToString() + "~s~ or ~y~" + PluginConfig.TalkController.ToString() + "~s~ Talk / ~y~" + PluginConfig.OrderAwayKey.ToString() + "~s~ or ~y~" + PluginConfig.OrderAwayController.ToString() + "~s~ Order down");
                }

                // robberyResolved is set before the branch runs, so only one of talk or order can
                // fire. Talk takes precedence when both inputs are held. Both branches run on this
                // fiber, and the talk branch's waits stall the loop for about 7.5 seconds.
                if (sceneStarted && !robberyResolved && distance < 10f)
                {
                    if (Game.IsKeyDownRightNow(PluginConfig.TalkKey) || Game.IsControlPressed(0, PluginConfig.TalkController))
                    {
                        robberyResolved = true;
                        StartTalkBranch();
                    }
                    else if (Game.IsKeyDownRightNow(PluginConfig.OrderAwayKey) || Game.IsControlPressed(0, PluginConfig.OrderAwayController))
                    {
                        robberyResolved = true;
                        StartOrderBranch();
                    }
                }

                // This runs every frame while the robber flees until the key is pressed. It then
                // stops because StartPursuit sets pursuitStarted.
                if ((currentState == RobberyState.Fleeing || currentState == RobberyState.VehicleEscape) && !pursuitStarted)
                {
                    HandlePursuitPrompt();
                }

                // Once LSPDFR reports the pursuit finished, by arrest, death or escape, the
                // callout ends.
                if (pursuitStarted && !Functions.IsPursuitStillRunning(pursuit))
                {
                    End();
                    return;
                }
            }
        }

        /// <summary>
        /// Sends the robber 60 units straight away from the player on the ground plane. For
        /// example, a robber at (10, 0) with the player at (0, 0) gives awayDir (10, 0), normalized
        /// to (1, 0), and a target of (70, 0).
        /// </summary>
        private void StartFootFlee()
        {
            if (robber == null || !robber.Exists() || robber.IsDead)
                return;

            currentState = RobberyState.Fleeing;
    
            // The robber is released from BlockPermanentEvents so the game's own reactions can
            // apply during the flight.
            robber.BlockPermanentEvents = false;
            robber.Tasks.ClearImmediately();
    
            GameFiber.Wait(250);
    
            Vector3 playerPos = Game.LocalPlayer.Character.Position;
            Vector3 awayDir = robber.Position - playerPos;
            awayDir.Z = 0;
            // If the two are nearly on top of each other the difference vector is almost zero and
            // cannot be normalized, so the robber's facing is used instead.
            if (awayDir.Length() < 0.1f)
                awayDir = robber.ForwardVector;
            awayDir.Normalize();
    
            Vector3 fleeTarget = robber.Position + (awayDir * 60.0f);
    
            robber.Tasks.GoStraightToPosition(fleeTarget, 3.0f, robber.Heading, 10.0f, -1);
        }

        /// <summary>
        /// Plays three subtitles 2.5 seconds apart, then draws an outcome. Next(0, 4) gives 0 to 3,
        /// so surrender, fight, foot flight and vehicle escape each have a 25 percent chance.
        /// </summary>
        private void StartTalkBranch()
        {
            currentState = RobberyState.Talking;

            Game.DisplaySubtitle("~b~Officer:~s~ " + officerLines[rng.Next(officerLines.Length)], 3500);
            GameFiber.Wait(2500);

            Game.DisplaySubtitle("~o~Clerk:~s~ " + clerkLines[rng.Next(clerkLines.Length)], 4500);
            GameFiber.Wait(2500);

            Game.DisplaySubtitle("~o~Robber:~s~ " + robberLines[rng.Next(robberLines.Length)], 3500);
            GameFiber.Wait(2500);

            int outcome = rng.Next(0, 4);

            if (outcome == 0)
            {
                currentState = RobberyState.Compliant;
                Game.DisplayNotification("~g~Robber is surrendering.");
                robber.Tasks.ClearImmediately();
                robber.Tasks.PutHandsUp(-1, Game.LocalPlayer.Character);
                
                if (clerk != null && clerk.Exists())
                    clerk.Tasks.Cower(-1);
                // The delayed End runs on its own fiber so MainLogic keeps polling. The
                // calloutRunning check skips it if the callout has already ended, for example
                // through the debug key.
                GameFiber.StartNew(delegate
                {
                    GameFiber.Wait(5000);
                    if (calloutRunning) End();
                });
            }
            else if (outcome == 1)
            {
                currentState = RobberyState.Hostile;
                Game.DisplayNotification("~r~Robber is engaging officers!");
                robber.Tasks.ClearImmediately();
                robber.Inventory.GiveNewWeapon("WEAPON_PISTOL", 120, true);
                robber.Tasks.FightAgainst(Game.LocalPlayer.Character);
            }
            else if (outcome == 2)
            {
                currentState = RobberyState.Fleeing;
                Game.DisplayNotification("~r~Robber is fleeing on foot! Hold ~y~" + PluginConfig.PursuitKey.ToString() + "~s~ or  ~y~" + PluginConfig.PursuitController.ToString() + "~s~ to start pursuit.");
                robber.Tasks.ClearImmediately();
                StartFootFlee();
            }

            else
            {
                StartVehicleEscape();
            }
        }

        /// <summary>
        /// The first roll gives surrender at 65 percent. The remaining 35 percent is split by a
        /// second roll, so flight and a firefight each come to 17.5 percent overall.
        /// </summary>
        private void StartOrderBranch()
        {
            Game.DisplayNotification("~y~Robber has been ordered down.");

            if (rng.Next(0, 100) < 65)
            {
                currentState = RobberyState.Compliant;
                robber.Tasks.ClearImmediately();
                robber.Tasks.PutHandsUp(-1, Game.LocalPlayer.Character);
                
                if (clerk != null && clerk.Exists())
                    clerk.Tasks.Cower(-1);
                GameFiber.StartNew(delegate
                {
                    GameFiber.Wait(4000);
                    if (calloutRunning) End();
                });
            }
            else if (rng.Next(0, 100) < 50)
            {
                currentState = RobberyState.Fleeing;
                Game.DisplayNotification("~r~Robber is running! Hold ~y~" + PluginConfig.PursuitKey.ToString() + "~s~ or  ~y~" + PluginConfig.PursuitController.ToString() + "~s~ to start pursuit.");
                robber.Tasks.ClearImmediately();
                // Unlike StartFootFlee, this uses the game's flee-from-ped task with a 250-unit
                // range.
                robber.Tasks.Flee(Game.LocalPlayer.Character, 250.0f, -1);
            }
            else
            {
                currentState = RobberyState.Hostile;
                Game.DisplayNotification("~r~Robber has opened fire!");
                robber.Tasks.ClearImmediately();
                robber.Inventory.GiveNewWeapon("WEAPON_PISTOL", 120, true);
                robber.Tasks.FightAgainst(Game.LocalPlayer.Character);
            }
        }

        /// <summary>
        /// Looks for an intact, driverless vehicle within 60 units of the robber, other than the
        /// player's last vehicle. If none is found the robber falls back to fleeing on foot.
        /// </summary>
        private void StartVehicleEscape()
        {
            Entity[] nearby = World.GetEntities(robber.Position, 60f,
                GetEntitiesFlags.ConsiderAllPeds | GetEntitiesFlags.ConsiderAllVehicles | GetEntitiesFlags.ConsiderAllObjects);
            Vehicle vehicle = null;
            Vehicle playerVehicle = Game.LocalPlayer.Character.LastVehicle;
            
            foreach (Entity ent in nearby)
            {
                Vehicle veh = ent as Vehicle;
                // The first intact, driverless vehicle in the game's returned order is taken, but
                // never the player's own car. Peds and objects in the result are skipped by the cast.
                if (veh != null && veh.Exists() && !veh.IsDead && veh.Driver == null && veh != playerVehicle)
                {
                    vehicle = veh;
                    break;
                }
            }
            
            if (vehicle == null)
            {
                currentState = RobberyState.Fleeing;
                Game.DisplayNotification("~r~No vehicle available. Robber fleeing on foot.");
                robber.Tasks.ClearImmediately();
                robber.Tasks.Flee(Game.LocalPlayer.Character, 250.0f, -1);
                return;
            }

            // The state is set before the robber reaches the car, so the pursuit prompt is already
            // offered while he walks to it.
            currentState = RobberyState.VehicleEscape;
            escapeVehicle = vehicle;
            Game.DisplayNotification("~r~Robber is trying to escape in a vehicle!");

            robber.Tasks.ClearImmediately();
            Vector3 forwardPoint = robber.Position + (robber.ForwardVector * 10f);
            // He first walks 10 units forward. The fiber below waits for that walk to stop before
            // heading to the car.
            robber.Tasks.GoStraightToPosition(forwardPoint, 2f, currentScene.ShopkeeperHeading, 1.5f, -1);

            // The phases run on their own fiber so MainLogic keeps polling. Each phase exits early
            // if the robber is gone or dead, and the two loops add 100 per yield, so each gives up
            // after 150 frames.
            GameFiber.StartNew(delegate
            {
                int t = 0;
                while (t < 15000)
                {
                    GameFiber.Yield();
                    t += 100;
                    if (robber == null || !robber.Exists() || robber.IsDead) return;

                    if (!robber.IsInAnyVehicle(false) && robber.Speed < 0.2f)
                    {
                        break;
                    }
                }

                GameFiber.Wait(800);
                if (robber == null || !robber.Exists() || robber.IsDead) return;

                robber.Tasks.ClearImmediately();
                GameFiber.Wait(400);

                robber.Tasks.GoStraightToPosition(escapeVehicle.Position, 1.5f, escapeVehicle.Heading, 1.5f, -1);

                t = 0;
                while (t < 15000)
                {
                    GameFiber.Yield();
                    t += 100;
                    if (robber == null || !robber.Exists() || robber.IsDead) return;
                    // Within 7 units the walk is cleared and the enter-vehicle task is issued. Any
                    // exception thrown there is discarded, and the loop still exits.
                    if (robber.DistanceTo(escapeVehicle) < 7f)
                    {
                        try
                        {
                            robber.Tasks.ClearImmediately();
                            GameFiber.Wait(700);
                            robber.Tasks.EnterVehicle(escapeVehicle, -1);
                        }
                        catch { }
                        break;
                    }
                }

                // After 1.5 seconds, a robber seated in any vehicle starts driving away. Otherwise
                // he switches to fleeing on foot, which keeps the pursuit prompt available through
                // the Fleeing state.
                GameFiber.Wait(1500);
                if (robber != null && robber.Exists() && robber.IsInAnyVehicle(false))
                {
                    Game.DisplayNotification("~r~Vehicle escape underway. Hold ~y~" + PluginConfig.PursuitKey.ToString() + 
                        "~s~ or  ~y~" + PluginConfig.PursuitController.ToString() + "~s~ to start pursuit.");
                    robber.Tasks.CruiseWithVehicle(escapeVehicle, 60f, 
                        VehicleDrivingFlags.FollowTraffic | VehicleDrivingFlags.YieldToCrossingPedestrians | 
                        VehicleDrivingFlags.DriveAroundVehicles | VehicleDrivingFlags.DriveAroundPeds | 
                        VehicleDrivingFlags.DriveAroundObjects | VehicleDrivingFlags.RespectIntersections);
                }
                else
                {
                    Game.DisplayNotification("~r~Vehicle escape failed. Robber is fleeing on foot.");
                    currentState = RobberyState.Fleeing;
                    robber.Tasks.ClearImmediately();
                    robber.Tasks.Flee(Game.LocalPlayer.Character, 250.0f, -1);
                }
            });
        }
        
        /// <summary>
        /// The help text is latched by pursuitPromptShown, but the key is polled on every call.
        /// </summary>
        private void HandlePursuitPrompt()
        {
            if (!pursuitPromptShown)
            {
                Game.DisplayHelp("Hold ~y~" + PluginConfig.PursuitKey.ToString() + "~s~ to start pursuit.");
                pursuitPromptShown = true;
            }

            if (Game.IsKeyDownRightNow(PluginConfig.PursuitKey) || Game.IsControlPressed(0, PluginConfig.PursuitController))
            {
                StartPursuit();
            }
        }

        /// <summary>
        /// The guard stops a second pursuit from being created when the key stays held across
        /// frames.
        /// </summary>
        private void StartPursuit()
        {
            if (pursuitStarted || robber == null || !robber.Exists())
                return;

            pursuit = Functions.CreatePursuit();
            Functions.AddPedToPursuit(pursuit, robber);
            Functions.SetPursuitIsActiveForPlayer(pursuit, true);
            pursuitStarted = true;

            Game.DisplayNotification("~r~Pursuit initiated.");
            // An empty string clears the pursuit help prompt.
            Game.DisplayHelp("");
        }

        /// <summary>
        /// Clearing calloutRunning first stops MainLogic and cancels any pending delayed End. Blips
        /// are deleted, and the clerk and escape vehicle are dismissed. The robber is freed to
        /// wander, and a still-running pursuit is force-ended before base.End.
        /// </summary>
        public override void End()
        {
            calloutRunning = false;

            Game.DisplayHelp("");

            if (sceneBlip != null && sceneBlip.Exists())
            {
                sceneBlip.DisableRoute();
                sceneBlip.Delete();
            }

            if (robberBlip != null && robberBlip.Exists())
            {
                robberBlip.Delete();
            }
            
            if (clerk != null && clerk.Exists())
                clerk.Dismiss();
            if (robber != null && robber.Exists())
            {
                robber.BlockPermanentEvents = false;
                robber.Tasks.ClearImmediately();
                robber.Tasks.ClearSecondary();
                robber.Tasks.Wander();
            }

            if (pursuit != null)
            {
                if (Functions.IsPursuitStillRunning(pursuit))
                    Functions.ForceEndPursuit(pursuit);
                Functions.SetPursuitIsActiveForPlayer(pursuit, false);
                pursuit = null;
            }

            if (escapeVehicle != null && escapeVehicle.Exists())
                escapeVehicle.Dismiss();
            
            // Bodies are deleted after a ten-second sleep on a separate fiber, so End returns
            // without waiting.
            GameFiber.StartNew(delegate
            {
                GameFiber.Sleep(10000);
                foreach (var body in deadBodies)
                {
                    if (body != null && body.Exists())
                        body.Delete();
                }
                deadBodies.Clear();
            });
            
            base.End();
            Game.DisplayNotification("~b~Store Robbery~s~ concluded.");
        }

        /// <summary>
        /// Filled by MainLogic when the robber dies and emptied by the cleanup fiber in End.
        /// </summary>
        private List<Ped> deadBodies = new List<Ped>();
    }

    /// <summary>
    /// Holds one location's data: its name plus a position and heading for each role. The
    /// constructor copies all nine arguments into the matching fields in order.
    /// </summary>
    internal struct StoreScene
    {
        public string Name;
        public Vector3 ShopkeeperPos;
        public float ShopkeeperHeading;
        public Vector3 RobberPos;
        public float RobberHeading;
        public Vector3 SecurityPos;
        public float SecurityHeading;
        public Vector3 OffenderPos;
        public float OffenderHeading;

        public StoreScene(
            string name,
            Vector3 shopkeeperPos, float shopkeeperHeading,
            Vector3 robberPos, float robberHeading,
            Vector3 securityPos, float securityHeading,
            Vector3 offenderPos, float offenderHeading)
        {
            Name = name;
            ShopkeeperPos = shopkeeperPos;
            ShopkeeperHeading = shopkeeperHeading;
            RobberPos = robberPos;
            RobberHeading = robberHeading;
            SecurityPos = securityPos;
            SecurityHeading = securityHeading;
            OffenderPos = offenderPos;
            OffenderHeading = offenderHeading;
        }
    }
}
