/*
 * Runs a callout in which an armored truck cruises away from one of eight fixed spots, driven by
 * one ped and sometimes carrying an armed passenger, and the player has 120 seconds to reach it.
 * OnBeforeCalloutDisplayed picks a spot at least 180 units from the player. OnCalloutAccepted
 * spawns the truck and peds at that same spot and starts MainLogic on its own GameFiber, which
 * polls every frame until it calls End. The fields carry state between these steps: the chosen
 * scene, the spawned entities, the pursuit handle and the flags that track arrival, pursuit,
 * wrap-up and failure. Coming within 45 units counts as arrival, and 20 units starts an LSPDFR
 * pursuit. The callout ends on timeout, the manual key, lost or dead entities, or 20 seconds after
 * the pursuit stops.
 */
using System;
using System.Drawing;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;

namespace WestCoastCallouts.Callouts
{
    /// <summary>
    /// Registers the class with LSPDFR under this display name at medium weight; the plugin's own
    /// enable flag and chance roll in OnBeforeCalloutDisplayed can still decline the offer.
    /// </summary>
    [CalloutInfo("Stolen Bank Money Vehicle", CalloutProbability.Medium)]
    public class StolenBankMoneyVehicleCallout : Callout
    {
        /// <summary>
        /// One generator serves every random choice here: scene, truck model, money value,
        /// passenger roll and weapon roll.
        /// </summary>
        private readonly Random rng = new Random();

        /// <summary>
        /// Candidate spawn points; each pairs a world position with the heading in degrees that the
        /// truck faces when it is created.
        /// </summary>
        private readonly VehicleScene[] scenes = new VehicleScene[]
        {
            new VehicleScene(new Rage.Vector3(420.18f, -1018.2f, 28.98f), 90f, true),
            new VehicleScene(new Rage.Vector3(-458.7f, 6009.8f, 31.72f), 180f, false),
            new VehicleScene(new Rage.Vector3(1712.6f, 6418.1f, 35.04f), 315f, false),
            new VehicleScene(new Rage.Vector3(112.3f, -1953.3f, 20.8f), 0f, true),
            new VehicleScene(new Rage.Vector3(-1098.8f, -830.2f, 19f), 30f, true),
            new VehicleScene(new Rage.Vector3(812.3f, -1613.4f, 31.55f), 140f, true),
            new VehicleScene(new Rage.Vector3(2543.1f, 2629.7f, 37.94f), 0f, false),
            new VehicleScene(new Rage.Vector3(-269.9f, 6325.6f, 31.48f), 250f, false)
        };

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

        private readonly string[] bankTruckModels = new string[]
        {
            "STOCKADE"
        };

        /// <summary>
        /// Weapon names for an armed passenger; one is picked uniformly.
        /// </summary>
        private readonly string[] passengerWeapons = new string[]
        {
            "WEAPON_PISTOL",
            "WEAPON_MICROSMG",
            "WEAPON_SMG"
        };

        /// <summary>
        /// Seconds the player has to get within 45 units of the truck; MainLogic shows it as a
        /// countdown and enforces it.
        /// </summary>
        private readonly int timeLimitSeconds = 120;

        /// <summary>
        /// Set on the first frame the pursuit is seen as finished, so the task clearing and the
        /// timestamp happen only once.
        /// </summary>
        private bool waitingForPursuitWrapUp;
        /// <summary>
        /// Moment the finished pursuit was first noticed; End follows 20 seconds later.
        /// </summary>
        private DateTime pursuitEndedAt;

        private Vector3 scenePosition;
        private VehicleScene currentScene;

        private Vehicle suspectCar;
        private Ped driver;
        private Ped passenger;
        private Blip carBlip;

        /// <summary>
        /// Loop condition for MainLogic; End clears it so the fiber stops.
        /// </summary>
        private bool calloutRunning;
        /// <summary>
        /// Latches true the first time the player is within 45 units; it stops the countdown and
        /// the timeout and gates the pursuit start.
        /// </summary>
        private bool playerArrived;
        /// <summary>
        /// True once StartPursuit has created the pursuit; the pursuit handle is only queried while
        /// this is set.
        /// </summary>
        private bool pursuitStarted;
        /// <summary>
        /// Set only on timeout, so End reports failure instead of conclusion.
        /// </summary>
        private bool calloutFailed;
        private LHandle pursuit;
        /// <summary>
        /// Random money figure, used only in a notification.
        /// </summary>
        private int bankMoneyValue;
        /// <summary>
        /// Set on acceptance; the countdown and the timeout are measured from it.
        /// </summary>
        private DateTime calloutStartTime;
        /// <summary>
        /// Offers the callout only when the config switch is on, the chance roll passes and a scene
        /// at least 180 units from the player is found.
        /// </summary>
        public override bool OnBeforeCalloutDisplayed()
        {
            if (!PluginConfig.StolenBankMoneyVehicleEnabled)
            {
                return false;
            }
            if (!PluginConfig.RollChance(PluginConfig.StolenBankMoneyVehicleChance))
            {
                return false;
            }

            Vector3 playerPos = Rage.Game.LocalPlayer.Character.Position;

            // Counts the draws so the search gives up after 20; draws can repeat a scene, so with
            // several spots near the player all 20 can land too close.
            int attempts = 0;

            do
            {
                currentScene = scenes[
                    rng.Next(scenes.Length)
                ];

                scenePosition = currentScene.Position;

                attempts++;
            }
            while (
                scenePosition.DistanceTo(playerPos) < 180f &&
                attempts < 20
            );

            // The loop also stops after 20 attempts without a far spot, so the last draw is
            // checked again; declining here keeps the truck from spawning beside the player.
            if (scenePosition.DistanceTo(playerPos) < 180f) { return false; }

            ShowCalloutAreaBlipBeforeAccepting(scenePosition, 25f);
            // Asks LSPDFR to require at least 20 units between the player and the spot.
            AddMinimumDistanceCheck(20f, scenePosition);

            CalloutMessage = "Stolen Bank Money Vehicle";
            CalloutPosition = scenePosition;

            Functions.PlayScannerAudioUsingPosition(
                "WE_HAVE CRIME_STOLEN_POLICE_VEHICLE IN_OR_ON_POSITION",
                scenePosition
            );

            // Returns the base result so LSPDFR's own checks still apply after these settings.
            return base.OnBeforeCalloutDisplayed();
        }

        /// <summary>
        /// Builds the scene at the spot chosen before display, because currentScene is reused
        /// rather than drawn again.
        /// </summary>
        public override bool OnCalloutAccepted()
        {
            Game.DisplayNotification(
                "~b~Dispatch:~s~ Stolen armored bank vehicle reported."
            );

// The upper bound is exclusive, so values run from 500,000 to 2,500,000; for example 1234567 is
// shown as 1,234,567 by the N0 format under a culture that groups digits with commas.
bankMoneyValue = rng.Next(500000, 2500001);

Game.DisplayNotification(
    "~g~The value of the stolen money: ~s~$" +
    bankMoneyValue.ToString("N0")
);

            // The array has one entry, so this always yields STOCKADE.
            string model =
                bankTruckModels[
                    rng.Next(bankTruckModels.Length)
                ];

            suspectCar =
                new Vehicle(
                    model,
                    currentScene.Position,
                    currentScene.Heading
                );

            // Persistent so the game does not clean up the truck while the callout still refers to
            // it; End hands it back with Dismiss.
            suspectCar.IsPersistent = true;
            suspectCar.CanBeDamaged = true;
            suspectCar.IsDeformationEnabled = true;

            suspectCar.IsEngineOn = true;
            suspectCar.IsSirenOn = true;
            // Siren lights on with the siren sound off.
            suspectCar.IsSirenSilent = true;

            // Spawned at the origin and warped into the truck right after, so the spawn point
            // never matters.
            driver =
                new Ped(
                    "a_m_m_business_01",
                    Vector3.Zero,
                    0f
                );

            driver.IsPersistent = true;
            // Blocks reactions to ambient events so the ped keeps the tasks this callout gives it.
            driver.BlockPermanentEvents = true;

            // Seat -1 is the driver's seat; the passenger below takes seat 0.
            driver.WarpIntoVehicle(
                suspectCar,
                -1
            );

            // Values 0 to 49 pass, so a passenger appears half the time; otherwise passenger stays
            // null, and every later use checks for that.
            if (
                rng.Next(0, 100) < 50
            )
            {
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
                        // Gives 120 rounds and equips the weapon at once.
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

            // The blip follows the truck, and its route guides the player until arrival turns the
            // route off.
            carBlip = suspectCar.AttachBlip();
            carBlip.Color = Color.DarkRed;
            carBlip.Name =
                "Stolen Bank Money Vehicle";

            carBlip.EnableRoute(
                Color.DarkRed
            );

            // Starts the pre-pursuit drive at speed 45; MainLogic reissues the same task whenever
            // the truck stalls.
            driver.Tasks.CruiseWithVehicle(
                suspectCar,
                45f,
                183
            );

            // Timing state is reset before the fiber starts, because MainLogic reads it on its
            // first pass.
            calloutStartTime = DateTime.Now;
            waitingForPursuitWrapUp = false;
            calloutRunning = true;
            // MainLogic runs on its own fiber so its per-frame polling does not block this method.
            GameFiber.StartNew(MainLogic);

            return base.OnCalloutAccepted();
        }

        /// <summary>
        /// Each pass runs manual end, countdown and timeout, entity checks, arrival, pursuit start,
        /// pursuit wrap-up and stall recovery, in that order; each branch that calls End returns at
        /// once so no later step touches released entities.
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
// Whole seconds left; the cast truncates, so 130.7 s elapsed gives 120 - 130 = -10, which is
// clamped to 0 below.
int timeRemaining =
    timeLimitSeconds -
    (int)(
        DateTime.Now -
        calloutStartTime
    ).TotalSeconds;

if (timeRemaining < 0)
{
    timeRemaining = 0;
}

if (!playerArrived)
{
    // Shown for 1000 ms and redrawn every frame, so the countdown stays on screen until arrival.
    Rage.Game.DisplaySubtitle(
        "~y~Time left: ~s~" +
        timeRemaining +
        "s",
        1000
    );
}

// Uses the untruncated elapsed time, so failure comes once 120 s have fully passed; arrival turns
// this off for good, and because a pursuit needs arrival, a pursuit cannot time out.
if (
    !playerArrived &&
    (
        DateTime.Now -
        calloutStartTime
    ).TotalSeconds >= timeLimitSeconds
)
{
    calloutFailed = true;

    Rage.Game.DisplayNotification(
        "~r~The bank vehicle disappeared."
    );

    End();
    return;
}
                // Null or vanished entities end the callout before any of their members is read
                // below.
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

                // A wrecked truck ends it only before the pursuit; once the pursuit runs, the
                // suspects flee on foot and the pursuit's end ends the callout.
                if (
                    (suspectCar.IsDead && !pursuitStarted) ||
                    driver.IsDead
                )
                {
                    End();
                    return;
                }

                // Measured once per frame from the player's ped to the truck; both the 45 and 20
                // unit thresholds below read this one value.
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
    "~y~Stolen bank money vehicle in sight."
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
                // When LSPDFR reports the pursuit over, the callout does not end at once: the
                // peds' tasks are cleared and End waits 20 seconds.
                if (
    pursuitStarted &&
    !Functions.IsPursuitStillRunning(
        pursuit
    )
)
{
    // Only the first frame after the pursuit stops records the time and clears tasks; later frames
    // only check the elapsed time.
    if (!waitingForPursuitWrapUp)
    {
        waitingForPursuitWrapUp = true;
        pursuitEndedAt = DateTime.Now;

        // Stop active pursuit AI early

        if (
            driver != null &&
            driver.Exists()
        )
        {
            // ClearImmediately stops whatever the ped is doing, pursuit behavior included, without
            // waiting for it to finish.
            driver.Tasks.ClearImmediately();
        }

        if (
            passenger != null &&
            passenger.Exists()
        )
        {
            passenger.Tasks.ClearImmediately();
        }
    }

    // Keep the callout alive for a short
    // while after the pursuit has ended.

    if (
        (
            DateTime.Now -
            pursuitEndedAt
        ).TotalSeconds >= 20
    )
    {
        // If the pursuit is first seen ended at time t, End runs on the first frame at or after t
        // + 20 s; a dead driver in that window ends it sooner through the check above.
        End();
        return;
    }
}

                // Before the pursuit starts, a stalled truck under 1 unit of speed is told to
                // cruise again so it keeps moving, only while the driver has no cruise task
                // starting or running, so a truck at rest is not held there by a task restarted
                // every frame.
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
        /// the peds, the truck and the pursuit; each step checks existence, so End works whether or
        /// not a passenger or pursuit was ever created.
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
if (
    passenger != null &&
    passenger.Exists()
)
{
    // Tasks are cleared before Dismiss so the peds do not keep the callout's tasks after release.
    passenger.Tasks.ClearImmediately();
    passenger.Dismiss();
}

if (
    driver != null &&
    driver.Exists()
)
{
    driver.Tasks.ClearImmediately();
    driver.Dismiss();
}
            if (
                suspectCar != null &&
                suspectCar.Exists()
            )
            {
                suspectCar.Dismiss();
            }

            // Only a pursuit that is still running is force-ended; after the wrap-up wait it has
            // already stopped, so nothing is done.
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

    // Only a timeout reports failure; manual ends, lost entities and finished pursuits all report
    // conclusion.
    if (calloutFailed)
    {
        Game.DisplayNotification(
            "~r~Stolen Bank Money Vehicle~s~ failed."
        );
    }
    else
    {
        Game.DisplayNotification(
            "~b~Stolen Bank Money Vehicle~s~ concluded."
        );
    }
}

        /// <summary>
        /// Value type pairing a spawn position and heading with a city flag.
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
