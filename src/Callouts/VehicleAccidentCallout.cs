/*
 * Runs an LSPDFR callout that stages a one-to-three-car crash on a street near the player, with a
 * driver standing by each car and, for three-car crashes, one or two extra bystanders. Before the
 * offer is shown, a scene position, the car count and the guilty car's index are chosen. Once
 * accepted, cars and people are spawned and a game fiber loops until End clears the running flag.
 * When the player arrives, talking to the people plays a short dialogue: the guilty driver
 * confesses, and the first innocent answer marks the guilty driver with a red blip. While the
 * fiber loops, burning cars can randomly explode, and a dead car ends the callout.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;

namespace WestCoastCallouts.Callouts
{
    /// <summary>
    /// Registers the callout with LSPDFR under the name "Vehicle Accident" at medium probability.
    /// </summary>
    [CalloutInfo("Vehicle Accident", CalloutProbability.Medium)]
    public class VehicleAccidentCallout : Callout
    {
        /// <summary>
        /// One generator is shared by every random pick in the callout, both at setup and on the
        /// fiber.
        /// </summary>
        private readonly Random rng = new Random();

        private readonly string[] vehicleModels =
        {
            "ASEA", "BLISTA", "PRIMO", "FELON",
            "SULTAN", "INTRUDER", "ASTEROPE",
            "ORACLE", "WASHINGTON"
        };

        private readonly string[] witnessLines =
        {
            "Officer, that driver caused it!",
            "Please help, I think someone is badly hurt!",
            "It happened so fast!",
            "I saw the whole thing!"
        };

        private readonly string[] policeQuestions =
        {
            "What happened here?",
            "Who caused the accident?",
            "Did you see the crash?",
            "Tell me what you saw."
        };

        private readonly string[] innocentAnswers =
        {
            "That driver hit us!",
            "I had green light officer!",
            "I tried to stop!",
            "The other car came too fast!"
        };

        private readonly string[] guiltyAnswers =
        {
            "I... I think it was my fault.",
            "I lost control of the car.",
            "I looked away for a second.",
            "I think I caused it officer..."
        };

        /// <summary>
        /// Parallel to peds by index, and sized from peds.Length once the people are spawned, so
        /// each person answers only once.
        /// </summary>
        private bool[] talkedToPed;
        /// <summary>
        /// Attached to the guilty driver by the first innocent answer, and deleted when the guilty
        /// driver confesses or the callout ends.
        /// </summary>
        private Blip guiltyBlip;
        private bool guiltyDriverRevealed;
        private bool endPromptShown;

        private Vector3 scenePosition;
        /// <summary>
        /// Chosen in OnBeforeCalloutDisplayed as 1 to 3, and used to size vehicles and the driver
        /// part of peds.
        /// </summary>
        private int vehicleCount;
        /// <summary>
        /// Lies in 0..vehicleCount-1 and indexes both vehicles and peds, because driver i is
        /// spawned beside car i.
        /// </summary>
        private int guiltyIndex;

        private Vehicle[] vehicles;
        /// <summary>
        /// The first vehicleCount entries are the drivers, matched by index to vehicles; any
        /// entries after them are bystanders, who are never the guilty one.
        /// </summary>
        private Ped[] peds;

        private Blip sceneBlip;

        /// <summary>
        /// The fiber loop in MainLogic keeps running only while this is true, and End sets it to
        /// false.
        /// </summary>
        private bool calloutRunning;

        private bool playerArrived;
        private bool sceneIntroDone;

        /// <summary>
        /// Turns the ped toward the player. Atan2(dx, dy) measures the angle from the +Y axis, so a
        /// player due +Y gives 0 and due +X gives 90. Due -X gives -90, which becomes 270. Does
        /// nothing if the ped is gone.
        /// </summary>
        private void FacePedTowardsPlayer(Ped ped)
{
    if (ped == null || !ped.Exists()) return;

    Ped player = Game.LocalPlayer.Character;

    Vector3 pedPos = ped.Position;
    Vector3 playerPos = player.Position;

    double deltaX = playerPos.X - pedPos.X;
    double deltaY = playerPos.Y - pedPos.Y;

    float angle =
        (float)(Math.Atan2(deltaX, deltaY) * 180.0 / Math.PI);

    // Keeps the heading within 0..360 instead of the -180..180 that Atan2 returns.
    if (angle < 0f)
        angle += 360f;

    ped.Heading = angle;
}

        public override bool OnBeforeCalloutDisplayed()
        {
            // Returning false here stops the callout from being offered at all, either when it is
            // disabled in config or when the chance roll fails.
            if (!PluginConfig.VehicleAccidentEnabled)
                return false;

            if (!PluginConfig.RollChance(
                PluginConfig.VehicleAccidentChance))
            {
                return false;
            }

            Vector3 playerPos =
                Game.LocalPlayer.Character.Position;

            // Picks a street point near a random spot up to 450 units from the player.
            Vector3 tempPos =
                World.GetNextPositionOnStreet(
                    playerPos.Around(450f)
                );

            int attempts = 0;

            // Redraws while the point is under 180 or over 700 units away. After the 16th redraw
            // the loop breaks, and the last point is kept even if it is still out of range.
            while (
                tempPos.DistanceTo(playerPos) < 180f ||
                tempPos.DistanceTo(playerPos) > 700f
            )
            {
                tempPos =
                    World.GetNextPositionOnStreet(
                        playerPos.Around(450f)
                    );

                attempts++;
                if (attempts > 15)
                    break;
            }

            scenePosition = tempPos;

            // Next(1, 4) has an exclusive upper bound, so there are 1, 2 or 3 cars.
            vehicleCount = rng.Next(1, 4);

            // Picks the guilty car before spawning, so the fire in SpawnAccidentVehicles and the
            // confession in HandleAccidentInteraction agree on it.
            guiltyIndex =
                rng.Next(vehicleCount);

            ShowCalloutAreaBlipBeforeAccepting(
                scenePosition,
                40f
            );

            // Asks LSPDFR for a minimum distance of 30 units between the player and the scene.
            AddMinimumDistanceCheck(
                30f,
                scenePosition
            );

            CalloutMessage =
                "Vehicle Accident";

            CalloutPosition =
                scenePosition;

            Functions.PlayScannerAudioUsingPosition(
                "CITIZENS_REPORT CRIME_TRAFFIC_ACCIDENT",
                scenePosition
            );

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Game.DisplayNotification(
                "~b~Dispatch:~s~ Vehicle accident reported. Respond to the scene."
            );

            sceneBlip =
                new Blip(scenePosition);

            sceneBlip.Color =
                Color.Yellow;

            sceneBlip.Name =
                "Accident Scene";

            sceneBlip.EnableRoute(
                Color.Yellow
            );

            vehicles =
                new Vehicle[vehicleCount];

            // Holds one driver per car, plus 1 or 2 bystanders only when there are three cars. For
            // example, 3 cars with Next(1, 3) returning 2 gives 5 slots, while 2 cars give exactly
            // 2.
            peds =
                new Ped[
                    vehicleCount +
                    (vehicleCount == 3
                        ? rng.Next(1, 3)
                        : 0)
                ];

            // Cars must exist before the people, because each driver is placed at an offset from
            // vehicles[i].
            SpawnAccidentVehicles();

            SpawnPeopleAroundScene();

            // Sized after peds so that every index used in HandleAccidentInteraction is valid.
            talkedToPed =
                new bool[peds.Length];

            // Set before the fiber starts, otherwise MainLogic's while loop would exit on its
            // first check.
            calloutRunning = true;

            GameFiber.StartNew(
                new ThreadStart(
                    MainLogic
                )
            );

            return base.OnCalloutAccepted();
        }

        /// <summary>
        /// Spawns the wrecked cars in a row along X, 8 units apart (car 2 sits 16 units out), each
        /// jittered -4..4 on Y and snapped to the street. Headings cycle 0, 90, 180. Every car is
        /// persistent, deformable, undriveable and given random engine and fuel tank damage.
        /// </summary>
        private void SpawnAccidentVehicles()
        {
            float[] headings =
            {
                0f,
                90f,
                180f
            };

            for (int i = 0; i < vehicleCount; i++)
            {
                Vector3 offset =
                    new Vector3(
                        i * 8f,
                        rng.Next(-4, 5),
                        0f
                    );

                Vector3 spawnPos =
                    World.GetNextPositionOnStreet(
                        scenePosition + offset
                    );

                string model =
                    vehicleModels[
                        rng.Next(
                            vehicleModels.Length
                        )
                    ];

                Vehicle veh =
                    new Vehicle(
                        model,
                        spawnPos,
                        headings[
                            i % headings.Length
                        ]
                    );

                veh.IsPersistent = true;

                veh.CanBeDamaged = true;

                veh.IsDeformationEnabled = true;

                // Next(60, 350) gives 60..349, and the fuel tank gets 80..899 below.
                veh.EngineHealth =
                    rng.Next(60, 350);

                veh.FuelTankHealth =
                    rng.Next(80, 900);

                veh.IsDriveable = false;

                // A lone car never burns. With two cars only the guilty one burns. With three, car
                // 0 burns as well, so one or two cars are on fire depending on whether the guilty
                // index is 0.
                if (
                    i == guiltyIndex &&
                    vehicleCount >= 2
                )
                {
                    veh.IsOnFire = true;
                }

                if (
                    vehicleCount == 3 &&
                    i == 0
                )
                {
                    veh.IsOnFire = true;
                }

                vehicles[i] = veh;
            }
        }

        /// <summary>
        /// Spawns each driver 3..5 units along X and -2..2 along Y in car i's own frame, then
        /// places any bystanders on the street within 8 units of the scene. All are persistent,
        /// with permanent events blocked.
        /// </summary>
        private void SpawnPeopleAroundScene()
        {
            for (int i = 0; i < vehicleCount; i++)
            {
                Vector3 offset =
                    new Vector3(
                        rng.Next(3, 6),
                        rng.Next(-2, 3),
                        0f
                    );

                Vector3 spawnPos =
                    vehicles[i]
                        .GetOffsetPosition(
                            offset
                        );

                Ped ped =
                    new Ped(
                        "a_m_m_business_01",
                        spawnPos,
                        0f
                    );

                ped.IsPersistent = true;

                ped.BlockPermanentEvents =
                    true;

                // Both branches give the same endless stand-still task, so the guilty driver looks
                // no different from the others at spawn.
                if (i == guiltyIndex)
                {
                    ped.Tasks.StandStill(
                        -1
                    );
                }
                else
                {
                    ped.Tasks.StandStill(
                        -1
                    );
                }

                peds[i] = ped;
            }

            for (
                int i = vehicleCount;
                i < peds.Length;
                i++
            )
            {
                Vector3 spawnPos =
                    World.GetNextPositionOnStreet(
                        scenePosition.Around(8f)
                    );

                Ped ped =
                    new Ped(
                        "a_f_y_business_02",
                        spawnPos,
                        0f
                    );

                ped.IsPersistent = true;

                ped.BlockPermanentEvents =
                    true;

                ped.Tasks.StandStill(
                    -1
                );

                peds[i] = ped;
            }

            // Replaces person 0's stand-still with a looping come-here gesture. Person 0 is always
            // car 0's driver, since peds is never empty.
            if (peds.Length > 0)
            {
                peds[0]
                    .Tasks
                    .PlayAnimation(
                        "gestures@m@standing@casual",
                        "gesture_come_here_hard",
                        1f,
                        AnimationFlags.Loop
                    );
            }

            // Every other person, drivers and bystanders alike, is set to cower indefinitely,
            // which replaces the stand-still given above.
            for (
                int i = 1;
                i < peds.Length;
                i++
            )
            {
                if (
                    peds[i] != null &&
                    peds[i].Exists()
                )
                {
                    peds[i]
                        .Tasks
                        .Cower(-1);
                }
            }
        }

        /// <summary>
        /// Runs on its own game fiber, yielding once per tick. Each pass checks the debug end key,
        /// ends the callout if a car is dead, detects arrival, runs the dialogue checks and rolls
        /// for explosions. Waits inside HandleAccidentInteraction pause this whole loop.
        /// </summary>
        private void MainLogic()
        {
            while (calloutRunning)
            {
                GameFiber.Yield();

                if (
                    PluginConfig
                        .EnableDebugEndKey
                )
                {
                    // The controller binding only counts when controller bindings are enabled; the
                    // keyboard key works whenever the debug end key is enabled.
                    if (
                        Game.IsKeyDownRightNow(
                            PluginConfig
                                .DebugEndKey
                        ) ||
                        (
                            PluginConfig
                                .EnableControllerBindings &&
                            Game.IsControlPressed(
                                0,
                                PluginConfig
                                    .DebugEndController
                            )
                        )
                    )
                    {
                        Game.DisplayNotification(
                            "~y~Callout ended manually."
                        );

                        End();
                        break;
                    }
                }

                if (
                    vehicles == null ||
                    peds == null
                )
                {
                    End();
                    break;
                }

                // Any existing car counting as dead ends the callout, including one whose
                // explosion below leaves it dead.
                if (
                    vehicles.Any(
                        v =>
                            v != null &&
                            v.Exists() &&
                            v.IsDead
                    )
                )
                {
                    End();
                    break;
                }

                // Measures arrival against car 0 when it exists, otherwise against the scene
                // position.
                float distance =
                    vehicleCount > 0 &&
                    vehicles[0] != null &&
                    vehicles[0].Exists()
                        ? Game.LocalPlayer
                            .Character
                            .DistanceTo(
                                vehicles[0]
                            )
                        : Game.LocalPlayer
                            .Character
                            .DistanceTo(
                                scenePosition
                            );

                // Arrival under 28 units happens only once: it removes the route blip and shows
                // the witness intro a single time.
                if (
                    !playerArrived &&
                    distance < 28f
                )
                {
                    playerArrived = true;

                    if (
                        sceneBlip != null &&
                        sceneBlip.Exists()
                    )
                    {
                        sceneBlip.DisableRoute();
                        sceneBlip.Delete();
                    }

                    if (!sceneIntroDone)
                    {
                        sceneIntroDone = true;

                        Game.DisplayNotification(
                            "~b~Witnesses:~s~ Please help us figure out who caused the accident."
                        );

                        Game.DisplaySubtitle(
                            "~o~Witness:~s~ " +
                            witnessLines[
                                rng.Next(
                                    witnessLines.Length
                                )
                            ],
                            4000
                        );
                    }
                }

                if (
                    playerArrived &&
                    !sceneIntroDone
                )
                {
                    sceneIntroDone = true;
                }

                // Dialogue is only offered after arrival, so people stay inert while the player is
                // still driving in.
                if (playerArrived)
                {
                    HandleAccidentInteraction();
                }

                foreach (
                    Vehicle veh in vehicles
                )
                {
                    if (
                        veh != null &&
                        veh.Exists() &&
                        veh.IsOnFire
                    )
                    {
                        // Each burning car has a 3 in 10000 chance per tick of exploding, which
                        // adds up over many ticks.
                        if (
                            rng.Next(0, 10000) < 3
                        )
                        {
                            veh.Explode();

                            Game.DisplayNotification(
                                "~r~A vehicle exploded!"
                            );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scans every live person within 5 units of the player and shows the talk prompt. On a key
        /// or controller press it runs that person's one-time exchange. The GameFiber.Wait calls
        /// block the calling MainLogic fiber: about 8.7 seconds for a confession and 8.2 for an
        /// innocent answer, during which no end-key or explosion checks run.
        /// </summary>
        private void HandleAccidentInteraction()
        {
            for (
                int i = 0;
                i < peds.Length;
                i++
            )
            {
                Ped ped =
                    peds[i];

                if (
                    ped == null ||
                    !ped.Exists()
                )
                {
                    continue;
                }

                if (
                    Game.LocalPlayer
                        .Character
                        .DistanceTo(ped)
                    < 5f
                )
                {
                    Game.DisplayHelp(
                        "~y~" +
                        PluginConfig
                            .TalkKey
                            .ToString() +
                        "~s~ / ~y~" +
                        PluginConfig
                            .TalkController
                            .ToString() +
                        "~s~ Talk"
                    );

                    if (
                        (
                            Game.IsKeyDownRightNow(
                                PluginConfig
                                    .TalkKey
                            )
                            ||
                            Game.IsControlPressed(
                                0,
                                PluginConfig
                                    .TalkController
                            )
                        )
                        &&
                        !talkedToPed[i]
                    )
                    {
                        // Marked before the waits, so holding the key during the dialogue cannot
                        // restart it for this person.
                        talkedToPed[i] =
                            true;
                        ped.Tasks.ClearImmediately();
                        ped.Tasks.StandStill(1500);
                        FacePedTowardsPlayer(ped);
                        GameFiber.Wait(200);
                        string question =
                            policeQuestions[
                                rng.Next(
                                    policeQuestions.Length
                                )
                            ];

                        Game.DisplaySubtitle(
                            "~b~Officer: ~s~" +
                            question,
                            3500
                        );

                        GameFiber.Wait(3500);

                        // Only the driver at guiltyIndex confesses, and bystanders can never match
                        // since their indices are at least vehicleCount.
                        if (i == guiltyIndex)
                        {
                            string[] confessions =
                            {
                                "Yes officer... I caused the accident.",
                                "I lost control of my car.",
                                "I was driving too fast.",
                                "I didn't see the other vehicle."
                            };

                            Game.DisplaySubtitle(
                                "~o~Driver: ~s~" +
                                confessions[
                                    rng.Next(
                                        confessions.Length
                                    )
                                ],
                                5000
                            );

                            // The red marker has served its purpose once the guilty driver
                            // confesses, so it is removed.
                            if (
                                guiltyBlip != null &&
                                guiltyBlip.Exists()
                            )
                            {
                                guiltyBlip.Delete();
                            }

                            GameFiber.Wait(5000);

                            // The end prompt is shown at most once, even though each confession
                            // path reaches this point.
                            if (!endPromptShown)
                            {
                                endPromptShown = true;

                                Game.DisplayNotification(
                                    "~g~Confession complete.~s~ Press ~y~End~s~ when ready to finish the callout."
                                );
                            }
                        }
                        else
                        {
                            string innocent =
                                innocentAnswers[
                                    rng.Next(
                                        innocentAnswers.Length
                                    )
                                ];

                            Game.DisplaySubtitle(
                                "~o~Driver: ~s~" +
                                innocent,
                                4500
                            );

                            GameFiber.Wait(4500);

                            // Only the first innocent answer reveals the guilty driver. With a
                            // single car there are no innocent people, so no blip is ever
                            // attached.
                            if (!guiltyDriverRevealed)
                            {
                                guiltyDriverRevealed =
                                    true;

                                Ped guiltyPed =
                                    peds[guiltyIndex];

                                if (
                                    guiltyPed != null &&
                                    guiltyPed.Exists()
                                )
                                {
                                    guiltyBlip =
                                        guiltyPed
                                            .AttachBlip();

                                    guiltyBlip.Color =
                                        Color.Red;

                                    guiltyBlip.Name =
                                        "Guilty Driver";

                                    Game.DisplayNotification(
                                        "~r~Witness identified the guilty driver."
                                    );
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears the running flag so the fiber loop stops on its next check, then lets LSPDFR end
        /// the callout. Blank help text replaces any lingering talk prompt. The scene and guilty
        /// blips are deleted, and every existing car and person is dismissed. Null checks let this
        /// run even if spawning never happened.
        /// </summary>
        public override void End()
        {
            calloutRunning = false;

            base.End();

            Game.DisplayHelp("");

            if (
                sceneBlip != null &&
                sceneBlip.Exists()
            )
            {
                sceneBlip.DisableRoute();
                sceneBlip.Delete();
            }

            if (vehicles != null)
            {
                foreach (
                    Vehicle veh in vehicles
                )
                {
                    if (
                        veh != null &&
                        veh.Exists()
                    )
                        veh.Dismiss();
                }
            }

            if (peds != null)
            {
                foreach (
                    Ped ped in peds
                )
                {
                    if (
                        ped != null &&
                        ped.Exists()
                    )
                        ped.Dismiss();
                }
            }

            if (
                guiltyBlip != null &&
                guiltyBlip.Exists()
            )
            {
                guiltyBlip.Delete();
            }

            Game.DisplayNotification(
                "~b~Vehicle Accident~s~ concluded."
            );
        }
    }
}
