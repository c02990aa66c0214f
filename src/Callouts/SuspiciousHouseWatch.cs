/*
 * Runs a callout in which one to three entrant peds appear at the first route point, walk a fixed
 * chain of waypoints and are removed at the door, after which a single target ped comes out of the
 * door and wanders nearby until the player questions or chases it. OnCalloutAccepted resets state
 * and starts MainThread on its own fiber. MainThread waits for the player to come near, spawns the
 * entrants (each walking on its own FollowRoute fiber) and then loops in Monitor until a pursuit
 * ends, the target dies, a timeout fails the callout or the end key is pressed. All these fibers
 * share flags such as _ended, _routeBusted and _pursuitStarted, and each loop rechecks them so
 * that one flag change stops them all. Every exit inside the class goes through FinishCallout,
 * which sets those flags and calls End to delete blips and peds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;
using Rage.Native;

namespace WestCoastCallouts.Callouts
{
    [CalloutInfo("Suspicious House Watch", CalloutProbability.Medium)]
    internal class SuspiciousHouseWatch : Callout
    {
        /// <summary>
        /// One generator shared by every instance and fiber; it drives route jitter, spawn delays,
        /// wander points, dialog picks and the questioning outcome.
        /// </summary>
        private static readonly Random _rng = new Random();
        /// <summary>
        /// Static, so it spans callout instances: it is set on accept and cleared in End, and both
        /// the display check and the accept check refuse while it is set.
        /// </summary>
        private static bool _globalActive;

        private static bool _mainThreadStarted = false;

        private Blip _sceneBlip;

        /// <summary>
        /// Entrants stay in this list even after FollowRoute deletes them, so every later use
        /// checks Exists() first; Cleanup deletes any that remain and empties the list.
        /// </summary>
        private readonly List<Ped> _entrants = new List<Ped>();

        private Ped _target;
        private Blip _targetBlip;

        /// <summary>
        /// _running and _ended gate every polling loop; FinishCallout flips both together, and the
        /// loops stop on their next check.
        /// </summary>
        private bool _running;
        private bool _ended;
        /// <summary>
        /// Set by FinishCallout as well; FollowRoute checks it so that walking entrants stop once
        /// the callout has ended.
        /// </summary>
        private bool _forceEnded;
        private bool _sceneStarted;
        /// <summary>
        /// Set once any pursuit starts; it stops FollowRoute and IdleWander, and SpawnTarget
        /// refuses to run while it is set.
        /// </summary>
        private bool _routeBusted;
        private bool _targetSpawned;
        private bool _dialogStarted;
        private bool _pursuitStarted;
        /// <summary>
        /// Bluff state: _fakeMode is on while the target pretends to comply, and _fakeConvinced
        /// records that the player has already acted on the bluff.
        /// </summary>
        private bool _fakeMode;
        private bool _fakeConvinced;
        private bool _pressXHintShown;
        private bool _targetWanderActive;
        private bool _hasTurnedToPlayer;

        private LHandle _pursuit;

        /// <summary>
        /// Counts entrants that reached the end of the route and were deleted; once it reaches
        /// _required, Monitor spawns the target.
        /// </summary>
        private int _enteredCount;
        private int _required;

        /// <summary>
        /// Set 25 s after the bluff outcome is rolled; HandleAbandonmentFail fails the callout if
        /// the player is still undecided past it.
        /// </summary>
        private DateTime _fakeDeadline = DateTime.MinValue;
        /// <summary>
        /// -1 means not questioned yet; the first talk press sets it to 0 or 1, so the outcome is
        /// rolled once per callout.
        /// </summary>
        private int _interactionOutcome = -1;
        private DateTime _sceneWaitStarted = DateTime.MinValue;
        /// <summary>
        /// Reset on accept, on target spawn and on each handled talk or pursuit press; the 30 s
        /// idle failure is measured from this time.
        /// </summary>
        private DateTime _lastRelevantAction = DateTime.MinValue;
        private DateTime _nextTalk = DateTime.MinValue;
        /// <summary>
        /// _talkHeld and _pursuitHeld store the key state from the previous poll, so a key held
        /// down counts as one press.
        /// </summary>
        private bool _talkHeld;
        private bool _fakeDialogFinished;
        private bool _pursuitHeld;

        private const float BLIP_DELETE_RADIUS = 18.0f;
        private const int MIN_SUSPECTS = 1;
        private const int MAX_SUSPECTS = 3;
        private const float SCENE_START_RADIUS = 85.0f;
        private const float NOTICE_RADIUS = 12.0f;
        private const float TALK_RADIUS = 6.0f;
        private const float ABANDON_RADIUS = 110.0f;
        /// <summary>
        /// 90 s for the player to get within SCENE_START_RADIUS after accepting, or the callout
        /// fails.
        /// </summary>
        private const int SCENE_WAIT_TIMEOUT_MS = 90000;
        private const int SPAWN_STAGGER_MS = 900;
        /// <summary>
        /// Used both as the pause before the target comes out and as how long the greeting subtitle
        /// stays on screen.
        /// </summary>
        private const int EXIT_DELAY_MS = 3500;
        private const int TALK_COOLDOWN_MS = 2000;
        /// <summary>
        /// 30 s without a handled press fails the callout (see HandleAbandonmentFail).
        /// </summary>
        private const int PLAYER_ACTION_TIMEOUT_MS = 30000;
        private const int FAKE_RESPONSE_TIMEOUT_MS = 15000;

        /// <summary>
        /// A route waypoint; Heading is passed to the navigation task as the heading to face on
        /// arrival.
        /// </summary>
        private struct RoutePoint
        {
            public Vector3 Pos;
            public float Heading;
            public RoutePoint(Vector3 pos, float heading)
            {
                Pos = pos;
                Heading = heading;
            }
        }

        /// <summary>
        /// Entrants walk these points in order: the first is where they spawn, and the last lies
        /// within a few centimetres of DoorExit, where they are deleted.
        /// </summary>
        private static readonly RoutePoint[] Route = new[]
        {
            new RoutePoint(new Vector3(1041.79f, -436.88f, 65.74f), 313.52f),
            new RoutePoint(new Vector3(1063.41f, -419.16f, 67.01f), 306.75f),
            new RoutePoint(new Vector3(1074.08f, -415.82f, 67.15f), 225.06f),
            new RoutePoint(new Vector3(1074.07f, -422.81f, 67.05f), 170.73f),
            new RoutePoint(new Vector3(1069.35f, -442.33f, 65.98f), 167.99f),
            new RoutePoint(new Vector3(1063.11f, -445.75f, 65.84f), 89.03f),
            new RoutePoint(new Vector3(1056.28f, -448.93f, 66.26f), 164.82f)
        };

        /// <summary>
        /// Central point of the callout: the callout position and scene blip, the centre of the
        /// activation radius, the target's spawn point and the centre of its wandering.
        /// </summary>
        private static readonly Vector3 DoorExit = new Vector3(1056.32f, -449.00f, 66.26f);

        /// <summary>
        /// Builds a new array on every call; RandomLine picks one police line from it in the bluff
        /// branch.
        /// </summary>
        private string[] FakePlayerLines() => new[]
        {
            "Stop acting suspicious.",
            "You’re coming with me.",
            "Don’t play games."
        };

        private string[] FakePedLines() => new[]
        {
            "I told you, nothing is going on.",
            "Relax, you're misunderstanding.",
            "Alright... I’m not resisting."
        };

        /// <summary>
        /// Declines to offer the callout when one is already active, when it is disabled in config,
        /// or when the configured chance roll fails; otherwise it sets the message and position and
        /// lets the base class decide.
        /// </summary>
        public override bool OnBeforeCalloutDisplayed()
        {
            if (_globalActive || _sceneStarted || _running)
                return false;

            if (!PluginConfig.SuspiciousHouseWatchEnabled)
                return false;

            if (!PluginConfig.RollChance(PluginConfig.SuspiciousHouseWatchChance))
                return false;

            CalloutMessage = "Suspicious House Activity";
            CalloutPosition = DoorExit;

            // Shows a 45 m area blip while the offer is pending, and the base class is asked to
            // skip the offer when the player is within 25 m of the door.
            ShowCalloutAreaBlipBeforeAccepting(DoorExit, 45.0f);
            AddMinimumDistanceCheck(25.0f, DoorExit);

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            // The base accept runs first; the guard after it can still refuse when another
            // instance already holds the static flag.
            base.OnCalloutAccepted();

            if (_globalActive || _running || _sceneStarted)
                return false;

            // Every per-run flag and counter is reset here, so nothing from a previous run leaks
            // into this one.
            _globalActive = true;
            _running = true;
            _ended = false;
            _forceEnded = false;
            _sceneStarted = false;
            _routeBusted = false;
            _targetSpawned = false;
            _dialogStarted = false;
            _pursuitStarted = false;
            _fakeMode = false;
            _mainThreadStarted = false;

            _hasTurnedToPlayer = false;
            _pursuit = null;

            _enteredCount = 0;
            // GetRandom includes its upper bound, so _required is 1, 2 or 3.
            _required = GetRandom(MIN_SUSPECTS, MAX_SUSPECTS);
            _sceneWaitStarted = DateTime.UtcNow;
            _lastRelevantAction = DateTime.UtcNow;

            CreateSceneBlip();

            Game.DisplaySubtitle("Approach the scene to begin observation.", 4000);
            // MainThread runs on its own fiber, so accept returns at once while waiting and
            // monitoring continue in the background.
            GameFiber.StartNew(MainThread);

            return true;
        }
        /// <summary>
        /// Deletes any earlier scene blip first, so there is only one, then adds a yellow blip with
        /// a GPS route to DoorExit.
        /// </summary>
        private void CreateSceneBlip()
        {
            DeleteSceneBlip();
            _sceneBlip = new Blip(DoorExit);
            _sceneBlip.Color = System.Drawing.Color.Yellow;
            _sceneBlip.Name = "Suspicious House";
            _sceneBlip.Scale = 0.8f;
            _sceneBlip.IsFriendly = false;
            _sceneBlip.EnableRoute(System.Drawing.Color.Yellow);
        }

        /// <summary>
        /// Turns off the route before deleting the blip, swallows any error and nulls the field
        /// either way, so repeated calls do nothing.
        /// </summary>
        private void DeleteSceneBlip()
        {
            try
            {
                if (_sceneBlip != null && _sceneBlip.Exists())
                {
                    _sceneBlip.DisableRoute();
                    _sceneBlip.Delete();
                }
            }
            catch { }
            _sceneBlip = null;
        }

        /// <summary>
        /// Cleanup runs before the static flag is cleared, so peds and blips are gone before
        /// another instance can be accepted.
        /// </summary>
        public override void End()
        {
            Cleanup();
            _globalActive = false;
            _mainThreadStarted = false;
            base.End();
        }

        /// <summary>
        /// Runs the callout in sequence: wait for the player, spawn the entrants, then monitor
        /// until the end. When activation fails because the end key already finished the callout,
        /// the FinishCallout(false) below does nothing, since _ended is set.
        /// </summary>
        private void MainThread()
        {
            if (!WaitForSceneActivation())
            {
                FinishCallout(false);
                return;
            }

            // Marks the scene as live; from here OnBeforeCalloutDisplayed also refuses on this
            // instance.
            _sceneStarted = true;
            SpawnEntrants();
            Monitor();
        }

        /// <summary>
        /// The ~r~ and ~s~ tags turn the speaker label red and then reset the colour; SpeakPolice
        /// uses ~b~ for blue.
        /// </summary>
        private void SpeakSuspect(string text, int ms = 2800)
        {
            Game.DisplaySubtitle("~r~Suspect:~s~ " + text, ms);
        }

        private void SpeakPolice(string text, int ms = 2800)
        {
            Game.DisplaySubtitle("~b~Police:~s~ " + text, ms);
        }

        /// <summary>
        /// Picks a uniform index with Next(arr.Length); an empty array would throw, but every
        /// caller passes a non-empty one.
        /// </summary>
        private string RandomLine(string[] arr)
        {
            return arr[_rng.Next(arr.Length)];
        }

        private string[] GreetLines() => new[] { "What do you want?", "Can I help you?", "Everything okay?" };
        private string[] ReplyLines() => new[] { "I don't know anything.", "Back off.", "I'm leaving." };
        private string[] EscalationLines() => new[] { "Leave me alone.", "I am done talking.", "Move!" };
        private string[] FakeLines() => new[] { "Yeah... sure.", "Nothing is going on here.", "You heard wrong." };

        /// <summary>
        /// Shown once per target spawn, because SpawnTarget clears _pressXHintShown; the text names
        /// X, which PlayerPressedTalk accepts next to the configured key.
        /// </summary>
        private void ShowTalkHint()
        {
            if (_pressXHintShown)
                return;

            _pressXHintShown = true;
            Game.DisplayNotification("~b~West Coast Callouts~s~: Press ~y~X~s~ to question the suspect.");
        }

        /// <summary>
        /// Polls every 250 ms. It returns true once the player is within 85 m, turning off the GPS
        /// route but keeping the blip. It returns false on the end key, after 90 s counted from
        /// accept, or when the callout has ended.
        /// </summary>
        private bool WaitForSceneActivation()
        {
            while (_running && !_ended)
            {
                if (IsEndKeyPressed())
                {
                    ForceEndCallout();
                    return false;
                }

                Ped player = Game.LocalPlayer.Character;
                if (player != null && player.Exists())
                {
                    if (player.DistanceTo(DoorExit) <= SCENE_START_RADIUS)
                    {
                        if (_sceneBlip != null && _sceneBlip.Exists()) _sceneBlip.DisableRoute();
                        return true;
                    }
                }

                if ((DateTime.UtcNow - _sceneWaitStarted).TotalMilliseconds >= SCENE_WAIT_TIMEOUT_MS)
                {
                    Game.DisplayNotification("~r~West Coast Callouts~s~: Callout failed. Scene was never approached.");
                    DeleteSceneBlip();
                    return false;
                }

                GameFiber.Sleep(250);
            }

            return false;
        }

        /// <summary>
        /// Main loop polling every 50 ms: spawns the target once enough entrants have gone in, runs
        /// contact and failure checks until a pursuit starts, then watches for the end of the
        /// pursuit or the target's death.
        /// </summary>
        private void Monitor()
        {
            while (_running && !_ended)
            {
                if (IsEndKeyPressed())
                {
                    ForceEndCallout();
                    return;
                }

                if (!_targetSpawned && _enteredCount >= _required)
                {
                    // This 3.5 s sleep pauses the whole loop, end-key check included; the flags
                    // are checked again afterwards in case a pursuit or the end happened
                    // meanwhile.
                    GameFiber.Sleep(EXIT_DELAY_MS);

                    // SpawnTarget sets _targetSpawned before it spawns, so a failed spawn is not
                    // retried on later polls.
                    if (!_routeBusted && !_ended)
                        SpawnTarget();
                }

                // Contact and failure checks only run before any pursuit has started.
                if (_targetSpawned && _target != null && _target.Exists() && !_pursuitStarted)
                {
                    HandleContact();
                    HandleAbandonmentFail();
                }

                if (_pursuitStarted)
                {
                    // A pursuit is finished only when a handle exists and the pursuit API reports
                    // it no longer running; a null handle keeps the loop waiting.
                    if (_pursuit != null && !Functions.IsPursuitStillRunning(_pursuit))
                    {
                        // Pursuit has ended — suspects were killed or caught
                        Game.DisplayNotification("~b~Dispatch~s~: Pursuit concluded. Code 4.");
                        FinishCallout(true);
                        return;
                    }
                }
                else
                {
                    // No pursuit yet — callout done as soon as the emerged suspect dies
                    if (_target != null && _target.Exists() && _target.IsDead)
                    {
                        Game.DisplayNotification("~b~Dispatch~s~: Suspect is down. Code 4.");
                        FinishCallout(true);
                        return;
                    }
                }

                GameFiber.Sleep(50);
            }
        }

        private void SpawnEntrants()
        {
            // The first entrant spawns at once; each later one waits 1800 ms plus 250–749 ms, so
            // with three entrants the second comes 2050–2549 ms after the first.
            int spawnDelay = (_required > 1) ? 1800 : 0;

            for (int i = 0; i < _required; i++)
            {
                if (!_running || _ended) return;

                if (i > 0)
                    GameFiber.Sleep(spawnDelay + _rng.Next(250, 750));

                // Entrant 0 spawns exactly on the first route point; later ones are jittered so
                // they don't stack.
                Vector3 spawnPos = GetOffsetSpawnPosition(Route[0].Pos, i);
                Ped ped = SpawnPed(spawnPos);

                // A failed spawn is skipped, so fewer entrants than _required may walk the route.
                if (ped == null || !ped.Exists())
                    continue;

                _entrants.Add(ped);
                // Each entrant walks on its own fiber, so they move at the same time with
                // staggered starts.
                GameFiber.StartNew(() => FollowRoute(ped));
            }
        }

        /// <summary>
        /// Walks one entrant through every route point at speed 1.2. For each point it polls every
        /// 150 ms for up to 12000 ms (80 polls), moving on when within 1.8 m or when time runs out.
        /// The player coming within 12 m of the entrant starts a pursuit for the whole group. An
        /// entrant that finishes the route is deleted and counted.
        /// </summary>
        private void FollowRoute(Ped ped)
        {
            for (int i = 0; i < Route.Length; i++)
            {
                if (!ped.Exists() || _ended || _routeBusted || _forceEnded)
                    return;

                RoutePoint p = Route[i];
                ped.Tasks.FollowNavigationMeshToPosition(p.Pos, p.Heading, 1.2f);

                int waited = 0;
                while (waited < 12000)
                {
                    if (!ped.Exists() || _ended || _routeBusted || _forceEnded)
                        return;

                    Ped player = Game.LocalPlayer.Character;
                    if (player != null && player.Exists())
                    {
                        float d = player.DistanceTo(ped);

                        // An entrant spots the officer within NOTICE_RADIUS (12 m). One spotted
                        // entrant sends the whole group and the target into a pursuit.
                        if (d <= NOTICE_RADIUS)
                        {
                            FacePlayer(ped, player);

                            if (d <= NOTICE_RADIUS)
                            {
                                TriggerMassBusted(player, ped);
                                return;
                            }
                        }
                    }

                    if (ped.Position.DistanceTo(p.Pos) < 1.8f)
                        break;

                    GameFiber.Sleep(150);
                    waited += 150;
                }

                // Clears the task and pauses 100 ms before the next waypoint, so each new
                // navigation task starts from a clean state.
                ped.Tasks.Clear();
                GameFiber.Sleep(100);
            }

            if (!ped.Exists() || _ended || _forceEnded)
                return;

            // Deleting the entrant at the door and counting it is what eventually lets Monitor
            // spawn the target.
            ped.Tasks.Clear();
            ped.Delete();
            _enteredCount++;
        }

        /// <summary>
        /// Spawns the target at the door once every required entrant has gone in. The flag is set
        /// and the idle timer restarted before spawning, so the 30 s idle window starts when the
        /// target comes out.
        /// </summary>
        private void SpawnTarget()
        {
            if (_targetSpawned || _ended || _routeBusted)
                return;

            _targetSpawned = true;
            _pressXHintShown = false;
            _lastRelevantAction = DateTime.UtcNow;

            // The scene blip is replaced by a yellow blip attached to the target.
            DeleteSceneBlip();
            DeleteTargetBlip();

            _target = SpawnPed(DoorExit);
            if (_target == null || !_target.Exists())
                return;

            // With permanent events not blocked, the target can react to world events on its own.
            _target.BlockPermanentEvents = false;
            _target.Tasks.Clear();

            _targetBlip = _target.AttachBlip();
            _targetBlip.Color = Color.Yellow;

            Game.DisplayNotification("~y~Dispatch~s~: Suspect exited the house.");

            _targetWanderActive = true;
            // Wandering runs on its own fiber and stops as soon as HandleContact or StartPursuit
            // clears _targetWanderActive.
            GameFiber.StartNew(() => IdleWander(_target));
        }

        /// <summary>
        /// Loops while every flag allows: it picks a point 30–120 m from DoorExit, walks there at
        /// 0.75, allows 9 s checking flags every 150 ms, then pauses 1000–2199 ms and picks a new
        /// point, even if the last one was not reached.
        /// </summary>
        private void IdleWander(Ped ped)
        {
            while (_running && !_ended && _targetWanderActive && ped != null && ped.Exists() && !_pursuitStarted && !_routeBusted)
            {
                Vector3 wanderPos = GetRandomNearbyPosition(DoorExit, 30f, 120f);

                ped.BlockPermanentEvents = false;
                ped.Tasks.Clear();
                GameFiber.Sleep(100);
                // The target's current heading is passed as the heading on arrival.
                ped.Tasks.FollowNavigationMeshToPosition(wanderPos, ped.Heading, 0.75f);

                int waited = 0;
                while (waited < 9000)
                {
                    if (!_running || _ended || !_targetWanderActive || _pursuitStarted || _routeBusted || !ped.Exists())
                        return;

                    GameFiber.Sleep(150);
                    waited += 150;
                }

                GameFiber.Sleep(_rng.Next(1000, 2200));
            }
        }

        /// <summary>
        /// Edge detection: true only on the first poll where the key is down after being up. The
        /// controller binding is read only when the keyboard key is up and controller bindings are
        /// enabled.
        /// </summary>
        private bool PlayerPressedPursuit()
        {
            bool down = Game.IsKeyDownRightNow(PluginConfig.PursuitKey);

            if (!down && PluginConfig.EnableControllerBindings)
                down = Game.IsControlPressed(0, PluginConfig.PursuitController);

            bool pressed = down && !_pursuitHeld;
            _pursuitHeld = down;
            return pressed;
        }

        /// <summary>
        /// Runs every Monitor poll before a pursuit starts. Both key checks are read before the
        /// range test, so pressing keys out of range updates the held flags and can start the talk
        /// cooldown without any effect. Because of the short-circuit &amp;&amp;, PlayerPressedTalk
        /// is not called while the 2 s cooldown runs.
        /// </summary>
        private void HandleContact()
        {
            if (_pursuitStarted || _target == null || !_target.Exists())
                return;

            Ped player = Game.LocalPlayer.Character;
            if (player == null || !player.Exists())
                return;

            float dist = player.DistanceTo(_target);
            bool talk = CanTalk() && PlayerPressedTalk();
            bool pursuitKey = PlayerPressedPursuit();

            // Everything below needs the player within 6 m of the target.
            if (dist <= TALK_RADIUS)
            {
                ShowTalkHint();

                // The greeting shows once per callout, on first entry into range.
                if (!_dialogStarted)
                {
                    _dialogStarted = true;
                    SpeakSuspect(RandomLine(GreetLines()), EXIT_DELAY_MS);
                }

                // The first talk press rolls the outcome; later presses fall through to the bluff
                // branch.
                if (talk && _interactionOutcome == -1)
                {
                    _lastRelevantAction = DateTime.UtcNow;

                    // On the first press the target stops wandering and turns to face the player.
                    if (!_hasTurnedToPlayer)
                    {
                        _hasTurnedToPlayer = true;
                        _targetWanderActive = false;
                        _target.Tasks.Clear();

                        float turnHeading = GetHeadingTo(_target.Position, player.Position);
                        _target.Tasks.AchieveHeading(turnHeading);

                        NativeFunction.Natives.TASK_LOOK_AT_ENTITY(_target, player, 5000, 2048, 3);
                    }

                    // Next(0, 2) returns 0 or 1, so each outcome has even odds.
                    _interactionOutcome = _rng.Next(0, 2);

                    // Outcome 0: the exchange runs on its own fiber so Monitor keeps polling, and
                    // the pursuit starts about 5.5 s after the press (3000 + 2500 ms).
                    if (_interactionOutcome == 0)
                    {
                        // Police engages directly — suspect resists
                        GameFiber.StartNew(() =>
                        {
                            SpeakPolice("Stop right there. We have reports of suspicious activity.", 3000);
                            GameFiber.Sleep(3000);

                            if (_target != null && _target.Exists())
                            {
                                SpeakSuspect(RandomLine(EscalationLines()), 2500);
                                GameFiber.Sleep(2500);
                                StartPursuit(_target);
                            }
                        });
                    }
                    else
                    {
                        // Suspect bluffs and pretends to be clean
                        _fakeMode = true;
                        _fakeConvinced = false;
                        _fakeDialogFinished = false;
                        _fakeDeadline = DateTime.UtcNow.AddMilliseconds(25000);

                        GameFiber.StartNew(() =>
                        {
                            SpeakPolice(RandomLine(FakePlayerLines()), 3000);
                            GameFiber.Sleep(3000);

                            if (_target != null && _target.Exists())
                            {
                                SpeakSuspect(RandomLine(FakeLines()), 3000);
                                GameFiber.Sleep(3000);
                                SpeakSuspect("I am not resisting.", 2500);
                                GameFiber.Sleep(2500);

                                Game.DisplayNotification(
                                    "~b~West Coast Callouts~s~: Suspect is acting compliant.\n" +
                                    "Press ~y~" + PluginConfig.TalkKey +
                                    "~s~ to question further, or ~r~" + PluginConfig.PursuitKey + "~s~ to arrest.");

                                // Only after this flag is set does the branch below accept a talk
                                // or pursuit press.
                                _fakeDialogFinished = true;
                            }
                        });
                    }
                }
                else if (_fakeMode && !_fakeConvinced && _fakeDialogFinished)
                {
                    // Suspect is acting compliant → officer can either question harder or arrest
                    if (talk)
                    {
                        // Both flags change before the fiber starts, so later polls do not enter
                        // this branch again.
                        _fakeConvinced = true;
                        _fakeMode = false;
                        _lastRelevantAction = DateTime.UtcNow;

                        GameFiber.StartNew(() =>
                        {
                            string[] demandLines =
                            {
                                "I need to see some ID. Keep your hands where I can see them.",
                                "We're done playing games. Turn around, you're being detained.",
                                "Your story isn't adding up. You're coming with me.",
                                "Cut the act. You match the exact description we got."
                            };

                            SpeakPolice(RandomLine(demandLines), 3000);
                            GameFiber.Sleep(3000);

                            if (_target != null && _target.Exists())
                            {
                                string[] reactionLines =
                                {
                                    "Okay, fine... wait, no!",
                                    "I didn't do anything! You can't do this!",
                                    "Screw this, I'm out of here!",
                                    "I'm not going back to jail!"
                                };

                                SpeakSuspect(RandomLine(reactionLines), 2500);
                                // The 1800 ms wait is shorter than the 2500 ms subtitle, so the
                                // pursuit begins while the line is still on screen.
                                GameFiber.Sleep(1800);
                                StartPursuit(_target);
                            }
                        });
                    }
                    else if (pursuitKey)
                    {
                        _fakeConvinced = true;
                        _fakeMode = false;
                        _lastRelevantAction = DateTime.UtcNow;

                        GameFiber.StartNew(() =>
                        {
                            SpeakPolice("Hands where I can see them! Do it now!", 2500);
                            GameFiber.Sleep(1200);

                            if (_target != null && _target.Exists())
                            {
                                StartPursuit(_target);
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Checks three failure rules in order: bluff deadline passed while undecided; player
        /// farther than 110 m and idle 30 s; and, outside bluff mode, idle 30 s at any distance. So
        /// after the target comes out, the player must press talk within 30 s or the callout fails.
        /// During the bluff only the deadline and the distance rule apply.
        /// </summary>
        private void HandleAbandonmentFail()
        {
            Ped player = Game.LocalPlayer.Character;
            if (player == null || !player.Exists() || _target == null || !_target.Exists())
                return;

            double idleMs = (DateTime.UtcNow - _lastRelevantAction).TotalMilliseconds;

            if (_fakeMode && !_fakeConvinced && DateTime.UtcNow >= _fakeDeadline)
            {
                Game.DisplayNotification("~r~West Coast Callouts~s~: Callout failed. Suspect successfully deceived you.");
                FinishCallout(false);
                return;
            }

            if (player.DistanceTo(_target) > ABANDON_RADIUS && idleMs >= PLAYER_ACTION_TIMEOUT_MS)
            {
                Game.DisplayNotification("~r~West Coast Callouts~s~: Callout failed. You left the scene too long.");
                FinishCallout(false);
                return;
            }

            if (!_fakeMode && idleMs >= PLAYER_ACTION_TIMEOUT_MS)
            {
                Game.DisplayNotification("~r~West Coast Callouts~s~: Callout failed. No action was taken in time.");
                FinishCallout(false);
            }
        }

        /// <summary>
        /// True once the 2 s cooldown from the last talk press has passed.
        /// </summary>
        private bool CanTalk()
        {
            return DateTime.UtcNow >= _nextTalk;
        }

        /// <summary>
        /// Accepts the configured talk key or X, and the controller binding only when the keyboard
        /// keys are up and bindings are enabled. As with the pursuit key it fires only on the press
        /// edge, and each press starts the 2000 ms cooldown.
        /// </summary>
        private bool PlayerPressedTalk()
        {
            bool down = Game.IsKeyDownRightNow(PluginConfig.TalkKey) || Game.IsKeyDownRightNow(Keys.X);

            if (!down && PluginConfig.EnableControllerBindings)
                down = Game.IsControlPressed(0, PluginConfig.TalkController);

            bool pressed = down && !_talkHeld;
            _talkHeld = down;

            if (pressed)
                _nextTalk = DateTime.UtcNow.AddMilliseconds(TALK_COOLDOWN_MS);

            return pressed;
        }

        /// <summary>
        /// Lets the ped react to events again and clears its tasks, waits 150 ms on the calling
        /// fiber, then clears once more so a task given in between is dropped too; errors are
        /// swallowed.
        /// </summary>
        private void PreparePedForPursuit(Ped ped)
        {
            if (ped == null || !ped.Exists())
                return;

            try
            {
                ped.BlockPermanentEvents = false;
                ped.Tasks.Clear();
            }
            catch { }

            GameFiber.Sleep(150);

            try { ped.Tasks.Clear(); }
            catch { }
        }

        /// <summary>
        /// Starts a pursuit from questioning. The _pursuitStarted guard makes any later call a
        /// no-op. Setting _routeBusted stops entrant routes and wandering, and the target and any
        /// entrants still walking are added to one pursuit, created if none exists.
        /// </summary>
        private void StartPursuit(Ped ped)
        {
            if (_pursuitStarted || ped == null || !ped.Exists())
                return;

            _pursuitStarted = true;
            _fakeMode = false;
            _targetWanderActive = false;
            _routeBusted = true;

            DeleteTargetBlip();
            PreparePedForPursuit(ped);

            if (_pursuit == null)
                _pursuit = Functions.CreatePursuit();

            // Entrants already deleted at the door no longer exist, so only those still on the
            // route join.
            AddPedToCurrentPursuit(ped);
            AddOtherEntrantsToCurrentPursuit(ped);

            try { Functions.SetPursuitIsActiveForPlayer(_pursuit, true); }
            catch { }
        }

        /// <summary>
        /// Called from an entrant's FollowRoute when the player gets within 12 m; the _routeBusted
        /// guard lets only the first spotting entrant act. Every living entrant and the target, if
        /// it has spawned, join one pursuit. Because _routeBusted is set, SpawnTarget will not
        /// spawn a target afterwards.
        /// </summary>
        private void TriggerMassBusted(Ped player, Ped spottedPed)
        {
            if (_routeBusted || _ended)
                return;

            _routeBusted = true;
            _pursuitStarted = true;
            _fakeMode = false;

            Game.DisplayNotification("~r~West Coast Callouts~s~: Suspect spotted police and is fleeing.");
            DeleteTargetBlip();

            if (_pursuit == null)
                _pursuit = Functions.CreatePursuit();

            foreach (Ped entrant in _entrants)
            {
                if (entrant != null && entrant.Exists())
                {
                    entrant.Tasks.Clear();
                    AddPedToCurrentPursuit(entrant);
                }
            }

            if (_target != null && _target.Exists())
            {
                PreparePedForPursuit(_target);
                AddPedToCurrentPursuit(_target);
            }

            try { Functions.SetPursuitIsActiveForPlayer(_pursuit, true); }
            catch { }
        }

        /// <summary>
        /// Does nothing until a pursuit handle exists; errors from the pursuit API are swallowed.
        /// </summary>
        private void AddPedToCurrentPursuit(Ped ped)
        {
            if (ped == null || !ped.Exists() || _pursuit == null)
                return;

            try { Functions.AddPedToPursuit(_pursuit, ped); }
            catch { }
        }

        /// <summary>
        /// Adds every living entrant except the given ped, clearing their tasks first so they stop
        /// walking the route.
        /// </summary>
        private void AddOtherEntrantsToCurrentPursuit(Ped except)
        {
            foreach (Ped p in _entrants)
            {
                if (p == null || !p.Exists() || p == except)
                    continue;

                p.Tasks.Clear();
                AddPedToCurrentPursuit(p);
            }
        }

        /// <summary>
        /// The end key ends the callout with the "concluded" message, not the failure one.
        /// </summary>
        private void ForceEndCallout()
        {
            FinishCallout(true);
        }

        /// <summary>
        /// The _ended guard turns repeat calls into no-ops, so racing fibers show one result.
        /// Setting _forceEnded stops FollowRoute, and End runs Cleanup.
        /// </summary>
        private void FinishCallout(bool concluded)
        {
            if (_ended)
                return;

            _running = false;
            _ended = true;
            _forceEnded = true;

            if (concluded)
                Game.DisplayNotification("~g~West Coast Callouts~s~: Callout concluded.");
            else
                Game.DisplayNotification("~r~West Coast Callouts~s~: Callout failed.");

            End();
        }

        /// <summary>
        /// Checks the current key state, not a press edge, and reads the controller binding even
        /// when controller bindings are disabled in config.
        /// </summary>
        private bool IsEndKeyPressed()
        {
            return Game.IsKeyDownRightNow(PluginConfig.DebugEndKey) ||
                   Game.IsControlPressed(0, PluginConfig.DebugEndController);
        }

        /// <summary>
        /// LoadAndWait blocks the calling fiber until the model loads; null is returned if it still
        /// isn't loaded, and each ped spawns with heading 0.
        /// </summary>
        private Ped SpawnPed(Vector3 pos)
        {
            Model model = new Model("a_m_y_business_01");
            model.LoadAndWait();

            if (!model.IsLoaded)
                return null;

            return new Ped(model, pos, 0f);
        }

        /// <summary>
        /// Both offsets are drawn even for index 0, which returns the base point unchanged; other
        /// indexes land within ±1.6 m on X and Y, at most about 2.26 m away diagonally.
        /// </summary>
        private Vector3 GetOffsetSpawnPosition(Vector3 basePos, int index)
        {
            float offX = RandomFloat(-1.6f, 1.6f);
            float offY = RandomFloat(-1.6f, 1.6f);

            if (index == 0)
                return basePos;

            return new Vector3(
                basePos.X + offX,
                basePos.Y + offY,
                basePos.Z
            );
        }

        /// <summary>
        /// Picks a point in polar form around the centre, with a full-circle angle and a distance
        /// in the given range; Z is copied from the centre. Example: angle 0 and distance 30 give
        /// the centre shifted by +30 on X.
        /// </summary>
        private Vector3 GetRandomNearbyPosition(Vector3 center, float minRange, float maxRange)
        {
            float angle = RandomFloat(0f, 6.283185f);
            float dist = RandomFloat(minRange, maxRange);

            float x = center.X + (float)Math.Cos(angle) * dist;
            float y = center.Y + (float)Math.Sin(angle) * dist;

            return new Vector3(x, y, center.Z);
        }

        /// <summary>
        /// Returns the game heading (0 faces +Y, growing counter-clockwise), normalized to 0–360.
        /// For example, dx = 0 and dy = 1 gives 0, and dx = -1 and dy = 0 gives 90.
        /// </summary>
        private float GetHeadingTo(Vector3 from, Vector3 to)
        {
            float dx = to.X - from.X;
            float dy = to.Y - from.Y;
            double angle = Math.Atan2(-dx, dy) * 180.0 / Math.PI;

            // Negative results wrap into range: dx = 1 and dy = 0 gives -90, stored as 270.
            if (angle < 0.0)
                angle += 360.0;

            return (float)angle;
        }

        /// <summary>
        /// Sets the heading at once and also queues a task to hold it; errors are swallowed.
        /// </summary>
        private void FacePlayer(Ped ped, Ped player)
        {
            if (ped == null || !ped.Exists() || player == null || !player.Exists())
                return;

            try
            {
                ped.Tasks.Clear();
                ped.Heading = GetHeadingTo(ped.Position, player.Position);
                ped.Tasks.AchieveHeading(ped.Heading);
            }
            catch { }
        }

        /// <summary>
        /// Turns the ped toward the player only when within 6 m.
        /// </summary>
        private void FacePlayerIfNear(Ped ped)
        {
            Ped player = Game.LocalPlayer.Character;
            if (player == null || !player.Exists() || ped == null || !ped.Exists())
                return;

            if (player.DistanceTo(ped) <= TALK_RADIUS)
                FacePlayer(ped, player);
        }

        /// <summary>
        /// True only when the target and every entrant no longer exist; null entries count as gone.
        /// </summary>
        private bool AllSuspectsGone()
        {
            if (_target != null && _target.Exists())
                return false;

            foreach (Ped p in _entrants)
            {
                if (p != null && p.Exists())
                    return false;
            }

            return true;
        }

        private void DeleteTargetBlip()
        {
            try
            {
                if (_targetBlip != null && _targetBlip.Exists())
                    _targetBlip.Delete();
            }
            catch { }

            _targetBlip = null;
        }

        /// <summary>
        /// Each deletion sits in its own try block so one failure does not skip the rest;
        /// afterwards the list is empty and both target and pursuit handle are null.
        /// </summary>
        private void Cleanup()
        {
            try { DeleteSceneBlip(); } catch { }
            try { DeleteTargetBlip(); } catch { }

            foreach (Ped p in _entrants)
            {
                try
                {
                    if (p != null && p.Exists())
                        p.Delete();
                }
                catch { }
            }

            _entrants.Clear();

            try
            {
                if (_target != null && _target.Exists())
                    _target.Delete();
            }
            catch { }

            _target = null;
            _pursuit = null;
        }

        /// <summary>
        /// Next excludes its upper bound, so max + 1 makes the result include max: GetRandom(1, 3)
        /// returns 1, 2 or 3.
        /// </summary>
        private int GetRandom(int min, int max)
        {
            return _rng.Next(min, max + 1);
        }

        /// <summary>
        /// NextDouble is in [0, 1), so the result is in [min, max).
        /// </summary>
        private float RandomFloat(float min, float max)
        {
            return (float)(min + (_rng.NextDouble() * (max - min)));
        }
    }
}
