/*
 * Runs a callout in which a stolen police car, sheriff car or prison bus cruises away from one of
 * eight fixed spots, driven by one ped and sometimes carrying an armed passenger, until the player
 * catches up. OnBeforeCalloutDisplayed picks a spot at least 180 units from the player.
 * OnCalloutAccepted chooses a model through a prison-bus roll and otherwise through the spot's
 * city flag, spawns everything and starts MainLogic on a GameFiber. MainLogic polls every frame:
 * within 45 units marks arrival, within 20 starts an LSPDFR pursuit, and the callout ends on the
 * manual key, lost or dead entities, or the pursuit's end. There is no time limit, and End
 * releases everything and reports the callout as concluded.
 */
using System;
using System.Drawing;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;

namespace WestCoastCallouts.Callouts
{
    /// <summary>
    /// Registers the class with LSPDFR under this name at medium weight; OnBeforeCalloutDisplayed
    /// can still decline the offer.
    /// </summary>
    [CalloutInfo(
        "Stolen Police Vehicle",
        CalloutProbability.Medium
    )]
    public class StolenPoliceVehicleCallout : Callout
    {
        /// <summary>
        /// One generator serves the scene, model, passenger and weapon rolls.
        /// </summary>
        private readonly Random rng = new Random();

        /// <summary>
        /// Candidate spawn points; each gives a position, the heading in degrees the car faces when
        /// created, and whether cityCopModels or countyCopModels apply there.
        /// </summary>
        private readonly VehicleScene[] scenes = new VehicleScene[]
        {
            new VehicleScene(
                new Rage.Vector3(
                    420.18f,
                    -1018.2f,
                    28.98f
                ),
                90f,
                true
            ),

            new VehicleScene(
                new Rage.Vector3(
                    -458.7f,
                    6009.8f,
                    31.72f
                ),
                180f,
                false
            ),

            new VehicleScene(
                new Rage.Vector3(
                    1712.6f,
                    6418.1f,
                    35.04f
                ),
                315f,
                false
            ),

            new VehicleScene(
                new Rage.Vector3(
                    112.3f,
                    -1953.3f,
                    20.8f
                ),
                0f,
                true
            ),

            new VehicleScene(
                new Rage.Vector3(
                    -1098.8f,
                    -830.2f,
                    19f
                ),
                30f,
                true
            ),

            new VehicleScene(
                new Rage.Vector3(
                    812.3f,
                    -1613.4f,
                    31.55f
                ),
                140f,
                true
            ),

            new VehicleScene(
                new Rage.Vector3(
                    2543.1f,
                    2629.7f,
                    37.94f
                ),
                0f,
                false
            ),

            new VehicleScene(
                new Rage.Vector3(
                    -269.9f,
                    6325.6f,
                    31.48f
                ),
                250f,
                false
            )
        };

        /// <summary>
        /// Set by OnBeforeCalloutDisplayed and read again on acceptance, so both steps use the same
        /// spot and city flag.
        /// </summary>
        private VehicleScene currentScene;

        private Vector3 scenePosition;

        private Vehicle suspectCar;

        private Ped driver;
        private Ped passenger;

        private Blip carBlip;

        /// <summary>
        /// Loop condition for MainLogic; End clears it.
        /// </summary>
        private bool calloutRunning;

        /// <summary>
        /// Latches true the first time the player is within 45 units; the pursuit cannot start
        /// before it.
        /// </summary>
        private bool playerArrived;
        /// <summary>
        /// Set by StartPursuit; the pursuit handle is only queried while this is true.
        /// </summary>
        private bool pursuitStarted;

        private LHandle pursuit;

        private readonly string[] cityCopModels = new string[]
        {
            "POLICE",
            "POLICE2",
            "POLICE3",
            "POLICE4"
        };

        private readonly string[] countyCopModels = new string[]
        {
            "SHERIFF",
            "SHERIFF2"
        };

        /// <summary>
        /// One entry, so a prison-bus roll always yields PRISONBUS.
        /// </summary>
        private readonly string[] prisonTransportModels = new string[]
        {
            "PRISONBUS"
        };

        private readonly string[] passengerWeapons = new string[]
        {
            "WEAPON_PISTOL",
            "WEAPON_MICROSMG",
            "WEAPON_SMG"
        };

        /// <summary>
        /// Offers the callout only when the config switch is on, the chance roll passes and a scene
        /// at least 180 units from the player turns up within 20 draws.
        /// </summary>
        public override bool OnBeforeCalloutDisplayed()
        {
// =====================================
// CALLOUT TOGGLE CHECK
// =====================================

if (!PluginConfig.StolenPoliceVehicleEnabled)
{
    return false;
}

if (!PluginConfig.RollChance(PluginConfig.StolenPoliceVehicleChance))
{
    return false;
}
            Vector3 playerPos =
                Rage.Game.LocalPlayer.Character.Position;

            int attempts = 0;

            // Draws can repeat a scene, so when several spots are near the player all 20 attempts
            // may land too close.
            do
            {
                currentScene = scenes[
                    rng.Next(
                        scenes.Length
                    )
                ];

                scenePosition =
                    currentScene.Position;

                attempts++;

            } while (

                scenePosition.DistanceTo(playerPos)
                    < 180f

                &&

                attempts < 20
            );

            // The loop also stops after 20 attempts without a far spot, so the last draw is
            // checked again; declining keeps the car from spawning beside the player.
            if (
                scenePosition.DistanceTo(playerPos)
                    < 180f
            )
            {
                return false;
            }

            // Area blip of radius 25 shown while the offer is pending.
            ShowCalloutAreaBlipBeforeAccepting(
                scenePosition,
                25f
            );

            // Asks LSPDFR to require at least 20 units between the player and the spot.
            AddMinimumDistanceCheck(
                20f,
                scenePosition
            );

            CalloutMessage =
                "Stolen Police Vehicle";

            CalloutPosition =
                scenePosition;

            Functions.PlayScannerAudioUsingPosition(
                "WE_HAVE CRIME_STOLEN_POLICE_VEHICLE IN_OR_ON_POSITION",
                scenePosition
            );

            // Returns the base result so LSPDFR's own checks still apply.
            return base.OnBeforeCalloutDisplayed();
        }

        /// <summary>
        /// Builds the scene at the spot chosen before display, then picks the model, seats the
        /// peds, marks the car and starts MainLogic.
        /// </summary>
        public override bool OnCalloutAccepted()
        {
            Game.DisplayNotification(
                "~b~Dispatch:~s~ Stolen police vehicle reported."
            );

            // Values 0 to 34 pick the prison bus; otherwise the scene's city flag picks the list,
            // so for example a roll of 70 at a scene with CityScene false draws SHERIFF or
            // SHERIFF2.
            string model;

            // 35% chance for a prison bus.

            if (
                rng.Next(0, 100) < 35
            )
            {
                model =
                    prisonTransportModels[
                        rng.Next(
                            prisonTransportModels.Length
                        )
                    ];
            }
            else
            {
                model =
                    currentScene.CityScene
                    ?
                    cityCopModels[
                        rng.Next(
                            cityCopModels.Length
                        )
                    ]
                    :
                    countyCopModels[
                        rng.Next(
                            countyCopModels.Length
                        )
                    ];
            }

            // Spawned on the scene position, facing the scene heading.
            suspectCar =
                new Vehicle(
                    model,
                    currentScene.Position,
                    currentScene.Heading
                );

            // Persistent so the game keeps the car while the callout refers to it; End hands it
            // back with Dismiss.
            suspectCar.IsPersistent = true;
            suspectCar.CanBeDamaged = true;
            suspectCar.IsDeformationEnabled = true;

            suspectCar.IsEngineOn = true;

            suspectCar.IsSirenOn = true;
            // Siren lights on with the siren sound off.
            suspectCar.IsSirenSilent = true;

            // Spawned at the origin and warped into the car right after, so the spawn point never
            // matters.
            driver =
                new Ped(
                    "a_m_m_business_01",
                    Vector3.Zero,
                    0f
                );

            driver.IsPersistent = true;
            // Blocks reactions to ambient events so the ped keeps the tasks this callout gives it.
            driver.BlockPermanentEvents = true;

            // Seat -1 is the driver's seat; the passenger takes seat 0.
            driver.WarpIntoVehicle(
                suspectCar,
                -1
            );

            // 50% passenger

            if (
                rng.Next(0, 100) < 50
            )
            {
                // Created only when the roll passes; passenger stays null otherwise, and every
                // later use checks for that.
                passenger =
                    new Ped(
                        "a_m_m_business_01",
                        Vector3.Zero,
                        0f
                    );

                passenger.IsPersistent = true;
                passenger.BlockPermanentEvents = true;

                try
                {
                    passenger.WarpIntoVehicle(
                        suspectCar,
                        0
                    );

                    // 55% chance for a weapon.

                    if (
                        rng.Next(0, 100) < 55
                    )
                    {
                        // One of three weapon names, chosen uniformly, with 120 rounds and
                        // equipped at once.
                        passenger.Inventory.GiveNewWeapon(
                            passengerWeapons[
                                rng.Next(passengerWeapons.Length)
                            ],
                            120,
                            true
                        );
                    }
                }
                catch
                {
                }
            }

            // The blip follows the car, and its route guides the player until arrival turns the
            // route off.
            carBlip = suspectCar.AttachBlip();

            carBlip.Color = Color.DarkRed;
            carBlip.Name =
                "Stolen Police Vehicle";

            carBlip.EnableRoute(
                Color.DarkRed
            );

            // Starts the drive at speed 45; MainLogic reissues the same task whenever the car
            // stalls before the pursuit.
            driver.Tasks.CruiseWithVehicle(
                suspectCar,
                45f,
                183
            );

            // Set before the fiber starts so its loop runs.
            calloutRunning = true;

            // MainLogic runs on its own fiber so its per-frame polling does not block this method.
            GameFiber.StartNew(
                MainLogic
            );

            return base.OnCalloutAccepted();
        }

        /// <summary>
        /// Each pass runs manual end, entity checks, arrival, pursuit start, pursuit end and stall
        /// recovery, in that order; every branch that calls End returns at once so nothing later
        /// touches released entities.
        /// </summary>
        private void MainLogic()
        {
            while (calloutRunning)
            {
                // Yields first so each pass of the loop takes one game frame.
                GameFiber.Yield();

                // ======================================
                // DEBUG / MANUAL CALLOUT END
                //
                // Keyboard:
                //
                // PluginConfig.DebugEndKey
                //
                // Controller:
                //
                // PluginConfig.DebugEndController
                //
                // ======================================

                if (PluginConfig.EnableDebugEndKey)
                {
                    // Either the keyboard key or, when controller bindings are enabled, the
                    // configured controller control ends the callout.
                    if (
                        Rage.Game.IsKeyDownRightNow(
                            PluginConfig.DebugEndKey
                        )
                        ||
                        (
                            PluginConfig.EnableControllerBindings
                            &&
                            Rage.Game.IsControlPressed(
                                0,
                                PluginConfig.DebugEndController
                            )
                        )
                    )
                    {
                        Rage.Game.DisplayNotification(
                            "~y~Callout ended manually."
                        );

                        End();
                        return;
                    }
                }

                // Null checks come before the existence checks so Exists is never called on a null
                // reference.
                if (
                    suspectCar == null ||
                    driver == null
                )
                {
                    End();
                    return;
                }

                if (
                    !suspectCar.Exists() ||
                    !driver.Exists()
                )
                {
                    End();
                    return;
                }

                // A wrecked car or a dead driver ends the callout at any stage, the pursuit
                // included.
                if (
                    suspectCar.IsDead ||
                    driver.IsDead
                )
                {
                    End();
                    return;
                }

                // Measured once per frame from the player's ped to the car; both thresholds below
                // read this one value.
                float distanceToPlayer =
                    Rage.Game.LocalPlayer.Character.DistanceTo(
                        suspectCar
                    );

                // Runs once because playerArrived latches; only the route is turned off, so the
                // blip stays on the map.
                if (
                    !playerArrived &&
                    distanceToPlayer < 45f
                )
                {
                    playerArrived = true;

                    if (
                        carBlip != null &&
                        carBlip.Exists()
                    )
                    {
                        carBlip.DisableRoute();
                    }

                    Game.DisplayNotification(
                        "~y~Stolen police vehicle in sight."
                    );
                }

                // Requires arrival first, so a frame at 30 units only sets arrival, and the
                // pursuit starts on a later frame once the player is within 20.
                if (
                    playerArrived &&
                    !pursuitStarted &&
                    distanceToPlayer < 20f
                )
                {
                    StartPursuit();
                }

                // Ends the callout on the same frame LSPDFR reports the pursuit over, with no wait
                // afterwards.
                if (
                    pursuitStarted &&
                    !Functions.IsPursuitStillRunning(
                        pursuit
                    )
                )
                {
                    End();
                    return;
                }

                // Before the pursuit starts, a stalled car under 1 unit of speed is told to cruise
                // again, only while the driver has no cruise task starting or running, so a car at
                // rest is not held there by a task restarted every frame.
                if (
                    !pursuitStarted &&
                    suspectCar.Speed < 1f &&
                    driver.Tasks.CurrentTaskStatus != TaskStatus.InProgress &&
                    driver.Tasks.CurrentTaskStatus != TaskStatus.Preparing
                )
                {
                    driver.Tasks.CruiseWithVehicle(
                        suspectCar,
                        45f,
                        183
                    );
                }
            }
        }

        /// <summary>
        /// Creates an LSPDFR pursuit with the driver and any passenger still present; the
        /// pursuitStarted guard and the flag set below make repeat calls do nothing.
        /// </summary>
        private void StartPursuit()
        {
            if (
                !pursuitStarted &&
                driver != null &&
                driver.Exists()
            )
            {
                pursuit =
                    Functions.CreatePursuit();

                Functions.AddPedToPursuit(
                    pursuit,
                    driver
                );

                if (
                    passenger != null &&
                    passenger.Exists()
                )
                {
                    Functions.AddPedToPursuit(
                        pursuit,
                        passenger
                    );
                }

                // Makes the player a participant in this pursuit.
                Functions.SetPursuitIsActiveForPlayer(
                    pursuit,
                    true
                );

                // Set after the handle is stored, since MainLogic and End only query pursuit while
                // this flag is true.
                pursuitStarted = true;

                Game.DisplayNotification(
                    "~r~Pursuit initiated."
                );

                    Rage.Game.DisplayHelp("");
            }
        }

        /// <summary>
        /// Stops the fiber loop, lets LSPDFR finish the callout, then removes the blip and releases
        /// the peds, the car and the pursuit.
        /// </summary>
        public override void End()
        {
            // Cleared first so the loop in MainLogic exits.
            calloutRunning = false;

            base.End();

            Rage.Game.DisplayHelp("");

            if (
                carBlip != null &&
                carBlip.Exists()
            )
            {
                carBlip.DisableRoute();
                carBlip.Delete();
            }

            // Each release checks existence, so a passenger that was never created, or an entity
            // that is already gone, is skipped.
            if (
                passenger != null &&
                passenger.Exists()
            )
            {
                passenger.Dismiss();
            }

            if (
                driver != null &&
                driver.Exists()
            )
            {
                driver.Dismiss();
            }

            if (
                suspectCar != null &&
                suspectCar.Exists()
            )
            {
                suspectCar.Dismiss();
            }

            // Only a pursuit that is still running is force-ended; when End comes from the
            // pursuit's own end, nothing is done here.
            if (
                pursuitStarted &&
                Functions.IsPursuitStillRunning(
                    pursuit
                )
            )
            {
                Functions.ForceEndPursuit(
                    pursuit
                );
            }

            // The same message appears for every ending, whether manual, from a lost or dead
            // entity, or from a finished pursuit.
            Game.DisplayNotification(
                "~b~Stolen Police Vehicle~s~ concluded."
            );
        }

        /// <summary>
        /// Value type pairing a spawn position and heading with the city flag that picks the model
        /// list.
        /// </summary>
        private struct VehicleScene
        {
            public Vector3 Position;
            public float Heading;
            public bool CityScene;

            public VehicleScene(
                Vector3 position,
                float heading,
                bool cityScene
            )
            {
                Position = position;
                Heading = heading;
                CityScene = cityScene;
            }
        }
    }
}
