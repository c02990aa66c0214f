/*
 * Runs a murder-scene callout, starting by picking one of ten preset body spots and preferring
 * spots at least 180 units from the player. On acceptance it spawns a killed ped there with a
 * routed blip, and MainLogic then polls a staged flow held in one-shot flags. Reaching the body
 * shows help, 50 seconds later a suspect spawns at least 100 units away inside a search-area blip,
 * coming within 85 units of him reveals him, and coming within 22 units starts an LSPDFR pursuit.
 * Helper fibers turn the suspect, vary his idle tasks and make an armed suspect fight, and each
 * loops only while calloutRunning is set. The suspect's death ends the callout at once, an arrest
 * ends it 45 seconds later, and Cleanup, reached through End or a failed accept, deletes the blips
 * and dismisses both peds.
 */
using System;
using System.Drawing;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;

namespace WestCoastCallouts.Callouts
{
    [CalloutInfo("Murder", CalloutProbability.Medium)]
    public class MurderCallout : Callout
    {
        /// <summary>
        /// Pairs a body spawn point with the heading the ped is created facing; the scenes table
        /// below holds the only choices.
        /// </summary>
        private struct MurderScene
        {
            public Vector3 BodyPos;
            public float BodyHeading;

            public MurderScene(Vector3 bodyPos, float bodyHeading)
            {
                BodyPos = bodyPos;
                BodyHeading = bodyHeading;
            }
        }

        /// <summary>
        /// Chosen in OnBeforeCalloutDisplayed and read later by SpawnBody and by the suspect
        /// search, so it must be set before the callout is accepted.
        /// </summary>
        private MurderScene currentScene;
        private readonly MurderScene[] scenes =
        {
            new MurderScene(new Vector3(1141.06f, -827.14f, 54.25f), 114.69f),
            new MurderScene(new Vector3(1394.72f, -754.3f, 67.04f), 321.92f),
            new MurderScene(new Vector3(1245.25f, -701.55f, 62.88f), 5.08f),
            new MurderScene(new Vector3(1281.81f, -218.31f, 98.88f), 354.67f),
            new MurderScene(new Vector3(-137.7f, 414.54f, 112.84f), 187.04f),
            new MurderScene(new Vector3(-688.6f, 946.48f, 235.3f), 256.71f),
            new MurderScene(new Vector3(-904.63f, 815.8f, 185.95f), 170.57f),
            new MurderScene(new Vector3(-1574.5f, 414.66f, 106.93f), 276.17f),
            new MurderScene(new Vector3(-1679.91f, 494.82f, 128.48f), 291.1f),
            new MurderScene(new Vector3(-1538.33f, 345.99f, 86.53f), 253.71f)
        };

        private Ped body;
        private Ped suspect;
        /// <summary>
        /// Copy of the body spawn point that MainLogic measures the player against on every tick.
        /// </summary>
        private Vector3 bodyPos;

        private Blip bodyBlip;
        private Blip searchBlip;
        private Blip suspectBlip;

        /// <summary>
        /// Set once the body blip's route has been switched on, so MainLogic enables it a single
        /// time.
        /// </summary>
        private bool bodyRouteStarted;

        /// <summary>
        /// Computed once when the dispatch tip fires; it is both the suspect's spawn point and the
        /// centre of the search blip.
        /// </summary>
        private Vector3 suspectSearchCenter;

        private GameFiber suspectBehaviorFiber;

        /// <summary>
        /// Guards StartSuspectBehavior so only one behaviour fiber runs; StartPursuit clears it
        /// when it aborts that fiber.
        /// </summary>
        private bool suspectBehaviorActive;

        /// <summary>
        /// Set when the suspect is arrested, which keeps StartPursuit and the approach check from
        /// starting a second pursuit.
        /// </summary>
        private bool suspectResolved;

        /// <summary>
        /// Ensures only one delayed-End fiber is started after an arrest, even though the arrest
        /// check can pass on several ticks.
        /// </summary>
        private bool arrestCleanupScheduled;


        /// <summary>
        /// Loop condition for MainLogic and every helper fiber; Cleanup clears it, which lets those
        /// loops finish on their next check.
        /// </summary>
        private bool calloutRunning;
        private bool dispatchTipSent;
        private bool suspectFound;
        private bool pursuitStarted;
        private bool suspectArmed;
        private bool cleanupStarted;

        /// <summary>
        /// Game.GameTime in milliseconds at the moment the player first came within
        /// BodySearchDistance; the dispatch tip fires 50000 ms after it.
        /// </summary>
        private uint bodyInvestigatedTime;
        private bool bodyHelpShown;

        private bool suspectCircleCreated;
        private bool suspectSpawned;

        /// <summary>
        /// Distance in world units at which the player counts as having reached the body.
        /// </summary>
        private const float BodySearchDistance = 18f;

        /// <summary>
        /// Used both as the search blip's radius and as the player-to-suspect distance at which the
        /// suspect counts as found, measured to the suspect himself rather than to the blip centre.
        /// </summary>
        private const float SearchAreaRadius = 85f;


        /// <summary>
        /// Distance to a found suspect at which MainLogic starts the pursuit.
        /// </summary>
        private const float SuspectApproachDistance = 22f;

        private LHandle pursuit;

        private readonly Random rng = new Random();

        /// <summary>
        /// Returning false skips this callout when it is disabled in the config or the chance roll
        /// fails; otherwise it sets up the preview and defers to the base class.
        /// </summary>
        public override bool OnBeforeCalloutDisplayed()
        {
            if (!PluginConfig.MurderEnabled)
                return false;

            if (!PluginConfig.RollChance(PluginConfig.MurderChance))
                return false;

            Vector3 playerPos =
                Game.LocalPlayer.Character.Position;

            int attempts = 0;

            // Redraws a random scene while the pick is under 180 units from the player, for at
            // most 20 draws; if every draw is near, the 20th pick is kept anyway.
            do
            {
                currentScene =
                    scenes[rng.Next(scenes.Length)];

                attempts++;

            } while (
                currentScene.BodyPos.DistanceTo(playerPos)
                    < 180f
                && attempts < 20
            );

            ShowCalloutAreaBlipBeforeAccepting(
                    currentScene.BodyPos,
                    25f
                );

                // Has LSPDFR drop the callout if the player is within 20 units of the body.
                AddMinimumDistanceCheck(
                    20f,
                    currentScene.BodyPos
                );
            
            // Passes an English and a German text; LocalizationManager decides which one is shown.
            CalloutMessage =
                LocalizationManager.T(
                    "Murder",
                    "Mordfall"
                );

            CalloutPosition =
                currentScene.BodyPos;

            Functions.PlayScannerAudioUsingPosition(
                "DISP_ATTENTION_UNIT WE_HAVE CRIME_ROBBERY IN_OR_ON_POSITION",
                currentScene.BodyPos
            );

            return base.OnBeforeCalloutDisplayed();
        }

        /// <summary>
        /// Spawns the body, raises calloutRunning and only then starts MainLogic, so the loop sees
        /// the flag set on its first check. Any exception is logged, everything created so far is
        /// cleaned up, and false is returned.
        /// </summary>
        public override bool OnCalloutAccepted()
        {
            try
            {
                Game.DisplayNotification(
                    LocalizationManager.T(
                        "~b~Dispatch:~s~ A murder scene has been reported. Respond and investigate.",
                        "~b~Leitstelle:~s~ Ein Mordfall wurde gemeldet. Reagieren und untersuchen."
                    )
                );

                SpawnBody();



                calloutRunning = true;

                GameFiber.StartNew(MainLogic);

                return base.OnCalloutAccepted();
            }
            catch (Exception ex)
            {
                Game.LogTrivial(
                    "[MurderCallout] OnCalloutAccepted failed: " + ex
                );

                // Releases the body or blip if they were created before the failure.
                Cleanup();

                return false;
            }
        }

        /// <summary>
        /// Creates the body as a persistent ped that ignores ambient events, kills it in place, and
        /// gives it a dark red blip named "Body" that MainLogic later routes to.
        /// </summary>
        private void SpawnBody()
        {
            bodyPos = currentScene.BodyPos;

            body = new Ped(
                "a_m_m_business_01",
                currentScene.BodyPos,
                currentScene.BodyHeading);

            body.IsPersistent = true;
            body.BlockPermanentEvents = true;
            body.CanRagdoll = true;
            body.IsInvincible = false;

            // Kill is skipped if the ped did not come into existence.
            if (body.Exists())
            {
                body.Kill();
            }

            bodyBlip = body.AttachBlip();
            bodyBlip.Color = System.Drawing.Color.DarkRed;
            bodyBlip.Name = "Body";
        }

        /// <summary>
        /// Tries up to 20 random points on a ring 120 to 200 units from center, snaps each to the
        /// nearest street and returns the first snapped point at least 100 units from center. For
        /// example angle 0 and distance 150 gives center plus (150, 0, 0) before snapping.
        /// </summary>
        private Vector3 GetSuspectSearchPosition(
            Vector3 center
        )
        {
            for (int i = 0; i < 20; i++)
            {
                float angle =
                    (float)(
                        rng.NextDouble()
                        * Math.PI
                        * 2
                    );

                // 120 plus a fraction of 80, so the raw distance lies between 120 and 200 units.
                float distance =
                    120f
                    + ((float)rng.NextDouble() * 80f);

                Vector3 searchPos =
                    new Vector3(
                        center.X
                        + (float)(Math.Cos(angle) * distance),

                        center.Y
                        + (float)(Math.Sin(angle) * distance),

                        center.Z
                    );

                Vector3 streetPos =
                    World.GetNextPositionOnStreet(
                        searchPos
                    );

                // Snapping to a street can pull the point back toward center, so the distance is
                // checked again after snapping.
                if (
                    streetPos.DistanceTo(center)
                    >= 100f
                )
                {
                    return streetPos;
                }
            }

            // When all 20 tries land too close, the street point nearest a spot 140 units east of
            // center is used without a distance check.
            return World.GetNextPositionOnStreet(
                center + new Vector3(140f, 0f, 0f)
            );
        }
        /// <summary>
        /// Runs in its own fiber and yields once per game tick. Each pass checks the debug end key,
        /// the suspect's death, the body approach, the timed dispatch tip, suspect discovery and
        /// approach, and finally the arrest, so several stages can advance on the same tick.
        /// </summary>
        private void MainLogic()
        {
            while (calloutRunning)
            {
                GameFiber.Yield();

                if (PluginConfig.EnableDebugEndKey)
                {
                    bool keyPressed =
                        Game.IsKeyDownRightNow(
                            PluginConfig.DebugEndKey
                        );

                    bool controllerPressed =
                        PluginConfig.EnableControllerBindings
                        && Game.IsControlPressed(
                            0,
                            PluginConfig.DebugEndController
                        );

                    if (keyPressed || controllerPressed)
                    {
                        Game.DisplayNotification(
                            LocalizationManager.T(
                                "~y~Callout ended manually.",
                                "~y~Einsatz manuell beendet."
                            )
                        );
                        End();
                        return;
                    }
                }

                // A dead suspect ends the callout straight away, whatever stage it is in.
                if (
                    suspect != null
                    && suspect.Exists()
                    && suspect.IsDead
                )
                {
                    End();
                    return;
                }

                float bodyDistance =
                    Game.LocalPlayer.Character
                        .DistanceTo(bodyPos);

                // Enabled on the first tick the body blip exists, then never again.
                if (!bodyRouteStarted)
                {
                    if (
                        bodyBlip != null
                        && bodyBlip.Exists()
                    )
                    {
                        bodyBlip.EnableRoute(
                            System.Drawing.Color.DarkRed
                        );

                        bodyRouteStarted = true;
                    }
                }
                // First arrival within 18 units stops the route, stamps the time the 50-second
                // timer counts from, and shows the coroner help once.
                if (!bodyHelpShown && bodyDistance <= BodySearchDistance)
                {
                    bodyHelpShown = true;

                    if (bodyBlip != null && bodyBlip.Exists())
                    {
                        bodyBlip.DisableRoute();
                        bodyBlip.IsRouteEnabled = false;
                    }

                    bodyInvestigatedTime =
                        Game.GameTime;

                    Game.DisplayHelp(
            LocalizationManager.T(
                        "Request a coroner unit.",
                        "Fordern Sie einen Gerichtsmediziner an."
                )
            );
                }

                // Game.GameTime is in milliseconds; arriving at the body at 120000 makes the tip
                // fire on the first tick at or after 170000.
                if (bodyHelpShown && !dispatchTipSent)
                {
                    if (
                        Game.GameTime
                        - bodyInvestigatedTime
                        >= 50000
                    )
                    {
                        dispatchTipSent = true;

                        Game.DisplayNotification(
                            LocalizationManager.T(
                                "~b~Dispatch:~s~ CCTV shows a suspicious person nearby. Investigate.",
                                "~b~Leitstelle:~s~ Überwachungskameras zeigen eine verdächtige Person in der Nähe. Überprüfen Sie das Gebiet."
                            )
                        );
                        // dispatchTipSent was set above, so the search position is computed on one
                        // tick only.
                        suspectSearchCenter =
                            GetSuspectSearchPosition(
                                currentScene.BodyPos
                            );
                        if (!suspectSpawned)
                        {
                            SpawnSuspect(suspectSearchCenter);

                            suspectSpawned = true;
                        }
                        if (!suspectCircleCreated)
                        {
                            suspectCircleCreated = true;

                            // The search circle is centred on the suspect's spawn point with
                            // radius 85; alpha 90 of 255 leaves the yellow fill mostly
                            // transparent.
                            searchBlip =
                                new Blip(
                                    suspectSearchCenter,
                                    SearchAreaRadius
                                );

                            searchBlip.Color =
                                System.Drawing.Color
                                    .FromArgb(
                                        90,
                                        System.Drawing.Color.Yellow
                                    );

                            searchBlip.Name =
                                "Search Area";

                            searchBlip.EnableRoute(
                                System.Drawing.Color.Yellow
                            );
                        }
                    }
                }
                // Everything in this block needs a live suspect, so nothing happens before the
                // dispatch tip.
                if (suspectSpawned
                    && suspect != null
                    && suspect.Exists())
                {
                    float suspectDistance =
                        Game.LocalPlayer.Character
                            .DistanceTo(suspect);

                    // The first time the player is within 85 units of the suspect, the search blip
                    // is removed and the suspect is marked found.
                    if (!suspectFound
                        && suspectDistance <= SearchAreaRadius)
                    {
                        suspectFound = true;

                        if (searchBlip != null
                            && searchBlip.Exists())
                        {
                            searchBlip.DisableRoute();
                            searchBlip.Delete();
                        }

                        Game.DisplayNotification(
                            LocalizationManager.T(
                            "~y~Suspicious person located.",
                            "~y~Verdächtige Person gefunden."
                    )
                );

                        // SpawnSuspect already attached a red blip, so a new one is made only if
                        // that blip no longer exists.
                        if (suspectBlip == null
                            || !suspectBlip.Exists())
                        {
                            suspectBlip =
                                suspect.AttachBlip();

                            suspectBlip.Color =
                                System.Drawing.Color.Red;

                            suspectBlip.Name =
                                "Suspect";
                        }
                        // Event blocking is lifted so the found suspect reacts to what happens
                        // around him; his secondary tasks are cleared.
                        suspect.BlockPermanentEvents =
                        false;

                        suspect.Tasks.ClearSecondary();
                    }
                    // Reissued on any frame the suspect is idle until found, but only on foot, so
                    // the stand-still and behaviour tasks are not overridden.
                    if (!pursuitStarted
                        && !suspectFound)
                    {
                        if (!suspect.IsInAnyVehicle(false)
                            && suspect.Tasks.CurrentTaskStatus == TaskStatus.None)
                        {
                            suspect.Tasks.Wander();
                        }
                    }

                    // StartPursuit repeats its own guards, so calling it here on several ticks
                    // cannot start two pursuits.
                    if (suspectFound
                        && !pursuitStarted
                        && !suspectResolved
                        && suspectDistance
                            <= SuspectApproachDistance)
                    {
                        StartPursuit();
                    }
                }


                // Clearing pursuitStarted below makes this block pass only once per arrest, and
                // suspectResolved keeps the approach check from starting a new pursuit.
                if (
                    pursuitStarted
                    && suspect != null
                    && suspect.Exists()
                    && Functions.IsPedArrested(suspect)
                )
                {
                    suspectResolved =
                        true;

                    pursuitStarted =
                        false;
                    
                    if (!arrestCleanupScheduled)
                    {
                        arrestCleanupScheduled =
                            true;

                        // Waits 45 s on a separate fiber so MainLogic keeps running, then ends the
                        // callout only if it has not already ended.
                        GameFiber.StartNew(() =>
                        {
                            GameFiber.Wait(45000);

                            if (calloutRunning)
                                End();
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Spawns the suspect at pos with a random heading of 0 to 359, starts the idle behaviour
        /// fiber, arms him 18% of the time, holds him still, starts a fiber that turns him each
        /// second, and attaches a red blip.
        /// </summary>
        private void SpawnSuspect(
            Vector3 pos
        )
        {
            suspect =
                new Ped(
                    "a_m_m_business_01",
                    pos,
                    rng.Next(0,360));

            suspect.IsPersistent = true;
            suspect.BlockPermanentEvents = false;

            StartSuspectBehavior();

            // rng.Next(100) returns 0 to 99, and the 18 values 0 to 17 arm him, an 18% chance.
            suspectArmed =
                rng.Next(100) < 18;
           
            if (suspectArmed)
                suspect.Inventory.GiveNewWeapon(
                    "WEAPON_PISTOL",
                    60,
                    true
                );

            // StandStill(-1) holds him still with no time limit; the behaviour fiber sleeps 3 s
            // before its first task, so this holds at least that long.
            suspect.Tasks.StandStill(-1);

            // Once a second turns the suspect to the player's own heading, the direction the
            // player faces, until the pursuit starts or the callout stops.
            GameFiber.StartNew(() =>
            {
                while (
                    calloutRunning
                    && suspect != null
                    && suspect.Exists()
                    && !pursuitStarted
                )
                {
                    GameFiber.Yield();

                    suspect.Tasks.AchieveHeading(
                        Game.LocalPlayer
                            .Character.Heading
                    );

                    GameFiber.Sleep(1000);
                }
            });

            suspectBlip =
                suspect.AttachBlip();

            suspectBlip.Color =
                System.Drawing.Color
                    .Red;

            suspectBlip.Name =
                "Suspect";
        }
        /// <summary>
        /// Every 3 s gives the suspect a Wander task on a roll of 0 to 59 (60%) or a 2-second
        /// StandStill otherwise. The state is rechecked after each sleep because the suspect can
        /// vanish or the pursuit can start while it sleeps.
        /// </summary>
        private void StartSuspectBehavior()
        {
            if (suspectBehaviorActive)
                return;

            suspectBehaviorActive = true;

            suspectBehaviorFiber =
                GameFiber.StartNew(() =>
                {
                    while (
                        calloutRunning
                        && suspect != null
                        && suspect.Exists()
                        && !pursuitStarted
                    )
                    {
                        GameFiber.Sleep(3000);

                        if (
                            !suspect.Exists()
                            || pursuitStarted
                        )
                            return;

                        int roll = rng.Next(0,100);
                        
                        if (roll < 60)
                        {
                            suspect.Tasks.Wander();
                        }
                        else
                        {
                            suspect.Tasks.StandStill(2000);
                        }
                    }
                });
        }

        /// <summary>
        /// Returns at once if a pursuit is active, the suspect is resolved or absent. It aborts the
        /// behaviour fiber so that fiber cannot reissue tasks, clears the suspect's tasks, creates
        /// an LSPDFR pursuit with him and makes it active for the player. An armed suspect is also
        /// told to fight the player 1.5 s later, if he is still alive.
        /// </summary>
        private void StartPursuit()
        {
            if (
                pursuitStarted
                || suspectResolved
                || suspect == null
                || !suspect.Exists()
            )
                return;

            if (suspectBehaviorFiber != null)
            {
                suspectBehaviorFiber.Abort();
                suspectBehaviorFiber = null;
            }

            suspectBehaviorActive = false;

            pursuitStarted = true;

            try
            {
                suspect.BlockPermanentEvents =
                    false;

                suspect.Tasks.ClearImmediately();
                suspect.Tasks.ClearSecondary();

                GameFiber.Wait(100);

                pursuit =
                    Functions.CreatePursuit();

                Functions.AddPedToPursuit(
                    pursuit,
                    suspect
                );

                Functions
                    .SetPursuitIsActiveForPlayer(
                        pursuit,
                        true
                    );

                Game.DisplayNotification(
                LocalizationManager.T(
                    "~r~Pursuit initiated.",
                    "~r~Verfolgung eingeleitet."
                )
                );

                if (suspectArmed)
                {
                    GameFiber.StartNew(() =>
                    {
                        GameFiber.Sleep(1500);

                        if (
                            calloutRunning &&
                            suspect != null &&
                            suspect.Exists() &&
                            !suspect.IsDead
                        )
                        {
                            suspect.Tasks.FightAgainst(
                                Game.LocalPlayer.Character
                            );
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Game.LogTrivial(
                    "[MurderCallout] StartPursuit failed: "
                    + ex
                );

                // Resetting the flag lets MainLogic try again on a later tick while the player is
                // still within 22 units.
                pursuitStarted = false;
            }


        }

        /// <summary>
        /// Runs at most once. Clearing calloutRunning stops MainLogic and every fiber that loops on
        /// it. The body and the suspect are released to the game with event blocking lifted.
        /// </summary>
        private void Cleanup()
        {
            if (cleanupStarted)
                return;

            cleanupStarted = true;
            calloutRunning = false;

            // An exception in any step is logged and the remaining steps are skipped.
            try
            {
                if (bodyBlip != null && bodyBlip.Exists())
                    bodyBlip.Delete();

                if (searchBlip != null && searchBlip.Exists())
                {
                    searchBlip.DisableRoute();
                    searchBlip.Delete();
                }

                if (suspectBlip != null && suspectBlip.Exists())
                    suspectBlip.Delete();

                if (body != null && body.Exists())
                {
                    body.BlockPermanentEvents = false;
                    body.Dismiss();
                }
                if (suspect != null && suspect.Exists())
                {
                    suspect.BlockPermanentEvents = false;

                    // An arrested suspect keeps his tasks. Any other suspect is released to wander.
                    if (!Functions.IsPedArrested(suspect))
                    {
                        suspect.Tasks.ClearImmediately();
                        suspect.Tasks.Wander();
                    }
                    suspect.Dismiss();
                }
                // The pursuit is force-ended only while pursuitStarted is still true; after an
                // arrest it is already false.
                if (pursuitStarted
    && pursuit != null
    && Functions.IsPursuitStillRunning(
        pursuit
    )
)
                {
                    Functions.ForceEndPursuit(pursuit);
                }
            }
            catch (Exception ex)
            {
                Game.LogTrivial(
                    "[MurderCallout] Cleanup failed: " + ex
                );
            }
        }

        /// <summary>
        /// May be reached from MainLogic, the delayed arrest fiber or LSPDFR; Cleanup's guard keeps
        /// repeated calls from repeating the cleanup, though the closing notification shows each
        /// time.
        /// </summary>
        public override void End()
        {
            Cleanup();
            base.End();
            Game.DisplayHelp("");
            Game.DisplayNotification(
                LocalizationManager.T(
                    "~b~Murder~s~ concluded.",
                    "~b~Mordfall~s~ abgeschlossen."
            )
            );            
                }
    }
}
