/*
 * Runs a boat callout: it picks a shoreline spawn point away from the player, puts a patrol boat
 * at a fixed marina position and randomly picks one of three scenarios. On acceptance the scene is
 * spawned, then a separate game fiber runs ProcessCallout once per frame. The loop ends the
 * callout if the player or any tracked entity is lost, and holds every scenario until the player
 * sits in the patrol boat. It then hands control to the chosen handler. Handlers move through
 * one-shot steps guarded by flags and set _sceneResolved, which starts a six-second end timer; all
 * state lives in instance fields shared by these methods.
 */
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;
using System;

namespace WestCoastCallouts.Callouts
{
    /// <summary>
    /// The attribute registers the callout's display name and base probability with LSPDFR; the
    /// plugin's own enable switch and chance roll apply on top of it.
    /// </summary>
    [CalloutInfo("Coastal Callout", CalloutProbability.Medium)]
    public class CoastalCallout : Callout
    {
        /// <summary>
        /// Set by ChooseSpawnLocation before the callout is shown; the target vehicle spawns here,
        /// and the ped, evidence and escape-point offsets are all measured from it.
        /// </summary>
        private Vector3 _spawnLocation;
        private float _spawnHeading;

        /// <summary>
        /// Used twice: as the patrol boat's spawn point and as the marina target that the
        /// stranded-boater return is measured against.
        /// </summary>
        private readonly Vector3 _playerBoatSpawn = new Vector3(2855.57f, -721.65f, 0.08f);
        private const float PlayerBoatHeading = 183.52f;

        /// <summary>
        /// Each entry pairs a position with the heading used there; entries are drawn at random,
        /// with repeats allowed.
        /// </summary>
        private readonly Tuple<Vector3, float>[] SpawnLocations = new Tuple<Vector3, float>[]
        {
            Tuple.Create(new Vector3(3046.85f, -680.11f, 0.32f), 187.73f),
            Tuple.Create(new Vector3(2861.66f, -1168.53f, 1.40f), 161.05f),
            Tuple.Create(new Vector3(2747.67f, -997.61f, 0.03f), 321.48f),
            Tuple.Create(new Vector3(3051.09f, -512.63f, 0.70f), 340.67f)
        };

        private Vehicle _playerBoat;
        private Vehicle _targetVehicle;
        private Ped _scenePed;
        private Ped _secondaryPed;
        private Blip _playerBoatBlip;
        private Blip _sceneBlip;
        private Blip _evidenceBlip;
        private readonly Random _rng = new Random();
        /// <summary>
        /// Fixed once in SpawnScene; every tick of the loop dispatches on it.
        /// </summary>
        private CoastalOutcome _outcome;
        private Vector3 _evidenceLocation;
        /// <summary>
        /// Stays false until the player first sits in the patrol boat; once true it is never
        /// cleared, even if the player leaves the boat.
        /// </summary>
        private bool _sceneActive;
        /// <summary>
        /// Stops the loop and makes both end paths run only once.
        /// </summary>
        private bool _ended;
        private bool _routeRemoved;
        /// <summary>
        /// The stranded and dumping handlers use these two dialogue flags. The stolen handler uses
        /// only _dialogueStarted. Only one outcome runs per callout, so they never clash.
        /// </summary>
        private bool _dialogueStarted;
        private bool _dialogueStepTwo;
        private bool _strandedInviteAccepted;
        private bool _strandedReturned;
        private readonly Vector3 _boaterWalkAwayPoint = new Vector3(2819.11f, -725.8f, 2.73f);
        private const float BoaterWalkAwayHeading = 76.19f;
        private bool _evidencePromptShown;
        private bool _evidenceCollected;
        private bool _sceneResolved;
        private bool _stolenContainmentStarted;
        private bool _stolenPressureNotified;
        private bool _stolenSurrenderStarted;
        private bool _marinaNotified;
        private bool _driverOnFootNotified;
        private bool _passengerHostileNotified;
        private bool _stillInsideNotified;
        private bool _evidenceKeyNotified;
        /// <summary>
        /// Track which task the driver was last given, so a task is sent only when the order
        /// changes and is not restarted every frame.
        /// </summary>
        private bool _driverFightOrdered;
        private bool _driverDriveOrdered;
        private bool _passengerFightOrdered;
        private uint _spawnTime;
        private uint _dialogueTimer;
        /// <summary>
        /// Zero means the end countdown has not started; the first resolved tick stores the game
        /// time here.
        /// </summary>
        private uint _endTimer;
        private uint _stolenTimer;
        private uint _stolenSurrenderTimer;
        private uint _strandedReturnTimer;

        private enum CoastalOutcome
        {
            StrandedBoater,
            StolenPoliceBoat,
            DumpingEvidence
        }

        /// <summary>
        /// Returns false when the callout is disabled, the chance roll fails or no spawn point is
        /// far enough from the player, and LSPDFR then skips it. Otherwise it shows a 40-radius
        /// area blip, sets the message and position, and plays scanner audio before deferring to
        /// the base check.
        /// </summary>
        public override bool OnBeforeCalloutDisplayed()
        {
            if (!PluginConfig.CoastalCalloutEnabled)
            {
                return false;
            }
            if (!PluginConfig.RollChance(PluginConfig.CoastalCalloutChance))
            {
                return false;
            }
            if (!ChooseSpawnLocation())
            {
                return false;
            }

            ShowCalloutAreaBlipBeforeAccepting(_spawnLocation, 40f);
            CalloutMessage = "Coastal Callout";
            CalloutPosition = _spawnLocation;
            Functions.PlayScannerAudioUsingPosition("WE_HAVE A DISTURBANCE IN PROGRESS", _spawnLocation);
            return base.OnBeforeCalloutDisplayed();
        }

        /// <summary>
        /// Spawning runs synchronously before the fiber starts, so on its first tick the loop
        /// already sees every entity and the chosen outcome.
        /// </summary>
        public override bool OnCalloutAccepted()
        {
            base.OnCalloutAccepted();
            SpawnScene();
            GameFiber.StartNew(ProcessCallout);
            return true;
        }

        /// <summary>
        /// Makes up to 15 random draws with replacement and takes the first candidate more than 60
        /// from the player. Because draws repeat, a usable point can still be missed: if only one
        /// of the four qualifies, all 15 draws miss with chance 0.75^15, about 1.3%, and the
        /// callout is not shown.
        /// </summary>
        private bool ChooseSpawnLocation()
        {
            for (int attempt = 0; attempt < 15; attempt++)
            {
                Tuple<Vector3, float> candidate = SpawnLocations[_rng.Next(SpawnLocations.Length)];
                if (Game.LocalPlayer.Character.DistanceTo(candidate.Item1) > 60f)
                {
                    _spawnLocation = candidate.Item1;
                    _spawnHeading = candidate.Item2;
                    return true;
                }
            }
            return false;
        }

        private void SpawnPlayerBoat()
        {
            // If the predator model is missing it falls back to the dinghy. LoadAndWait blocks
            // this fiber until the model is loaded, so the Vehicle constructor gets a ready model.
            Model boatModel = new Model("predator");
            if (!boatModel.IsValid || !boatModel.IsInCdImage)
            {
                boatModel = new Model("dinghy");
            }

            boatModel.LoadAndWait();
            _playerBoat = new Vehicle(boatModel, _playerBoatSpawn, PlayerBoatHeading);
            _playerBoat.IsPersistent = true;
            _playerBoat.IsEngineOn = false;

            // The cyan blip's route guides the player to the marina; it is dropped near the scene
            // or when the boat is boarded.
            _playerBoatBlip = _playerBoat.AttachBlip();
            _playerBoatBlip.Color = System.Drawing.Color.Cyan;
            _playerBoatBlip.Scale = 0.85f;
            _playerBoatBlip.IsRouteEnabled = true;

            Game.DisplayNotification($"~b~Go to the marina and board the patrol boat. Press {PluginConfig.SearchKey} to interact.");
        }

        private void SpawnScene()
        {
            SpawnPlayerBoat();
            _spawnTime = Game.GameTime;
            // Next(0, 3) returns 0, 1 or 2 with equal odds, and these map onto the enum's
            // declaration order; reordering the enum changes which scenario each value selects.
            _outcome = (CoastalOutcome)_rng.Next(0, 3);

            if (_outcome == CoastalOutcome.StrandedBoater)
            {
                SpawnStrandedBoater();
            }
            else if (_outcome == CoastalOutcome.StolenPoliceBoat)
            {
                SpawnStolenPoliceBoat();
            }
            else
            {
                SpawnDumpingEvidence();
            }
        }

        /// <summary>
        /// Spawns a dinghy and a ped beside it (offset 2, 1.5, 0), then warps the ped into the
        /// driver seat (-1). Each model falls back to a second model if the first is missing.
        /// </summary>
        private void SpawnStrandedBoater()
        {
            SpawnTargetVehicle("dinghy");
            Model pedModel = new Model("a_m_y_beach_01");
            if (!pedModel.IsValid || !pedModel.IsInCdImage)
            {
                pedModel = new Model("a_m_m_skater_01");
            }
            pedModel.LoadAndWait();

            _scenePed = new Ped(pedModel, _spawnLocation + new Vector3(2f, 1.5f, 0f), _spawnHeading);
            _scenePed.IsPersistent = true;
            // BlockPermanentEvents keeps the ped from reacting to world events on its own, so the
            // scripted tasks given later stay in effect.
            _scenePed.BlockPermanentEvents = true;
            _scenePed.Tasks.EnterVehicle(_targetVehicle, -1, EnterVehicleFlags.WarpIn | EnterVehicleFlags.WarpToEntryPoint);
            Game.DisplayNotification("~b~Stranded boater reported.");
        }

        /// <summary>
        /// Both suspects spawn at the same point and are warped straight in, the first to the
        /// driver seat (-1) and the second to passenger seat 0. Each ped model has its own
        /// fallback, and the boat model falls back to the dinghy inside SpawnTargetVehicle.
        /// </summary>
        private void SpawnStolenPoliceBoat()
        {
            SpawnTargetVehicle("predator");

            Model maleOne = new Model("s_m_y_marine_01");
            Model maleTwo = new Model("s_m_m_marine_01");
            if (!maleOne.IsValid || !maleOne.IsInCdImage)
            {
                maleOne = new Model("a_m_y_musclbeac_01");
            }
            if (!maleTwo.IsValid || !maleTwo.IsInCdImage)
            {
                maleTwo = new Model("a_m_y_beach_01");
            }
            maleOne.LoadAndWait();
            maleTwo.LoadAndWait();

            _scenePed = new Ped(maleOne, _spawnLocation, _spawnHeading);
            _secondaryPed = new Ped(maleTwo, _spawnLocation, _spawnHeading);
            _scenePed.IsPersistent = true;
            _secondaryPed.IsPersistent = true;
            _scenePed.BlockPermanentEvents = true;
            _secondaryPed.BlockPermanentEvents = true;

            _scenePed.Tasks.EnterVehicle(_targetVehicle, -1, EnterVehicleFlags.WarpIn | EnterVehicleFlags.WarpToEntryPoint);
            _secondaryPed.Tasks.EnterVehicle(_targetVehicle, 0, EnterVehicleFlags.WarpIn | EnterVehicleFlags.WarpToEntryPoint);
            Game.DisplayNotification("~r~Stolen police boat reported.");
        }

        /// <summary>
        /// Only records where the evidence is (offset 14, -8, 0 from the spawn point); its blip is
        /// created later by the handler after the dialogue delay.
        /// </summary>
        private void SpawnDumpingEvidence()
        {
            SpawnTargetVehicle("dinghy");
            Model pedModel = new Model("a_m_y_beach_01");
            if (!pedModel.IsValid || !pedModel.IsInCdImage)
            {
                pedModel = new Model("a_m_m_skater_01");
            }
            pedModel.LoadAndWait();

            _scenePed = new Ped(pedModel, _spawnLocation + new Vector3(2f, -1f, 0f), _spawnHeading);
            _scenePed.IsPersistent = true;
            _scenePed.BlockPermanentEvents = true;
            _evidenceLocation = _spawnLocation + new Vector3(14f, -8f, 0f);

            _scenePed.Tasks.EnterVehicle(_targetVehicle, -1, EnterVehicleFlags.WarpIn | EnterVehicleFlags.WarpToEntryPoint);
            Game.DisplayNotification("~y~Suspicious shoreline activity reported.");
        }

        /// <summary>
        /// Shared by all three scenarios. Any missing model falls back to the dinghy, and the
        /// vehicle is made persistent so the game does not remove it while the player is away.
        /// </summary>
        private void SpawnTargetVehicle(string modelName)
        {
            Model vehicleModel = new Model(modelName);
            if (!vehicleModel.IsValid || !vehicleModel.IsInCdImage)
            {
                vehicleModel = new Model("dinghy");
            }
            vehicleModel.LoadAndWait();
            _targetVehicle = new Vehicle(vehicleModel, _spawnLocation, _spawnHeading);
            _targetVehicle.IsPersistent = true;
            _targetVehicle.IsEngineOn = true;
        }

        /// <summary>
        /// The checks run in a fixed order. The debug key comes first and ends the callout by
        /// deleting entities. Then a missing player, then any dead ped or vehicle, each ending it
        /// normally. Only after these does the frame move on to route removal, the boarding gate
        /// and the scenario handler.
        /// </summary>
        private void ProcessCallout()
        {
            while (!_ended)
            {
                if (ShouldEnd())
                {
                    EndCalloutDebug();
                    return;
                }

                // Checked before any distance is read, since every later step measures from the
                // player's character.
                if (Game.LocalPlayer?.Character == null || !Game.LocalPlayer.Character.Exists())
                {
                    EndCallout();
                    return;
                }

                if (_scenePed != null && _scenePed.Exists() && _scenePed.IsDead)
                {
                    EndCallout();
                    return;
                }
                if (_secondaryPed != null && _secondaryPed.Exists() && _secondaryPed.IsDead)
                {
                    EndCallout();
                    return;
                }
                if (_targetVehicle != null && _targetVehicle.Exists() && _targetVehicle.IsDead)
                {
                    EndCallout();
                    return;
                }
                if (_playerBoat != null && _playerBoat.Exists() && _playerBoat.IsDead)
                {
                    EndCallout();
                    return;
                }

                // Measured to the fixed spawn point, not the target vehicle; the stolen-boat
                // handler replaces it with the distance to the moving boat.
                float distToScene = Game.LocalPlayer.Character.DistanceTo(_spawnLocation);

                // Turns off the patrol boat's route once the player is within 70 of the scene;
                // _routeRemoved makes this happen only once.
                if (!_routeRemoved && distToScene < 70f)
                {
                    RemoveBoatRoute();
                }

                // Until the player sits in the patrol boat, the frame yields here and no scenario
                // handler runs, however close the player is.
                if (!_sceneActive)
                {
                    if (Game.LocalPlayer.Character.CurrentVehicle == _playerBoat)
                    {
                        ActivateScene();
                        Game.DisplayNotification("~b~Scene active. Incident details are now live.");
                    }
                    else
                    {
                        GameFiber.Yield();
                        continue;
                    }
                }

                HandleOutcome(distToScene);

                // Waits more than 6000 ms after the first resolved tick. For example, resolved at
                // 100000 means the callout ends on the first tick after 106000. Handlers keep
                // running in the meantime, but their resolved steps are guarded and do not repeat.
                if (_sceneResolved)
                {
                    if (_endTimer == 0)
                    {
                        _endTimer = Game.GameTime;
                    }
                    else if (Game.GameTime - _endTimer > 6000)
                    {
                        EndCallout();
                        return;
                    }
                }

                GameFiber.Yield();
            }
        }

        /// <summary>
        /// Swaps the cyan marina blip for a red routed blip on the target vehicle. The blip is
        /// attached to the vehicle, so it follows a moving boat.
        /// </summary>
        private void ActivateScene()
        {
            _sceneActive = true;
            if (_playerBoatBlip != null && _playerBoatBlip.Exists())
            {
                _playerBoatBlip.IsRouteEnabled = false;
                _playerBoatBlip.Delete();
                _playerBoatBlip = null;
            }

            if (_targetVehicle != null && _targetVehicle.Exists())
            {
                _sceneBlip = _targetVehicle.AttachBlip();
                _sceneBlip.Color = System.Drawing.Color.Red;
                _sceneBlip.Scale = 0.8f;
                _sceneBlip.IsRouteEnabled = true;
            }

            Game.DisplayNotification("~b~Patrol boat boarded. Proceed to the coastal scene.");
        }

        private void HandleOutcome(float dist)
        {
            switch (_outcome)
            {
                case CoastalOutcome.StrandedBoater:
                    HandleStrandedBoater(dist);
                    break;
                case CoastalOutcome.StolenPoliceBoat:
                    HandleStolenPoliceBoat(dist);
                    break;
                case CoastalOutcome.DumpingEvidence:
                    HandleDumpingEvidence(dist);
                    break;
            }
        }

        /// <summary>
        /// Returns quietly while the boater or patrol boat is missing, and the loop keeps ticking.
        /// The first stage asks for the boater to be picked up; the second waits for the return to
        /// the marina.
        /// </summary>
        private void HandleStrandedBoater(float dist)
        {
            if (_scenePed == null || !_scenePed.Exists() || _playerBoat == null || !_playerBoat.Exists())
            {
                return;
            }

            if (!_strandedInviteAccepted)
            {
                // Distance here is to the fixed spawn point. The first dialogue line appears once
                // within 45.
                if (dist < 45f && !_dialogueStarted)
                {
                    _dialogueStarted = true;
                    _dialogueTimer = Game.GameTime;
                    Game.DisplaySubtitle("My engine failed. I cannot get back to shore.");
                    Game.DisplayNotification($"~y~Approach the boater. Press {PluginConfig.SearchKey} to offer a ride back to the marina.");
                }

                if (_dialogueStarted)
                {
                    uint elapsed = Game.GameTime - _dialogueTimer;
                    // The second line follows more than 3000 ms after the first.
                    if (elapsed > 3000 && !_dialogueStepTwo)
                    {
                        _dialogueStepTwo = true;
                        Game.DisplaySubtitle("I just need a ride back to the marina.");
                        Game.DisplayNotification("~b~Objective: take the stranded boater back to the marina.");
                    }
                    // The offer needs all three at once: within 25 of the spawn point, driving the
                    // patrol boat, and the key or controller binding. IsKeyDown is true on every
                    // frame the key is held, but the flag set below makes only the first one
                    // count.
                    if (dist < 25f && Game.LocalPlayer.Character.CurrentVehicle == _playerBoat &&
                        (Game.IsKeyDown(PluginConfig.SearchKey) || (PluginConfig.EnableControllerBindings && Game.IsControlJustPressed(0, PluginConfig.SearchController))))
                    {
                        _strandedInviteAccepted = true;
                        // Warps the boater into seat 0 of the patrol boat; the return stage only
                        // advances while the boater is still in that boat.
                        _scenePed.Tasks.EnterVehicle(_playerBoat, 0, EnterVehicleFlags.WarpIn | EnterVehicleFlags.WarpToEntryPoint);
                        Game.DisplayNotification("~g~Boater accepted. Return to the marina.");
                        Game.DisplaySubtitle("Proceed back to the marina and stop the boat.");
                    }
                }
            }
            else if (_strandedInviteAccepted && !_strandedReturned)
            {
                if (_scenePed != null && _scenePed.Exists() && _scenePed.CurrentVehicle == _playerBoat)
                {
                    float distToMarina = _playerBoat.DistanceTo(_playerBoatSpawn);
                    // The notice fires once, before the stricter stop test below.
                    if (distToMarina < 40f && !_marinaNotified)
                    {
                        // Shown once, the first tick the boat is within 40 of the marina.
                        _marinaNotified = true;
                        Game.DisplayNotification("~b~Close to marina. Slow down and stop the boat.");
                    }

                    // The boat counts as returned within 14 of the marina spawn point and at a
                    // speed below 2.
                    if (distToMarina < 14f && _playerBoat.Speed < 2f)
                    {
                        _strandedReturned = true;
                        Game.DisplaySubtitle("Thank you. I will take it from here.");
                        Game.DisplayNotification("~g~Boater returned safely to the marina.");

                        // Runs on its own fiber so its waits do not stall the main loop. It waits
                        // 1200 ms, makes the boater leave, waits 1200 ms, moves the ped to the
                        // walk-away point, waits 250 ms, then starts the walk with a 5000 ms
                        // timeout. The waits add up to 2650 ms, well inside the 6000 ms end delay,
                        // and each step checks first that the ped still exists.
                        GameFiber.StartNew(() =>
                        {
                            GameFiber.Wait(1200);
                            if (_scenePed != null && _scenePed.Exists())
                            {
                                _scenePed.Tasks.LeaveVehicle(LeaveVehicleFlags.None);
                                GameFiber.Wait(1200);
                                if (_scenePed != null && _scenePed.Exists())
                                {
                                    _scenePed.Position = _boaterWalkAwayPoint;
                                    GameFiber.Wait(250);
                                    _scenePed.Tasks.FollowNavigationMeshToPosition(_boaterWalkAwayPoint, BoaterWalkAwayHeading, 1.5f, 10f, 5000);
                                }
                            }
                        });

                        // Resolution is set at once, in parallel with the fiber. The boater's own
                        // dinghy is no longer needed and is deleted here.
                        _sceneResolved = true;
                        if (_targetVehicle != null && _targetVehicle.Exists())
                        {
                            _targetVehicle.Delete();
                        }
                    }
                }
            }
        }

        private void HandleStolenPoliceBoat(float dist)
        {
            if (_targetVehicle == null || !_targetVehicle.Exists() || _scenePed == null || !_scenePed.Exists())
            {
                return;
            }

            // The stolen boat moves, so the distance is measured to the boat, not to its spawn.
            dist = Game.LocalPlayer.Character.DistanceTo(_targetVehicle);

            // Runs on the first handled tick, which is the first tick after the player boards,
            // whatever the distance.
            if (!_stolenContainmentStarted)
            {
                _stolenContainmentStarted = true;
                _stolenTimer = Game.GameTime;
                Game.DisplaySubtitle("Stolen police boat in sight.");
                Game.DisplayNotification("~r~Objective: intercept the boat and force it to stop.");
                Game.DisplayNotification("~y~Suspects are armed. Keep pressure on the vessel.");
            }

            // Recomputed every tick; it is false if the driver has left the boat or entered
            // another vehicle.
            bool driverInVehicle = _scenePed.CurrentVehicle == _targetVehicle;
            bool passengerInVehicle = _secondaryPed != null && _secondaryPed.Exists() && _secondaryPed.CurrentVehicle == _targetVehicle;

            // Fixed offset from the spawn point (+320 X, -280 Y, same Z), so the escape target
            // stays the same even as the boat moves.
            Vector3 escapePoint = new Vector3(_spawnLocation.X + 320f, _spawnLocation.Y - 280f, _spawnLocation.Z);

            // One-shot notices at 90 and 60 from the boat.
            if (dist < 90f && !_stolenPressureNotified)
            {
                _stolenPressureNotified = true;
                Game.DisplayNotification("~y~Keep closing in. Do not let the boat escape.");
            }

            if (dist < 60f && !_dialogueStarted)
            {
                _dialogueStarted = true;
                Game.DisplaySubtitle("They are armed. Stay behind the vessel and apply pressure.");
                Game.DisplayNotification("~b~Maintain pursuit. Suspects may surrender if boxed in.");
            }

            // A fight or drive task is issued when the order changes, not every tick, so it is
            // not restarted. The driver attacks within 85 and heads for the escape point beyond it.
            if (!_stolenSurrenderStarted)
            {
                if (driverInVehicle)
                {
                    if (dist < 85f)
                    {
                        if (!_driverFightOrdered)
                        {
                            _driverFightOrdered = true;
                            _driverDriveOrdered = false;
                            _scenePed.Tasks.FightAgainst(Game.LocalPlayer.Character);
                        }
                    }
                    else if (!_driverDriveOrdered)
                    {
                        _driverDriveOrdered = true;
                        _driverFightOrdered = false;
                        _scenePed.Tasks.DriveToPosition(escapePoint, 30f, VehicleDrivingFlags.Emergency);
                    }
                }
                else
                {
                    // Once the driver is out of every vehicle and alive, the fight order is given
                    // once, together with the on-foot notice.
                    if (_scenePed.IsAlive && !_scenePed.IsInAnyVehicle(false))
                    {
                        if (!_driverOnFootNotified)
                        {
                            _driverOnFootNotified = true;
                            Game.DisplayNotification("~r~Driver is on foot. Arrest or neutralize the suspect.");
                            _scenePed.Tasks.FightAgainst(Game.LocalPlayer.Character);
                        }
                    }
                }

                if (passengerInVehicle)
                {
                    // The passenger is told to fight on the first tick it is aboard, at any
                    // distance.
                    if (!_passengerFightOrdered)
                    {
                        _passengerFightOrdered = true;
                        _secondaryPed.Tasks.FightAgainst(Game.LocalPlayer.Character);
                    }
                    if (dist < 120f && !_passengerHostileNotified)
                    {
                        // Shown once, the first tick the passenger is aboard and the player is
                        // within 120.
                        _passengerHostileNotified = true;
                        Game.DisplayNotification("~r~Passenger is hostile. Keep the boat moving and avoid being boxed in. Try to go front and slow down boat by hitting it!");
                    }
                }
            }

            // Surrender begins when the player is within 45 of the boat and the boat's speed is
            // below 6. After it starts, the fight and drive block above no longer runs, so no new
            // attack or escape orders are given.
            if (dist < 45f && _targetVehicle.Speed < 6f && !_stolenSurrenderStarted)
            {
                _stolenSurrenderStarted = true;
                _stolenSurrenderTimer = Game.GameTime;
                Game.DisplayNotification("~y~Suspects are boxed in. Hold position and wait for surrender.");
                Game.DisplaySubtitle("Do not ram further. Suspects are giving up.");
                if (_scenePed.CurrentVehicle == _targetVehicle)
                {
                    _scenePed.Tasks.LeaveVehicle(LeaveVehicleFlags.None);
                }
                // passengerInVehicle was computed earlier in this tick, so a passenger who left
                // during the tick is not ordered out again.
                if (passengerInVehicle && _secondaryPed.CurrentVehicle == _targetVehicle)
                {
                    _secondaryPed.Tasks.LeaveVehicle(LeaveVehicleFlags.None);
                }
            }

            if (_stolenSurrenderStarted)
            {
                // A suspect counts as out if it is null, no longer exists or is in no vehicle; a
                // deleted ped cannot block resolution.
                bool driverSafe = _scenePed == null || !_scenePed.Exists() || !_scenePed.IsInAnyVehicle(false);
                bool passengerSafe = _secondaryPed == null || !_secondaryPed.Exists() || !_secondaryPed.IsInAnyVehicle(false);

                if (driverSafe && passengerSafe)
                {
                    // Needs both suspects out and more than 3500 ms since surrender began. For
                    // example, surrender at t with both out by t+1000 resolves on the first tick
                    // after t+3500.
                    if (Game.GameTime - _stolenSurrenderTimer > 3500 && !_sceneResolved)
                    {
                        Game.DisplayNotification("~g~Suspects surrendered to marine units.");
                        Game.DisplaySubtitle("Suspects are in custody.");
                        _sceneResolved = true;
                    }
                }
                else if (!_stillInsideNotified)
                {
                    // Shown once, while a suspect is still aboard.
                    _stillInsideNotified = true;
                    Game.DisplayNotification("~y~Suspects are still inside the boat. Maintain containment.");
                }
            }
        }

        /// <summary>
        /// All distances here come from the loop and are measured to the spawn point. The evidence
        /// point lies about 16.1 from the spawn point (sqrt(14² + 8²)).
        /// </summary>
        private void HandleDumpingEvidence(float dist)
        {
            if (_scenePed == null || !_scenePed.Exists())
            {
                return;
            }

            // The dialogue starts once within 55, and its timer drives the later steps even if the
            // player moves away again.
            if (!_dialogueStarted && dist < 55f)
            {
                _dialogueStarted = true;
                _dialogueTimer = Game.GameTime;
                Game.DisplaySubtitle("You need to stay back. There is nothing here.");
                Game.DisplayNotification($"~y~Search the marked shoreline area. Press {PluginConfig.SearchKey} when close enough.");
            }

            if (_dialogueStarted)
            {
                uint elapsed = Game.GameTime - _dialogueTimer;
                if (elapsed > 3000 && !_dialogueStepTwo)
                {
                    _dialogueStepTwo = true;
                    Game.DisplaySubtitle("I was just cleaning gear. Leave it alone.");
                    Game.DisplayNotification("~b~The suspect is trying to distract you. Check the shoreline.");
                }
                // After more than 7000 ms the evidence blip appears, and only from then on can the
                // evidence be searched.
                if (elapsed > 7000 && !_evidencePromptShown)
                {
                    _evidencePromptShown = true;
                    CreateEvidenceBlip();
                    Game.DisplayNotification("~y~Evidence area marked. Move to the circle and search.");
                }
            }

            // The key hint is shown once within 22; the search itself needs the closer 18 below.
            if (_evidencePromptShown && !_evidenceCollected && dist < 22f && !_evidenceKeyNotified)
            {
                _evidenceKeyNotified = true;
                Game.DisplayNotification($"~y~Press {PluginConfig.SearchKey} to secure the evidence.");
            }

            // A key press within 18 secures the evidence and resolves the scene in the same tick.
            if (_evidencePromptShown && !_evidenceCollected && dist < 18f)
            {
                bool pressed = Game.IsKeyDown(PluginConfig.SearchKey) || (PluginConfig.EnableControllerBindings && Game.IsControlJustPressed(0, PluginConfig.SearchController));
                if (pressed)
                {
                    _evidenceCollected = true;
                    _sceneResolved = true;
                    Game.DisplayNotification("~g~Evidence secured.");
                    Game.DisplaySubtitle("Scene is secure. Awaiting cleanup.");
                }
            }
        }

        /// <summary>
        /// Returns without change if the blip already exists, so repeated calls do not stack blips.
        /// The area marker is drawn at scale 5.
        /// </summary>
        private void CreateEvidenceBlip()
        {
            if (_evidenceBlip != null && _evidenceBlip.Exists())
            {
                return;
            }
            _evidenceBlip = new Blip(_evidenceLocation);
            _evidenceBlip.Color = System.Drawing.Color.Yellow;
            _evidenceBlip.Scale = 5f;
        }

        /// <summary>
        /// The flag is set even when the blip is already gone, so the loop calls this only once.
        /// </summary>
        private void RemoveBoatRoute()
        {
            _routeRemoved = true;
            if (_playerBoatBlip != null && _playerBoatBlip.Exists())
            {
                _playerBoatBlip.IsRouteEnabled = false;
            }
        }

        /// <summary>
        /// True only while the debug end key is enabled in config and held down.
        /// </summary>
        private bool ShouldEnd()
        {
            return PluginConfig.EnableDebugEndKey && Game.IsKeyDown(PluginConfig.DebugEndKey);
        }

        /// <summary>
        /// The normal end. It returns at once if the callout has already ended, removes all three
        /// blips and dismisses both peds to the game. Both vehicles are left in the world. End()
        /// hands control back to LSPDFR.
        /// </summary>
        private void EndCallout()
        {
            if (_ended)
            {
                return;
            }

            _ended = true;
            if (_playerBoatBlip != null && _playerBoatBlip.Exists())
            {
                _playerBoatBlip.IsRouteEnabled = false;
                _playerBoatBlip.Delete();
                _playerBoatBlip = null;
            }
            if (_sceneBlip != null && _sceneBlip.Exists())
            {
                _sceneBlip.IsRouteEnabled = false;
                _sceneBlip.Delete();
                _sceneBlip = null;
            }
            if (_evidenceBlip != null && _evidenceBlip.Exists())
            {
                _evidenceBlip.Delete();
                _evidenceBlip = null;
            }
            if (_scenePed != null && _scenePed.Exists())
            {
                _scenePed.Dismiss();
            }
            if (_secondaryPed != null && _secondaryPed.Exists())
            {
                _secondaryPed.Dismiss();
            }

            Game.DisplayNotification("~g~Coastal Callout completed.");
            End();
        }

        /// <summary>
        /// The debug end shares the _ended guard with EndCallout. Unlike EndCallout, it deletes
        /// peds and vehicles through CleanupEntities rather than dismissing them.
        /// </summary>
        private void EndCalloutDebug()
        {
            if (_ended)
            {
                return;
            }
            _ended = true;
            CleanupEntities();
            Game.DisplayNotification("~r~Coastal Callout force ended (debug).");
            End();
        }

        private void CleanupEntities()
        {
            if (_playerBoatBlip != null && _playerBoatBlip.Exists())
            {
                _playerBoatBlip.IsRouteEnabled = false;
                _playerBoatBlip.Delete();
                _playerBoatBlip = null;
            }
            if (_sceneBlip != null && _sceneBlip.Exists())
            {
                _sceneBlip.IsRouteEnabled = false;
                _sceneBlip.Delete();
                _sceneBlip = null;
            }
            if (_evidenceBlip != null && _evidenceBlip.Exists())
            {
                _evidenceBlip.Delete();
                _evidenceBlip = null;
            }
            // The player may still be sitting in either boat, so these go through a helper that
            // does not delete an occupied vehicle.
            DeleteVehicleUnlessPlayerDriving(_playerBoat);
            DeleteVehicleUnlessPlayerDriving(_targetVehicle);
            if (_scenePed != null && _scenePed.Exists())
            {
                _scenePed.Delete();
            }
            if (_secondaryPed != null && _secondaryPed.Exists())
            {
                _secondaryPed.Delete();
            }
        }

        /// <summary>
        /// A vehicle the player is in, in any seat, is kept and only made non-persistent so the
        /// game may remove it later; any other existing vehicle is deleted at once.
        /// </summary>
        private void DeleteVehicleUnlessPlayerDriving(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists())
            {
                return;
            }
            bool playerInVehicle = Game.LocalPlayer.Character.Exists() && Game.LocalPlayer.Character.CurrentVehicle == vehicle;
            if (!playerInVehicle)
            {
                vehicle.Delete();
            }
            else
            {
                vehicle.IsPersistent = false;
            }
        }
    }
}
