/*
 * Runs a suspicious-truck callout. Before the offer it picks a street point away from the player.
 * On acceptance it spawns a persistent vehicle there with a routed blip, a driver and two to five
 * passengers. A per-frame fiber then tracks distance, the search input and whether the truck and
 * driver still exist. A search rolls whether the driver cooperates, which empties the truck and
 * scatters the occupants on a second fiber, or flees, which starts a pursuit whose end closes the
 * callout. End is the shared cleanup path, and it clears calloutRunning, which the fibers check
 * after their waits.
 */
using System;
using System.Windows.Forms;
using Rage;
using Rage.Native;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;

namespace WestCoastCallouts.Callouts
{
    [CalloutInfo("Illegal Immigrants in Truck", CalloutProbability.Medium)]
    public class IllegalImmigrantsInTruckCallout : Callout
    {
        /// <summary>
        /// Chosen before the offer and reused on acceptance, so the vehicle and occupants appear
        /// where the area blip and scanner audio pointed; Vector3.Zero means no spot was found.
        /// </summary>
        private Vector3 spawnPoint;
        private float spawnHeading;

        private Vehicle suspectTruck;
        private Ped driver;
        private Ped[] immigrants;
        private Blip truckBlip;

        /// <summary>
        /// Set true on acceptance and false by End; MainLogic's loop and the cooperate fiber stop
        /// acting once it is false.
        /// </summary>
        private bool calloutRunning = false;
        /// <summary>
        /// These flags only ever go from false to true, so the arrival notice, the search, the
        /// pursuit and stop detection each happen at most once per callout.
        /// </summary>
        private bool playerArrived = false;
        private bool searchedTruck = false;
        private bool pursuitStarted = false;
        private bool truckStopped = false;

        /// <summary>
        /// Only assigned once pursuitStarted becomes true, and every read is guarded by that flag.
        /// </summary>
        private LHandle pursuit;

        private readonly Random rng = new Random();

        /// <summary>
        /// Anchor points only; each attempt scatters one within 20 units and snaps it to a street,
        /// so the spawn lands near one of these rather than exactly on it.
        /// </summary>
        private readonly Vector3[] truckSpots =
        {
            new Vector3(-302.18f, -1521.45f, 27.55f),
            new Vector3(1188.80f, -330.50f, 69.18f),
            new Vector3(1691.88f, 3778.34f, 34.71f),
            new Vector3(372.15f, -1604.12f, 29.29f),
            new Vector3(438.64f, -1018.31f, 28.75f),
            new Vector3(1244.21f, -326.11f, 69.08f),
            new Vector3(-1069.11f, -854.25f, 5.04f),
            new Vector3(1728.25f, 3715.12f, 34.18f),
            new Vector3(-253.92f, 6207.87f, 31.49f),
            new Vector3(2678.44f, 3511.92f, 52.71f),
            new Vector3(-432.55f, 5982.18f, 31.34f),
            new Vector3(818.91f, -1041.74f, 26.15f),
            new Vector3(-51.12f, -1755.41f, 29.42f)
        };

        private readonly string[] truckModels =
        {
            "BURRITO",
            "BURRITO2",
            "PONY2",
            "RUMPO",
            "RUMPO2",
            "SPEEDO",
            "MULE",
            "BOXVILLE"
        };

        /// <summary>
        /// The driver always uses the first model; passengers draw from both.
        /// </summary>
        private readonly string[] immigrantModels =
        {
            "s_m_m_migrant_01",
            "s_f_y_migrant_01"
        };

        public override bool OnBeforeCalloutDisplayed()
        {
            // Returning false before any setup means no blip, audio or distance check is
            // registered when the callout is disabled or loses its roll.
            if (!PluginConfig.IllegalImmigrantsInTruckEnabled)
                return false;

            if (!PluginConfig.RollChance(PluginConfig.IllegalImmigrantsInTruckChance))
                return false;

            Vector3 playerPos =
                Game.LocalPlayer.Character.Position;

            // Reset to the zero sentinel that is tested after the loop, so failing every attempt
            // can be detected.
            spawnPoint = Vector3.Zero;
            spawnHeading = 0f;

            // Up to 20 tries: pick an anchor, snap a nearby point to the street, and keep it only
            // if it is non-zero and at least 180 units from the player. For example, a snapped
            // point 150 units away is skipped; if all 20 fail, the offer is withdrawn.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                Vector3 baseSpot =
                    truckSpots[rng.Next(truckSpots.Length)];

                Vector3 roadPos =
                    World.GetNextPositionOnStreet(
                        baseSpot.Around(20f)
                    );

                if (roadPos == Vector3.Zero)
                    continue;

                if (roadPos.DistanceTo(playerPos) < 180f)
                    continue;

                spawnPoint = roadPos;
                // Next(0, 360) gives a whole degree from 0 to 359, so the heading is random rather
                // than aligned with the street.
                spawnHeading = rng.Next(0, 360);
                break;
            }

            if (spawnPoint == Vector3.Zero)
                return false;

            // The pending-offer area blip has a 55-unit radius and is centred on the same point
            // the truck will use.
            ShowCalloutAreaBlipBeforeAccepting(
                spawnPoint,
                55f
            );

            AddMinimumDistanceCheck(
                25f,
                spawnPoint
            );

            CalloutMessage =
                "Illegal Immigrants in Truck";

            CalloutPosition = spawnPoint;

            Functions.PlayScannerAudioUsingPosition(
                "CITIZENS_REPORT CRIME_SUSPICIOUSVEHICLE IN_OR_ON_POSITION",
                spawnPoint
            );

            // Hands the final display decision to the base callout.
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Game.DisplayNotification(
                "~b~Dispatch:~s~ Suspicious truck reported. Investigate."
            );

            string truckModel =
                truckModels[rng.Next(truckModels.Length)];

            suspectTruck =
                new Vehicle(
                    truckModel,
                    spawnPoint,
                    spawnHeading
                );

            // Persistent so the game keeps the vehicle until End dismisses it.
            suspectTruck.IsPersistent = true;
            suspectTruck.CanBeDamaged = true;
            suspectTruck.IsDeformationEnabled = true;
            suspectTruck.IsEngineOn = true;

            // Three digits from 100 to 998 followed by two random capital letters, for example 482
            // and then K and Q give "482KQ".
            suspectTruck.LicensePlate =
                $"{rng.Next(100, 999)}" +
                $"{(char)('A' + rng.Next(26))}" +
                $"{(char)('A' + rng.Next(26))}";

            truckBlip = suspectTruck.AttachBlip();
            truckBlip.Color = System.Drawing.Color.Yellow;
            truckBlip.Name = "Suspicious Truck";
            // The yellow route stays on until the player first comes within 35 units, or until End
            // deletes the blip.
            truckBlip.EnableRoute(
                System.Drawing.Color.Yellow
            );

            // Occupants are warped into the vehicle, so it must already exist here.
            SpawnOccupants();

            // Must be set before the fiber starts, or MainLogic's loop condition would fail on its
            // first check and it would return at once.
            calloutRunning = true;

            GameFiber.StartNew(MainLogic);

            return base.OnCalloutAccepted();
        }

        private void SpawnOccupants()
        {
            driver =
                new Ped(
                    "s_m_m_migrant_01",
                    spawnPoint,
                    spawnHeading
                );

            driver.IsPersistent = true;
            driver.MakePersistent();
            driver.BlockPermanentEvents = true;
            // Seat -1 is the driver's seat; passengers use seat indices starting at 0.
            driver.WarpIntoVehicle(
                suspectTruck,
                -1
            );

            // Next(2, 6) yields 2 to 5 passengers.
            int extraCount = rng.Next(2, 6);

            immigrants =
                new Ped[extraCount];

            for (int i = 0; i < extraCount; i++)
            {
                string model =
                    immigrantModels[
                        rng.Next(
                            immigrantModels.Length
                        )
                    ];

                Ped immigrant =
                    new Ped(
                        model,
                        spawnPoint,
                        spawnHeading
                    );

                immigrant.IsPersistent = true;
                immigrant.MakePersistent();
                immigrant.BlockPermanentEvents = true;

                // If a warp throws, the exception is swallowed and that ped stays where it was
                // created, but it is still stored, so the flee and dismissal steps include it.
                try
                {
                    immigrant.WarpIntoVehicle(
                        suspectTruck,
                        i
                    );
                }
                catch
                {
                }

                immigrants[i] = immigrant;
            }

            suspectTruck.IsEngineOn = true;
        }

        private void MainLogic()
        {
            while (calloutRunning)
            {
                // Yields once per pass so the loop runs one check cycle per frame; every exit
                // below goes through End.
                GameFiber.Yield();

                if (PluginConfig.EnableDebugEndKey)
                {
                    if (
                        Game.IsKeyDownRightNow(
                            PluginConfig.DebugEndKey
                        )
                        ||
                        (
                            PluginConfig.EnableControllerBindings &&
                            Game.IsControlPressed(
                                0,
                                PluginConfig.DebugEndController
                            )
                        )
                    )
                    {
                        Game.DisplayNotification(
                            "~y~Callout ended manually."
                        );

                        End();
                        return;
                    }
                }

                // Null, existence and death are tested in that order so each test only runs on a
                // reference that passed the previous one.
                if (
                    suspectTruck == null ||
                    driver == null
                )
                {
                    End();
                    return;
                }

                if (
                    !suspectTruck.Exists() ||
                    !driver.Exists()
                )
                {
                    End();
                    return;
                }

                if (
                    suspectTruck.IsDead ||
                    driver.IsDead
                )
                {
                    End();
                    return;
                }

                // Recomputed each frame and compared against 35 units for arrival and 12 units for
                // the search.
                float distance =
                    Game.LocalPlayer.Character
                        .DistanceTo(
                            suspectTruck
                        );

                // Fires on the first frame within 35 units, for example at 34 units: the route is
                // cleared and the notice and help are shown once.
                if (!playerArrived && distance < 35f)
                {
                    playerArrived = true;

                    if (
                        truckBlip != null &&
                        truckBlip.Exists()
                    )
                        truckBlip.DisableRoute();

                    Game.DisplayNotification(
                        "~y~Suspicious truck located."
                    );

                    Game.DisplayHelp(
                        "~y~ " +
                        PluginConfig.SearchKey.ToString()
                        + " / " +
                        PluginConfig.SearchController.ToString()
                        + " ~s~ Stop and investigate truck"
                    );
                }

                // The keyboard test reads the held state, but searchedTruck is latched first, so
                // holding the key starts only one search. SearchTruckInteraction runs on this
                // fiber, so its 3.5-second wait pauses this loop.
                if (
                    playerArrived &&
                    !searchedTruck &&
                    distance < 12f &&
                    (
                        Game.IsKeyDownRightNow(
                            PluginConfig.SearchKey
                        )
                        ||
                        NativeFunction.Natives.IS_CONTROL_JUST_PRESSED<bool>(
                            0,
                            (int)PluginConfig.SearchController
                        )
                    )
                )
                {
                    searchedTruck = true;
                    SearchTruckInteraction();
                }

                // Only relevant after a flee: once the pursuit is no longer running, the callout
                // ends.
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

                // After arrival and until the search, within the 12 units where the key works,
                // this prompt is shown again on every frame while the stopped truck stays still.
                if (
                    playerArrived &&
                    !searchedTruck &&
                    distance < 12f &&
                    truckStopped &&
                    suspectTruck.Speed < 0.5f
                )
                {
                    Game.DisplayHelp(
                        "~y~ " +
                        PluginConfig.SearchKey.ToString()
                        + " / " +
                        PluginConfig.SearchController.ToString()
                        + " ~s~ Speak to driver"
                    );
                }

                // Latches when the seated driver's truck drops below 1 unit of speed, and later
                // movement does not clear it. In the shown code it is read only by the prompt
                // above, which adds its own stricter speed check.
                if (
                    !truckStopped &&
                    (driver.IsInVehicle(suspectTruck, false)) &&
                    suspectTruck.Speed < 1.0f
                )
                {
                    truckStopped = true;
                }
            }
        }

        /// <summary>
        /// Runs on MainLogic's fiber, showing the officer's line and then rolling cooperation
        /// against flight.
        /// </summary>
        private void SearchTruckInteraction()
        {
            Game.DisplaySubtitle(
                "~b~Officer:~s~ Step out and let me check the truck.",
                4000
            );

            GameFiber.Wait(3500);
            // If the callout ended during the wait, nothing further is tasked.
            if (!calloutRunning) return;

            int comply =
                rng.Next(0, 100);

            // The roll is 0 to 99, so values below 65 give 65 cooperating outcomes out of 100, and
            // the other 35 flee.
            if (comply < 65)
            {
                Game.DisplayNotification(
                    "~g~Driver cooperates."
                );

                // Runs on its own fiber, so SearchTruckInteraction returns at once and MainLogic
                // keeps checking while the occupants exit.
                GameFiber.StartNew(() =>
                {
                    GameFiber.Wait(1500);
                    if (!calloutRunning) return;

                    if (driver == null ||
                        !driver.Exists() ||
                        suspectTruck == null ||
                        !suspectTruck.Exists())
                    {
                        End();
                        return;
                    }

                    try
                    {
                        if (driver.IsInVehicle(suspectTruck, false))
                            driver.Tasks.LeaveVehicle(
    LeaveVehicleFlags.None
);
                    }
                    catch (Exception ex)
                    {
                        Game.LogTrivial(
                            "IllegalImmigrants: LeaveVehicle failed: " + ex.Message
                        );
                    }

                    // Gives the driver's exit a 1.2-second head start before passengers are
                    // tasked.
                    GameFiber.Wait(1200);

                    if (immigrants != null)
                    {
                        foreach (Ped p in immigrants)
                        {
                            if (p == null || !p.Exists() || p.IsDead)
                                continue;

                            try
                            {
                                if (p.IsInVehicle(suspectTruck, false))
                                    p.Tasks.LeaveVehicle(
    LeaveVehicleFlags.None
);

                                // Flee is issued even to passengers that were never seated, so
                                // every living passenger runs from the player.
                                p.Tasks.Flee(
    Game.LocalPlayer.Character,
    80f,
    -1
);
                            }
                            catch (Exception ex)
                            {
                                Game.LogTrivial(
                                    "IllegalImmigrants: immigrant flee failed: " + ex.Message
                                );
                            }
                        }
                    }

                    GameFiber.Wait(1500);
                    // End is reached on this path whether or not any ped actually left the truck
                    // or fled, so the cooperate branch always closes the callout about four
                    // seconds after it begins, unless it was ended meanwhile.
                    if (calloutRunning) End();
                });
            }
            else
            {
                Game.DisplayNotification(
                    "~r~Driver flees!"
                );

                // Registers the driver in a pursuit before the cruise task, so MainLogic's pursuit
                // check starts covering the chase.
                StartPursuit();

                if (driver != null && driver.Exists())
                {
                    driver.Tasks.CruiseWithVehicle(65f);
                }
            }
        }

        private void StartPursuit()
        {
            // Guards against creating a second pursuit and against a driver that is missing.
            if (
                pursuitStarted ||
                driver == null ||
                !driver.Exists()
            )
                return;

            pursuit =
                Functions.CreatePursuit();

            Functions.AddPedToPursuit(
                pursuit,
                driver
            );

            Functions.SetPursuitIsActiveForPlayer(
                pursuit,
                true
            );

            // Set only after the pursuit is created and activated, so MainLogic never checks an
            // unassigned handle.
            pursuitStarted = true;

            Game.DisplayNotification(
                "~r~Pursuit initiated."
            );
        }

        public override void End()
        {
            // Cleared first so any fiber that finishes a wait after this point returns without
            // acting.
            calloutRunning = false;

            base.End();

            // An empty help string removes any search or speak prompt still on screen.
            Game.DisplayHelp("");

            if (
                truckBlip != null &&
                truckBlip.Exists()
            )
            {
                truckBlip.DisableRoute();
                truckBlip.Delete();
            }

            // Peds and the vehicle are dismissed rather than deleted, which hands them back to the
            // game instead of removing them instantly.
            if (immigrants != null)
            {
                for (int i = 0; i < immigrants.Length; i++)
                {
                    if (
                        immigrants[i] != null &&
                        immigrants[i].Exists()
                    )
                        immigrants[i].Dismiss();
                }
            }

            if (
                driver != null &&
                driver.Exists()
            )
                driver.Dismiss();

            if (
                suspectTruck != null &&
                suspectTruck.Exists()
            )
                suspectTruck.Dismiss();

            // Force-ends a pursuit that is still running so it does not outlast the callout.
            if (
                pursuitStarted &&
                Functions.IsPursuitStillRunning(pursuit)
            )
                Functions.ForceEndPursuit(pursuit);

            Game.DisplayNotification(
                "~b~Illegal Immigrants in Truck~s~ concluded."
            );
        }
    }
}
