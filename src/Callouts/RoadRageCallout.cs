/*
 * Runs an LSPDFR road rage callout in which two drivers sit in parked cars and argue, the player
 * talks to them, and they then either fight each other or turn on police until each is dead,
 * cuffed or gone. The constructor fixes the scene location. SpawnEntities creates the cars,
 * drivers and blips once the callout is accepted. A GameFiber running MainLoop then advances a
 * RoadRageState machine once per frame through the Handle methods. Timers are GameTime millisecond
 * ticks kept in fields, and key input is edge-triggered and gated by _inputLockedUntil. Every loop
 * exit reaches CleanupAll, which runs once and sets the Ending state that stops the loop.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;

namespace WestCoastCallouts.Callouts
{
    [CalloutInfo("Road Rage", CalloutProbability.Medium)]
    internal class RoadRageCallout : Callout
    {
        /// <summary>
        /// Stages of the scene in the order MainLoop normally reaches them. Ending is terminal:
        /// MainLoop breaks as soon as it sees it, and CleanupAll is the only code that sets it.
        /// </summary>
        private enum RoadRageState
        {
            WaitingForPlayer,
            DriverConversation,
            PoliceConversation,
            WarningIssued,
            FightStarted,
            PursuitStarted,
            Arresting,
            Ending
        }

        /// <summary>
        /// One scene location holding a position and heading for each car. In every entry of
        /// _spawns the second car sits 8 units further along X than the first, with the same
        /// heading.
        /// </summary>
        private struct RoadRageSpawnPoint
        {
            public Vector3 Vehicle1Pos;
            public float Vehicle1Heading;

            public Vector3 Vehicle2Pos;
            public float Vehicle2Heading;

            public RoadRageSpawnPoint(Vector3 v1, float h1, Vector3 v2, float h2)
            {
                Vehicle1Pos = v1;
                Vehicle1Heading = h1;
                Vehicle2Pos = v2;
                Vehicle2Heading = h2;
            }
        }

        /// <summary>
        /// The constructor picks one entry at random for each callout instance.
        /// </summary>
        private static readonly RoadRageSpawnPoint[] _spawns = new RoadRageSpawnPoint[]
        {
            new RoadRageSpawnPoint(new Vector3(-1865.5f, -475.9f, 25.05f), 57.01f, new Vector3(-1857.5f, -475.9f, 25.05f), 57.01f),
            new RoadRageSpawnPoint(new Vector3(-1950.45f, -507.47f, 11.59f), 231.49f, new Vector3(-1942.45f, -507.47f, 11.59f), 231.49f),
            new RoadRageSpawnPoint(new Vector3(-1136.21f, -676.54f, 10.76f), 305.37f, new Vector3(-1128.21f, -676.54f, 10.76f), 305.37f),
            new RoadRageSpawnPoint(new Vector3(-705.8f, -548.95f, 32.57f), 263.48f, new Vector3(-697.8f, -548.95f, 32.57f), 263.48f),
            new RoadRageSpawnPoint(new Vector3(-651.9f, -615.72f, 32.51f), 188.02f, new Vector3(-643.9f, -615.72f, 32.51f), 188.02f),
            new RoadRageSpawnPoint(new Vector3(-637.71f, -809.34f, 24.9f), 180.13f, new Vector3(-629.71f, -809.34f, 24.9f), 180.13f),
            new RoadRageSpawnPoint(new Vector3(-102.94f, -889.42f, 28.42f), 0.05f, new Vector3(-94.94f, -889.42f, 28.42f), 0.05f),
            new RoadRageSpawnPoint(new Vector3(594.64f, -1642.76f, 24.69f), 145.83f, new Vector3(602.64f, -1642.76f, 24.69f), 145.83f),
            new RoadRageSpawnPoint(new Vector3(351.23f, -2345.85f, 9.95f), 179.94f, new Vector3(359.23f, -2345.85f, 9.95f), 179.94f),
            new RoadRageSpawnPoint(new Vector3(515.68f, -2236f, 5.74f), 355.42f, new Vector3(523.68f, -2236f, 5.74f), 355.42f)
        };

        private Vehicle _vehicle1;
        private Vehicle _vehicle2;

        private Ped _driver1;
        private Ped _driver2;

        private Blip _vehicleBlip1;
        private Blip _vehicleBlip2;
        private Blip _routeBlip;

        /// <summary>
        /// Copies of the chosen spawn entry. _spawn1 also serves as the callout position, the
        /// pre-accept area blip centre and the minimum distance check point.
        /// </summary>
        private Vector3 _spawn1;
        private Vector3 _spawn2;
        private float _heading1;
        private float _heading2;
        /// <summary>
        /// Fixed point that the yellow route blip marks, equal to either _spawn1 or _spawn2
        /// depending on _routeTargetIsDriver1.
        /// </summary>
        private Vector3 _routeTargetPosition;

        private readonly Random _rng = new Random();
        private RoadRageState _state = RoadRageState.WaitingForPlayer;

        /// <summary>
        /// Counter reused by each conversation stage and reset to 0 whenever the state changes to a
        /// new conversation.
        /// </summary>
        private int _dialogueStep;
        /// <summary>
        /// Besides pacing driver lines, StartFightPhase sets this to the time the warning stage
        /// began, and the warning stage measures its 15 second timeout from it.
        /// </summary>
        private uint _nextDialogueTick;
        private uint _fightStartTick;
        private uint _warningResolveTick;
        private uint _arrestStartTick;
        /// <summary>
        /// No Talk, Stop Fight or Pursuit input is accepted before this tick, and their help text
        /// is hidden until then as well.
        /// </summary>
        private uint _inputLockedUntil;

        /// <summary>
        /// Set after the officer speaks. While it is true the police conversation ignores input and
        /// only waits for _driverReplyTick to show the driver's answer.
        /// </summary>
        private bool _waitingForDriverReply;
        private uint _driverReplyTick;

        private bool _fightWeaponRolled;
        private bool _warningShown;
        private bool _pursuitTriggered;
        private bool _routeDisabled;
        private bool _cleanupDone;
        private bool _driver1Resolved;
        private bool _driver2Resolved;
        /// <summary>
        /// Once true, HandleFightStage stops re-issuing driver against driver tasks, so the tasks
        /// from MakeBothHostileToPolice stay in force.
        /// </summary>
        private bool _hostileToPolice;
        /// <summary>
        /// Chooses which driver's spawn the route blip points to. The route is removed when that
        /// driver is resolved.
        /// </summary>
        private bool _routeTargetIsDriver1 = true;

        /// <summary>
        /// Last seen pressed state for each action, used by JustPressed to detect the frame a key
        /// or button goes down.
        /// </summary>
        private bool _talkWasDown;
        private bool _calmWasDown;
        private bool _pursuitWasDown;
        private bool _endWasDown;

        private LHandle _pursuitHandle;

        /// <summary>
        /// Null means the drivers fight unarmed. Rolled once, when the fight first begins.
        /// </summary>
        private WeaponHash? _fightWeapon = null;

        private readonly List<Model> _carModels = new List<Model>
        {
            new Model("stanier"),
            new Model("tailgater"),
            new Model("asea"),
            new Model("primo"),
            new Model("intruder"),
            new Model("premier"),
            new Model("fugitive"),
            new Model("sultan"),
            new Model("astron"),
            new Model("granger"),
            new Model("buffalo"),
            new Model("blista")
        };

        private readonly List<Model> _pedModels = new List<Model>
        {
            new Model("a_m_y_business_01"),
            new Model("a_m_m_business_01"),
            new Model("a_m_y_roadcyc_01"),
            new Model("a_m_y_hipster_01"),
            new Model("a_m_m_skater_01"),
            new Model("a_m_y_stbla_01")
        };

        private readonly string[] _driver1Opening =
        {
            "What are you doing? Watch where you're going.",
            "You cut me off. Move.",
            "Are you serious right now?",
            "You have to be kidding me."
        };

        private readonly string[] _driver2Opening =
        {
            "Learn how to drive.",
            "You slammed into me first.",
            "Get out of the way.",
            "I am not dealing with this."
        };

        private readonly string[] _driver1Escalation =
        {
            "Say that again and see what happens.",
            "You want trouble? Keep talking.",
            "You are really testing me.",
            "I will break your face."
        };

        private readonly string[] _driver2Escalation =
        {
            "Come on then.",
            "You talk big for somebody shaking already.",
            "I am not scared of you.",
            "You made the wrong move."
        };

        private readonly string[] _copLines =
        {
            "Police. Both of you stay inside your vehicles and calm down.",
            "Enough. Tell me what happened and nobody moves.",
            "This is over if both of you act like adults.",
            "Step out only when instructed."
        };

        private readonly string[] _warningLines =
        {
            "Stop fighting now.",
            "Break it up. Right now.",
            "That is enough. Stand down.",
            "Both of you, stop immediately."
        };

        private readonly string[] _rudeReplies =
        {
            "Mind your own business.",
            "Get lost, cop.",
            "Stay out of it.",
            "You are making this worse."
        };

        /// <summary>
        /// Chooses the scene and route target up front so that the pre-accept blip and distance
        /// check in OnBeforeCalloutDisplayed can use them before anything is spawned.
        /// </summary>
        public RoadRageCallout()
        {
            RoadRageSpawnPoint chosen = _spawns[_rng.Next(_spawns.Length)];

            _spawn1 = chosen.Vehicle1Pos;
            _spawn2 = chosen.Vehicle2Pos;
            _heading1 = chosen.Vehicle1Heading;
            _heading2 = chosen.Vehicle2Heading;

            _routeTargetIsDriver1 = _rng.Next(2) == 0;
            _routeTargetPosition = _routeTargetIsDriver1 ? _spawn1 : _spawn2;

            CalloutMessage = "Road Rage";
            CalloutPosition = _spawn1;
            CalloutAdvisory = "Two drivers are escalating into a violent road rage incident.";
        }

        /// <summary>
        /// Declines to offer the callout when it is disabled in PluginConfig or when RollChance
        /// fails for the configured chance. Otherwise it shows a 40 unit area blip and requires the
        /// player to be at least 20 units from _spawn1.
        /// </summary>
        public override bool OnBeforeCalloutDisplayed()
        {
            if (!PluginConfig.RoadRageEnabled)
                return false;

            if (!PluginConfig.RollChance(PluginConfig.RoadRageChance))
                return false;

            ShowCalloutAreaBlipBeforeAccepting(_spawn1, 40f);
            AddMinimumDistanceCheck(20f, _spawn1);

            return base.OnBeforeCalloutDisplayed();
        }

        /// <summary>
        /// Spawns the scene, shows the key bindings, and starts MainLoop on its own fiber. MainLoop
        /// then drives the whole callout, so Process does nothing beyond the base call.
        /// </summary>
        public override bool OnCalloutAccepted()
        {
            base.OnCalloutAccepted();

            SpawnEntities();

            _state = RoadRageState.WaitingForPlayer;
            _nextDialogueTick = Game.GameTime + 1000;

            Game.DisplayNotification(
                "~b~Dispatch:~s~ Road rage reported. " +
                "~y~Talk " + PluginConfig.TalkKey + " / " + PluginConfig.TalkController + "~s~, " +
                "~y~Stop Fight " + PluginConfig.CalmKey + " / " + PluginConfig.CalmController + "~s~, " +
                "~y~Pursuit " + PluginConfig.PursuitKey + " / " + PluginConfig.PursuitController + "~s~, " +
                "~r~End " + PluginConfig.DebugEndKey + " / " + PluginConfig.DebugEndController + "~s~."
            );

            GameFiber.StartNew(MainLoop);
            return true;
        }

        /// <summary>
        /// Nothing has been spawned at this point, so CleanupAll finds only null references. It
        /// still sets _cleanupDone and shows its end notification.
        /// </summary>
        public override void OnCalloutNotAccepted()
        {
            base.OnCalloutNotAccepted();
            CleanupAll();
        }

        /// <summary>
        /// CleanupAll is guarded by _cleanupDone, so calling End after MainLoop has already cleaned
        /// up only adds the base End call.
        /// </summary>
        public override void End()
        {
            CleanupAll();
            base.End();
        }

        public override void Process()
        {
            base.Process();
        }

        /// <summary>
        /// Runs once per frame until a break. Order matters within a frame: the end key and entity
        /// checks come first, then blip and help updates, then the arrival check, then the handler
        /// for the current state, and last the both-drivers-resolved exit. Every break path reaches
        /// End, which calls CleanupAll.
        /// </summary>
        private void MainLoop()
        {
            while (true)
            {
                GameFiber.Yield();

                if (_state == RoadRageState.Ending)
                    break;

                if (JustPressedEnd())
                {
                    CleanupAll();
                    break;
                }

                // HandleDriverRemovals sets a resolved driver and its vehicle to null first, so the
                // callout ends here only when an entity of an unresolved driver is missing.
                HandleDriverRemovals();
                if (!AreEntitiesValid())
                {
                    CleanupAll();
                    break;
                }

                UpdateBlipsAndRoute();
                UpdateHelpText();

                // Arrival is a 2D distance under 40 units to either car. It removes the route and
                // starts the driver argument 100 ms later.
                if (_state == RoadRageState.WaitingForPlayer && PlayerNearScene())
                {
                    DisableRoute();
                    _state = RoadRageState.DriverConversation;
                    _dialogueStep = 0;
                    _nextDialogueTick = Game.GameTime + 100;
                }

                switch (_state)
                {
                    case RoadRageState.DriverConversation:
                        HandleDriverConversation();
                        break;

                    case RoadRageState.PoliceConversation:
                        HandlePoliceConversation();
                        break;

                    case RoadRageState.WarningIssued:
                        HandleWarningStage();
                        break;

                    case RoadRageState.FightStarted:
                        HandleFightStage();
                        break;

                    case RoadRageState.PursuitStarted:
                        HandlePursuitStage();
                        break;

                    case RoadRageState.Arresting:
                        HandleArrestStage();
                        break;
                }

                // This is the only normal exit that depends on both drivers, and it runs after the
                // state handlers in the same frame. Once the fight is over, the Arresting stage
                // ends the callout instead.
                if (_driver1Resolved && _driver2Resolved && _state != RoadRageState.Arresting)
                {
                    CleanupAll();
                    break;
                }
            }

            End();
        }

        /// <summary>
        /// Car models are drawn until the two differ; the list holds twelve distinct names, so the
        /// loop ends. Ped models may repeat. Each driver is created at its car's spawn and warped
        /// into seat -1, the driver seat, and BlockPermanentEvents keeps them from reacting to
        /// events on their own. Any old route blip is deleted before the new one is made, so only
        /// one exists at a time.
        /// </summary>
        private void SpawnEntities()
        {
            Model carModel1 = _carModels[_rng.Next(_carModels.Count)];
            Model carModel2 = _carModels[_rng.Next(_carModels.Count)];

            while (carModel2.Hash == carModel1.Hash)
                carModel2 = _carModels[_rng.Next(_carModels.Count)];

            Model pedModel1 = _pedModels[_rng.Next(_pedModels.Count)];
            Model pedModel2 = _pedModels[_rng.Next(_pedModels.Count)];

            LoadModel(carModel1);
            LoadModel(carModel2);
            LoadModel(pedModel1);
            LoadModel(pedModel2);

            _vehicle1 = new Vehicle(carModel1, _spawn1, _heading1);
            _vehicle2 = new Vehicle(carModel2, _spawn2, _heading2);

            if (_vehicle1 != null && _vehicle1.Exists())
            {
                _vehicle1.IsPersistent = true;
                _vehicle1.IsInvincible = false;
                // Position and heading are applied again after creation, setting the car exactly
                // on the spawn point.
                _vehicle1.Position = _spawn1;
                _vehicle1.Heading = _heading1;
            }

            if (_vehicle2 != null && _vehicle2.Exists())
            {
                _vehicle2.IsPersistent = true;
                _vehicle2.IsInvincible = false;
                _vehicle2.Position = _spawn2;
                _vehicle2.Heading = _heading2;
            }

            _driver1 = new Ped(pedModel1, _spawn1, _heading1);
            _driver2 = new Ped(pedModel2, _spawn2, _heading2);

            if (_driver1 != null && _driver1.Exists())
            {
                _driver1.IsPersistent = true;
                _driver1.BlockPermanentEvents = true;
                _driver1.WarpIntoVehicle(_vehicle1, -1);
            }

            if (_driver2 != null && _driver2.Exists())
            {
                _driver2.IsPersistent = true;
                _driver2.BlockPermanentEvents = true;
                _driver2.WarpIntoVehicle(_vehicle2, -1);
            }

            if (_vehicle1 != null && _vehicle1.Exists())
            {
                _vehicleBlip1 = new Blip(_vehicle1);
                _vehicleBlip1.Color = System.Drawing.Color.Orange;
            }

            if (_vehicle2 != null && _vehicle2.Exists())
            {
                _vehicleBlip2 = new Blip(_vehicle2);
                _vehicleBlip2.Color = System.Drawing.Color.Orange;
            }

            if (_routeBlip != null && _routeBlip.Exists())
            {
                _routeBlip.Delete();
                _routeBlip = null;
            }

            _routeBlip = new Blip(_routeTargetPosition);
            _routeBlip.Color = System.Drawing.Color.Yellow;
            _routeBlip.IsRouteEnabled = true;
        }

        private void HandleDriverConversation()
        {
            if (Game.GameTime < _nextDialogueTick)
                return;

            string driver1Line = _driver1Opening[_dialogueStep % _driver1Opening.Length];
            string driver2Line = _driver2Opening[_dialogueStep % _driver2Opening.Length];

            if (_dialogueStep % 2 == 0)
                Game.DisplaySubtitle("~o~Driver 1:~s~ " + driver1Line, 2000);
            else
                Game.DisplaySubtitle("~o~Driver 2:~s~ " + driver2Line, 2000);

            _dialogueStep++;
            _nextDialogueTick = Game.GameTime + 1800;

            if (_dialogueStep >= 4)
            {
                _state = RoadRageState.PoliceConversation;
                _dialogueStep = 0;
                _inputLockedUntil = Game.GameTime + 2500;
            }
        }

        /// <summary>
        /// Two rounds: each Talk press shows the officer line at the current step, then 3000 ms
        /// later a random escalation line, from driver 1 when the step is 0 and from driver 2
        /// otherwise. Input stays locked for 3500 ms after a press, so it cannot be pressed again
        /// before the reply appears. After the second reply the step reaches 2 and StartFightPhase
        /// begins the warning stage.
        /// </summary>
        private void HandlePoliceConversation()
        {
            if (_waitingForDriverReply)
            {
                if (Game.GameTime >= _driverReplyTick)
                {
                    if (_dialogueStep == 0)
                    {
                        Game.DisplaySubtitle(
                            "~o~Driver 1:~s~ " + _driver1Escalation[_rng.Next(_driver1Escalation.Length)],
                            3000
                        );
                    }
                    else
                    {
                        Game.DisplaySubtitle(
                            "~o~Driver 2:~s~ " + _driver2Escalation[_rng.Next(_driver2Escalation.Length)],
                            3000
                        );
                    }

                    _dialogueStep++;
                    _waitingForDriverReply = false;

                    if (_dialogueStep >= 2)
                        StartFightPhase();
                }
                return;
            }

            if (!CanUseTalk())
                return;

            if (JustPressedTalk())
            {
                Game.DisplaySubtitle(
                    "~b~Officer:~s~ " + _copLines[_dialogueStep % _copLines.Length],
                    3000
                );

                _waitingForDriverReply = true;
                _driverReplyTick = Game.GameTime + 3000;
                _inputLockedUntil = Game.GameTime + 3500;
            }
        }

        /// <summary>
        /// The player has 15 s from the start of the stage to press Stop Fight, or both drivers
        /// turn on police. After a press, the result is decided 2200 ms later with a roll of 0 to
        /// 99. Values 0 to 49 make both drivers rude and hostile to police, and values 50 to 99
        /// start the driver against driver fight one second later.
        /// </summary>
        private void HandleWarningStage()
        {
            if (_warningShown && Game.GameTime >= _warningResolveTick)
            {
                int calmRoll = _rng.Next(100);

                if (calmRoll < 50)
                {
                    Game.DisplaySubtitle("~o~Driver 1:~s~ " + _rudeReplies[_rng.Next(_rudeReplies.Length)], 2500);
                    Game.DisplaySubtitle("~o~Driver 2:~s~ " + _rudeReplies[_rng.Next(_rudeReplies.Length)], 2500);
                    MakeBothHostileToPolice();
                }
                else
                {
                    _state = RoadRageState.FightStarted;
                    _fightStartTick = Game.GameTime + 1000;
                }

                return;
            }

            if (!CanUseCalm())
            {
                // GameTime is unsigned, and _nextDialogueTick was set to the stage start time, so
                // this subtraction does not wrap.
                if (!_warningShown && Game.GameTime - _nextDialogueTick > 15000)
                    MakeBothHostileToPolice();
                return;
            }

            if (JustPressedCalm())
            {
                string line = _warningLines[_rng.Next(_warningLines.Length)];

                Game.DisplaySubtitle("~b~Officer:~s~ " + line, 2200);

                _warningShown = true;
                _warningResolveTick = Game.GameTime + 2200;
                _inputLockedUntil = Game.GameTime + 2200;
            }
            else
            {
                if (!_warningShown &&
                    Game.GameTime - _nextDialogueTick > 15000)
                {
                    MakeBothHostileToPolice();
                }
            }
        }

        /// <summary>
        /// The Pursuit key works from the moment this state is entered, even before
        /// _fightStartTick. Once the start tick has passed, the weapon is rolled and given a single
        /// time, and fight tasks are then issued each frame.
        /// </summary>
        private void HandleFightStage()
        {
            if (CanUsePursuit() && JustPressedPursuit())
            {
                TriggerPursuit();
                return;
            }

            if (Game.GameTime < _fightStartTick)
                return;

            if (!_fightWeaponRolled)
            {
                _fightWeapon = RollFightWeapon();
                GiveFightWeapons(_fightWeapon);
                _fightWeaponRolled = true;
            }

            // Each driver fights the other while both are able to. If one is down, the other
            // attacks the nearest hated target within 75 m. Tasks are issued again every frame,
            // except when the drivers have turned on police.
            if (!_hostileToPolice && _driver1 != null && _driver1.Exists() && !_driver1.IsDead && !_driver1.IsCuffed)
            {
                if (_driver2 != null && _driver2.Exists() && !_driver2.IsDead && !_driver2.IsCuffed)
                    _driver1.Tasks.FightAgainst(_driver2);
                else
                    _driver1.Tasks.FightAgainstClosestHatedTarget(75f);
            }

            if (!_hostileToPolice && _driver2 != null && _driver2.Exists() && !_driver2.IsDead && !_driver2.IsCuffed)
            {
                if (_driver1 != null && _driver1.Exists() && !_driver1.IsDead && !_driver1.IsCuffed)
                    _driver2.Tasks.FightAgainst(_driver1);
                else
                    _driver2.Tasks.FightAgainstClosestHatedTarget(75f);
            }

            if (IsFightOver())
                StartArrestStage();
        }

        /// <summary>
        /// Once a pursuit is running no fight tasks are issued. The stage only watches for both
        /// drivers being done.
        /// </summary>
        private void HandlePursuitStage()
        {
            if (IsFightOver())
                StartArrestStage();
        }

        /// <summary>
        /// Waits out the 2500 ms delay set by StartArrestStage, then clears the tasks of any living
        /// driver every frame. About 18 s after the delay ends, CleanupAll sets Ending.
        /// </summary>
        private void HandleArrestStage()
        {
            if (Game.GameTime < _arrestStartTick)
                return;

            PrepareForArrest(_driver1);
            PrepareForArrest(_driver2);

            // The earlier return keeps GameTime at or above _arrestStartTick here, so this
            // unsigned subtraction cannot wrap.
            if (Game.GameTime - _arrestStartTick > 18000)
                CleanupAll();
        }

        /// <summary>
        /// Returns early when a fight or pursuit is already running, so that reaching the end of
        /// the conversation later cannot reset the scene back to the warning stage.
        /// </summary>
        private void StartFightPhase()
        {
            if (_state == RoadRageState.FightStarted || _state == RoadRageState.PursuitStarted)
                return;

            ExitVehicles();
            _inputLockedUntil = Game.GameTime + 3000;
            _state = RoadRageState.WarningIssued;
            _warningShown = false;
            _warningResolveTick = 0;
            // Marks the start of the warning stage for the 15 s timeout in HandleWarningStage.
            _nextDialogueTick = Game.GameTime;
        }

        private void ExitVehicles()
        {
            if (_driver1 != null && _driver1.Exists() && !_driver1.IsDead)
                _driver1.Tasks.LeaveVehicle(_vehicle1, LeaveVehicleFlags.None);

            if (_driver2 != null && _driver2.Exists() && !_driver2.IsDead)
                _driver2.Tasks.LeaveVehicle(_vehicle2, LeaveVehicleFlags.None);

            // Overwritten by the warning stage outcome, which sets its own fight start time.
            _fightStartTick = Game.GameTime + 1500;
        }

        /// <summary>
        /// Tasks each living driver to attack the nearest hated target within 100 units, and moves
        /// the scene to FightStarted. Because _hostileToPolice is now set, HandleFightStage will
        /// not replace these tasks.
        /// </summary>
        private void MakeBothHostileToPolice()
        {
            if (_driver1 != null && _driver1.Exists() && !_driver1.IsDead)
                _driver1.Tasks.FightAgainstClosestHatedTarget(100f);

            if (_driver2 != null && _driver2.Exists() && !_driver2.IsDead)
                _driver2.Tasks.FightAgainstClosestHatedTarget(100f);

            _hostileToPolice = true;
            _state = RoadRageState.FightStarted;
            _fightStartTick = Game.GameTime + 1000;
        }

        /// <summary>
        /// Runs once. The state changes before the try block, so even if an LSPDFR call throws, the
        /// scene stays in PursuitStarted and is only logged. Only drivers that are alive at this
        /// moment are added to the pursuit.
        /// </summary>
        private void TriggerPursuit()
        {
            if (_pursuitTriggered)
                return;

            _pursuitTriggered = true;
            _state = RoadRageState.PursuitStarted;

            try
            {
                _pursuitHandle = Functions.CreatePursuit();

                if (_driver1 != null && _driver1.Exists() && !_driver1.IsDead)
                    Functions.AddPedToPursuit(_pursuitHandle, _driver1);

                if (_driver2 != null && _driver2.Exists() && !_driver2.IsDead)
                    Functions.AddPedToPursuit(_pursuitHandle, _driver2);

                Functions.SetPursuitIsActiveForPlayer(_pursuitHandle, true);

                Game.DisplayNotification(
                    "~b~Dispatch:~s~ Suspects are fighting. Pursuit activated."
                );
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[WestCoastCallouts] RoadRage pursuit error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Clears the drivers' tasks once straight away, then gives them 2500 ms before
        /// HandleArrestStage starts clearing tasks every frame.
        /// </summary>
        private void StartArrestStage()
        {
            if (_state == RoadRageState.Arresting || _state == RoadRageState.Ending)
                return;

            PrepareForArrest(_driver1);
            PrepareForArrest(_driver2);

            _state = RoadRageState.Arresting;
            _arrestStartTick = Game.GameTime + 2500;
        }

        /// <summary>
        /// Does nothing for a null, missing or dead suspect, so it can be called after
        /// HandleDriverRemovals has nulled a driver.
        /// </summary>
        private void PrepareForArrest(Ped suspect)
        {
            if (suspect == null || !suspect.Exists() || suspect.IsDead)
                return;

            suspect.BlockPermanentEvents = true;
            suspect.IsPersistent = true;
            suspect.Tasks.ClearImmediately();
        }

        /// <summary>
        /// Runs every frame before AreEntitiesValid. A driver that is dead, cuffed or gone is
        /// marked resolved once, and its ped, car and blip are released and nulled. If that
        /// driver's spawn was the route target, the route is removed too.
        /// </summary>
        private void HandleDriverRemovals()
        {
            if (!_driver1Resolved && IsResolved(_driver1))
            {
                _driver1Resolved = true;
                DeleteDriverScene(ref _driver1, ref _vehicle1, ref _vehicleBlip1);

                if (_routeTargetIsDriver1)
                    DisableRoute();
            }

            if (!_driver2Resolved && IsResolved(_driver2))
            {
                _driver2Resolved = true;
                DeleteDriverScene(ref _driver2, ref _vehicle2, ref _vehicleBlip2);

                if (!_routeTargetIsDriver1)
                    DisableRoute();
            }
        }

        /// <summary>
        /// Counts as resolved when the ped is null, no longer exists, is dead or is cuffed.
        /// </summary>
        private bool IsResolved(Ped driver)
        {
            if (driver == null || !driver.Exists())
                return true;

            if (driver.IsDead || driver.IsCuffed)
                return true;

            return false;
        }

        /// <summary>
        /// Each release step is wrapped separately, so one failure does not stop the others. The
        /// references are passed by ref so that the caller's fields are nulled.
        /// </summary>
        private void DeleteDriverScene(ref Ped driver, ref Vehicle vehicle, ref Blip vehicleBlip)
        {
            try
            {
                if (driver != null && driver.Exists())
                    driver.Dismiss();
            }
            catch
            {
            }

            try
            {
                if (vehicleBlip != null && vehicleBlip.Exists())
                    vehicleBlip.Delete();
            }
            catch
            {
            }

            try
            {
                if (vehicle != null && vehicle.Exists())
                    vehicle.Dismiss();
            }
            catch
            {
            }

            driver = null;
            vehicle = null;
            vehicleBlip = null;
        }

        /// <summary>
        /// Vehicle blips follow their cars each frame. The route blip is pinned to the fixed route
        /// target until the route is disabled.
        /// </summary>
        private void UpdateBlipsAndRoute()
        {
            if (_vehicleBlip1 != null && _vehicleBlip1.Exists() && _vehicle1 != null && _vehicle1.Exists())
                _vehicleBlip1.Position = _vehicle1.Position;

            if (_vehicleBlip2 != null && _vehicleBlip2.Exists() && _vehicle2 != null && _vehicle2.Exists())
                _vehicleBlip2.Position = _vehicle2.Position;

            if (_routeBlip != null && _routeBlip.Exists() && !_routeDisabled)
                _routeBlip.Position = _routeTargetPosition;
        }

        /// <summary>
        /// Idempotent: the flag is set before deletion is attempted, so the route is never removed
        /// or rebuilt twice, even if deletion throws.
        /// </summary>
        private void DisableRoute()
        {
            if (_routeDisabled)
                return;

            _routeDisabled = true;

            try
            {
                if (_routeBlip != null && _routeBlip.Exists())
                    _routeBlip.Delete();
            }
            catch
            {
            }

            _routeBlip = null;
        }

        private bool PlayerNearScene()
        {
            if (_vehicle1 != null &&
                _vehicle1.Exists() &&
                Game.LocalPlayer.Character.DistanceTo2D(_vehicle1) < 40f)
                return true;

            if (_vehicle2 != null &&
                _vehicle2.Exists() &&
                Game.LocalPlayer.Character.DistanceTo2D(_vehicle2) < 40f)
                return true;

            return false;
        }

        /// <summary>
        /// Same test as IsResolved applied to both drivers. Drivers nulled by HandleDriverRemovals
        /// count as done.
        /// </summary>
        private bool IsFightOver()
        {
            bool driver1Done =
                _driver1 == null ||
                !_driver1.Exists() ||
                _driver1.IsDead ||
                _driver1.IsCuffed;

            bool driver2Done =
                _driver2 == null ||
                !_driver2.Exists() ||
                _driver2.IsDead ||
                _driver2.IsCuffed;

            return driver1Done && driver2Done;
        }

        /// <summary>
        /// Each side passes when its car and driver both exist, or when that driver is already
        /// resolved. Example: if driver 1's car is removed by the game while driver 1 is still
        /// unresolved, this returns false and MainLoop ends the callout.
        /// </summary>
        private bool AreEntitiesValid()
        {
            bool hasVehicle1 = _vehicle1 != null && _vehicle1.Exists();
            bool hasVehicle2 = _vehicle2 != null && _vehicle2.Exists();
            bool hasDriver1 = _driver1 != null && _driver1.Exists();
            bool hasDriver2 = _driver2 != null && _driver2.Exists();

            return (hasVehicle1 && hasDriver1 || _driver1Resolved) && (hasVehicle2 && hasDriver2 || _driver2Resolved);
        }

        /// <summary>
        /// Gives the same weapon to each living driver with 120 rounds, equipped at once.
        /// </summary>
        private void GiveFightWeapons(WeaponHash? weapon)
        {
            if (!weapon.HasValue)
                return;

            if (_driver1 != null && _driver1.Exists() && !_driver1.IsDead)
                _driver1.Inventory.GiveNewWeapon(weapon.Value, 120, true);

            if (_driver2 != null && _driver2.Exists() && !_driver2.IsDead)
                _driver2.Inventory.GiveNewWeapon(weapon.Value, 120, true);
        }

        /// <summary>
        /// Roll 0 to 99: values 0 to 64 mean no weapon (65 percent), 65 to 89 a knife (25 percent),
        /// and 90 to 99 a pistol (10 percent).
        /// </summary>
        private WeaponHash? RollFightWeapon()
        {
            int roll = _rng.Next(100);

            if (roll < 65)
                return null;

            if (roll < 90)
                return WeaponHash.Knife;

            return WeaponHash.Pistol;
        }

        /// <summary>
        /// Shows help only while the matching action is usable: Talk in the police conversation,
        /// Stop Fight before the warning is given, and Pursuit during the fight. Nothing is shown
        /// during the driver argument or once a pursuit or arrest has started.
        /// </summary>
        private void UpdateHelpText()
        {
            if (_state == RoadRageState.DriverConversation)
                return;

            if (_state == RoadRageState.PoliceConversation && Game.GameTime >= _inputLockedUntil)
            {
                Game.DisplayHelp(
                    "~y~Talk " + PluginConfig.TalkKey + " / " + PluginConfig.TalkController +
                    " ~s~   ~r~End " + PluginConfig.DebugEndKey + " / " + PluginConfig.DebugEndController + "~s~"
                );
                return;
            }

            if (_state == RoadRageState.WarningIssued && !_warningShown && Game.GameTime >= _inputLockedUntil)
            {
                Game.DisplayHelp(
                    "~y~Stop Fight " + PluginConfig.CalmKey + " / " + PluginConfig.CalmController +
                    " ~s~   ~r~End " + PluginConfig.DebugEndKey + " / " + PluginConfig.DebugEndController + "~s~"
                );
                return;
            }

            if (_state == RoadRageState.FightStarted && Game.GameTime >= _inputLockedUntil)
            {
                Game.DisplayHelp(
                    "~y~Pursuit " + PluginConfig.PursuitKey + " / " + PluginConfig.PursuitController +
                    " ~s~   ~r~End " + PluginConfig.DebugEndKey + " / " + PluginConfig.DebugEndController + "~s~"
                );
            }
        }

        private bool CanUseTalk()
        {
            return _state == RoadRageState.PoliceConversation &&
                   Game.GameTime >= _inputLockedUntil;
        }

        private bool CanUseCalm()
        {
            return _state == RoadRageState.WarningIssued &&
                   !_warningShown &&
                   Game.GameTime >= _inputLockedUntil;
        }

        private bool CanUsePursuit()
        {
            return _state == RoadRageState.FightStarted &&
                   Game.GameTime >= _inputLockedUntil;
        }

        /// <summary>
        /// The availability check short-circuits, so the stored pressed flag is only updated while
        /// the action is usable. The same holds for Calm and Pursuit.
        /// </summary>
        private bool JustPressedTalk()
        {
            return CanUseTalk() &&
                   JustPressed(PluginConfig.TalkKey, PluginConfig.TalkController, ref _talkWasDown);
        }

        private bool JustPressedCalm()
        {
            return CanUseCalm() &&
                   JustPressed(PluginConfig.CalmKey, PluginConfig.CalmController, ref _calmWasDown);
        }

        private bool JustPressedPursuit()
        {
            return CanUsePursuit() &&
                   JustPressed(PluginConfig.PursuitKey, PluginConfig.PursuitController, ref _pursuitWasDown);
        }

        private bool JustPressedEnd()
        {
            return PluginConfig.EnableDebugEndKey &&
                   JustPressed(PluginConfig.DebugEndKey, PluginConfig.DebugEndController, ref _endWasDown);
        }

        /// <summary>
        /// Returns true only on the frame the key, or the bound control on pad index 2 when
        /// controller bindings are enabled, changes from up to down. Holding the key afterwards
        /// does not repeat. A failing controller query is ignored, leaving the keyboard result.
        /// </summary>
        private bool JustPressed(Keys key, GameControl controller, ref bool wasDown)
        {
            bool isDown = Game.IsKeyDown(key);

            if (PluginConfig.EnableControllerBindings)
            {
                try
                {
                    isDown = isDown || Game.IsControlPressed(2, controller);
                }
                catch
                {
                }
            }

            bool result = isDown && !wasDown;
            wasDown = isDown;
            return result;
        }

        /// <summary>
        /// Skips models that are invalid or not in the game's CD image. Their creation is then left
        /// to the Vehicle and Ped constructors, which are followed by Exists checks.
        /// </summary>
        private void LoadModel(Model model)
        {
            if (!model.IsValid || !model.IsInCdImage)
                return;

            model.LoadAndWait();
        }

        /// <summary>
        /// Runs its body at most once. Setting Ending first makes MainLoop exit on its next frame.
        /// Drivers get their tasks cleared before they are dismissed, and every step is wrapped
        /// separately so one failure does not skip the rest. All references are nulled at the end,
        /// so later checks see nothing left to act on.
        /// </summary>
        private void CleanupAll()
        {
            if (_cleanupDone)
                return;

            _cleanupDone = true;
            _state = RoadRageState.Ending;

            try
            {
                DisableRoute();
            }
            catch
            {
            }

            try
            {
                if (_driver1 != null && _driver1.Exists())
                {
                    _driver1.Tasks.ClearImmediately();
                    _driver1.BlockPermanentEvents = true;
                }
            }
            catch
            {
            }

            try
            {
                if (_driver2 != null && _driver2.Exists())
                {
                    _driver2.Tasks.ClearImmediately();
                    _driver2.BlockPermanentEvents = true;
                }
            }
            catch
            {
            }

            try
            {
                if (_routeBlip != null && _routeBlip.Exists())
                    _routeBlip.Delete();
            }
            catch
            {
            }

            try
            {
                if (_vehicleBlip1 != null && _vehicleBlip1.Exists())
                    _vehicleBlip1.Delete();
            }
            catch
            {
            }

            try
            {
                if (_vehicleBlip2 != null && _vehicleBlip2.Exists())
                    _vehicleBlip2.Delete();
            }
            catch
            {
            }

            try
            {
                if (_driver1 != null && _driver1.Exists())
                    _driver1.Dismiss();
            }
            catch
            {
            }

            try
            {
                if (_driver2 != null && _driver2.Exists())
                    _driver2.Dismiss();
            }
            catch
            {
            }

            try
            {
                if (_vehicle1 != null && _vehicle1.Exists())
                    _vehicle1.Dismiss();
            }
            catch
            {
            }

            try
            {
                if (_vehicle2 != null && _vehicle2.Exists())
                    _vehicle2.Dismiss();
            }
            catch
            {
            }

            _routeBlip = null;
            _vehicleBlip1 = null;
            _vehicleBlip2 = null;
            _driver1 = null;
            _driver2 = null;
            _vehicle1 = null;
            _vehicle2 = null;

            Game.DisplayNotification("~g~Road Rage callout ended.");
        }
    }
}
