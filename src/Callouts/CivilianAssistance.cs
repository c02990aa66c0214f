/*
 * Runs a civilian-assistance callout as a state machine. Before display it rolls one of five
 * variants and picks spawn points. On acceptance it spawns the civilian, plus a stalled car for
 * OutOfGas. Each Process tick then dispatches on _state to a prompt handler that waits for an
 * edge-triggered key press. Dialogue and scripted actions run on separate GameFiber threads that
 * hold _dialogueBusy while they sleep and advance _state when done. Rejection, a dead player or
 * civilian, a destroyed car, the debug key or a finished task all reach Cleanup, which runs once
 * and sets _cleanupRequested so the next tick calls End.
 */
using System;
using System.Drawing;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;
using Rage.Native;

namespace WestCoastCallouts.Callouts
{
    [CalloutInfo("CivilianAssistance", CalloutProbability.Medium)]
    internal class CivilianAssistance : LSPD_First_Response.Mod.Callouts.Callout
    {
        /// <summary>
        /// Phases read by Process. IntroDialogue and Ending have no case in the dispatch, so while
        /// in them the fiber that set them owns progress. Ended is written only by Cleanup.
        /// </summary>
        private enum CalloutState
        {
            WaitingForTalk,
            IntroDialogue,
            WaitingForAcceptReject,
            WaitingForLoadIntoVehicle,
            EscortToHome,
            GoToFuelPickup,
            ReturnToCar,
            RefuelAtCar,
            Ending,
            Ended
        }

        /// <summary>
        /// Chosen once per callout by PickVariant. OutOfGas is the only variant with a car and a
        /// fuel trip; the other four share the ride-home path and differ only in title and intro
        /// lines.
        /// </summary>
        private enum AssistVariant
        {
            RideHome,
            OutOfGas,
            BrokenCar,
            LostCash,
            LockedOut
        }

        /// <summary>
        /// One generator is shared by every instance. Each use in this class takes _rngLock first,
        /// since System.Random is not safe for concurrent calls.
        /// </summary>
        private static readonly Random _rng = new Random();
        private static readonly object _rngLock = new object();

        /// <summary>
        /// Reset to WaitingForTalk in OnCalloutAccepted. It is written both by Process handlers and
        /// by the dialogue fibers.
        /// </summary>
        private CalloutState _state = CalloutState.WaitingForTalk;
        /// <summary>
        /// Fixed in OnBeforeCalloutDisplayed, then read by spawning, dialogue, Process and Cleanup.
        /// </summary>
        private AssistVariant _variant;
        /// <summary>
        /// For OutOfGas, _pedSpawn is overwritten with _carSpawn. _homeSpawn is set only for the
        /// other variants, and _carSpawn only for OutOfGas.
        /// </summary>
        private SpawnPoint _pedSpawn;
        private SpawnPoint _homeSpawn;
        private SpawnPoint _carSpawn;
        /// <summary>
        /// Set only for OutOfGas, to one fixed world position.
        /// </summary>
        private Vector3 _fuelPickupPos;

        /// <summary>
        /// Cleanup nulls _ped and _civilianVehicle unless an OutOfGas run has set
        /// _allowVehicleDeparture.
        /// </summary>
        private Ped _ped;
        private Vehicle _civilianVehicle;
        /// <summary>
        /// Holds at most one route blip at a time; CreateRouteBlip replaces it.
        /// </summary>
        private Blip _pedBlip;
        private Blip _objectiveBlip;

        /// <summary>
        /// _introPlayed and _decisionShown make the accept/reject prompt appear after the intro and
        /// fire once. _accepted gates every handler after the decision. _fuelPickedUp separates the
        /// two halves of the fuel trip.
        /// </summary>
        private bool _introPlayed;
        private bool _decisionShown;
        private bool _accepted;
        private bool _fuelPickedUp;
        /// <summary>
        /// _cleanupRequested makes Cleanup run once, stops MainLoop and makes the next Process tick
        /// call End.
        /// </summary>
        private bool _cleanupRequested;
        /// <summary>
        /// True while a dialogue fiber runs. Every prompt handler returns early while it is set, so
        /// a second press cannot start an overlapping fiber.
        /// </summary>
        private bool _dialogueBusy;
        /// <summary>
        /// Set at the end of RunFuelDropoffFlow; it makes Cleanup keep its entity references.
        /// </summary>
        private bool _allowVehicleDeparture;
        /// <summary>
        /// Each route-removal flag fires once per callout. The destination flag is shared by every
        /// later destination and is not cleared again after acceptance.
        /// </summary>
        private bool _routeRemovedNearScene;
        private bool _routeRemovedNearDestination;
        /// <summary>
        /// Previous up/down state for the four input edge detectors. Each helper returns true only
        /// on the call where its input goes from up to down.
        /// </summary>
        private bool _talkWasDown;
        private bool _acceptWasDown;
        private bool _rejectWasDown;
        private bool _endWasDown;
        /// <summary>
        /// TalkInteractDistance is a 3D distance in meters between the player and the civilian.
        /// HomeDropRadius is measured from the player's vehicle to the home point. HomeStopSpeed is
        /// compared with Vehicle.Speed.
        /// </summary>
        private const float TalkInteractDistance = 5.5f;
        private const float HomeDropRadius = 8.5f;
        private const float HomeStopSpeed = 1.5f;

        /// <summary>
        /// Immutable pair of a world position and a heading in degrees, used for every spawn and
        /// destination table.
        /// </summary>
        private readonly struct SpawnPoint
        {
            public readonly Vector3 Pos;
            public readonly float Heading;

            public SpawnPoint(Vector3 pos, float heading)
            {
                Pos = pos;
                Heading = heading;
            }
        }

        /// <summary>
        /// One name is picked per callout in SpawnEntities. A name that fails the checks in
        /// LoadModel is not loaded, but the Ped is still constructed with it.
        /// </summary>
        private static readonly string[] PedModels =
        {
            "a_m_y_business_01",
            "a_m_y_business_02",
            "a_m_m_business_01",
            "a_m_y_stbla_02",
            "a_m_y_smartcaspat_01",
            "a_f_y_business_01",
            "a_f_y_business_02",
            "a_m_m_skidrow_01",
            "a_m_y_runner_01"
        };

        /// <summary>
        /// Models for the stalled car, used only by the OutOfGas variant.
        /// </summary>
        private static readonly string[] VehicleModels =
        {
            "ASEA",
            "PRIMO",
            "INGOT",
            "STANIER",
            "EMPEROR",
            "FUGITIVE",
            "ASTEROPE",
            "TAILGATER",
            "BUFFALO"
        };

        /// <summary>
        /// Where the civilian waits. Picked through PickIndex with _lastPedIndex, so the same point
        /// is never drawn twice in a row.
        /// </summary>
        private static readonly SpawnPoint[] PedSpawnPoints =
        {
            new SpawnPoint(new Vector3(446.25f, -2135.84f, 16.94f), 138.33f),
            new SpawnPoint(new Vector3(332.49f, -1886.5f, 25.68f), 50.96f),
            new SpawnPoint(new Vector3(460.85f, -1268.57f, 29.72f), 271.04f),
            new SpawnPoint(new Vector3(492.71f, -893.26f, 25.46f), 269.5f),
            new SpawnPoint(new Vector3(449.25f, -816.18f, 27.79f), 181.34f),
            new SpawnPoint(new Vector3(414.12f, -668.39f, 29.03f), 178.75f),
            new SpawnPoint(new Vector3(596.05f, -57.31f, 73.78f), 204.44f),
            new SpawnPoint(new Vector3(690.72f, -124.29f, 74.52f), 24.55f),
            new SpawnPoint(new Vector3(1313.71f, -264.2f, 93.7f), 122.1f),
            new SpawnPoint(new Vector3(887.97f, 532.8f, 123.96f), 257.17f),
            new SpawnPoint(new Vector3(-987.12f, 412.8f, 74.36f), 199.75f),
            new SpawnPoint(new Vector3(-1555.67f, 2135.68f, 56.78f), 331.95f),
        };

        /// <summary>
        /// Drop-off points for the ride-home variants. Only Pos is read, by the arrival check and
        /// the marker; Heading is not used.
        /// </summary>
        private static readonly SpawnPoint[] HomeSpawnPoints =
        {
            new SpawnPoint(new Vector3(316.52f, -2030.99f, 20.34f), 231.32f),
            new SpawnPoint(new Vector3(230.09f, -1715.74f, 28.78f), 322.74f),
            new SpawnPoint(new Vector3(229.97f, -1397.2f, 30.25f), 239.63f),
            new SpawnPoint(new Vector3(314.17f, -822.55f, 28.91f), 341.9f),
            new SpawnPoint(new Vector3(793.12f, -170.16f, 73.31f), 244.44f),
            new SpawnPoint(new Vector3(1090.97f, -419.02f, 66.76f), 172.2f),
            new SpawnPoint(new Vector3(1157.78f, -481.05f, 65.7f), 275.49f),
            new SpawnPoint(new Vector3(964.9f, -133.28f, 74.13f), 326.46f),
            new SpawnPoint(new Vector3(919.07f, 46.64f, 80.66f), 327.51f),
            new SpawnPoint(new Vector3(15.29f, 374.18f, 111.93f), 55.63f),
            new SpawnPoint(new Vector3(-403.16f, 347.43f, 108.16f), 98.18f),
            new SpawnPoint(new Vector3(-3142.52f, 1099.74f, 20.45f), 150.77f),
        };

        /// <summary>
        /// Stalled-car points for OutOfGas. The civilian also spawns here and is then moved to the
        /// car's front.
        /// </summary>
        private static readonly SpawnPoint[] CarSpawnPoints =
        {
            new SpawnPoint(new Vector3(283.97f, -1464.22f, 28.89f), 50.42f),
            new SpawnPoint(new Vector3(446.5f, -541.06f, 27.97f), 320.3f),
            new SpawnPoint(new Vector3(672.72f, -224.27f, 43.76f), 327.37f),
            new SpawnPoint(new Vector3(519.01f, -171.76f, 54.63f), 6.69f),
            new SpawnPoint(new Vector3(-1448.87f, 120.93f, 51.91f), 175.53f),
            new SpawnPoint(new Vector3(-2025.53f, -384.83f, 10.8f), 94.26f),
            new SpawnPoint(new Vector3(-2427.66f, -239.86f, 15.84f), 60.99f),
            new SpawnPoint(new Vector3(-2632.52f, -89.75f, 18.51f), 39.07f),
            new SpawnPoint(new Vector3(-3035.99f, 474.03f, 6.33f), 164.03f),
            new SpawnPoint(new Vector3(-3002.98f, 1287.31f, 31.77f), 331.18f),
            new SpawnPoint(new Vector3(-3035.68f, 1448.86f, 25.76f), 139.66f),
            new SpawnPoint(new Vector3(-2978.71f, 2067.1f, 39.68f), 332.63f),
            new SpawnPoint(new Vector3(-1912.89f, 2365.77f, 34.12f), 289.71f),
            new SpawnPoint(new Vector3(-1492.41f, 1765.86f, 88.02f), 147.05f),
        };

        /// <summary>
        /// Static, so the last pick carries across callout instances. The start value -1 matches no
        /// index, so the first draw accepts any index.
        /// </summary>
        private static int _lastPedIndex = -1;
        private static int _lastHomeIndex = -1;
        private static int _lastCarIndex = -1;

        /// <summary>
        /// Built once in OnBeforeCalloutDisplayed and reused as the callout message, the first
        /// route blip's name and the dispatch text.
        /// </summary>
        private string _scenarioTitle;

        /// <summary>
        /// Returns false, so the callout is not offered, when it is disabled in config or the
        /// configured chance roll fails. Otherwise it fixes the variant and locations before the
        /// player sees the callout.
        /// </summary>
        public override bool OnBeforeCalloutDisplayed()
        {
            if (!PluginConfig.CivilianAssistanceEnabled || !PluginConfig.RollChance(PluginConfig.CivilianAssistanceChance))
                return false;

            // The ped point is drawn for every variant, so _lastPedIndex advances even when
            // OutOfGas replaces _pedSpawn below.
            _variant = PickVariant();
            _pedSpawn = PedSpawnPoints[PickIndex(PedSpawnPoints.Length, ref _lastPedIndex)];

            switch (_variant)
            {
                case AssistVariant.RideHome:
                case AssistVariant.BrokenCar:
                case AssistVariant.LostCash:
                case AssistVariant.LockedOut:
                    _homeSpawn = HomeSpawnPoints[PickIndex(HomeSpawnPoints.Length, ref _lastHomeIndex)];
                    break;
                case AssistVariant.OutOfGas:
                    _carSpawn = CarSpawnPoints[PickIndex(CarSpawnPoints.Length, ref _lastCarIndex)];
                    // The civilian stands at the stalled car, so the callout position, area blip
                    // and distance check all point at the car.
                    _pedSpawn = _carSpawn;
                    // One fixed pickup point, whichever car point was drawn.
                    _fuelPickupPos = new Vector3(-2094.79f, -321.86f, 12.63f);
                    break;
            }

            _scenarioTitle = GetScenarioTitle(_variant);
            CalloutMessage = _scenarioTitle;
            CalloutPosition = _pedSpawn.Pos;
            CalloutAdvisory = LocalizationManager.T("A civilian needs police assistance.", "Ein Zivilist benötigt polizeiliche Hilfe.");
            // Shows a 35 m area blip before acceptance. AddMinimumDistanceCheck keeps the callout
            // from being offered while the player is within 20 m of the scene.
            ShowCalloutAreaBlipBeforeAccepting(_pedSpawn.Pos, 35f);
            AddMinimumDistanceCheck(20f, _pedSpawn.Pos);
            return base.OnBeforeCalloutDisplayed();
        }

        /// <summary>
        /// Spawns entities and blips, resets the per-run flags, then starts MainLoop. On any
        /// exception it logs, runs Cleanup and returns false instead of the base result.
        /// </summary>
        public override bool OnCalloutAccepted()
        {
            try
            {
                SpawnEntities();
                CreatePedBlip();
                // Both targets equal _pedSpawn.Pos after OnBeforeCalloutDisplayed; the OutOfGas
                // branch reads _carSpawn directly.
                if (_variant == AssistVariant.OutOfGas)
                {
                    CreateRouteBlip(_carSpawn.Pos, _scenarioTitle);
                }
                else
                {
                    CreateRouteBlip(_pedSpawn.Pos, _scenarioTitle);
                }

                // The flags are reset after spawning and before MainLoop starts, so the first
                // Process tick sees a fresh WaitingForTalk run.
                _state = CalloutState.WaitingForTalk;
                _introPlayed = false;
                _decisionShown = false;
                _accepted = false;
                _fuelPickedUp = false;
                _cleanupRequested = false;
                _dialogueBusy = false;
                _routeRemovedNearScene = false;
                _routeRemovedNearDestination = false;

                Game.DisplayNotification(LocalizationManager.T("~b~Dispatch:~s~ " + _scenarioTitle + ".", "~b~Einsatzleitung:~s~ " + _scenarioTitle + "."));
                GameFiber.StartNew(MainLoop);
                return base.OnCalloutAccepted();
            }
            catch (Exception ex)
            {
                Game.LogTrivial($"[WestCoastCallouts] CivilianAssistance accept error: {ex}");
                Cleanup();
                return false;
            }
        }

        /// <summary>
        /// Runs Cleanup before the base call. Cleanup returns at once if it has already run.
        /// </summary>
        public override void OnCalloutNotAccepted()
        {
            Cleanup();
            base.OnCalloutNotAccepted();
        }

        public override void End()
        {
            // When reached from the _cleanupRequested check in Process, this Cleanup call returns
            // immediately and only base.End does work.
            Cleanup();
            base.End();
        }

        /// <summary>
        /// Each tick runs the base logic, then the ending checks in a fixed order, then the
        /// scene-route check, then one handler chosen by _state.
        /// </summary>
        public override void Process()
        {
            base.Process();

            // Once Cleanup has run, _ped and the blips may be null, so no handler below may run;
            // the callout is ended here, whichever path ran Cleanup.
            if (_cleanupRequested)
            {
                End();
                return;
            }

            // The debug end key is edge-detected, so holding it fires once. EndCalloutImmediately
            // runs Cleanup and End in the same tick.
            if (PluginConfig.EnableDebugEndKey && IsEndPressed())
            {
                Game.DisplayNotification(LocalizationManager.T("Civilian Assistance ended.", "Zivilistenhilfe beendet."));
                EndCalloutImmediately();
                return;
            }

            // A missing or dead player, a missing or dead civilian, or a destroyed OutOfGas car
            // each call Cleanup and return. End follows on the next tick through the
            // _cleanupRequested check.
            if (!PlayerExistsAlive())
            {
                Cleanup();
                return;
            }

            if (_ped == null || !_ped.Exists() || _ped.IsDead)
            {
                Cleanup();
                return;
            }

            // Only a car that still exists but is dead ends the callout here. A car that no longer
            // exists is handled by the fuel handlers.
            if (_variant == AssistVariant.OutOfGas && _civilianVehicle != null && _civilianVehicle.Exists() && _civilianVehicle.IsDead)
            {
                Cleanup();
                return;
            }

            // Runs before the dispatch, so the first route blip is already gone by the time the
            // player is close enough to talk.
            RemoveSceneRouteIfClose();

            // IntroDialogue, Ending and Ended have no case here. In those states only the checks
            // above run.
            switch (_state)
            {
                case CalloutState.WaitingForTalk:
                    HandleIntroPrompt();
                    break;

                case CalloutState.WaitingForAcceptReject:
                    HandleDecisionPrompt();
                    break;

                case CalloutState.WaitingForLoadIntoVehicle:
                    HandleLoadIntoVehiclePrompt();
                    break;

                case CalloutState.EscortToHome:
                    HandleHomeArrivalPrompt();
                    break;

                case CalloutState.GoToFuelPickup:
                    HandleFuelPickupPrompt();
                    break;

                case CalloutState.ReturnToCar:
                    HandleReturnToCarPrompt();
                    break;

                case CalloutState.RefuelAtCar:
                    HandleRefuelPrompt();
                    break;
            }
        }

        /// <summary>
        /// Keeps a fiber alive, yielding every frame, until Cleanup sets _cleanupRequested. It
        /// changes no state itself.
        /// </summary>
        private void MainLoop()
        {
            while (!_cleanupRequested)
            {
                GameFiber.Yield();
            }
        }

        /// <summary>
        /// Loads a random ped model and spawns a persistent civilian held still at _pedSpawn. For
        /// OutOfGas it also spawns a persistent car with the engine off and hazards on, then moves
        /// the civilian to the car's front and issues the stand-still task again after the move.
        /// </summary>
        private void SpawnEntities()
        {
            Model pedModel = new Model(PickRandom(PedModels));
            LoadModel(pedModel);
            _ped = new Ped(pedModel, _pedSpawn.Pos, _pedSpawn.Heading);
            _ped.IsPersistent = true;
            _ped.IsInvincible = false;
            _ped.Armor = 0;
            // Keeps ambient world events from overriding the civilian's scripted tasks.
            _ped.BlockPermanentEvents = true;
            _ped.KeepTasks = true;
            FreezePedAtScene();

            if (_variant == AssistVariant.OutOfGas)
            {
                Model vehicleModel = new Model(PickRandom(VehicleModels));
                LoadModel(vehicleModel);
                _civilianVehicle = new Vehicle(vehicleModel, _carSpawn.Pos, _carSpawn.Heading);
                _civilianVehicle.IsPersistent = true;
                _civilianVehicle.IsDriveable = true;
                SetVehicleEngine(_civilianVehicle, false);
                TrySetHazards(_civilianVehicle, true);
                PositionPedAtVehicleFront();
                FreezePedAtScene();
                // Blocks the accepting fiber for 200 ms after the car is spawned and the civilian
                // is placed.
                GameFiber.Sleep(200);
            }
        }

        /// <summary>
        /// Places the civilian in front of the car, facing the car's heading. If the offset call
        /// throws, it falls back to 1.7 m along the forward vector without changing heading. If
        /// that also throws, the civilian stays where it spawned.
        /// </summary>
        private void PositionPedAtVehicleFront()
        {
            if (_ped == null || !_ped.Exists() || _civilianVehicle == null || !_civilianVehicle.Exists())
                return;

            try
            {
                // 1.4m in front
                Vector3 pos = _civilianVehicle.GetOffsetPositionFront(1.4f);
                _ped.Position = pos;
                _ped.Heading = _civilianVehicle.Heading;
            }
            catch
            {
                try
                {
                    _ped.Position = _civilianVehicle.Position + _civilianVehicle.ForwardVector * 1.7f;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Offsets a point by forward and right distances rotated by a heading in degrees, plus a
        /// vertical lift. With heading 0, forward 2 and right 0, x is unchanged and y drops by 2.
        /// With heading 90 the same call adds 2 to x and leaves y unchanged, since cos 90 is 0.
        /// </summary>
        private Vector3 GetOffsetPosition(Vector3 origin, float headingDeg, float forward, float right, float up)
        {
            double rad = headingDeg * Math.PI / 180.0;
            float x = origin.X + (float)(Math.Sin(rad) * forward) + (float)(Math.Cos(rad) * right);
            float y = origin.Y - (float)(Math.Cos(rad) * forward) + (float)(Math.Sin(rad) * right);
            return new Vector3(x, y, origin.Z + up);
        }

        /// <summary>
        /// Clears the civilian's tasks and gives it a stand-still task with -1 as the duration. If
        /// the native call throws, the fallback only clears tasks.
        /// </summary>
        private void FreezePedAtScene()
        {
            if (_ped == null || !_ped.Exists())
                return;

            try
            {
                _ped.BlockPermanentEvents = true;
                _ped.KeepTasks = true;
                _ped.Tasks.ClearImmediately();
                
                dynamic nativeTyped = NativeFunction.Natives;
                nativeTyped.TASK_STAND_STILL(_ped, -1);
            }
            catch
            {
                try
                {
                    _ped.Tasks.ClearImmediately();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Replaces any existing civilian blip with a yellow one attached to _ped. It needs _ped to
        /// be set, so it runs after SpawnEntities. An exception here reaches the catch in
        /// OnCalloutAccepted.
        /// </summary>
        private void CreatePedBlip()
        {
            try
            {
                if (_pedBlip != null && _pedBlip.Exists())
                    _pedBlip.Delete();
            }
            catch
            {
            }

            _pedBlip = _ped.AttachBlip();
            _pedBlip.Color = Color.Yellow;
            _pedBlip.Name = "Civilian in Need";
            _pedBlip.Scale = 0.70f;
        }

        /// <summary>
        /// Clears the previous objective blip first, so only one orange route is shown at a time.
        /// It then places a named blip with a GPS route at the position.
        /// </summary>
        private void CreateRouteBlip(Vector3 position, string name)
        {
            ClearObjectiveBlip();
            _objectiveBlip = new Blip(position);
            _objectiveBlip.Color = Color.Orange;
            _objectiveBlip.Name = name;
            _objectiveBlip.Scale = 0.85f;
            _objectiveBlip.EnableRoute(Color.Orange);
        }

        /// <summary>
        /// Deletes the objective blip if it exists. The field is nulled even if Delete throws.
        /// </summary>
        private void ClearObjectiveBlip()
        {
            try
            {
                if (_objectiveBlip != null && _objectiveBlip.Exists())
                    _objectiveBlip.Delete();
            }
            catch
            {
            }

            _objectiveBlip = null;
        }

        /// <summary>
        /// Removes the initial route once the player is within 25 m (2D) of the civilian. Talking
        /// needs 5.5 m, and this check runs first on each tick. So it fires before any later route
        /// blip exists, and it only ever removes the scene route.
        /// </summary>
        private void RemoveSceneRouteIfClose()
        {
            if (_routeRemovedNearScene)
                return;

            if (_ped == null || !_ped.Exists())
                return;

            Ped local = Game.LocalPlayer.Character;
            if (local.DistanceTo2D(_ped) <= 25f)
            {
                _routeRemovedNearScene = true;
                ClearObjectiveBlip();
            }
        }

        /// <summary>
        /// Clears the current route blip once the player is within radius (2D) of the target. Its
        /// flag is shared: after the fuel pickup sets it, the calls for the stranded car do
        /// nothing, and that car's route stays until Cleanup.
        /// </summary>
        private void RemoveDestinationRouteIfClose(Vector3 target, float radius = 25f)
        {
            if (_routeRemovedNearDestination)
                return;

            if (Game.LocalPlayer.Character.DistanceTo2D(target) <= radius)
            {
                _routeRemovedNearDestination = true;
                ClearObjectiveBlip();
            }
        }

        /// <summary>
        /// Within 5.5 m it shows the talk hint on each tick. On a fresh press it switches to
        /// IntroDialogue before starting the fiber. Later ticks then have no case to dispatch, so
        /// the dialogue cannot start twice.
        /// </summary>
        private void HandleIntroPrompt()
        {
            if (_dialogueBusy)
                return;

            if (Vector3.Distance(Game.LocalPlayer.Character.Position, _ped.Position) > TalkInteractDistance)
                return;

            Game.DisplayHelp(LocalizationManager.T($"Press ~y~{PluginConfig.TalkKey}~s~ to talk.", $"Drücken Sie ~y~{PluginConfig.TalkKey}~s~, um zu sprechen."));
            if (IsTalkPressed())
            {
                _state = CalloutState.IntroDialogue;
                GameFiber.StartNew(RunIntroDialogue);
            }
        }

        /// <summary>
        /// Shows the accept/reject hint once the intro has finished; _decisionShown makes the
        /// choice one-shot. Accept is checked first, so if both keys go down on the same tick the
        /// call is accepted. Accept leaves _state to RunAcceptedFlow. Reject sets Ending, so
        /// Process dispatches nothing while RunRejectedFlow runs.
        /// </summary>
        private void HandleDecisionPrompt()
        {
            if (_dialogueBusy || !_introPlayed || _decisionShown)
                return;

            if (Vector3.Distance(Game.LocalPlayer.Character.Position, _ped.Position) > TalkInteractDistance)
                return;

            Game.DisplayHelp(LocalizationManager.T($"Press ~g~{PluginConfig.NegotiateKey}~s~ to accept, or ~r~{PluginConfig.SearchKey}~s~ to reject.", $"Drücken Sie ~g~{PluginConfig.NegotiateKey}~s~, um zu akzeptieren, oder ~r~{PluginConfig.SearchKey}~s~, um abzulehnen."));
            if (IsAcceptPressed())
            {
                _decisionShown = true;
                _accepted = true;
                GameFiber.StartNew(RunAcceptedFlow);
            }
            else if (IsRejectPressed())
            {
                _decisionShown = true;
                _accepted = false;
                _state = CalloutState.Ending;
                GameFiber.StartNew(RunRejectedFlow);
            }
        }

        /// <summary>
        /// Requires the player to be in a vehicle and then within 5.5 m of the civilian. The
        /// vehicle read here is the one the fiber loads the civilian into.
        /// </summary>
        private void HandleLoadIntoVehiclePrompt()
        {
            if (_dialogueBusy || !_accepted)
                return;

            // A player on foot sees this hint on every tick, whatever the distance to the
            // civilian.
            Vehicle playerVehicle = Game.LocalPlayer.Character.CurrentVehicle;
            if (playerVehicle == null || !playerVehicle.Exists())
            {
                Game.DisplayHelp(LocalizationManager.T("Get into a vehicle before transporting the civilian.", "Steigen Sie in ein Fahrzeug ein, bevor Sie den Zivilisten transportieren."));
                return;
            }

            if (Vector3.Distance(Game.LocalPlayer.Character.Position, _ped.Position) > TalkInteractDistance)
                return;

            Game.DisplayHelp(LocalizationManager.T($"Press ~y~{PluginConfig.TalkKey}~s~ to bring the civilian into the vehicle.", $"Drücken Sie ~y~{PluginConfig.TalkKey}~s~, um den Zivilisten ins Fahrzeug zu bringen."));
            if (IsTalkPressed())
            {
                // The fiber sets _dialogueBusy itself and clears it in finally. An exception in
                // the scripted steps therefore still unblocks the handlers.
                GameFiber.StartNew(delegate
                {
                    _dialogueBusy = true;

                    try
                    {
                        ForcePedFacePlayer();
                        PlayDialogueLine(LocalizationManager.T("~b~Officer:~s~ Come with me.", "~b~Officer:~s~ Kommen Sie mit mir."), 1800);
                        GameFiber.Sleep(900);

                        TryPutPedIntoVehicle(playerVehicle);
                        GameFiber.Sleep(800);

                        Game.DisplaySubtitle(LocalizationManager.T("~b~Civilian:~s~ Thank you, officer.", "~b~Zivilist:~s~ Danke, Officer."), 1800);
                        GameFiber.Sleep(900);

                        // The escort begins after the load attempt, whether or not the civilian
                        // ended up inside.
                        _state = CalloutState.EscortToHome;
                        // Replaces the home route created in RunAcceptedFlow with a new one at the
                        // same position.
                        CreateRouteBlip(_homeSpawn.Pos, "Civilian Home");
                        Game.DisplayNotification(LocalizationManager.T("Drive the civilian home.", "Bringen Sie den Zivilisten nach Hause."));
                    }
                    finally
                    {
                        _dialogueBusy = false;
                    }
                });
            }
        }

        /// <summary>
        /// Sleeps, so it runs on a fiber. It gives each entry in seatAttempts a 1.2 s enter task
        /// and stops as soon as the civilian is inside. If all five fail, that takes about 6.2 s
        /// including the first 200 ms pause. It then warps the civilian to seat 0.
        /// </summary>
        private void TryPutPedIntoVehicle(Vehicle vehicle)
        {
            if (_ped == null || !_ped.Exists() || vehicle == null || !vehicle.Exists())
                return;

            try
            {
                _ped.Tasks.ClearImmediately();
            }
            catch
            {
            }

            try
            {
                ForcePedFacePlayer();
            }
            catch
            {
            }

            GameFiber.Sleep(200);

            // Tried in this order. The loop exits early on the first seat that leaves the civilian
            // inside the vehicle.
            int[] seatAttempts = { 0, 1, 2, 3, -1 };

            foreach (int seat in seatAttempts)
            {
                try
                {
                    _ped.Tasks.EnterVehicle(vehicle, seat);
                    GameFiber.Sleep(1200);

                    if (_ped.IsInVehicle(vehicle, false))
                        return;
                }
                catch
                {
                }
            }

            try
            {
                _ped.WarpIntoVehicle(vehicle, 0);
            }
            catch
            {
            }

            // Last attempt: moves the civilian 1.5 m along world +Y from the car and warps again.
            // Every step swallows exceptions, so the method can return with the civilian still
            // outside.
            if (!_ped.IsInVehicle(vehicle, false))
            {
                try
                {
                    _ped.Position = vehicle.Position + new Vector3(0f, 1.5f, 0f);
                    _ped.WarpIntoVehicle(vehicle, 0);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Acts only while the player is in a vehicle, and draws the marker on each such tick. The
        /// vehicle must be within 8.5 m of the home point and at or below 1.5 speed. For example, 6
        /// m away at speed 3 shows the stop hint, while 6 m away at speed 1.0 shows the drop-off
        /// hint.
        /// </summary>
        private void HandleHomeArrivalPrompt()
        {
            if (_dialogueBusy || !_accepted)
                return;

            Vehicle playerVehicle = Game.LocalPlayer.Character.CurrentVehicle;
            if (playerVehicle == null || !playerVehicle.Exists())
                return;

            DrawHomeDropCircle();

            if (Vector3.Distance(playerVehicle.Position, _homeSpawn.Pos) > HomeDropRadius)
                return;

            if (playerVehicle.Speed > HomeStopSpeed)
            {
                Game.DisplayHelp(LocalizationManager.T("Stop the vehicle at the home point.", "Halten Sie das Fahrzeug am Zielpunkt an."));
                return;
            }

            Game.DisplayHelp(LocalizationManager.T($"Press ~y~{PluginConfig.TalkKey}~s~ to drop the civilian off.", $"Drücken Sie ~y~{PluginConfig.TalkKey}~s~, um den Zivilisten abzusetzen."));
            if (IsTalkPressed())
            {
                // Does not change _state. The dropoff fiber ends with Cleanup, which sets Ended.
                GameFiber.StartNew(RunHomeDropoffFlow);
            }
        }

        /// <summary>
        /// Draws a translucent yellow marker 2.2 m wide, 1 m below the home point. Any native error
        /// is ignored, so a failed draw never stops the escort.
        /// </summary>
        private void DrawHomeDropCircle()
        {
            try
            {
                dynamic nativeTyped = NativeFunction.Natives;
                nativeTyped.DRAW_MARKER(
                    1,
                    _homeSpawn.Pos.X, _homeSpawn.Pos.Y, _homeSpawn.Pos.Z - 1f,
                    0f, 0f, 0f,
                    0f, 0f, 0f,
                    2.2f, 2.2f, 0.7f,
                    255, 255, 0, 90,
                    false, false, 2, false, "", "", false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The player character must be within 3 m of the fixed pickup point, whether on foot or in
        /// a vehicle.
        /// </summary>
        private void HandleFuelPickupPrompt()
        {
            if (_dialogueBusy || !_accepted || _fuelPickedUp)
                return;

            if (Vector3.Distance(Game.LocalPlayer.Character.Position, _fuelPickupPos) > 3f)
                return;

            RemoveDestinationRouteIfClose(_fuelPickupPos, 18f);
            Game.DisplayHelp(LocalizationManager.T($"Press ~y~{PluginConfig.TalkKey}~s~ to get the fuel.", $"Drücken Sie ~y~{PluginConfig.TalkKey}~s~, um den Kraftstoff zu holen."));
            if (IsTalkPressed())
            {
                GameFiber.StartNew(RunFuelPickupFlow);
            }
        }

        /// <summary>
        /// Ends the callout if the car is gone. Otherwise, within 3 m of the car, a press runs
        /// RunFuelDropoffFlow, which finishes the callout.
        /// </summary>
        private void HandleReturnToCarPrompt()
        {
            if (_dialogueBusy || !_accepted || !_fuelPickedUp)
                return;

            if (_civilianVehicle == null || !_civilianVehicle.Exists())
            {
                Cleanup();
                return;
            }

            if (Vector3.Distance(Game.LocalPlayer.Character.Position, _civilianVehicle.Position) > 3f)
                return;

            RemoveDestinationRouteIfClose(_civilianVehicle.Position, 18f);
            Game.DisplayHelp(LocalizationManager.T($"Press ~y~{PluginConfig.TalkKey}~s~ to refuel the vehicle.", $"Drücken Sie ~y~{PluginConfig.TalkKey}~s~, um das Fahrzeug zu betanken."));
            if (IsTalkPressed())
            {
                GameFiber.StartNew(RunFuelDropoffFlow);
            }
        }

        /// <summary>
        /// Same checks as HandleReturnToCarPrompt, without the _fuelPickedUp gate, and it starts
        /// the same dropoff fiber.
        /// </summary>
        private void HandleRefuelPrompt()
        {
            if (_dialogueBusy || !_accepted)
                return;

            if (_civilianVehicle == null || !_civilianVehicle.Exists())
            {
                Cleanup();
                return;
            }

            if (Vector3.Distance(Game.LocalPlayer.Character.Position, _civilianVehicle.Position) > 3f)
                return;

            RemoveDestinationRouteIfClose(_civilianVehicle.Position, 18f);
            Game.DisplayHelp(LocalizationManager.T($"Press ~y~{PluginConfig.TalkKey}~s~ to give the fuel to the civilian.", $"Drücken Sie ~y~{PluginConfig.TalkKey}~s~, um dem Zivilisten den Kraftstoff zu geben."));
            if (IsTalkPressed())
            {
                GameFiber.StartNew(RunFuelDropoffFlow);
            }
        }

        /// <summary>
        /// Plays three fixed lines, then the variant's three lines, each through PlayDialogueLine.
        /// With these durations the fiber blocks about 10.8 s (1900 + 1500 + 1700 + 3 × 1900 ms).
        /// Only then does it set _introPlayed and WaitingForAcceptReject, which together open the
        /// decision prompt.
        /// </summary>
        private void RunIntroDialogue()
        {
            _dialogueBusy = true;

            ForcePedFacePlayer();

            PlayDialogueLine(LocalizationManager.T("~b~Officer:~s~ Are you the one who called 911?", "~b~Officer:~s~ Sind Sie die Person, die 911 gerufen hat?"), 2200);
            PlayDialogueLine(LocalizationManager.T("~b~Civilian:~s~ Yes, officer.", "~b~Civilian:~s~ Ja, Officer."), 1800);
            PlayDialogueLine(LocalizationManager.T("~b~Officer:~s~ Tell me what is going on.", "~b~Officer:~s~ Erklären Sie mir, was passiert ist."), 2000);

            foreach (var line in GetScenarioIntroLines(_variant))
            {
                PlayDialogueLine("~b~Civilian:~s~ " + LocalizationManager.T(line.Item1, line.Item2), 2200);
            }

            _introPlayed = true;
            _state = CalloutState.WaitingForAcceptReject;

            _dialogueBusy = false;
        }

        /// <summary>
        /// Branches on the variant. OutOfGas moves to the fuel trip with a route to the pickup
        /// point. The others move to WaitingForLoadIntoVehicle with a route that already points
        /// home.
        /// </summary>
        private void RunAcceptedFlow()
        {
            _dialogueBusy = true;

            ForcePedFacePlayer();
            PlayDialogueLine(LocalizationManager.T("~b~Officer:~s~ All right. I will help you.", "~b~Officer:~s~ In Ordnung. Ich werde Ihnen helfen."), 2000);
            PlayDialogueLine(LocalizationManager.T("~b~Civilian:~s~ Thank you, officer.", "~b~Civilian:~s~ Danke, Officer."), 1800);

            if (_variant == AssistVariant.OutOfGas)
            {
                _state = CalloutState.GoToFuelPickup;
                CreateRouteBlip(_fuelPickupPos, "Fuel Pickup");
                Game.DisplayNotification(LocalizationManager.T("Go to the fuel pickup location.", "Fahren Sie zur Tankstelle."));
            }
            else
            {
                _state = CalloutState.WaitingForLoadIntoVehicle;
                CreateRouteBlip(_homeSpawn.Pos, "Civilian Home");
                Game.DisplayNotification(LocalizationManager.T("Drive the civilian home.", "Bringen Sie den Zivilisten nach Hause."));
            }

            _dialogueBusy = false;
        }

        /// <summary>
        /// Ends the callout through Cleanup after the civilian's two lines and a one-second pause.
        /// Process then calls End on its next tick.
        /// </summary>
        private void RunRejectedFlow()
        {
            _dialogueBusy = true;

            ForcePedFacePlayer();
            PlayDialogueLine(LocalizationManager.T("~b~Civilian:~s~ Unbelievable.", "~b~Civilian:~s~ Unglaublich."), 1800);
            PlayDialogueLine(LocalizationManager.T("~b~Civilian:~s~ Fine. I will report this.", "~b~Civilian:~s~ In Ordnung. Ich werde das melden."), 2000);
            Game.DisplayNotification(LocalizationManager.T("The civilian is reporting your refusal.", "Der Zivilist meldet Ihre Ablehnung."));
            GameFiber.Sleep(1000);
            Cleanup();

            _dialogueBusy = false;
        }

        /// <summary>
        /// Marks the fuel as picked up and routes back to the car. The car's position is read once
        /// here, so the blip does not follow the car if it moves.
        /// </summary>
        private void RunFuelPickupFlow()
        {
            _dialogueBusy = true;

            PlayDialogueLine(LocalizationManager.T("~b~Officer:~s~ I got the fuel.", "~b~Officer:~s~ Ich habe den Kraftstoff."), 1800);
            PlayDialogueLine(LocalizationManager.T("~b~Civilian:~s~ Great. Get it back here.", "~b~Civilian:~s~ Gut. Bringen Sie es zurück."), 1800);

            _fuelPickedUp = true;
            _state = CalloutState.ReturnToCar;
            CreateRouteBlip(_civilianVehicle.Position, "Stranded Vehicle");
            Game.DisplayNotification(LocalizationManager.T("Return to the stranded vehicle.", "Kehren Sie zum liegengebliebenen Fahrzeug zurück."));

            _dialogueBusy = false;
        }

        /// <summary>
        /// Starts the car, turns the hazards off and sends the civilian to enter it. If the
        /// civilian got in within 3.5 s, it gets a wander-drive task. If any of that throws, a
        /// drive toward a point 50 m along both X and Y is tried instead.
        /// </summary>
        private void RunFuelDropoffFlow()
        {
            _dialogueBusy = true;

            try
            {
                ForcePedFacePlayer();
                PlayDialogueLine("~b~Officer:~s~ I have the fuel.", 1800);
                PlayDialogueLine(LocalizationManager.T("~b~Civilian:~s~ Thank you, officer.", "~b~Civilian:~s~ Danke, Officer."), 1800);

                // The block below repeats the same engine and hazard changes after the 800 ms
                // pause.
                TryStartCivilianVehicle();
                GameFiber.Sleep(800);

                if (_civilianVehicle != null && _civilianVehicle.Exists())
                {
                    TrySetHazards(_civilianVehicle, false);
                    SetVehicleEngine(_civilianVehicle, true);
                }

                if (_ped != null && _ped.Exists() && _civilianVehicle != null && _civilianVehicle.Exists())
                {
                    try
                    {
                        _ped.Tasks.ClearImmediately();
                        _ped.Tasks.EnterVehicle(_civilianVehicle, -1);
                        GameFiber.Sleep(3500);

                        if (_ped.IsInVehicle(_civilianVehicle, false))
                        {
                            dynamic nativeTyped = NativeFunction.Natives;
                            nativeTyped.TASK_VEHICLE_DRIVE_WANDER(_ped, _civilianVehicle, 15.0f, 786603);
                        }
                    }
                    catch
                    {
                        try
                        {
                            _ped.Tasks.DriveToPosition(_civilianVehicle.Position + new Vector3(50f, 50f, 0f), 15.0f, (VehicleDrivingFlags)183);
                        }
                        catch
                        {
                        }
                    }
                }

                // After the message and a further 3.5 s, Cleanup is scheduled 6 s later on its own
                // fiber. This fiber returns and clears _dialogueBusy before Cleanup runs.
                Game.DisplayNotification(LocalizationManager.T("Civilian assistance completed.", "Zivilistenhilfe abgeschlossen."));
                GameFiber.Sleep(3500);

                // Set before the delayed Cleanup so that Cleanup keeps _ped and _civilianVehicle
                // referenced. Cleanup never deletes the OutOfGas car.
                _allowVehicleDeparture = true;
                GameFiber.StartNew(delegate
                {
                    GameFiber.Sleep(6000);
                    Cleanup();
                });
            }
            finally
            {
                _dialogueBusy = false;
            }
        }

        /// <summary>
        /// Plays three lines, then tells the civilian to leave the vehicle and, 1.5 s later, to
        /// wander. Each task falls back to clearing tasks on error. 2.5 s after that, Cleanup
        /// dismisses the civilian, and the callout ends on the next tick.
        /// </summary>
        private void RunHomeDropoffFlow()
        {
            _dialogueBusy = true;

            try
            {
                ForcePedFacePlayer();
                PlayDialogueLine(LocalizationManager.T("~b~Civilian:~s~ This is my home.", "~b~Civilian:~s~ Das ist mein Zuhause."), 1800);
                PlayDialogueLine(LocalizationManager.T("~b~Officer:~s~ Stay safe.", "~b~Officer:~s~ Passen Sie auf sich auf."), 1800);
                PlayDialogueLine(LocalizationManager.T("~b~Civilian:~s~ Thank you for the ride.", "~b~Civilian:~s~ Danke für die Fahrt."), 2000);

                if (_ped != null && _ped.Exists())
                {
                    try
                    {
                        _ped.Tasks.LeaveVehicle(LeaveVehicleFlags.None);
                    }
                    catch
                    {
                        try
                        {
                            _ped.Tasks.ClearImmediately();
                        }
                        catch
                        {
                        }
                    }

                    // Gives the exit task time to play before the wander task replaces it.
                    GameFiber.Sleep(1500);

                    try
                    {
                        _ped.Tasks.Wander();
                    }
                    catch
                    {
                        try
                        {
                            _ped.Tasks.ClearImmediately();
                        }
                        catch
                        {
                        }
                    }
                }

                GameFiber.Sleep(2500);
                Cleanup();
            }
            finally
            {
                _dialogueBusy = false;
            }
        }

        /// <summary>
        /// Turns the engine on and the hazards off for the stalled car. Does nothing if the car no
        /// longer exists.
        /// </summary>
        private void TryStartCivilianVehicle()
        {
            if (_civilianVehicle == null || !_civilianVehicle.Exists())
                return;

            SetVehicleEngine(_civilianVehicle, true);
            TrySetHazards(_civilianVehicle, false);
        }

        /// <summary>
        /// Shows the subtitle for durationMs but blocks 300 ms less, with a floor of 300 ms, so the
        /// next subtitle replaces this one early. A duration of 2200 blocks 1900 ms; 500 would give
        /// 200, which is raised to 300.
        /// </summary>
        private void PlayDialogueLine(string text, int durationMs)
        {
            Game.DisplaySubtitle(text, durationMs);
            GameFiber.Sleep(durationMs - 300 < 300 ? 300 : durationMs - 300);
        }

        /// <summary>
        /// Returns three English/German text pairs per variant. RunIntroDialogue passes each pair
        /// to LocalizationManager.T and adds the civilian tag. The default branch only applies to a
        /// value outside the five named variants.
        /// </summary>
        private (string, string)[] GetScenarioIntroLines(AssistVariant variant)
        {
            switch (variant)
            {
                case AssistVariant.RideHome:
                    return new[]
                    {
                        ("I do not have money for a cab.", "Ich habe kein Geld für ein Taxi."),
                        ("I need a safe ride home.", "Ich brauche eine sichere Heimfahrt."),
                        ("I am not in a good state to handle this alone.", "Ich bin nicht in der Lage, das alleine zu bewältigen.")
                    };
                case AssistVariant.OutOfGas:
                    return new[]
                    {
                        ("My car ran out of gas.", "Mein Auto ist ohne Benzin liegengeblieben."),
                        ("I need help getting fuel.", "Ich brauche Hilfe beim Tanken."),
                        ("The car is stuck here.", "Das Auto steckt hier fest.")
                    };
                case AssistVariant.BrokenCar:
                    return new[]
                    {
                        ("My car broke down.", "Mein Auto hat eine Panne."),
                        ("I need help getting somewhere safe.", "Ich brauche Hilfe, um an einen sicheren Ort zu gelangen."),
                        ("I have been waiting here.", "Ich warte hier schon eine Weile.")
                    };
                case AssistVariant.LostCash:
                    return new[]
                    {
                        ("I was supposed to get a ride, but I have no cash.", "Ich sollte abgeholt werden, habe aber kein Bargeld."),
                        ("I just need to get home safely.", "Ich muss nur sicher nach Hause kommen."),
                        ("I do not want to walk this far alone.", "Ich möchte nicht allein so weit laufen.")
                    };
                case AssistVariant.LockedOut:
                    return new[]
                    {
                        ("I locked my keys in the car.", "Ich habe meine Schlüssel im Auto eingeschlossen."),
                        ("I need help getting home or reaching a spare key.", "Ich brauche Hilfe, um nach Hause zu kommen oder einen Ersatzschlüssel zu holen."),
                        ("I cannot leave the vehicle here.", "Ich kann das Fahrzeug hier nicht stehen lassen.")
                    };
                default:
                    return new[]
                    {
                        ("I need police assistance.", "Ich brauche polizeiliche Hilfe."),
                        ("Please hear me out.", "Bitte hören Sie mir zu."),
                        ("This is serious.", "Das ist ernst.")
                    };
            }
        }

        /// <summary>
        /// Pairs passed to LocalizationManager.T. The result becomes _scenarioTitle. The default
        /// branch only covers values outside the five named variants.
        /// </summary>
        private string GetScenarioTitle(AssistVariant variant)
        {
            switch (variant)
            {
                case AssistVariant.RideHome:
                    return LocalizationManager.T("Civilian Needs Safe Ride Home", "Zivilist braucht sichere Heimfahrt");
                case AssistVariant.OutOfGas:
                    return LocalizationManager.T("Civilian Out of Gas", "Zivilist ohne Kraftstoff");
                case AssistVariant.BrokenCar:
                    return LocalizationManager.T("Broken Down Civilian Vehicle", "Zivilfahrzeug liegengeblieben");
                case AssistVariant.LostCash:
                    return LocalizationManager.T("Civilian Has No Cash", "Zivilist hat kein Bargeld");
                case AssistVariant.LockedOut:
                    return LocalizationManager.T("Civilian Locked Out of Car", "Zivilist hat sich ausgesperrt");
                default:
                    return LocalizationManager.T("Civilian Assistance", "Zivilistenhilfe");
            }
        }

        /// <summary>
        /// One roll in 0..99, taken under the shared lock, maps to weights 35/25/18/12/10. Rolls
        /// 0–34 give RideHome, 35–59 OutOfGas, 60–77 BrokenCar, 78–89 LostCash and 90–99 LockedOut.
        /// A roll of 60 therefore gives BrokenCar.
        /// </summary>
        private AssistVariant PickVariant()
        {
            int roll;
            lock (_rngLock)
            {
                roll = _rng.Next(100);
            }

            if (roll < 35) return AssistVariant.RideHome;
            if (roll < 60) return AssistVariant.OutOfGas;
            if (roll < 78) return AssistVariant.BrokenCar;
            if (roll < 90) return AssistVariant.LostCash;
            return AssistVariant.LockedOut;
        }

        /// <summary>
        /// Keeps Z and shifts 16 along X and 8 along Y, so (100, 200, 30) gives (116, 208, 30).
        /// </summary>
        private Vector3 GetFuelPickupPos(Vector3 carPos)
        {
            // Simple nearby offset.
            return new Vector3(carPos.X + 16f, carPos.Y + 8f, carPos.Z);
        }

        /// <summary>
        /// Skips when the civilian or the player is missing. Clearing tasks first drops the
        /// stand-still task from FreezePedAtScene. It then calls the turn native with 1200 as the
        /// duration. If that throws, it turns the civilian to the player's own heading.
        /// </summary>
        private void ForcePedFacePlayer()
        {
            if (_ped == null || !_ped.Exists() || !PlayerExistsAlive())
                return;

            try
            {
                _ped.Tasks.ClearImmediately();
            }
            catch
            {
            }

            try
            {
                dynamic nativeTyped = NativeFunction.Natives;
                nativeTyped.TASK_TURN_PED_TO_FACE_ENTITY(_ped, Game.LocalPlayer.Character, 1200);
            }
            catch
            {
                try
                {
                    _ped.Tasks.AchieveHeading(Game.LocalPlayer.Character.Heading);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Edge detector shared by keyboard and controller; it returns true only when the input was
        /// up on the previous call. The controller is read only while the key is up. _talkWasDown
        /// clears only when both are up or the controller read throws, so holding either input
        /// fires once. A press held over from an earlier prompt does not fire until it is released.
        /// </summary>
        private bool IsTalkPressed()
        {
            if (Game.IsKeyDown(PluginConfig.TalkKey))
            {
                if (!_talkWasDown)
                {
                    _talkWasDown = true;
                    return true;
                }
            }
            else
            {
                if (PluginConfig.EnableControllerBindings)
                {
                    try
                    {
                        if (Game.IsControlPressed(2, PluginConfig.TalkController))
                        {
                            bool justPressed = !_talkWasDown;
                            _talkWasDown = true;
                            return justPressed;
                        }
                    }
                    catch
                    {
                    }
                }

                _talkWasDown = false;
            }

            return false;
        }

        /// <summary>
        /// Same edge logic as IsTalkPressed, for NegotiateKey and its controller binding, with its
        /// own _acceptWasDown flag.
        /// </summary>
        private bool IsAcceptPressed()
        {
            if (Game.IsKeyDown(PluginConfig.NegotiateKey))
            {
                if (!_acceptWasDown)
                {
                    _acceptWasDown = true;
                    return true;
                }
            }
            else
            {
                if (PluginConfig.EnableControllerBindings)
                {
                    try
                    {
                        if (Game.IsControlPressed(2, PluginConfig.NegotiateController))
                        {
                            bool justPressed = !_acceptWasDown;
                            _acceptWasDown = true;
                            return justPressed;
                        }
                    }
                    catch
                    {
                    }
                }

                _acceptWasDown = false;
            }

            return false;
        }

        /// <summary>
        /// Same edge logic as IsTalkPressed, for SearchKey and its controller binding, tracked in
        /// _rejectWasDown.
        /// </summary>
        private bool IsRejectPressed()
        {
            if (Game.IsKeyDown(PluginConfig.SearchKey))
            {
                if (!_rejectWasDown)
                {
                    _rejectWasDown = true;
                    return true;
                }
            }
            else
            {
                if (PluginConfig.EnableControllerBindings)
                {
                    try
                    {
                        if (Game.IsControlPressed(2, PluginConfig.SearchController))
                        {
                            bool justPressed = !_rejectWasDown;
                            _rejectWasDown = true;
                            return justPressed;
                        }
                    }
                    catch
                    {
                    }
                }

                _rejectWasDown = false;
            }

            return false;
        }

        /// <summary>
        /// Same edge logic as IsTalkPressed, for the debug end key and control, tracked in
        /// _endWasDown.
        /// </summary>
        private bool IsEndPressed()
        {
            if (Game.IsKeyDown(PluginConfig.DebugEndKey))
            {
                if (!_endWasDown)
                {
                    _endWasDown = true;
                    return true;
                }
            }
            else
            {
                if (PluginConfig.EnableControllerBindings)
                {
                    try
                    {
                        if (Game.IsControlPressed(2, PluginConfig.DebugEndController))
                        {
                            bool justPressed = !_endWasDown;
                            _endWasDown = true;
                            return justPressed;
                        }
                    }
                    catch
                    {
                    }
                }

                _endWasDown = false;
            }

            return false;
        }

        /// <summary>
        /// Short-circuit order means the Exists and IsDead checks never run on a null player or
        /// character.
        /// </summary>
        private bool PlayerExistsAlive()
        {
            return Game.LocalPlayer != null &&
                   Game.LocalPlayer.Character != null &&
                   Game.LocalPlayer.Character.Exists() &&
                   !Game.LocalPlayer.Character.IsDead;
        }

        /// <summary>
        /// Sets indicator indices 0 and 1 to the same value to show or clear hazards. A missing
        /// vehicle or a native error leaves the lights unchanged.
        /// </summary>
        private void TrySetHazards(Vehicle vehicle, bool enabled)
        {
            if (vehicle == null || !vehicle.Exists())
                return;

            try
            {
                dynamic nativeTyped = NativeFunction.Natives;
                nativeTyped.SET_VEHICLE_INDICATOR_LIGHTS(vehicle, 0, enabled);
                nativeTyped.SET_VEHICLE_INDICATOR_LIGHTS(vehicle, 1, enabled);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Switches the engine through the native. A missing vehicle or a native error leaves the
        /// engine unchanged.
        /// </summary>
        private void SetVehicleEngine(Vehicle vehicle, bool on)
        {
            if (vehicle == null || !vehicle.Exists())
                return;

            try
            {
                dynamic nativeTyped = NativeFunction.Natives;
                nativeTyped.SET_VEHICLE_ENGINE_ON(vehicle, on, true, false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Loads and waits only for a valid model that is in the game's CD image. Otherwise it
        /// returns without loading, and the caller still spawns with that model.
        /// </summary>
        private void LoadModel(Model model)
        {
            if (!model.IsValid || !model.IsInCdImage)
                return;

            model.LoadAndWait();
        }

        /// <summary>
        /// Teardown that runs once. The first call sets _cleanupRequested, which stops MainLoop and
        /// makes Process call End. It then shows the concluded notification, sets Ended, deletes
        /// both blips and dismisses the civilian, deleting it instead if dismissal throws.
        /// </summary>
        private void Cleanup()
        {
            if (_cleanupRequested)
                return;

            bool wasPending = !_cleanupRequested;
            _cleanupRequested = true;

            if (wasPending)
            {
                Rage.Game.DisplayNotification("~g~Civilian Assistance:~s~ Callout concluded.");
            }

            _state = CalloutState.Ended;

            ClearObjectiveBlip();

            try
            {
                if (_pedBlip != null && _pedBlip.Exists())
                    _pedBlip.Delete();
            }
            catch
            {
            }

            try
            {
                if (_ped != null && _ped.Exists())
                {
                    try
                    {
                        _ped.Tasks.ClearImmediately();
                    }
                    catch
                    {
                    }

                    // Dismiss releases the civilian to the game instead of deleting it, so a
                    // wandering or driving civilian stays in the world.
                    _ped.Dismiss();
                }
            }
            catch
            {
                try
                {
                    if (_ped != null && _ped.Exists())
                        _ped.Delete();
                }
                catch
                {
                }
            }

            try
            {
                if (_civilianVehicle != null && _civilianVehicle.Exists())
                {
                    // The OutOfGas car is left in the world; a vehicle is deleted only for the
                    // other variants.
                    if (_variant != AssistVariant.OutOfGas)
                    {
                        _civilianVehicle.Delete();
                    }
                }
            }
            catch
            {
            }

            // References are kept only when an OutOfGas run reached departure; in every other case
            // they are dropped.
            if (_variant != AssistVariant.OutOfGas || !_allowVehicleDeparture)
            {
                _pedBlip = null;
                _ped = null;
                _civilianVehicle = null;
            }
        }

        /// <summary>
        /// Cleanup, then End. End's own Cleanup call returns at once because the flag is already
        /// set.
        /// </summary>
        private void EndCalloutImmediately()
        {
            Cleanup();
            End();
        }

        /// <summary>
        /// Draws a random index in 0..length-1 that differs from lastIndex and stores it back
        /// through ref. With 12 points and lastIndex 5, draws repeat until something other than 5
        /// appears. Lengths of 0 or 1 return 0 without a draw.
        /// </summary>
        private static int PickIndex(int length, ref int lastIndex)
        {
            if (length <= 1)
            {
                lastIndex = 0;
                return 0;
            }

            int index;
            lock (_rngLock)
            {
                do { index = _rng.Next(length); } while (index == lastIndex);
                lastIndex = index;
            }
            return index;
        }

        /// <summary>
        /// Uniform pick from a non-empty array under the shared lock. A null or empty array throws
        /// ArgumentException.
        /// </summary>
        private static T PickRandom<T>(T[] values)
        {
            if (values == null || values.Length == 0)
                throw new ArgumentException("values");

            lock (_rngLock)
            {
                return values[_rng.Next(values.Length)];
            }
        }
    }
}
