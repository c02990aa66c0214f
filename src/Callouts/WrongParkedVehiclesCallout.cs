/*
 * Runs a callout in which one civilian vehicle is parked at a random spot from a fixed list, and
 * the player has a flatbed tow truck take it away. OnBeforeCalloutDisplayed picks the spot.
 * OnCalloutAccepted spawns the car and starts a fiber running MainLogic, which polls every tick
 * for the debug end key, the player's arrival and the tow request. The request starts a second
 * fiber that spawns the truck and its driver near the car, attaches the car and ends the callout.
 * Both fibers share the instance fields, and End clears calloutRunning so the polling loop exits.
 */
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;
using System;
using System.Drawing;
using System.Threading;

namespace WestCoastCallouts.Callouts
{
    [CalloutInfo("Wrong Parked Vehicles", CalloutProbability.Medium)]
    public class WrongParkedVehiclesCallout : Callout
    {
        /// <summary>
        /// Route blip created on accept. It is deleted on arrival, so End deletes it only if it
        /// still exists.
        /// </summary>
        private Blip sceneBlip;
        private Vector3 scenePosition;
        /// <summary>
        /// One generator picks the spot, the model and the heading jitter.
        /// </summary>
        private readonly Random rng = new Random();

        /// <summary>
        /// Each entry is a world position and the heading in degrees that the parked car will face.
        /// </summary>
        private readonly ParkingSpot[] parkingLocations = new[]
        {
            new ParkingSpot(new Vector3(-1810.36f, 176.31f, 74.32f), 346.19f),
            new ParkingSpot(new Vector3(-1140.30f, 297.15f, 66.48f), 14.60f),
            new ParkingSpot(new Vector3(-833.96f, -224.47f, 36.80f), 189.64f),
            new ParkingSpot(new Vector3(-815.95f, -238.77f, 36.81f), 209.64f),
            new ParkingSpot(new Vector3(76.36f, -1441.13f, 28.92f), 229.36f),
            new ParkingSpot(new Vector3(115.86f, -1617.96f, 28.81f), 113.38f),
            new ParkingSpot(new Vector3(37.40f, -1727.99f, 28.91f), 189.28f),
            new ParkingSpot(new Vector3(-145.50f, -1989.07f, 22.42f), 175.75f),
            new ParkingSpot(new Vector3(-248.00f, -2067.08f, 27.23f), 122.30f),
            new ParkingSpot(new Vector3(-255.13f, -2160.70f, 9.55f), 91.90f),
            new ParkingSpot(new Vector3(358.43f, -2177.19f, 13.24f), 211.28f),
            new ParkingSpot(new Vector3(946.83f, -1998.68f, 29.62f), 310.78f),
            new ParkingSpot(new Vector3(1109.60f, -1874.60f, 36.77f), 209.33f),
            new ParkingSpot(new Vector3(1360.00f, -1835.94f, 56.43f), 239.17f),
            new ParkingSpot(new Vector3(1357.13f, -1581.09f, 52.73f), 343.66f),
            new ParkingSpot(new Vector3(1340.93f, -1537.89f, 52.46f), 103.46f),
            new ParkingSpot(new Vector3(302.91f, -2506.12f, 5.69f), 119.58f),
            new ParkingSpot(new Vector3(170.00f, -2451.83f, 5.73f), 198.70f),
            new ParkingSpot(new Vector3(80.75f, -2531.63f, 5.76f), 343.40f),
            new ParkingSpot(new Vector3(522.89f, -2541.76f, 5.79f), 236.00f),
            new ParkingSpot(new Vector3(644.78f, -2678.33f, 5.85f), 232.69f),
            new ParkingSpot(new Vector3(764.95f, -2493.17f, 19.65f), 268.92f),
            new ParkingSpot(new Vector3(-189.74f, -2482.23f, 51.95f), 55.41f),
        };

        private readonly string[] vehicleModels = new[]
        {
            "ASEA", "BLISTA", "ASTEROPE", "FUGITIVE", "PRAIRIE",
            "BUFFALO", "RUMPO", "BISON", "PONY", "SURFER", "MULE", "BURRITO"
        };

        /// <summary>
        /// Both arrays hold one element. The spot is set before display and the vehicle on accept.
        /// TowTruckSequence reads index 0, and End walks every entry.
        /// </summary>
        private ParkingSpot[] sceneSpots;
        private Vehicle[] sceneVehicles;
        private Vehicle towTruck;
        private Ped towDriver;

        /// <summary>
        /// These flags are shared between fibers. playerArrived makes the arrival step run once,
        /// and sceneResolved stops a held key from starting a second tow fiber.
        /// </summary>
        private bool calloutRunning = false;
        private bool playerArrived = false;
        private bool sceneResolved = false;

        public override bool OnBeforeCalloutDisplayed()
        {
            // Returning false keeps the callout from being offered, and no spot is chosen in that
            // case.
            if (!PluginConfig.WrongParkedVehiclesEnabled) return false;
            if (!PluginConfig.RollChance(PluginConfig.WrongParkedVehiclesChance)) return false;

            ParkingSpot selected = parkingLocations[rng.Next(parkingLocations.Length)];
            scenePosition = selected.Position;
            sceneSpots = new[] { selected };

            // The callout is not offered while the player is within 25 units of the scene.
            ShowCalloutAreaBlipBeforeAccepting(scenePosition, 30f);
            AddMinimumDistanceCheck(25f, scenePosition);
            CalloutMessage = "Wrong Parked Vehicles";
            CalloutPosition = scenePosition;
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            sceneBlip = new Blip(scenePosition)
            {
                Color = Color.Yellow,
                Name = "Parking Issue"
            };
            sceneBlip.EnableRoute(Color.Yellow);

            sceneVehicles = new Vehicle[1];

            ParkingSpot spot = sceneSpots[0];
            string model = vehicleModels[rng.Next(vehicleModels.Length)];
            // Next(-8, 9) yields -8 to 8 inclusive, so a spot heading of 346.19 gives 338.19 to
            // 354.19.
            float heading = spot.Heading + rng.Next(-8, 9);

            // Persistence keeps the car from being cleaned up by the game until End dismisses it.
            Vehicle parkedCar = new Vehicle(model, spot.Position, heading)
            {
                IsPersistent = true,
                CanBeDamaged = true,
                IsDeformationEnabled = true
            };
            sceneVehicles[0] = parkedCar;

            Game.DisplayNotification("~b~Dispatch:~s~ Vehicle reported wrong parked.");
            calloutRunning = true;
            // MainLogic runs on its own fiber, so accepting returns at once.
            GameFiber.StartNew(new ThreadStart(MainLogic));
            return base.OnCalloutAccepted();
        }

        private void MainLogic()
        {
            while (calloutRunning)
            {
                // Yielding each iteration lets the loop poll once per tick without blocking the
                // game.
                GameFiber.Yield();

                // && binds tighter than ||, so the controller button only counts when controller
                // bindings are enabled, and nothing counts unless the debug key is enabled.
                if (PluginConfig.EnableDebugEndKey && (Game.IsKeyDownRightNow(PluginConfig.DebugEndKey) ||
                    PluginConfig.EnableControllerBindings && Game.IsControlPressed(0, PluginConfig.DebugEndController)))
                {
                    Game.DisplayNotification("~y~Callout ended manually.");
                    End();
                    return;
                }

                // Arrival is within 22 units. The blip is removed here, so the route ends with it.
                if (!playerArrived && Game.LocalPlayer.Character.DistanceTo(scenePosition) < 22f)
                {
                    playerArrived = true;
                    sceneBlip?.DisableRoute();
                    sceneBlip?.Delete();
                    Game.DisplayNotification("~y~Vehicle blocking traffic.");
                    Game.DisplayHelp($"Press {PluginConfig.SearchKey} / {PluginConfig.SearchController} key to request tow");
                }

                // The tow can only be requested within 15 units and after arrival. The loop keeps
                // running after the request until End clears calloutRunning.
                if (playerArrived && !sceneResolved && Game.LocalPlayer.Character.DistanceTo(scenePosition) < 15f)
                {
                    if (Game.IsKeyDownRightNow(PluginConfig.SearchKey) ||
                        Game.IsControlPressed(0, PluginConfig.SearchController))
                    {
                        sceneResolved = true;
                        Game.DisplayNotification("~b~Tow truck requested.");
                        GameFiber.StartNew(new ThreadStart(TowTruckSequence));
                    }
                }
            }
        }

        private void TowTruckSequence()
        {
            try
            {
                // If the parked car is already gone, the callout ends without spawning a truck.
                if (sceneVehicles == null || sceneVehicles[0] == null || !sceneVehicles[0].Exists())
                {
                    End();
                    return;
                }

                SpawnTowTruck(sceneVehicles[0]);
                // These waits run on the tow fiber and delay only this sequence, giving the truck
                // time to appear before the attach and time to be seen before End dismisses
                // everything.
                GameFiber.Wait(1200);
                AttachVehicleToTowTruck(sceneVehicles[0], towTruck);
                GameFiber.Wait(3500);
                End();
            }
            catch (Exception ex)
            {
                // Any exception still ends the callout, so the spawned entities are dismissed.
                Game.LogTrivial("[Tow] Fatal: " + ex.Message);
                End();
            }
        }

        private bool IsSpawnClear(Vector3 pos, float radius)
        {
            // Any entity counts, including the player and the parked car. It returns false at the
            // first vehicle or ped closer than the radius.
            foreach (var veh in World.GetAllVehicles())
                if (veh != null && veh.Exists() && veh.DistanceTo(pos) < radius) return false;

            foreach (var ped in World.GetAllPeds())
                if (ped != null && ped.Exists() && ped.DistanceTo(pos) < radius) return false;

            return true;
        }

        private Vector3 GetSafeSpawnPosition(Vector3 basePos, Vector3 forward, Vector3 right)
        {
            // Candidates are tried in order: 10 units behind, 6 to the right, 6 to the left, then
            // 6 ahead. Each must have nothing within 4 units.
            Vector3[] offsets =
            {
                basePos - forward * 10f,
                basePos + right * 6f,
                basePos - right * 6f,
                basePos + forward * 6f
            };

            foreach (var p in offsets)
                if (IsSpawnClear(p, 4.0f)) return p;

            // When every candidate is blocked, this point 5 units behind is used without any
            // check.
            return basePos - forward * 5f;
        }

        private void SpawnTowTruck(Vehicle target)
        {
            Vector3 pos = target.Position;
            float heading = target.Heading;

            // For heading 0, forward is (0, 1, 0) and right is (1, 0, 0). For heading 90, forward
            // is (-1, 0, 0) and right is (0, 1, 0).
            float rad = heading * (float)(Math.PI / 180.0);
            Vector3 forward = new Vector3(
                (float)-Math.Sin(rad),
                (float)Math.Cos(rad),
                0f
            );
            Vector3 right = new Vector3(
                (float)Math.Cos(rad),
                (float)Math.Sin(rad),
                0f
            );

            Vector3 spawn = GetSafeSpawnPosition(pos, forward, right);
            // When no ground height is found, the original Z is kept.
            spawn.Z = World.GetGroundZ(spawn, false, false) ?? spawn.Z;

            // The truck takes the parked car's heading, so it lines up with the car.
            towTruck = new Vehicle("FLATBED", spawn, heading)
            {
                IsPersistent = true,
                Velocity = Vector3.Zero
            };

            GameFiber.Wait(200);

            // The driver is created at the truck's spot and then warped into seat -1, the driver
            // seat.
            towDriver = new Ped("s_m_m_trucker_01", spawn, 0f);
            GameFiber.Wait(100);
            towDriver.WarpIntoVehicle(towTruck, -1);

            Game.LogTrivial("[Tow] Spawned flatbed behind vehicle");
        }

        private void AttachVehicleToTowTruck(Vehicle target, Vehicle truck)
        {
            try
            {
                // The car's velocity is zeroed before it is attached.
                target.Velocity = Vector3.Zero;

                dynamic nf = Rage.Native.NativeFunction.Natives;
                // The car is placed 1.8 units behind and 1.1 units above the truck's origin, with
                // no rotation.
                nf.ATTACH_ENTITY_TO_ENTITY(
                    target,
                    truck,
                    0,
                    0.0f, -1.8f, 1.1f,     // X, Y, Z offset
                    0.0f, 0.0f, 0.0f,
                    false,
                    false,
                    true,
                    false,
                    2,
                    true
                );
            }
            catch (Exception ex)
            {
                // A failed attach is only logged. TowTruckSequence still waits and ends the
                // callout.
                Game.LogTrivial("[Tow] Attach error: " + ex.Message);
            }
        }

        public override void End()
        {
            // End can be reached from the debug key, the tow sequence or its error handler.
            // Clearing this flag stops the main loop. The scene blip and its route go if the
            // player never arrived, and entities are dismissed instead of deleted, so the game
            // cleans them up later.
            calloutRunning = false;

            if (sceneBlip != null && sceneBlip.Exists())
            {
                sceneBlip.DisableRoute();
                sceneBlip.Delete();
            }

            if (sceneVehicles != null)
                foreach (var v in sceneVehicles)
                    if (v != null && v.Exists()) v.Dismiss();

            towDriver?.Dismiss();
            towTruck?.Dismiss();

            Game.DisplayNotification("~b~Wrong Parked Vehicles~s~ concluded.");
            base.End();
        }

        /// <summary>
        /// Value type pairing a position with a heading in degrees.
        /// </summary>
        private struct ParkingSpot
        {
            public Vector3 Position;
            public float Heading;

            public ParkingSpot(Vector3 pos, float heading)
            {
                Position = pos;
                Heading = heading;
            }
        }
    }
}
