/*
 * Runs a VIP escort mission. A scripted car with a driver is spawned, static support units are
 * parked along the route, and the player must stay near the car while it drives a fixed waypoint
 * list to a destination. OnCalloutAccepted spawns everything and starts two game fibers:
 * PreStartLogic waits for the player to come near and press the start input, and MainLogic ticks
 * every 250 ms to advance waypoints, reissue driving orders, trigger any randomly chosen ambush,
 * and check for success or failure. The fibers share state through fields such as calloutRunning,
 * escortStarted and currentWaypoint, and both stop once calloutRunning goes false. All exit paths
 * shown go through End, which either cleans up at once or schedules a delayed Cleanup that deletes
 * every spawned entity and blip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using Rage;
using Rage.Native;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;

namespace WestCoastCallouts.Callouts
{
    /// <summary>
    /// Registered with medium probability, but OnBeforeCalloutDisplayed can still reject the
    /// callout through the plugin's own enable flag and chance roll.
    /// </summary>
    [CalloutInfo("VIP Convoy Escort", CalloutProbability.Medium)]
    public class VIPConvoyEscort : Callout
    {
        /// <summary>
        /// The escorted car. MainLogic checks on every tick that both it and luxDriver still exist,
        /// and ends the callout if either is gone.
        /// </summary>
        private Vehicle luxCar;
        private Ped luxDriver;
        /// <summary>
        /// Before the escort starts, this blip carries the GPS route so the player can find the
        /// car. StartEscort then moves the route to destinationBlip.
        /// </summary>
        private Blip luxBlip;
        private Blip destinationBlip;

        /// <summary>
        /// Loop condition for both PreStartLogic and MainLogic. End and ScheduleCleanupAndShutdown
        /// clear it, so both fibers stop at their next check.
        /// </summary>
        private bool calloutRunning;
        /// <summary>
        /// Set only by StartEscort. It ends the PreStartLogic loop and lets MainLogic go past its
        /// early continue into the driving and ambush steps.
        /// </summary>
        private bool escortStarted;
        /// <summary>
        /// Guards Cleanup itself. Cleanup can be reached both from the delayed fiber and from a
        /// manual End, and this flag makes a second call do nothing.
        /// </summary>
        private bool cleanupStarted;
        /// <summary>
        /// Guards ScheduleCleanupAndShutdown. Only the first caller's message is shown and only one
        /// delayed cleanup fiber is started.
        /// </summary>
        private bool cleanupScheduled;
        /// <summary>
        /// Set only by the debug end key. It makes End clean up immediately instead of after the 2
        /// second delay.
        /// </summary>
        private bool manualEndRequested;
        /// <summary>
        /// EnforceLuxSpeedLimit clamps the car to this speed on every tick. The car therefore never
        /// stays above 16 for long, even though normal driving orders ask for LuxCruiseSpeed.
        /// </summary>
        private const float LuxTopSpeed = 16f;
        private const float LuxCruiseSpeed = 19f;
        private const float LuxFinalApproachSpeed = 8f;
        /// <summary>
        /// The player losing this much distance to the VIP car after the escort starts fails the
        /// callout (see PlayerTooFar).
        /// </summary>
        private const float FailDistance = 150f;
        /// <summary>
        /// Minimum gap between driving orders. Reissuing a task every 250 ms tick would keep
        /// restarting the driver's route.
        /// </summary>
        private const int OrderRefreshMs = 1250;
        /// <summary>
        /// The car must stand still this long, 150 seconds, before MonitorLuxStuck steps the route
        /// back one waypoint.
        /// </summary>
        private const int LuxStuckRecoverySeconds = 150;

        /// <summary>
        /// Serves as the callout position, the pre-accept area blip centre, the minimum distance
        /// check point and the spawn point of the VIP car.
        /// </summary>
        private Vector3 startPosition = new Vector3(-1007.63f, -2484.29f, 13.42f);

        private Vector3 destinationPosition = new Vector3(208.95f, -946.04f, 23.75f);

        /// <summary>
        /// Visited in order by index currentWaypoint. When the index passes the last entry, the
        /// driver switches to final approach toward destinationPosition.
        /// </summary>
        private readonly List<Vector3> waypoints = new List<Vector3>
        {
            new Vector3(-1033.58f, -2540.45f, 13.42f),  // WP1
            new Vector3(-1001.25f, -2725.83f, 13.42f),  // WP2
            new Vector3(-829.55f, -2566.43f, 13.42f),   // WP3
            new Vector3(-801.5f, -2514.14f, 13.36f),    // WP4
            new Vector3(-849.42f, -2347.67f, 17.35f),   // WP5
            new Vector3(-693.71f, -2119.62f, 13.07f),   // WP6
            new Vector3(-408.69f, -1851.45f, 20.13f),   // WP7
            new Vector3(-150.27f, -1756.08f, 29.69f),   // WP8
            new Vector3(-42.99f, -1628.96f, 28.95f),    // WP9
            new Vector3(62.39f, -1520.06f, 28.87f),     // WP10
            new Vector3(177.68f, -1375.62f, 28.95f),    // WP11
            new Vector3(245.78f, -899.27f, 28.75f),     // WP12
            new Vector3(226.77f, -922.99f, 24.21f)      // Final
        };

        /// <summary>
        /// Index into waypoints. It rises in AdvanceWaypointIfNeeded and can drop by one in
        /// MonitorLuxStuck. Any value at or past Count means final approach.
        /// </summary>
        private int currentWaypoint = 0;
        /// <summary>
        /// DateTime.MinValue makes ShouldRefreshOrders true on its first call, because the elapsed
        /// time is enormous.
        /// </summary>
        private DateTime lastOrderTime = DateTime.MinValue;
        /// <summary>
        /// DateTime.MinValue means "not currently stopped". Any other value is the moment the car
        /// was first seen stationary.
        /// </summary>
        private DateTime luxStuckSince = DateTime.MinValue;
        /// <summary>
        /// Vector3.Zero acts as an unset marker. MonitorLuxStuck fills it on first use instead of
        /// measuring movement from the world origin.
        /// </summary>
        private Vector3 lastLuxPosition = Vector3.Zero;
        /// <summary>
        /// Latched true once the waypoint index runs past the list. Nothing clears it, so the
        /// driver stays in final approach for the rest of the callout.
        /// </summary>
        private bool finalApproachMode = false;

        private readonly Random random = new Random();

        private enum HostileScenario
        {
            None,
            Sus,
            Terrorist
        }

        /// <summary>
        /// Chosen once in SpawnHostiles. HandleSusUnits and HandleTerroristUnits each act only when
        /// it matches their scenario.
        /// </summary>
        private HostileScenario selectedScenario = HostileScenario.None;

        /// <summary>
        /// One ambush group: a parked car with two armed peds beside it. The default TriggerRadius
        /// of 60 is overridden to 170 by SpawnSusUnits.
        /// </summary>
        private class SusUnit
        {
            public Vehicle Vehicle;
            public Ped Shooter1;
            public Ped Shooter2;
            public SpawnPoint Spawn;
            /// <summary>
            /// Set once when the VIP car first comes within range, so the attack orders are issued
            /// a single time per unit.
            /// </summary>
            public bool Activated;
            public DateTime LastOrderTime = DateTime.MinValue;
            public float TriggerRadius = 60f;
        }

        /// <summary>
        /// Same shape as SusUnit, but activation uses a fixed 220 unit range instead of a per-unit
        /// radius.
        /// </summary>
        private class TerroristUnit
        {
            public Vehicle Vehicle;
            public Ped Shooter1;
            public Ped Shooter2;
            public SpawnPoint Spawn;
            public bool Activated;
            public DateTime LastOrderTime = DateTime.MinValue;
        }

        private readonly List<SusUnit> susUnits = new List<SusUnit>();
        private readonly List<TerroristUnit> terroristUnits = new List<TerroristUnit>();

        /// <summary>
        /// Each entry gets an invincible support vehicle with a driver and one passenger, placed at
        /// accept time whatever scenario is rolled later.
        /// </summary>
        private readonly List<SpawnPoint> swatSpawnPoints = new List<SpawnPoint>
        {
            new SpawnPoint(new Vector3(223.79f, -921f, 24.2f), 325.51f),
            new SpawnPoint(new Vector3(219.63f, -1002.7f, 28.73f), 347.91f),
            new SpawnPoint(new Vector3(240.29f, -1164.49f, 28.79f), 90.68f),
            new SpawnPoint(new Vector3(-987.12f, -2447.77f, 13.42f), 182.31f),
            new SpawnPoint(new Vector3(-999.33f, -2457.76f, 13.35f), 149.16f),
            new SpawnPoint(new Vector3(-1013.78f, -2486.35f, 13.39f), 148.96f)
        };

        private readonly List<SpawnPoint> policeSpawnPoints = new List<SpawnPoint>
        {
            new SpawnPoint(new Vector3(208.02f, -962.41f, 24.45f), 202.72f),
            new SpawnPoint(new Vector3(204.6f, -985.43f, 28.75f), 187.96f),
            new SpawnPoint(new Vector3(254.3f, -909.86f, 28.48f), 195.33f),
            new SpawnPoint(new Vector3(210.95f, -1102.57f, 29.1f), 184.16f),
            new SpawnPoint(new Vector3(-139.96f, -1752.36f, 30.01f), 155.82f)
        };

        /// <summary>
        /// SpawnSusUnits uses a random subset of one to all of these points.
        /// </summary>
        private readonly List<SpawnPoint> susSpawnPoints = new List<SpawnPoint>
        {
            new SpawnPoint(new Vector3(-862.46f, -2642.36f, 17.93f), 330.85f),
            new SpawnPoint(new Vector3(-539.96f, -1977.02f, 16.85f), 327.23f),
            new SpawnPoint(new Vector3(-450.95f, -1902.37f, 19.74f), 321.46f)
        };

        /// <summary>
        /// SpawnTerroristUnits uses every one of these points, so the terrorist scenario always
        /// places one unit per entry.
        /// </summary>
        private readonly List<SpawnPoint> terroristSpawnPoints = new List<SpawnPoint>
        {
            new SpawnPoint(new Vector3(193.89f, -1343.49f, 28.94f), 236.75f),
            new SpawnPoint(new Vector3(177.37f, -1333.99f, 28.93f), 274.16f),
            new SpawnPoint(new Vector3(204.12f, -1355.69f, 28.82f), 31.47f)
        };

        private struct SpawnPoint
        {
            public Vector3 Position;
            public float Heading;

            public SpawnPoint(Vector3 position, float heading)
            {
                Position = position;
                Heading = heading;
            }
        }

        /// <summary>
        /// Makes SpawnHostiles run once, even if StartEscort were reached again.
        /// </summary>
        private bool hostilesSpawned;

        private Vehicle swatCar;
        private Vehicle policeCar;

        private Ped swatDriver;
        private Ped swatPassenger;
        private Ped policeDriver;
        private Ped policePassenger;

        /// <summary>
        /// Holds the support units, which are not kept in per-unit objects, so that Cleanup can
        /// delete them.
        /// </summary>
        private readonly List<Vehicle> supportVehicles = new List<Vehicle>();
        private readonly List<Ped> supportPeds = new List<Ped>();

        public override bool OnBeforeCalloutDisplayed()
        {
            // The plugin's own enable flag and chance roll can veto the callout before any blip or
            // audio is set up.
            if (!PluginConfig.VIPConvoyEscortEnabled)
                return false;

            if (!PluginConfig.RollChance(PluginConfig.VIPConvoyEscortChance))
                return false;

            // The area blip has radius 40 around the start. The callout is not offered while the
            // player is within 30 units of that point.
            ShowCalloutAreaBlipBeforeAccepting(startPosition, 40f);
            AddMinimumDistanceCheck(30f, startPosition);
            CalloutMessage = "VIP Convoy Escort";
            CalloutPosition = startPosition;

            Functions.PlayScannerAudioUsingPosition(
                "WE_HAVE ROADBLOCK IN_OR_ON_POSITION",
                startPosition
            );

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            try
            {
                // Set before spawning and before the fibers start, so their while loops run from
                // their first pass.
                calloutRunning = true;

                SpawnEntities();

                // Spawning can leave the car or driver null if a model fails to load. The callout
                // is abandoned rather than run without them.
                if (!IsValid(luxCar) || !IsValid(luxDriver))
                {
                    End();
                    return false;
                }

                Game.DisplayNotification("~b~Dispatch:~s~ Escort the VIP to destination.");

                // PreStartLogic yields every frame to read the start key, while MainLogic polls
                // every 250 ms. The two run side by side until escortStarted is set.
                GameFiber.StartNew(PreStartLogic);
                GameFiber.StartNew(MainLogic);

                return base.OnCalloutAccepted();
            }
            catch (Exception ex)
            {
                // Any exception during setup is logged and routed through End, which schedules
                // removal of whatever was already spawned.
                Game.LogTrivial("[VIPConvoyEscort] OnCalloutAccepted failed: " + ex);
                End();
                return false;
            }
        }

        private void SpawnEntities()
        {
            // Persistent so the game does not despawn the car during the drive.
            luxCar = new Vehicle("TAILGATER", startPosition)
            {
                Heading = 148.85f,
                IsPersistent = true
            };

            // CreateDriver warps the ped into the driver seat. It returns null on a model failure,
            // which OnCalloutAccepted checks right after this method.
            luxDriver = CreateDriver("a_m_y_business_03", luxCar);

            // Support units for every entry of both lists are created here, before the player
            // arrives, and stay parked. None of them receives driving orders.
            foreach (var spawn in swatSpawnPoints)
            {
                SpawnStaticSupportUnit("FBI2", "s_m_y_swat_01", "s_m_y_swat_01", spawn);
            }

            foreach (var spawn in policeSpawnPoints)
            {
                SpawnStaticSupportUnit("POLICE", "s_m_y_cop_01", "s_m_y_cop_01", spawn);
            }

            luxBlip = luxCar.AttachBlip();
            luxBlip.Color = Color.Blue;
            luxBlip.Name = "VIP Vehicle";
            // The route points to the VIP car until StartEscort switches it to the destination
            // blip.
            luxBlip.EnableRoute(Color.Blue);

            destinationBlip = new Blip(destinationPosition)
            {
                Color = Color.Yellow,
                Name = "Destination"
            };
            destinationBlip.DisableRoute();
        }

        private void SpawnHostiles()
        {
            // Called only from StartEscort. The flag is set before any spawning, so a failure
            // partway through still blocks a second attempt.
            if (hostilesSpawned)
                return;

            hostilesSpawned = true;

            // With both lists empty no roll is made and no hostiles appear.
            if (susSpawnPoints.Count == 0 && terroristSpawnPoints.Count == 0)
            {
                selectedScenario = HostileScenario.None;
                return;
            }

            // Next(100) gives 0..99. Values 0..14 pick terrorists when terrorist points exist.
            // Otherwise values below 40 pick sus: 15..39 normally, or 0..39 if the terrorist list
            // is empty. Everything else means no ambush. For example, a roll of 10 with no
            // terrorist points falls through to the sus branch.
            int roll = random.Next(100);

            // 15% terrorist, 25% sus, 60% nothing
            if (roll < 15 && terroristSpawnPoints.Count > 0)
            {
                selectedScenario = HostileScenario.Terrorist;
                SpawnTerroristUnits();
                Game.LogTrivial("[VIPConvoyEscort] Terrorist scenario selected.");
            }
            else if (roll < 40 && susSpawnPoints.Count > 0)
            {
                selectedScenario = HostileScenario.Sus;
                SpawnSusUnits();
                Game.LogTrivial("[VIPConvoyEscort] Sus scenario selected.");
            }
            else
            {
                selectedScenario = HostileScenario.None;
                Game.LogTrivial("[VIPConvoyEscort] No hostile scenario selected.");
            }
        }

        private void SpawnSusUnits()
        {
            // The upper bound of Next is exclusive, so with three points this yields 1, 2 or 3
            // units.
            int amount = random.Next(1, susSpawnPoints.Count + 1);

            // Ordering by fresh random keys shuffles the points, so the chosen subset and its
            // order vary from run to run.
            foreach (var spawn in susSpawnPoints.OrderBy(x => random.Next()).Take(amount))
            {
                SusUnit unit = new SusUnit
                {
                    Spawn = spawn,
                    TriggerRadius = 170f
                };

                unit.Vehicle = new Vehicle(GetRandomSusVehicleModel(), spawn.Position)
                {
                    Heading = spawn.Heading,
                    IsPersistent = true,
                    IsInvincible = false
                };

                unit.Vehicle.IsSirenOn = false;
                unit.Vehicle.IsSirenSilent = true;

                // Engine off, so the parked car does not idle or drive off before the ambush
                // triggers.
                NativeFunction.Natives.SET_VEHICLE_ENGINE_ON(unit.Vehicle, false, true, false);

                // The shooters stand 2 units to the left and right of the car's centre and 1 unit
                // forward, facing the car's heading.
                Vector3 shooter1Pos = unit.Vehicle.Position - unit.Vehicle.RightVector * 2f + unit.Vehicle.ForwardVector * 1f;
                Vector3 shooter2Pos = unit.Vehicle.Position + unit.Vehicle.RightVector * 2f + unit.Vehicle.ForwardVector * 1f;

                unit.Shooter1 = CreateArmedPed("g_m_m_armlieut_01", shooter1Pos, unit.Vehicle.Heading);
                unit.Shooter2 = CreateArmedPed("g_m_m_armlieut_01", shooter2Pos, unit.Vehicle.Heading);

                // CreateArmedPed can return null on a model failure. A missing shooter makes
                // HandleSusUnits skip the whole unit later.
                if (unit.Shooter1 != null && unit.Shooter1.Exists())
                {
                    unit.Shooter1.BlockPermanentEvents = true;
                    unit.Shooter1.IsPersistent = true;
                }

                if (unit.Shooter2 != null && unit.Shooter2.Exists())
                {
                    unit.Shooter2.BlockPermanentEvents = true;
                    unit.Shooter2.IsPersistent = true;
                }

                susUnits.Add(unit);
            }
        }

        private void SpawnTerroristUnits()
        {
            // Unlike the sus branch, every terrorist spawn point is used. There is no random
            // subset.
            foreach (var spawn in terroristSpawnPoints)
            {
                TerroristUnit unit = new TerroristUnit
                {
                    Spawn = spawn
                };

                unit.Vehicle = new Vehicle(GetRandomTerroristVehicleModel(), spawn.Position)
                {
                    Heading = spawn.Heading,
                    IsPersistent = true,
                    IsInvincible = false
                };
                NativeFunction.Natives.SET_VEHICLE_ENGINE_ON(unit.Vehicle, false, true, false);
                // TopSpeed 0 keeps the terrorist vehicle in place, in addition to the engine being
                // off.
                unit.Vehicle.TopSpeed = 0f;

                // A 2.2 unit side offset instead of 2, with the same 1 unit forward offset as the
                // sus shooters.
                Vector3 shooter1Pos = unit.Vehicle.Position - unit.Vehicle.RightVector * 2.2f + unit.Vehicle.ForwardVector * 1f;
                Vector3 shooter2Pos = unit.Vehicle.Position + unit.Vehicle.RightVector * 2.2f + unit.Vehicle.ForwardVector * 1f;

                unit.Shooter1 = CreateArmedPed("g_m_m_armlieut_01", shooter1Pos, unit.Vehicle.Heading);
                unit.Shooter2 = CreateArmedPed("g_m_m_armlieut_01", shooter2Pos, unit.Vehicle.Heading);

                if (unit.Shooter1 != null && unit.Shooter1.Exists())
                {
                    unit.Shooter1.BlockPermanentEvents = true;
                    unit.Shooter1.IsPersistent = true;
                }

                if (unit.Shooter2 != null && unit.Shooter2.Exists())
                {
                    unit.Shooter2.BlockPermanentEvents = true;
                    unit.Shooter2.IsPersistent = true;
                }

                terroristUnits.Add(unit);
                Game.LogTrivial("[VIPConvoyEscort] Terrorist unit spawned at " + spawn.Position);
            }
        }

        private string GetRandomSusVehicleModel()
        {
            string[] models = { "TAILGATER", "FUGITIVE", "ASEA", "SCHAFTER2", "SULTAN" };
            // Next(Length) is exclusive of Length, so every listed model can be picked with equal
            // chance.
            return models[random.Next(models.Length)];
        }

        private string GetRandomSusDriverModel()
        {
            string[] models = { "a_m_m_business_01", "a_m_y_business_03", "a_m_m_eastsa_01" };
            return models[random.Next(models.Length)];
        }

        private string GetRandomTerroristVehicleModel()
        {
            string[] models = { "RUMPO", "KURUMA" };
            return models[random.Next(models.Length)];
        }

        private Ped CreateArmedPed(string modelName, Vector3 position, float heading)
        {
            // Returns null when the model is invalid or fails to load. Callers must null-check
            // before use.
            var model = new Model(modelName);

            if (!model.IsValid)
                return null;

            // LoadAndWait blocks the calling fiber until the model is loaded.
            model.LoadAndWait();

            if (!model.IsLoaded)
                return null;

            Ped ped = new Ped(model, position, heading);

            if (ped == null || !ped.Exists())
            {
                model.Dismiss();
                return null;
            }

            ped.IsPersistent = true;
            ped.BlockPermanentEvents = true;

            // The carbine is given with 250 rounds and equipped at once. The native call then
            // makes its ammo infinite, so a long fight never runs the shooter dry.
            ped.Inventory.GiveNewWeapon(new WeaponAsset("WEAPON_CARBINERIFLE"), 250, true);
            NativeFunction.Natives.SET_PED_INFINITE_AMMO(ped, true, "WEAPON_CARBINERIFLE");

            // The ped keeps its model after Dismiss. Dismiss only releases this script's request
            // on the model.
            model.Dismiss();
            return ped;
        }

        private void EnforceLuxSpeedLimit()
        {
            if (!IsValid(luxCar))
                return;

            // Instead of a gradual brake, the forward speed is overwritten to 16. Since MainLogic
            // calls this every 250 ms, any overshoot lasts at most one tick.
            if (luxCar.Speed > LuxTopSpeed)
            {
                NativeFunction.Natives.SET_VEHICLE_FORWARD_SPEED(luxCar, LuxTopSpeed);
            }
        }

        private void SpawnStaticSupportUnit(string vehicleModel, string driverModel, string passengerModel, SpawnPoint spawn)
        {
            // Invincible so ambush gunfire cannot destroy the parked support cars.
            Vehicle car = new Vehicle(vehicleModel, spawn.Position)
            {
                Heading = spawn.Heading,
                IsPersistent = true,
                IsInvincible = true
            };

            // Lights on with the siren muted. Every support vehicle gets this before its occupants
            // are added.
            SetSilentEmergencyLights(car);
            supportVehicles.Add(car);

            // Seat -1 is the driver seat. A failed occupant is just left out of supportPeds, and
            // the vehicle is kept regardless.
            Ped driver = CreateStaticOccupant(driverModel, car, -1);
            if (driver != null && driver.Exists()) supportPeds.Add(driver);

            Ped passenger = CreateStaticOccupant(passengerModel, car, 0);
            if (passenger != null && passenger.Exists()) supportPeds.Add(passenger);
        }

        /// <summary>
        /// A negative seatIndex places the ped in the driver seat. Any non-negative value puts the
        /// ped in the first free passenger seat the vehicle reports, not the given index. Returns
        /// null if the vehicle is missing, the model fails, or no passenger seat is free.
        /// </summary>
        private Ped CreateStaticOccupant(string modelName, Vehicle vehicle, int seatIndex)
        {
            if (vehicle == null || !vehicle.Exists())
                return null;

            Model model = new Model(modelName);
            if (!model.IsValid)
                return null;

            model.LoadAndWait();
            if (!model.IsLoaded)
                return null;

            Ped ped = new Ped(model, vehicle.Position, vehicle.Heading);

            if (ped == null || !ped.Exists())
            {
                model.Dismiss();
                return null;
            }

            ped.IsPersistent = true;
            ped.BlockPermanentEvents = true;

            if (seatIndex < 0)
            {
                ped.WarpIntoVehicle(vehicle, -1);
            }
            else
            {
                int? freeSeat = vehicle.GetFreePassengerSeatIndex();
                if (freeSeat == null)
                {
                    model.Dismiss();
                    return null;
                }

                ped.WarpIntoVehicle(vehicle, freeSeat.Value);
            }

            model.Dismiss();
            return ped;
        }

        private void SetSilentEmergencyLights(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists())
                return;

            vehicle.IsSirenOn = true;
            vehicle.IsSirenSilent = true;
        }

        private void PreStartLogic()
        {
            // Yields every frame so that a brief key press is not missed.
            while (calloutRunning && !escortStarted)
            {
                GameFiber.Yield();

                // Losing the car or the player before the escort starts ends the callout.
                if (!IsValid(luxCar) || !IsValid(Game.LocalPlayer.Character))
                {
                    End();
                    return;
                }

                float dist = Game.LocalPlayer.Character.DistanceTo(luxCar.Position);

                // The prompt shows, and the start input is read, only within 18 units of the VIP
                // car.
                if (dist <= 18f)
                {
                    Game.DisplayHelp("Press ~b~X~s~ to start escort.");

                    if (IsEscortStartPressed())
                    {
                        StartEscort();
                        return;
                    }
                }
            }
        }

        private bool IsEscortStartPressed()
        {
            // The controller binding counts only when the plugin enables controller bindings. The
            // keyboard key is always checked.
            return Game.IsKeyDownRightNow(PluginConfig.TalkKey)
                || (PluginConfig.EnableControllerBindings && Game.IsControlPressed(0, PluginConfig.TalkController));
        }

        private void StartEscort()
        {
            // The guard stops a second call from resetting progress or rolling hostiles again.
            if (escortStarted)
                return;

            escortStarted = true;
            // Starts the route from the first waypoint, even though the car spawns near the start
            // position.
            currentWaypoint = 0;

            if (IsValid(luxCar))
            {
                luxCar.TopSpeed = LuxTopSpeed;
            }

            // Backdating by one refresh interval makes ShouldRefreshOrders true on the very next
            // tick, so the driver gets its first route order without waiting 1250 ms.
            lastOrderTime = DateTime.UtcNow.AddMilliseconds(-OrderRefreshMs);
            // Seeding the last position here means MonitorLuxStuck measures movement from the
            // escort start, not from the Zero marker.
            lastLuxPosition = luxCar.Position;
            luxStuckSince = DateTime.MinValue;

            if (luxBlip != null && luxBlip.Exists()) luxBlip.DisableRoute();
            if (destinationBlip != null && destinationBlip.Exists()) destinationBlip.EnableRoute(Color.Yellow);

            // The ambush scenario is rolled only now, when the player begins the escort, not at
            // accept time.
            SpawnHostiles();
            Game.DisplayNotification("~g~Escort started.");
        }

        private void MainLogic()
        {
            while (calloutRunning)
            {
                // The 250 ms tick sets how often waypoints are checked and the speed clamp is
                // applied.
                GameFiber.Wait(250);

                // The debug end path sets manualEndRequested before End, so cleanup runs at once
                // instead of after the 2 second delay.
                if (PluginConfig.EnableDebugEndKey)
                {
                    bool debugPressed =
                        Game.IsKeyDownRightNow(PluginConfig.DebugEndKey) ||
                        (PluginConfig.EnableControllerBindings && Game.IsControlPressed(0, PluginConfig.DebugEndController));

                    if (debugPressed)
                    {
                        Game.DisplayNotification("~y~Callout ended manually.");
                        manualEndRequested = true;
                        End();
                        return;
                    }
                }

                if (!IsValid(luxCar) || !IsValid(luxDriver))
                {
                    End();
                    return;
                }

                // A dead driver fails the callout even before the escort has started.
                if (luxDriver.IsDead)
                {
                    Fail();
                    return;
                }

                // Before the start input, only the validity and death checks above run.
                if (!escortStarted)
                    continue;

                // Advancing first means that when a refresh is due, the order issued below already
                // targets the new waypoint.
                AdvanceWaypointIfNeeded();
                UpdateLuxAIIfNeeded();
                HandleSusUnits();
                HandleTerroristUnits();
                MonitorLuxStuck();
                // The clamp runs after the AI update, so a fresh driving order cannot leave the
                // car above LuxTopSpeed for a whole tick.
                EnforceLuxSpeedLimit();

                // Success is checked before distance. If the car arrives on the same tick the
                // player drifts past 150 units, the result is success.
                if (ReachedDestination())
                {
                    Success();
                    return;
                }

                if (PlayerTooFar())
                {
                    Fail();
                    return;
                }
            }
        }

        private void UpdateLuxAIIfNeeded()
        {
            if (!ShouldRefreshOrders())
                return;

            // The timestamp is stamped before the order is issued. Even when UpdateLuxAI returns
            // early, the next attempt waits a full refresh interval.
            lastOrderTime = DateTime.UtcNow;
            UpdateLuxAI();
        }

        private void UpdateLuxAI()
        {
            if (!IsValid(luxDriver) || !IsValid(luxCar))
                return;

            // In final approach the driver's tasks are cleared and a long-range drive to the
            // destination at speed 8 is reissued on every refresh.
            if (finalApproachMode)
            {
                float distFinal = luxCar.DistanceTo(destinationPosition);
                Game.LogTrivial($"[VIPConvoyEscort] FINAL APPROACH | Dist: {distFinal}");

                luxDriver.Tasks.Clear();

                NativeFunction.Natives.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE(
                    luxDriver,
                    luxCar,
                    destinationPosition.X,
                    destinationPosition.Y,
                    destinationPosition.Z,
                    LuxFinalApproachSpeed,
                    786603,
                    10.0f
                );

                return;
            }

            Vector3 drivingTarget = GetCurrentDrivingTarget();
            float speed = LuxCruiseSpeed;

            // Normal orders are issued only while the driver sits in the VIP car. If the driver is
            // out of it, this refresh does nothing.
            if (luxDriver.IsInAnyVehicle(false) && luxDriver.CurrentVehicle == luxCar)
            {
                // Targets the current waypoint at LuxCruiseSpeed and counts the waypoint reached
                // within 25 units. The waypoint itself advances on the wider 60 unit check in
                // AdvanceWaypointIfNeeded.
                luxDriver.Tasks.DriveToPosition(
                    drivingTarget,
                    speed,
                    unchecked((VehicleDrivingFlags)0x800000B7),
                    25f
                );
            }
        }

        private Vector3 GetCurrentDrivingTarget()
        {
            // Past the list, the destination becomes the target. Normally finalApproachMode is
            // already set by then and this branch is not taken.
            if (currentWaypoint >= waypoints.Count)
                return destinationPosition;

            return waypoints[currentWaypoint];
        }

        private void HandleSusUnits()
        {
            if (selectedScenario != HostileScenario.Sus)
                return;

            foreach (SusUnit unit in susUnits)
            {
                if (unit == null) continue;
                // A unit with any of its vehicle or shooters missing is skipped entirely and can
                // never activate.
                if (!IsValid(unit.Vehicle) || !IsValid(unit.Shooter1) || !IsValid(unit.Shooter2)) continue;

                if (!unit.Activated)
                {
                    // With a radius of 170, the example distance 150 activates the unit, while 200
                    // leaves it waiting for a later tick.
                    float dist = luxCar.DistanceTo(unit.Spawn.Position);

                    if (dist <= unit.TriggerRadius)
                    {
                        unit.Activated = true;
                        Game.LogTrivial("[VIPConvoyEscort] Sus ambush activated.");
                        StartSusAttack(unit);
                    }
                }

                // This death check runs once per valid unit. Fail sets calloutRunning false and
                // the method returns at once.
                if (luxDriver.IsDead)
                {
                    Game.DisplayNotification("~r~VIP driver was killed. Escort failed.");
                    Fail();
                    return;
                }
            }
        }

        private void StartSusAttack(SusUnit unit)
        {
            // Without a live target the attack is not started. The unit stays marked Activated, so
            // it is never retried.
            if (!IsValid(luxDriver))
                return;

            Ped[] shooters = new Ped[] { unit.Shooter1, unit.Shooter2 };

            foreach (Ped shooter in shooters)
            {
                if (!IsValid(shooter))
                    continue;

                // Clearing tasks and setting KeepTasks makes the aim order replace any idle
                // behaviour and stick.
                shooter.Tasks.Clear();
                shooter.BlockPermanentEvents = true;
                shooter.KeepTasks = true;

                NativeFunction.Natives.SET_PED_COMBAT_ATTRIBUTES(shooter, 46, true);
                NativeFunction.Natives.SET_PED_COMBAT_ATTRIBUTES(shooter, 5, true);
                NativeFunction.Natives.SET_PED_COMBAT_ATTRIBUTES(shooter, 0, false);
                NativeFunction.Natives.SET_PED_ACCURACY(shooter, 55);
                NativeFunction.Natives.SET_PED_COMBAT_ABILITY(shooter, 2);
                NativeFunction.Natives.SET_PED_COMBAT_MOVEMENT(shooter, 0);

                shooter.Tasks.AimWeaponAt(luxDriver, -1);

                // Each shooter gets its own short fiber, so the 1200 ms aim delay does not block
                // MainLogic. The lambda captures the loop variable shooter, which is a fresh
                // variable for each foreach pass.
                GameFiber.StartNew(() =>
                {
                    GameFiber.Wait(1200);

                    // The driver or shooter may have been deleted by cleanup during the wait, so
                    // both are checked again before firing.
                    if (!IsValid(shooter) || !IsValid(luxDriver))
                        return;

                    shooter.Tasks.FireWeaponAt(luxDriver, -1, FiringPattern.FullAuto);
                });
            }
        }

        private void HandleTerroristUnits()
        {
            if (selectedScenario != HostileScenario.Terrorist)
                return;

            foreach (TerroristUnit unit in terroristUnits)
            {
                if (unit == null) continue;
                if (!IsValid(unit.Vehicle) || !IsValid(unit.Shooter1) || !IsValid(unit.Shooter2)) continue;

                if (!unit.Activated)
                {
                    float dist = luxCar.DistanceTo(unit.Spawn.Position);

                    // A fixed 220 unit trigger range, checked against each unit's own spawn
                    // position.
                    if (dist <= 220f)
                    {
                        unit.Activated = true;
                        Game.LogTrivial("[VIPConvoyEscort] Terrorist unit activated.");
                        StartTerroristAttack(unit);
                    }
                }

                if (luxDriver.IsDead)
                {
                    Game.DisplayNotification("~r~VIP driver was killed. Escort failed.");
                    Fail();
                    return;
                }
            }
        }

        private void StartTerroristAttack(TerroristUnit unit)
        {
            // The VIP driver is the target while alive. Otherwise the shooters aim at the player
            // instead.
            Ped target = (IsValid(luxDriver) && !luxDriver.IsDead) ? luxDriver : Game.LocalPlayer.Character;

            Ped[] shooters = new Ped[] { unit.Shooter1, unit.Shooter2 };

            foreach (Ped shooter in shooters)
            {
                if (!IsValid(shooter))
                    continue;

                shooter.Tasks.Clear();
                shooter.BlockPermanentEvents = true;
                shooter.KeepTasks = true;

                NativeFunction.Natives.SET_PED_COMBAT_ATTRIBUTES(shooter, 46, true);
                NativeFunction.Natives.SET_PED_COMBAT_ATTRIBUTES(shooter, 5, true);
                NativeFunction.Natives.SET_PED_COMBAT_MOVEMENT(shooter, 0);
                NativeFunction.Natives.SET_PED_ACCURACY(shooter, 60);
                NativeFunction.Natives.SET_PED_COMBAT_ABILITY(shooter, 2);

                shooter.Tasks.AimWeaponAt(target, -1);

                GameFiber.StartNew(() =>
                {
                    // A shorter 1000 ms aim delay than the sus shooters' 1200 ms before firing
                    // starts.
                    GameFiber.Wait(1000);

                    if (!IsValid(shooter) || !IsValid(target))
                        return;

                    shooter.Tasks.FireWeaponAt(target, -1, FiringPattern.FullAuto);
                });
            }
        }

        private void MonitorLuxStuck()
        {
            if (!IsValid(luxCar))
                return;

            if (lastLuxPosition == Vector3.Zero)
            {
                lastLuxPosition = luxCar.Position;
                return;
            }

            float moved = luxCar.DistanceTo(lastLuxPosition);

            // Stationary means speed at or below 0.01 and under 0.1 units of movement since
            // lastLuxPosition. That position is only refreshed while moving, so a slow creep still
            // adds up against the spot where the car stopped.
            if (luxCar.Speed <= 0.01f && moved < 0.1f)
            {
                // The first stationary tick only starts the timer. Recovery needs 150 seconds of
                // continuous standstill.
                if (luxStuckSince == DateTime.MinValue)
                {
                    luxStuckSince = DateTime.UtcNow;
                }
                else if ((DateTime.UtcNow - luxStuckSince).TotalSeconds >= LuxStuckRecoverySeconds)
                {
                    Game.LogTrivial("[VIPConvoyEscort] Lux car stuck recovery triggered.");

                    // Stepping back one index makes the next order target the previous waypoint.
                    // For example, stuck at index 5, the car is sent back toward waypoints[4]. At
                    // index 0 the index stays put.
                    if (currentWaypoint > 0)
                        currentWaypoint--;

                    if (luxDriver != null && luxDriver.Exists())
                        luxDriver.Tasks.Clear();

                    // Backdating the order time forces a new driving order on the next tick
                    // instead of up to 1250 ms later.
                    lastOrderTime = DateTime.UtcNow.AddMilliseconds(-OrderRefreshMs);
                    luxStuckSince = DateTime.MinValue;
                    lastLuxPosition = luxCar.Position;
                }
            }
            else
            {
                // Any movement resets the timer, so only an unbroken stop triggers recovery.
                luxStuckSince = DateTime.MinValue;
                lastLuxPosition = luxCar.Position;
            }
        }

        private void AdvanceWaypointIfNeeded()
        {
            if (!IsValid(luxCar))
                return;

            if (currentWaypoint >= waypoints.Count)
                return;

            Vector3 wp = waypoints[currentWaypoint];
            float dist = luxCar.DistanceTo(wp);

            // This line is logged on every 250 ms tick until the waypoint list is exhausted.
            Game.LogTrivial($"[VIPConvoyEscort] WP {currentWaypoint + 1}/{waypoints.Count} | Dist: {dist}");

            // Within 60 units the index moves on and the next order targets the following
            // waypoint, so the driver need not get close. When the index runs past the list,
            // final approach takes over.
            if (dist <= 60f)
            {
                currentWaypoint++;

                // With 13 entries, reaching index 12, the last one, moves the index to 13, which
                // equals Count, and final approach starts.
                if (currentWaypoint >= waypoints.Count)
                {
                    finalApproachMode = true;
                    Game.LogTrivial("[VIPConvoyEscort] Final approach mode ENABLED");
                }
            }
        }

        private bool ShouldRefreshOrders()
        {
            // Compared in milliseconds of UTC time. Backdating lastOrderTime by OrderRefreshMs
            // makes this true at once.
            return (DateTime.UtcNow - lastOrderTime).TotalMilliseconds >= OrderRefreshMs;
        }

        private bool PlayerTooFar()
        {
            Ped player = Game.LocalPlayer.Character;

            // A missing player or car does not count as too far here. MainLogic's own validity
            // check ends the callout for a missing car instead.
            if (!IsValid(player) || !IsValid(luxCar))
                return false;

            return player.DistanceTo(luxCar.Position) > FailDistance;
        }

        private bool ReachedDestination()
        {
            // Success uses a 25 unit radius around destinationPosition, wider than the 10 unit
            // arrival distance in the final approach order.
            return IsValid(luxCar) && luxCar.DistanceTo(destinationPosition) <= 25f;
        }

        private void ScheduleCleanupAndShutdown(string message)
        {
            // Success and Fail call this and then End, which calls it again. The flag keeps only
            // the first message and one cleanup fiber.
            if (cleanupScheduled)
                return;

            cleanupScheduled = true;
            // Clearing the running flag here stops both logic loops before the delayed cleanup
            // deletes their entities.
            calloutRunning = false;

            if (!string.IsNullOrEmpty(message))
                Game.DisplayNotification(message);

            // The 2 second wait leaves the notification on screen before the entities vanish.
            GameFiber.StartNew(() =>
            {
                GameFiber.Wait(2000);
                Cleanup();
            });
        }

        private void Success()
        {
            // This message wins over End's generic one, because End's own scheduling call then
            // finds cleanupScheduled already set.
            ScheduleCleanupAndShutdown("~b~Dispatch:~s~ Escort complete. You may clear the area.");
            End();
        }

        private void Fail()
        {
            ScheduleCleanupAndShutdown("~b~Dispatch:~s~ Escort terminated. You may leave the area.");
            End();
        }

        /// <summary>
        /// Returns null when the vehicle is missing or the model is invalid or fails to load. On
        /// success the ped is in the driver seat and persistent.
        /// </summary>
        private Ped CreateDriver(string modelName, Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists())
                return null;

            var model = new Model(modelName);

            if (!model.IsValid)
            {
                Game.LogTrivial("[VIPConvoyEscort] Invalid driver model: " + modelName);
                return null;
            }

            model.LoadAndWait();

            if (!model.IsLoaded)
            {
                Game.LogTrivial("[VIPConvoyEscort] Failed to load driver model: " + modelName);
                return null;
            }

            var ped = new Ped(model, vehicle.Position, vehicle.Heading);

            if (ped == null || !ped.Exists())
                return null;

            ped.WarpIntoVehicle(vehicle, -1);
            ped.IsPersistent = true;
            ped.BlockPermanentEvents = true;

            model.Dismiss();

            return ped;
        }

        private bool IsValid(Entity e)
        {
            // Entity handles can outlive the game object, so Exists is checked as well as null.
            return e != null && e.Exists();
        }

        private void Cleanup()
        {
            // Both the delayed fiber and a manual End can call this. The flag makes the second
            // call return at once.
            if (cleanupStarted)
                return;

            cleanupStarted = true;

            if (luxBlip != null && luxBlip.Exists()) luxBlip.Delete();
            if (destinationBlip != null && destinationBlip.Exists()) destinationBlip.Delete();

            if (luxDriver != null && luxDriver.Exists())
            {
                // Each ped has its event blocking lifted and its tasks cleared before deletion, as
                // is done for every ped deleted in this method.
                luxDriver.BlockPermanentEvents = false;
                luxDriver.Tasks.Clear();
                luxDriver.Delete();
            }

            if (luxCar != null && luxCar.Exists()) luxCar.Delete();

            foreach (SusUnit unit in susUnits)
            {
                if (unit == null) continue;

                if (unit.Shooter1 != null && unit.Shooter1.Exists())
                {
                    unit.Shooter1.BlockPermanentEvents = false;
                    unit.Shooter1.Tasks.Clear();
                    unit.Shooter1.Delete();
                }

                if (unit.Shooter2 != null && unit.Shooter2.Exists())
                {
                    unit.Shooter2.BlockPermanentEvents = false;
                    unit.Shooter2.Tasks.Clear();
                    unit.Shooter2.Delete();
                }

                if (unit.Vehicle != null && unit.Vehicle.Exists())
                    unit.Vehicle.Delete();
            }

            foreach (TerroristUnit unit in terroristUnits)
            {
                if (unit == null) continue;

                if (unit.Shooter1 != null && unit.Shooter1.Exists())
                {
                    unit.Shooter1.BlockPermanentEvents = false;
                    unit.Shooter1.Tasks.Clear();
                    unit.Shooter1.Delete();
                }

                if (unit.Shooter2 != null && unit.Shooter2.Exists())
                {
                    unit.Shooter2.BlockPermanentEvents = false;
                    unit.Shooter2.Tasks.Clear();
                    unit.Shooter2.Delete();
                }

                if (unit.Vehicle != null && unit.Vehicle.Exists())
                    unit.Vehicle.Delete();
            }

            foreach (var ped in supportPeds)
            {
                if (ped != null && ped.Exists())
                {
                    ped.BlockPermanentEvents = false;
                    ped.Tasks.Clear();
                    ped.Delete();
                }
            }

            foreach (var vehicle in supportVehicles)
            {
                if (vehicle != null && vehicle.Exists())
                    vehicle.Delete();
            }

            // The lists are emptied after deleting, so the entries no longer point at deleted
            // entities.
            susUnits.Clear();
            terroristUnits.Clear();
            supportPeds.Clear();
            supportVehicles.Clear();
        }

        public override void End()
        {
            // Clearing the flag first stops both fiber loops whichever branch follows.
            calloutRunning = false;

            // Only the debug key path deletes everything immediately. Every other end path goes
            // through the 2 second delayed cleanup.
            if (manualEndRequested)
            {
                Cleanup();
                base.End();
            }
            else
            {
                // If Success or Fail already scheduled cleanup, this call does nothing and their
                // message is the one shown.
                ScheduleCleanupAndShutdown("~b~Dispatch:~s~ Thank you for your service. You may leave.");
                base.End();
            }
        }
    }
}
