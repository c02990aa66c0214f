/*
 * Runs a structure-fire callout. Once it is accepted, it lights seven script fires around a fixed
 * block, parks fire trucks, two police cars and an ambulance with drivers, and places one or two
 * slumped victims. A fiber started on acceptance polls every tick. It uses the player's distance
 * to request fire backup and to close the spread window, walks rescued victims to the ambulance
 * and adds fires while spreading is allowed. The callout ends when the fire has been out for four
 * seconds and every victim is rescued, when the player dies, or when the debug key is pressed. End
 * releases the units, dismisses spawned entities and removes recorded fires and blips.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using Rage;
using Rage.Native;
using LSPD_First_Response;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;

namespace WestCoastCallouts.Callouts
{
    /// <summary>
    /// The fields below act as one state machine driven by the callout fiber; flags such as
    /// _supportSpawned and _promptShown make one-time actions happen once per callout.
    /// </summary>
    [CalloutInfo("Structure Fire", CalloutProbability.Medium)]
    public class StructureFire : Callout
    {
        /// <summary>
        /// Shared by the victim shuffle, spread timing, spread positions and the victim count.
        /// </summary>
        private readonly Random _rng = new Random();

        /// <summary>
        /// Seed points for the initial fires. Their average is the scene center used for the blips,
        /// the distance checks, spreading and the fire count. Only Position is read for fires; the
        /// headings go unused here.
        /// </summary>
        private readonly FireLocation[] _fireLocations = new FireLocation[]
        {
            new FireLocation(new Vector3(-84.61f, 78.47f, 71.32f), 320.84f),
            new FireLocation(new Vector3(-65.96f, 81.07f, 71.32f), 257.51f),
            new FireLocation(new Vector3(-50.04f, 78.23f, 71.62f), 239.49f),
            new FireLocation(new Vector3(-49.14f, 73.74f, 72.97f), 138.74f),
            new FireLocation(new Vector3(-59.61f, 59.83f, 72.32f), 42.54f),
            new FireLocation(new Vector3(-69.47f, 61.45f, 71.9f), 61.41f),
            new FireLocation(new Vector3(-88.50f, 84.44f, 71.83f), 165.63f)
        };

        /// <summary>
        /// Both the ambulance spawn point and the walk target for rescued victims; a victim counts
        /// as arrived within 4 m of this position.
        /// </summary>
        private readonly FireLocation _ambulanceLocation =
            new FireLocation(new Vector3(-108.11f, 56.3f, 71.2f), 40.01f);

        /// <summary>
        /// One fire truck is attempted at each of these three points.
        /// </summary>
        private readonly FireLocation[] _fireTruckLocations = new FireLocation[]
        {
            new FireLocation(new Vector3(-101.87f, 91.24f, 71.47f), 258.75f),
            new FireLocation(new Vector3(-73.47f, 39.83f, 71.70f), 254.29f),
            new FireLocation(new Vector3(-90.14f, 49.35f, 71.40f), 51.43f)
        };

        /// <summary>
        /// SpawnPoliceSupport reads only the first two entries.
        /// </summary>
        private readonly FireLocation[] _policeLocations = new FireLocation[]
        {
            new FireLocation(new Vector3(-111.36f, 107.64f, 73.08f), 348.34f),
            new FireLocation(new Vector3(-40.11f, 83.17f, 74.28f), 175.66f),
            new FireLocation(new Vector3(-102.05f, 52.47f, 71.31f), 116.99f),
            new FireLocation(new Vector3(-122.82f, 65.33f, 70.92f), 18.56f),
            new FireLocation(new Vector3(-111.37f, 41.63f, 71.16f), 12.37f),
            new FireLocation(new Vector3(-138.87f, 75.91f, 70.65f), 242.00f)
        };

        /// <summary>
        /// Candidate victim positions; SpawnInjuredPeds never indexes past this length, so at most
        /// three victims can exist.
        /// </summary>
        private readonly FireLocation[] _pedLocations = new FireLocation[]
        {
            new FireLocation(new Vector3(-81.64f, 90.47f, 71.56f), 199.74f),//Civillian 1
            new FireLocation(new Vector3(-61.17f, 85.39f, 73.25f), 243.63f),//Civillian 2
            new FireLocation(new Vector3(-72.36f, 81.44f, 71.59f), 4.02f)//Civillian 3
        };

        /// <summary>
        /// Set in OnBeforeCalloutDisplayed before acceptance; every later distance and fire query
        /// uses it.
        /// </summary>
        private Vector3 _scenePosition;
        private Vehicle _ambulanceVehicle;
        /// <summary>
        /// Handles returned by StartScriptFire, so CleanupFires can remove the fires this callout
        /// started.
        /// </summary>
        private readonly List<uint> _fires = new List<uint>();
        /// <summary>
        /// Holds the fire trucks and also the ambulance, so ReleaseEmergencyUnits sends the
        /// ambulance off with them.
        /// </summary>
        private readonly List<SpawnedUnit> _fireTrucks = new List<SpawnedUnit>();
        private readonly List<Vehicle> _requestedFireUnits = new List<Vehicle>();
        private readonly List<SpawnedUnit> _policeSupport = new List<SpawnedUnit>();
        private readonly List<Ped> _injuredPeds = new List<Ped>();
        private readonly Dictionary<Ped, Blip> _victimBlips = new Dictionary<Ped, Blip>();
        /// <summary>
        /// Victims already told to walk to the ambulance; only these are watched for getting stuck
        /// or arriving.
        /// </summary>
        private readonly HashSet<Ped> _victimsReleasedForRescue = new HashSet<Ped>();
        /// <summary>
        /// Time each released victim was first seen standing still away from the ambulance; the
        /// entry is cleared once it moves again.
        /// </summary>
        private readonly Dictionary<Ped, DateTime> _pedStuckTimer = new Dictionary<Ped, DateTime>();

        /// <summary>
        /// A plain position and heading pair used for every spawn point, not only fires.
        /// </summary>
        private class FireLocation
        {
            public Vector3 Position;
            public float Heading;
            public FireLocation(Vector3 position, float heading)
            {
                Position = position;
                Heading = heading;
            }
        }

        /// <summary>
        /// A spawned vehicle with its driver; Driver is null when the driver failed to spawn.
        /// </summary>
        private class SpawnedUnit
        {
            public Vehicle Vehicle;
            public Ped Driver;
        }

        private Blip _sceneBlip;
        private bool _ended;
        private bool _forceCleanup;
        private bool _supportSpawned;
        private bool _fireTrucksSpawned;
        private bool _victimsSpawned;
        private bool _noVictimsNotified;
        private bool _playerNearScene;
        private bool _promptShown;
        private bool _rescueInProgress;
        private bool _fireStoppedForGood;
        private bool _waitingForFireToGoOut;

        /// <summary>
        /// MinValue and MaxValue act as not-set markers: while _stopSpreadAt is MaxValue the player
        /// has not reached the scene, so spreading has no end time.
        /// </summary>
        private DateTime _nextSpreadTime = DateTime.MinValue;
        private DateTime _stopSpreadAt = DateTime.MaxValue;
        private DateTime _nextPromptRefresh = DateTime.MinValue;
        /// <summary>
        /// MinValue means the fire is burning, or has not yet been seen out.
        /// </summary>
        private DateTime _fireOutSince = DateTime.MinValue;
        private readonly List<Vehicle> _spawnedVehicles = new List<Vehicle>();
        private readonly List<Ped> _emergencyDrivers = new List<Ped>();
        private DateTime _nextCountRefresh = DateTime.MinValue;
        /// <summary>
        /// Number of victims requested; the rescue counter must reach it before the callout can
        /// end.
        /// </summary>
        private int _victimTargetCount;
        private int _rescuedCount;
        private bool _victimPromptShown;
        /// <summary>
        /// Label shown in help text; it matches the input that IsTalkPressed reads under the same
        /// setting.
        /// </summary>
        private readonly string _playerTalkKey = PluginConfig.EnableControllerBindings ? "Left D-Pad" : PluginConfig.FireUnitRequestKey.ToString();

        /// <summary>
        /// Returning false keeps the callout from being offered when it is disabled or the chance
        /// roll fails. The scene center is computed here so the preview blip and the 40 m minimum
        /// distance check use the same point.
        /// </summary>
        public override bool OnBeforeCalloutDisplayed()
        {
            if (!PluginConfig.StructureFireEnabled || !PluginConfig.RollChance(PluginConfig.StructureFireChance))
                return false;

            _scenePosition = GetSceneCenter();
            CalloutMessage = "Structure Fire";
            CalloutPosition = _scenePosition;

            ShowCalloutAreaBlipBeforeAccepting(_scenePosition, 45f);
            AddMinimumDistanceCheck(40f, _scenePosition);

            return base.OnBeforeCalloutDisplayed();
        }

        /// <summary>
        /// Everything spawns up front, so the fire can spread while the player drives in. Next(1,
        /// 3) yields 1 or 2 victims because its upper bound is exclusive. The first spread waits 5
        /// seconds, and then the fiber takes over.
        /// </summary>
        public override bool OnCalloutAccepted()
        {
            _sceneBlip = new Blip(_scenePosition, 45f) { Color = Color.Orange };
            _sceneBlip.EnableRoute(Color.Orange);

            SeedInitialFires();
            SpawnPoliceSupport();
            SpawnFireTrucks();
            SpawnAmbulance();

            _victimTargetCount = _rng.Next(1, 3);
            SpawnInjuredPeds(_victimTargetCount);

            _nextSpreadTime = DateTime.UtcNow.AddSeconds(5);

            GameFiber.StartNew(CalloutFiber, "WestCoastCallouts_StructureFire");

            return base.OnCalloutAccepted();
        }

        /// <summary>
        /// Runs once per game tick until _ended is set, which End does. Returning right after End
        /// avoids another pass over released entities. Fire logic runs last in the tick because it
        /// may call End, and the loop condition then stops the fiber.
        /// </summary>
        private void CalloutFiber()
        {
            while (!_ended)
            {
                GameFiber.Yield();

                if (Game.LocalPlayer.Character.IsDead)
                { End(); return; }

                if (PluginConfig.EnableDebugEndKey && IsEndKeyPressed())
                {
                    ForceDeleteEverything();
                    End();
                    return;
                }

                // The 2D distance ignores height, so standing above or below the scene on a slope
                // still counts.
                float dist = Game.LocalPlayer.Character.DistanceTo2D(_scenePosition);
                bool stopped = IsPlayerStopped();

                // Within 110 m the player counts as on scene. Fire backup is requested only once
                // the player has also slowed below 0.5 m/s.
                if (dist < 110f)
                {
                    _playerNearScene = true;

                    if (!_supportSpawned && stopped)
                    {
                        RequestFireDepartment();
                        _supportSpawned = true;
                    }

                    // The help text repeats every 15 seconds while the player stays near.
                    if (!_promptShown || DateTime.UtcNow >= _nextPromptRefresh)
                    {
                        Game.DisplayHelp("Structure fire. Move in carefully. Help civilians with ~b~" + _playerTalkKey + "~s~.", 5000);
                        _promptShown = true;
                        _nextPromptRefresh = DateTime.UtcNow.AddSeconds(15);
                    }

                    // Spreading stays allowed for 12 seconds after the first arrival. For example,
                    // arriving at t=0 lets new fires start until t=12, and after that the fire can
                    // only shrink.
                    if (_stopSpreadAt == DateTime.MaxValue)
                        _stopSpreadAt = DateTime.UtcNow.AddSeconds(12);
                }

                if (!_victimsSpawned && _injuredPeds.Count > 0)
                    _victimsSpawned = true;

                UpdateVictimInteractions();
                UpdateRescueProgress();
                UpdateFireLogic();

                if (_victimTargetCount == 0 && !_noVictimsNotified && _playerNearScene)
                {
                    Game.DisplayNotification("~b~No injured civilians found. Secure the area.");
                    _noVictimsNotified = true;
                }
            }
        }

        /// <summary>
        /// Skipped while a rescue dialogue fiber is running, so one press cannot start two
        /// dialogues. The help prompt shows once per approach: leaving 2.5 m of every living victim
        /// resets the flag, so the prompt shows again next time.
        /// </summary>
        private void UpdateVictimInteractions()
        {
            if (_rescueInProgress) return;

            // Find the first living injured ped within 2.5m
            var target = _injuredPeds.FirstOrDefault(p =>
                p.Exists() &&
                !p.IsDead &&
                p.DistanceTo2D(Game.LocalPlayer.Character) < 2.5f
            );

            if (target != null)
            {
                if (!_victimPromptShown)
                {
                    Game.DisplayHelp($"Press ~b~{_playerTalkKey}~s~ to help the civilian.");
                    _victimPromptShown = true;
                }

                if (IsTalkPressed())
                {
                    StartRescueDialogue(target);
                }
            }
            else
            {
                _victimPromptShown = false;
            }
        }

        /// <summary>
        /// Walks the list backwards because entries are removed by index inside the loop.
        /// </summary>
        private void UpdateRescueProgress()
        {
            for (int i = _injuredPeds.Count - 1; i >= 0; i--)
            {
                Ped p = _injuredPeds[i];
                if (!p.Exists())
                {
                    _injuredPeds.RemoveAt(i);
                    continue;
                }

                if (_victimsReleasedForRescue.Contains(p))
                {
                    // A victim with no active task, or one still preparing a task, is checked for
                    // being stuck; a victim that is walking is left alone.
                    if (p.Tasks.CurrentTaskStatus == TaskStatus.None ||
                        p.Tasks.CurrentTaskStatus == TaskStatus.Preparing)
                    {
                        // Stuck means nearly motionless more than 5 m from the ambulance for over
                        // 3 seconds. For example, a victim stopped at t=0 is re-tasked at t=3.1
                        // and its timer is reset, so the next retry waits another 3 seconds. The
                        // retry walks at 1.5 instead of 1.2.
                        if (p.Speed < 0.1f && p.DistanceTo2D(_ambulanceLocation.Position) > 5.0f)
                        {
                            if (!_pedStuckTimer.ContainsKey(p))
                                _pedStuckTimer[p] = DateTime.UtcNow;

                            if ((DateTime.UtcNow - _pedStuckTimer[p]).TotalSeconds > 3.0)
                            {
                                p.Tasks.Clear();
                                p.Tasks.FollowNavigationMeshToPosition(_ambulanceLocation.Position, _ambulanceLocation.Heading, 1.5f);
                                _pedStuckTimer[p] = DateTime.UtcNow;
                            }
                        }
                        else
                        {
                            _pedStuckTimer.Remove(p);
                        }
                    }

                    // Arriving within 4 m removes the victim from the world and the list and
                    // counts the rescue; the blip is deleted first so it is not left on the map.
                    if (p.DistanceTo2D(_ambulanceLocation.Position) < 4.0f)
                    {
                        if (_victimBlips.ContainsKey(p))
                        {
                            if (_victimBlips[p].Exists()) _victimBlips[p].Delete();
                            _victimBlips.Remove(p);
                        }

                        p.Delete();
                        _injuredPeds.RemoveAt(i);
                        _rescuedCount++;
                        Game.DisplaySubtitle($"~g~Victim Rescued!~s~ ({_rescuedCount}/{_victimTargetCount})", 3000);
                    }
                }
            }

            // The running tally shows at most every 10 seconds and only while victims remain; the
            // refresh time moves forward only when the tally is shown.
            if (DateTime.UtcNow >= _nextCountRefresh)
            {
                if (_victimTargetCount > 0 && _injuredPeds.Count > 0)
                {
                    Game.DisplaySubtitle($"Civilians saved: {_rescuedCount}/{_victimTargetCount}", 2000);
                    _nextCountRefresh = DateTime.UtcNow.AddSeconds(10);
                }
            }
        }

        /// <summary>
        /// Runs in its own fiber because it sleeps for 4 seconds, which would stall the callout
        /// loop. The player kneels, then the victim's scenario is cleared, it is set to ignore
        /// world events and it walks toward the ambulance. The finally block clears
        /// _rescueInProgress even if the fiber throws, so interactions are not blocked for good.
        /// </summary>
        private void StartRescueDialogue(Ped injuredPed)
        {
            _rescueInProgress = true;
            GameFiber.StartNew(() =>
            {
                try
                {
                    Game.LocalPlayer.Character.Tasks.Clear();

                    NativeFunction.Natives.TaskStartScenarioInPlace(
                        Game.LocalPlayer.Character,
                        "CODE_HUMAN_MEDIC_KNEEL",
                        0,
                        true
                    );

                    Game.DisplaySubtitle("~b~You:~s~ I've got you. Head to the ambulance right over there.", 3500);
                    GameFiber.Sleep(4000);

                    if (Game.LocalPlayer.Character.Exists())
                        Game.LocalPlayer.Character.Tasks.ClearImmediately();

                    if (injuredPed.Exists())
                    {
                        injuredPed.Tasks.ClearImmediately();
                        // One yield separates clearing the victim's scenario from issuing the new
                        // walking task.
                        GameFiber.Yield();

                        injuredPed.BlockPermanentEvents = true;
                        injuredPed.CanBeTargetted = true;
                        // Adding the victim to this set hands it over to UpdateRescueProgress.
                        _victimsReleasedForRescue.Add(injuredPed);

                        injuredPed.Tasks.FollowNavigationMeshToPosition(
                            _ambulanceLocation.Position,
                            _ambulanceLocation.Heading,
                            1.2f
                        );
                    }
                }
                finally
                {
                    _rescueInProgress = false;
                }
            });
        }

        /// <summary>
        /// Locations are shuffled by random sort keys and then used in order. The loop stops at the
        /// requested count, at the number of locations, or after 10 attempts. A failed spawn
        /// retries the same location because the index only advances on success.
        /// </summary>
        private void SpawnInjuredPeds(int count)
        {
            int spawned = 0;
            int attempts = 0;

            List<FireLocation> shuffled = _pedLocations.OrderBy(x => _rng.Next()).ToList();

            while (spawned < count && spawned < shuffled.Count && attempts < 10)
            {
                attempts++;
                FireLocation location = shuffled[spawned];

                Ped ped = SpawnPed("a_m_y_business_01", location.Position, location.Heading);

                if (ped != null && ped.Exists())
                {
                    ped.IsPersistent = true;
                    ped.BlockPermanentEvents = true;
                    // Waiting victims are invincible and cannot be aimed at, so they survive the
                    // fire until they are released.
                    ped.IsInvincible = true;
                    ped.CanBeTargetted = false;

                    NativeFunction.Natives.TaskStartScenarioInPlace(
                        ped,
                        "WORLD_HUMAN_BUM_SLUMPED",
                        0,
                        true
                    );

                    _injuredPeds.Add(ped);
                    Blip blip = ped.AttachBlip();
                    blip.Color = Color.Yellow;
                    blip.Scale = 0.7f;
                    blip.Name = "Victim";
                    _victimBlips[ped] = blip;
                    spawned++;
                }

                // Yields between attempts so spawning does not hold the game in one tick.
                GameFiber.Yield();
            }
        }

        /// <summary>
        /// Does nothing once the scene is declared secure. Otherwise it adds a fire every 5 to 9
        /// seconds inside the spread window, since Next(5, 10) excludes 10, and tracks how long the
        /// area has had no fires.
        /// </summary>
        private void UpdateFireLogic()
        {
            if (_fireStoppedForGood)
                return;

            if (DateTime.UtcNow >= _nextSpreadTime &&
                DateTime.UtcNow < _stopSpreadAt)
            {
                SpreadFire();
                _nextSpreadTime =
                    DateTime.UtcNow.AddSeconds(_rng.Next(5, 10));
            }

            if (!IsFireStillBurning())
            {
                if (_fireOutSince == DateTime.MinValue)
                    _fireOutSince = DateTime.UtcNow;

                // The fire must stay out for 4 seconds in a row, which absorbs a single tick where
                // the native reports zero fires. While victims remain, this is checked again every
                // tick, so the callout ends once the last one is rescued.
                if ((DateTime.UtcNow - _fireOutSince).TotalSeconds >= 4)
                {
                    if (_rescuedCount >= _victimTargetCount)
                    {
                        _fireStoppedForGood = true;
                        Game.DisplayNotification(
                            "~g~Scene Secure:~s~ Fire is out and all victims are safe.");
                        End();
                    }
                }
            }
            else
            {
                // A fire showing up again, for example from spreading, restarts the out timer from
                // zero.
                _fireOutSince = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Asks LSPDFR for a Code 3 fire truck to the scene center, in addition to the units
        /// already parked there.
        /// </summary>
        private void RequestFireDepartment()
        {
            Functions.RequestBackup(_scenePosition, EBackupResponseType.Code3, EBackupUnitType.Firetruck);
            Game.DisplayNotification("~b~Dispatch:~s~ Fire units are en route.");
        }

        /// <summary>
        /// Loads both models and creates the vehicle first. If the vehicle does not exist, the
        /// method returns null, so callers must null-check the unit. The driver is created at the
        /// vehicle's position and warped into the driver seat, index -1.
        /// </summary>
        private SpawnedUnit SpawnEmergencyUnit(string vehicleModel, string driverModel, Vector3 pos, float head)
        {
            Model vModel = new Model(vehicleModel);
            vModel.LoadAndWait();
            Vehicle veh = new Vehicle(vModel, pos, head) { IsPersistent = true };
            if (!veh.Exists()) return null;
            _spawnedVehicles.Add(veh);

            Model dModel = new Model(driverModel);
            dModel.LoadAndWait();
            Ped driver = new Ped(dModel, pos, head) { IsPersistent = true, BlockPermanentEvents = true };
            // If the driver fails to spawn, the vehicle is still returned. ReleaseEmergencyUnits
            // skips driverless units, so such a vehicle stays parked until End dismisses it.
            if (!driver.Exists()) return new SpawnedUnit { Vehicle = veh, Driver = null };

            driver.WarpIntoVehicle(veh, -1);
            _emergencyDrivers.Add(driver);

            return new SpawnedUnit { Vehicle = veh, Driver = driver };
        }

        /// <summary>
        /// Trucks that spawn are parked with sirens on and recorded for release at the end.
        /// </summary>
        private void SpawnFireTrucks()
        {
            foreach (var loc in _fireTruckLocations)
            {
                SpawnedUnit unit = SpawnEmergencyUnit("firetruk", "s_m_y_fireman_01", loc.Position, loc.Heading);
                if (unit != null && unit.Vehicle.Exists())
                {
                    unit.Vehicle.IsSirenOn = true;
                    _fireTrucks.Add(unit);
                }
            }
        }

        /// <summary>
        /// Police cars are parked with sirens off, unlike the fire trucks and the ambulance.
        /// </summary>
        private void SpawnPoliceSupport()
        {
            for (int i = 0; i < 2; i++)
            {
                SpawnedUnit unit = SpawnEmergencyUnit("police", "s_m_y_cop_01", _policeLocations[i].Position, _policeLocations[i].Heading);
                if (unit != null && unit.Vehicle.Exists())
                {
                    unit.Vehicle.IsSirenOn = false;
                    _policeSupport.Add(unit);
                }
            }
        }

        /// <summary>
        /// The ambulance goes into _fireTrucks so it is released like the trucks.
        /// </summary>
        private void SpawnAmbulance()
        {
            SpawnedUnit unit = SpawnEmergencyUnit("ambulance", "s_m_m_paramedic_01", _ambulanceLocation.Position, _ambulanceLocation.Heading);
            if (unit != null && unit.Vehicle.Exists())
            {
                unit.Vehicle.IsSirenOn = true;
                _fireTrucks.Add(unit);
                _ambulanceVehicle = unit.Vehicle;
            }
        }

        /// <summary>
        /// A unit is released only when both its driver and its vehicle still exist. Each released
        /// unit loses its siren, returns to normal reactions and wanders at 20, with the
        /// driving-style value passed through to the native.
        /// </summary>
        private void ReleaseEmergencyUnits()
        {
            foreach (var u in _fireTrucks.Concat(_policeSupport))
            {
                if (u?.Driver != null && u.Driver.Exists() && u.Vehicle != null && u.Vehicle.Exists())
                {
                    u.Vehicle.IsSirenOn = false;
                    u.Driver.BlockPermanentEvents = false;
                    u.Driver.Tasks.Clear();
                    NativeFunction.Natives.TaskVehicleDriveWander(u.Driver, u.Vehicle, 20.0f, 786603);
                }
            }
        }

        private void SeedInitialFires()
        {
            foreach (var loc in _fireLocations)
                SpawnFireAt(loc.Position);
        }

        /// <summary>
        /// Starts a script fire at the point, passing 25 and true to the native unchanged, and
        /// keeps the returned handle for removal.
        /// </summary>
        private void SpawnFireAt(Vector3 pos)
        {
            uint fire =
                NativeFunction.Natives.StartScriptFire<uint>(
                    pos.X, pos.Y, pos.Z, 25, true);

            _fires.Add(fire);
        }

        /// <summary>
        /// New fires land 2 to 10 m from the scene center at its height, well inside the 50 m
        /// radius that IsFireStillBurning counts.
        /// </summary>
        private void SpreadFire()
        {
            Vector3 newPos = GetRandomPoint(_scenePosition, 2, 10);
            SpawnFireAt(newPos);
        }

        /// <summary>
        /// Picks an angle uniformly around the circle and a distance uniformly between min and max.
        /// For example, min 2, max 10 and a draw of 0.5 give 6 m, and an angle draw of 0.25 gives
        /// pi/2, which puts the point 6 m along +Y.
        /// </summary>
        private Vector3 GetRandomPoint(Vector3 center, float min, float max)
        {
            double angle = _rng.NextDouble() * Math.PI * 2;
            float dist = min + (float)_rng.NextDouble() * (max - min);

            return new Vector3(
                center.X + (float)Math.Cos(angle) * dist,
                center.Y + (float)Math.Sin(angle) * dist,
                center.Z
            );
        }

        /// <summary>
        /// Counts every fire within 50 m of the center, not only the handles in _fires, so fires
        /// that spread on their own also keep the scene active.
        /// </summary>
        private bool IsFireStillBurning()
        {
            int fireCount =
                NativeFunction.Natives.GetNumberOfFiresInRange<int>(
                    _scenePosition.X,
                    _scenePosition.Y,
                    _scenePosition.Z,
                    50f);

            return fireCount > 0;
        }

        /// <summary>
        /// Loads the model and spawns a persistent vehicle, recording it for cleanup only if it
        /// exists; the vehicle is returned either way.
        /// </summary>
        private Vehicle SpawnVehicle(string model, Vector3 pos, float head)
        {
            Model v = new Model(model);
            v.LoadAndWait();

            Vehicle veh = new Vehicle(v, pos, head)
            {
                IsPersistent = true
            };

            if (veh.Exists())
                _spawnedVehicles.Add(veh);

            return veh;
        }

        /// <summary>
        /// Returns the ped even if creation failed, so callers check Exists before using it.
        /// </summary>
        private Ped SpawnPed(string model, Vector3 pos, float head)
        {
            Model m = new Model(model);
            m.LoadAndWait();

            Ped ped = new Ped(m, pos, head)
            {
                IsPersistent = true
            };

            return ped;
        }

        /// <summary>
        /// The arithmetic mean of the seven fire seeds, about (-66.76, 73.89) in X and Y.
        /// </summary>
        private Vector3 GetSceneCenter()
        {
            Vector3 sum = Vector3.Zero;

            foreach (var loc in _fireLocations)
                sum += loc.Position;

            return sum / _fireLocations.Length;
        }

        /// <summary>
        /// Below 0.5 m/s counts as stopped, which allows slight drift.
        /// </summary>
        private bool IsPlayerStopped() => Game.LocalPlayer.Character.Speed < 0.5f;
        /// <summary>
        /// With controller bindings it reacts only on the frame the control is first pressed; with
        /// the keyboard it reads whether the key is held.
        /// </summary>
        private bool IsTalkPressed()
        {
            if (PluginConfig.EnableControllerBindings)
                return Game.IsControlJustPressed(0, PluginConfig.FireUnitRequestController);

            return Game.IsKeyDown(PluginConfig.FireUnitRequestKey);
        }
        private bool IsEndKeyPressed() => Game.IsKeyDown(PluginConfig.DebugEndKey);

        /// <summary>
        /// Deletes vehicles, victims, fires and blips outright when the debug key is pressed.
        /// Drivers are not deleted here; End dismisses them afterwards.
        /// </summary>
        private void ForceDeleteEverything()
        {
            if (Game.LocalPlayer.Character.Exists())
            {
                Game.LocalPlayer.Character.Tasks.ClearImmediately();
            }

            foreach (Vehicle v in _spawnedVehicles)
                if (v.Exists()) v.Delete();
            _spawnedVehicles.Clear();

            foreach (Ped p in _injuredPeds)
                if (p.Exists()) p.Delete();
            _injuredPeds.Clear();

            CleanupFires();

            if (_sceneBlip.Exists()) _sceneBlip.Delete();

            foreach (var kvp in _victimBlips)
            {
                if (kvp.Value.Exists()) kvp.Value.Delete();
            }
            _victimBlips.Clear();
        }

        /// <summary>
        /// Setting _ended first stops the fiber loop at its next check. Victims still waiting are
        /// dismissed rather than deleted, and base.End runs last.
        /// </summary>
        public override void End()
        {
            _ended = true;

            // Units are released before the blips and fires are cleared. With the debug key,
            // ForceDeleteEverything has already deleted the vehicles, so release skips them.
            // Every spawned vehicle and driver, driverless units too, is then dismissed.
            ReleaseEmergencyUnits();
            foreach (Vehicle v in _spawnedVehicles)
                if (v.Exists()) v.Dismiss();
            foreach (Ped d in _emergencyDrivers)
                if (d.Exists()) d.Dismiss();

            if (_sceneBlip.Exists()) _sceneBlip.Delete();

            foreach (var kvp in _victimBlips)
            {
                if (kvp.Value.Exists()) kvp.Value.Delete();
            }
            _victimBlips.Clear();

            CleanupFires();

            foreach (var p in _injuredPeds)
                if (p.Exists()) p.Dismiss();

            base.End();
        }

        /// <summary>
        /// Removes only the fires whose handles were recorded, then clears the list so a second
        /// call does nothing.
        /// </summary>
        private void CleanupFires()
        {
            foreach (uint fire in _fires)
                NativeFunction.Natives.RemoveScriptFire(fire);

            _fires.Clear();
        }
    }
}
