/*
 * Runs a dock callout for LSPD First Response. Once accepted, it spawns a truck with an attached
 * trailer and a driver at one of eight fixed dock points, then drives a state machine from one
 * game fiber started in OnCalloutAccepted. The player walks up and presses the talk input, and a
 * separate fiber plays the scripted dialogue. The search input then starts a timed inspection that
 * rolls one of four outcomes. A clean result ends the call and releases the driver; the other
 * three wait for an arrest, the pursuit input or a 20 second deadline before a pursuit is created.
 * Every exit path reaches Cleanup, which a flag lets run only once.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Rage;
using Rage.Native;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;

namespace WestCoastCallouts.Callouts
{
    /// <summary>
    /// The config gate in OnBeforeCalloutDisplayed adds its own roll on top of the probability
    /// given here.
    /// </summary>
    [CalloutInfo("Suspicious Cargo Inspection", CalloutProbability.Medium)]
    public class SuspiciousCargoInspectionCallout : Callout
    {
        /// <summary>
        /// One generator is shared by the location choice, the line picks, the outcome roll and the
        /// drive-away coin flip.
        /// </summary>
        private readonly Random _rng = new Random();

        /// <summary>
        /// Drives the switch in CalloutLoop. PlayingDialogue and Ending have no case there, so the
        /// loop just idles through those phases while other fibers do the work.
        /// </summary>
        private CalloutState _state = CalloutState.WaitingForTalk;
        /// <summary>
        /// MinValue means the player has not yet reached the search area. The first visit sets it
        /// to now, so the first press is not delayed.
        /// </summary>
        private DateTime _nextInputAllowed = DateTime.MinValue;
        /// <summary>
        /// Set 20 seconds ahead after a non-clean search; once it passes, HandleOutcomeStage starts
        /// the pursuit on its own.
        /// </summary>
        private DateTime _pursuitDecisionDeadline = DateTime.MinValue;
        /// <summary>
        /// Index of the most recent line returned by PickUnique from any pool. It starts at -1 so
        /// the first pick has no restriction.
        /// </summary>
        private int _lastLineIndex = -1;

        /// <summary>
        /// Each line pool is read only through PickUnique, so an empty pool makes that speaker stay
        /// silent rather than fail.
        /// </summary>
        private readonly string[] _dispatcherIntro = new[]
        {
            "Dock security reports a suspicious cargo inspection request.",
            "Port staff flagged a commercial truck for a cargo check.",
            "Terminal security wants police to inspect a suspicious shipment.",
            "Warehouse personnel reported unusual cargo loading activity."
        };

        private readonly string[] _driverGreeting = new[]
        {
            "Officer, the paperwork is in order. This is routine freight.",
            "Good day, officer. The cargo is sealed and documented.",
            "I am parked legally. You can inspect the manifest if needed.",
            "Nothing unusual here. Just a standard delivery."
        };

        private readonly string[] _driverCalm = new[]
        {
            "Go ahead and look. I have nothing to hide.",
            "Take your time. The cargo is legitimate.",
            "I already cleared this with port security.",
            "You will find everything listed on the paperwork."
        };

        private readonly string[] _driverNervous = new[]
        {
            "This is taking longer than it should.",
            "I am telling you, it is just cargo. Nothing else.",
            "You are overthinking this.",
            "I already answered the same question twice."
        };

        private readonly string[] _driverCleanResult = new[]
        {
            "See? Everything checks out.",
            "Good. We are finished here.",
            "I told you it was clean."
        };

        private readonly string[] _driverFleeLine = new[]
        {
            "No. I am not staying for this!",
            "Forget it. I am out!",
            "I am not going back in cuffs!",
            "You are not taking me in!"
        };

        private readonly string[] _dispatcherEndClean = new[]
        {
            "Inspection complete. No further action required.",
            "Port security confirms the shipment is clear.",
            "Negative result. Release the vehicle.",
            "Nothing illegal located. Stand down."
        };

        private readonly string[] _officerCleanResult = new[]
        {
            "No issue. That is the correct load.",
            "Looks clear. Release the vehicle.",
            "Everything checks out. Stand down.",
            "Cargo is clean. You are good to go."
        };


        /// <summary>
        /// Only the truck pose is listed; MakeLocation derives the driver, officer and search
        /// points from each entry.
        /// </summary>
        private static readonly List<SpawnLocation> SpawnLocations = new List<SpawnLocation>
        {
            MakeLocation(new Vector3(1272.01f, -3099.37f, 5.18f), 85.8f),
            MakeLocation(new Vector3(1171.7f, -3118.42f, 5.09f), 179.17f),
            MakeLocation(new Vector3(933.81f, -2948.83f, 5.17f), 89.75f),
            MakeLocation(new Vector3(820.81f, -2931.64f, 5.18f), 178.46f),
            MakeLocation(new Vector3(818.2f, -3052.29f, 5.06f), 267.89f),
            MakeLocation(new Vector3(462.71f, -3043.59f, 5.34f), 358.53f),
            MakeLocation(new Vector3(518.16f, -3032.81f, 5.34f), 267.38f),
            MakeLocation(new Vector3(512.5f, -2822.9f, 5.32f), 241.55f)
        };

        /// <summary>
        /// Chosen once per offer in OnBeforeCalloutDisplayed and reused by spawning and by the
        /// search-distance check.
        /// </summary>
        private SpawnLocation _location;

        private Vehicle _truck;
        private Vehicle _trailer;
        private Ped _driver;
        private Blip _truckBlip;
        /// <summary>
        /// Holds the value from Functions.CreatePursuit. It is set only in StartPursuit, which is
        /// also the only path into PursuitActive, where it is read.
        /// </summary>
        private LHandle _pursuit;

        /// <summary>
        /// _accepted and _cleanupStarted together keep CalloutLoop alive; clearing the first or
        /// setting the second stops it on its next pass.
        /// </summary>
        private bool _accepted = false;
        /// <summary>
        /// Latch that makes Cleanup run once, even though the loop paths and End both call it.
        /// </summary>
        private bool _cleanupStarted = false;
        private bool _normalEndNotified = false;
        /// <summary>
        /// Decides whether End deletes the truck, trailer and driver or leaves them in the world.
        /// The invalid-entity and debug paths set it; FinishNormally clears it.
        /// </summary>
        private bool _forceDeleteOnEnd = false;
        /// <summary>
        /// Guards PerformSearch so the seven-second inspection and the outcome roll happen at most
        /// once.
        /// </summary>
        private bool _searchDone = false;
        /// <summary>
        /// Keeps a second pursuit from being created when both the deadline and the key fire.
        /// </summary>
        private bool _pursuitStarted = false;
        private bool _talkPromptShown = false;

        /// <summary>
        /// Stays CleanCargo until PerformSearch rolls it. FinishNormally reads it to decide whether
        /// the driver is released.
        /// </summary>
        private InspectionOutcome _outcome = InspectionOutcome.CleanCargo;

        private enum CalloutState
        {
            WaitingForTalk,
            PlayingDialogue,
            WaitingForSearch,
            WaitingForOutcomeDecision,
            PursuitActive,
            Ending
        }

        /// <summary>
        /// PerformSearch casts a random 0 to 3 onto this enum in declared order, so the four values
        /// are equally likely, and a fifth member would never be rolled.
        /// </summary>
        private enum InspectionOutcome
        {
            CleanCargo,
            StolenGoods,
            IllegalFirearms,
            DriverFlees
        }

        /// <summary>
        /// Returning false keeps the callout from being offered at all: when it is disabled in
        /// config, when the config chance roll fails, or when the location list is empty.
        /// </summary>
        public override bool OnBeforeCalloutDisplayed()
        {
            if (!PluginConfig.SuspiciousCargoInspectionEnabled)
                return false;

            if (!PluginConfig.RollChance(PluginConfig.SuspiciousCargoInspectionChance))
                return false;

            if (SpawnLocations.Count == 0)
                return false;

            // With eight entries, Next(8) returns 0 to 7, one index per location.
            _location = SpawnLocations[_rng.Next(SpawnLocations.Count)];

            // Shows a 40 unit area blip around the truck position while the offer is pending.
            ShowCalloutAreaBlipBeforeAccepting(_location.TruckPosition, 40f);
            CalloutMessage = "Suspicious Cargo Inspection";
            CalloutAdvisory = "Port security requests a cargo inspection at the docks.";
            CalloutPosition = _location.TruckPosition;

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            // Set before spawning, so the loop condition already holds when the fiber starts.
            _accepted = true;

            // If any spawn or attach step throws, the partly created entities are deleted and
            // false is returned, so the accept fails.
            try
            {
                SpawnEntities();

                _state = CalloutState.WaitingForTalk;
                // The loop runs on its own fiber so OnCalloutAccepted can return at once.
                GameFiber.StartNew(CalloutLoop);

                return base.OnCalloutAccepted();
            }
            catch (Exception ex)
            {
                Game.LogTrivial("SuspiciousCargoInspection spawn error: " + ex);
                Cleanup(true, false);
                return false;
            }
        }

        public override void OnCalloutNotAccepted()
        {
            base.OnCalloutNotAccepted();
            // Cleanup checks each entity for null before touching it, so it is harmless here,
            // where none were spawned.
            Cleanup(true, false);
        }

        public override void End()
        {
            base.End();
            // FinishNormally, the invalid-entity path and the debug path all end up here. When one
            // of them already ran Cleanup, this call adds nothing.
            Cleanup(_forceDeleteOnEnd, false);
        }

        private void SpawnEntities()
        {
            // The trailer is spawned at the truck's own position and heading, then the native
            // attaches it. Persistence keeps the game from despawning either one mid-call.
            _truck = new Vehicle("phantom", _location.TruckPosition, _location.TruckHeading);
            _truck.IsPersistent = true;

            _trailer = new Vehicle("trailers", _location.TruckPosition, _location.TruckHeading);
            _trailer.IsPersistent = true;

            NativeFunction.Natives.ATTACH_VEHICLE_TO_TRAILER(_truck, _trailer);

            // The route-enabled blip guides the player in; HandleTalkStage turns the route off
            // once the conversation starts.
            _truckBlip = _truck.AttachBlip();
            _truckBlip.Name = "Suspicious Truck";
            _truckBlip.IsFriendly = false;
            _truckBlip.Color = System.Drawing.Color.Orange;
            _truckBlip.IsRouteEnabled = true;

            // BlockPermanentEvents keeps the driver from reacting to the world. He waits at his
            // spot facing back toward the truck (heading plus 180) until talked to; StartPursuit
            // and Cleanup lift the block.
            _driver = new Ped("s_m_m_trucker_01", _location.DriverPosition, _location.DriverHeading);
            _driver.IsPersistent = true;
            _driver.BlockPermanentEvents = true;
            _driver.RelationshipGroup = "CIVMALE";
            _driver.Tasks.Clear();
            _driver.Tasks.StandStill(-1);
        }

        /// <summary>
        /// Runs on its own fiber from HandleTalkStage. Each subtitle lasts 2200 ms and the sleeps
        /// match, so lines follow one another, about 13 seconds in all. Only the final state change
        /// lets CalloutLoop move on to the search stage.
        /// </summary>
        private void StartDialogue()
        {
            SpeakDispatcher(PickUnique(_dispatcherIntro));
            GameFiber.Sleep(2200);

            SpeakOfficer("Hey sir. Step aside while I inspect the cargo.");
            GameFiber.Sleep(2200);

            SpeakDriver(PickUnique(_driverGreeting));
            GameFiber.Sleep(2200);

            SpeakOfficer("Stay calm and answer the questions.");
            GameFiber.Sleep(2200);

            SpeakDriver(PickUnique(_driverCalm));
            GameFiber.Sleep(2200);

            SpeakDriver(PickUnique(_driverNervous));
            GameFiber.Sleep(2200);

            Game.DisplaySubtitle("~y~Walk around the trailer and inspect the cargo area.", 5000);
            _state = CalloutState.WaitingForSearch;
        }

        private void CalloutLoop()
        {
            // One pass per game tick. The loop exits when FinishNormally clears _accepted or when
            // Cleanup starts.
            while (_accepted && !_cleanupStarted)
            {
                GameFiber.Yield();

                // The debug check comes first so it works in every state, including dialogue and
                // ending.
                if (HandleDebugEnd())
                    return;

                // If any spawned entity is lost, the callout cannot go on. It forces deletion and
                // ends the callout.
                if (IsInvalid())
                {
                    _forceDeleteOnEnd = true;
                    Cleanup(true, false);
                    End();
                    return;
                }

                switch (_state)
                {
                    case CalloutState.WaitingForTalk:
                        HandleTalkStage();
                        break;

                    case CalloutState.WaitingForSearch:
                        HandleSearchStage();
                        break;

                    case CalloutState.WaitingForOutcomeDecision:
                        HandleOutcomeStage();
                        break;

                    case CalloutState.PursuitActive:
                        HandlePursuitStage();
                        break;
                }
            }
        }

        private void HandleTalkStage()
        {
            if (!EntityExistsSafe(_driver) || !EntityExistsSafe(_truck))
                return;

            // Beyond 8 units nothing happens. Inside that range the prompt is redrawn every tick
            // until the talk input is read.
            float distanceToTruck = Game.LocalPlayer.Character.DistanceTo(_truck);

            if (distanceToTruck > 8.0f)
            {
                _talkPromptShown = false;
                return;
            }

            Game.DisplayHelp("Press ~b~" + FormatAction(PluginConfig.TalkKey, PluginConfig.TalkController) + "~s~ to speak with the driver.");

            if (!IsActionPressed(PluginConfig.TalkKey, PluginConfig.TalkController))
                return;

            _talkPromptShown = true;
            _driver.Tasks.Clear();
            NativeFunction.Natives.TASK_TURN_PED_TO_FACE_ENTITY(_driver, Game.LocalPlayer.Character, 1500);
            // This wait blocks the loop fiber for the 1500 ms turn.
            GameFiber.Sleep(1500);

            // The state changes before the dialogue fiber starts, so the next loop pass cannot
            // start the conversation a second time.
            _state = CalloutState.PlayingDialogue;

            if (_truckBlip != null && _truckBlip.Exists())
                _truckBlip.IsRouteEnabled = false;

            GameFiber.StartNew(delegate
            {
                GameFiber.Sleep(800);
                StartDialogue();
            });
        }

        private void HandleSearchStage()
        {
            if (!EntityExistsSafe(_truck) || !EntityExistsSafe(_trailer))
                return;

            float distanceToTrailer = Game.LocalPlayer.Character.DistanceTo(_trailer);
            float distanceToSearch = Game.LocalPlayer.Character.DistanceTo(_location.SearchPosition);
            // Being close to either point counts. For example, 9 units from the trailer but 5 from
            // the search point is enough.
            float distance = Math.Min(distanceToTrailer, distanceToSearch);

            if (distance > 6.0f)
                return;

            ShowSearchHint();

            // Sets the gate to now on the first arrival so the first press goes through
            // immediately.
            if (_nextInputAllowed == DateTime.MinValue)
                _nextInputAllowed = DateTime.UtcNow;

            if (DateTime.UtcNow < _nextInputAllowed)
                return;

            if (IsActionPressed(PluginConfig.SearchKey, PluginConfig.SearchController))
            {
                // The 800 ms gate is set before the search, so input read on the following passes
                // is ignored.
                _nextInputAllowed = DateTime.UtcNow.AddMilliseconds(800);
                PerformSearch();
            }
        }

        private void ShowSearchHint()
        {
            Game.DisplayHelp("Press ~b~" + FormatAction(PluginConfig.SearchKey, PluginConfig.SearchController) + "~s~ to inspect the cargo.");
        }

        private void ShowOutcomeHint()
        {
            Game.DisplaySubtitle("Press ~o~" + FormatAction(PluginConfig.PursuitKey, PluginConfig.PursuitController) + "~s~ to start pursuit, or wait.", 2500);
        }

        /// <summary>
        /// Runs on the loop fiber, so the 7000 ms animation wait holds up every loop check,
        /// including debug end and entity validity, until it finishes.
        /// </summary>
        private void PerformSearch()
        {
            if (_searchDone)
                return;

            Game.DisplayNotification("Inspecting cargo...");
            Game.LocalPlayer.Character.Tasks.PlayAnimation("amb@prop_human_bum_bin@base", "base", 1.0f, AnimationFlags.None);
            GameFiber.Sleep(7000);

            _searchDone = true;

            _driver.Tasks.Clear();
            _driver.Tasks.StandStill(-1);

            // Next(0, 4) returns 0 to 3 in declared order: 0 clean, 1 stolen goods, 2 firearms, 3
            // driver flees. Each has one chance in four.
            _outcome = (InspectionOutcome)_rng.Next(0, 4);

            if (_outcome == InspectionOutcome.CleanCargo)
            {
                SpeakOfficer(PickUnique(_officerCleanResult));
                GameFiber.Sleep(2500);

                SpeakDriver(PickUnique(_driverCleanResult));
                GameFiber.Sleep(2500);

                SpeakDispatcher(PickUnique(_dispatcherEndClean));
                GameFiber.Sleep(2500);

                FinishNormally();
                return;
            }

            SpeakDispatcher("Search complete. Stand by for confirmation.");
            GameFiber.Sleep(2200);

            // The three non-clean outcomes differ here only in their text. They share the decision
            // stage that follows, and only DriverFlees changes what StartPursuit does.
            if (_outcome == InspectionOutcome.StolenGoods)
            {
                SpeakDispatcher("Possible stolen cargo confirmed. Maintain control of the suspect.");
            }
            else if (_outcome == InspectionOutcome.IllegalFirearms)
            {
                SpeakDispatcher("Possible illegal firearms confirmed. Maintain control of the suspect.");
            }
            else
            {
                SpeakDriver(PickUnique(_driverFleeLine));
                SpeakDispatcher("Suspect is attempting to flee.");
            }

            _state = CalloutState.WaitingForOutcomeDecision;
            _pursuitDecisionDeadline = DateTime.UtcNow.AddSeconds(20);
            // Called after the state switch, so the pursuit prompt appears at once.
            ShowHint();
        }

        /// <summary>
        /// Checked in this order each tick: an arrest ends the call normally, a passed deadline
        /// starts the pursuit, then the pursuit input starts it early. The _pursuitStarted flag
        /// makes any repeated StartPursuit call return at once.
        /// </summary>
        private void HandleOutcomeStage()
        {
            if (!EntityExistsSafe(_driver))
                return;

            if (Functions.IsPedArrested(_driver))
            {
                SpeakDispatcher("Suspect is in custody.");
                FinishNormally();
                return;
            }

            if (DateTime.UtcNow >= _pursuitDecisionDeadline)
            {
                StartPursuit();
                return;
            }

            if (IsActionPressed(PluginConfig.PursuitKey, PluginConfig.PursuitController))
            {
                _nextInputAllowed = DateTime.UtcNow.AddMilliseconds(900);
                StartPursuit();
            }

            ShowOutcomeHint();
        }

        private void StartPursuit()
        {
            if (_pursuitStarted || !EntityExistsSafe(_driver))
                return;

            // Re-checks the arrest so a suspect already in custody ends the call instead of
            // starting a pursuit.
            if (Functions.IsPedArrested(_driver))
            {
                FinishNormally();
                return;
            }

            _pursuitStarted = true;
            _state = CalloutState.PursuitActive;

            _driver.Tasks.Clear();
            _driver.BlockPermanentEvents = false;

            // Only for DriverFlees is the driver sent to the truck first, with 900 ms to start
            // moving before the pursuit begins. The other outcomes add him from where he stands.
            if (_outcome == InspectionOutcome.DriverFlees)
            {
                if (EntityExistsSafe(_truck))
                {
                    _driver.Tasks.EnterVehicle(_truck, -1);
                    GameFiber.Sleep(900);
                }
            }

            // Registers the driver as the pursuit suspect and makes the player part of that
            // pursuit.
            _pursuit = Functions.CreatePursuit();
            Functions.AddPedToPursuit(_pursuit, _driver);
            Functions.SetPursuitIsActiveForPlayer(_pursuit, true);

            SpeakDispatcher("Pursuit initiated.");
        }

        /// <summary>
        /// Any of the four checks ends the call: the driver is gone, arrested or dead, or the
        /// pursuit is over (he escaped). Otherwise the pursuit keeps running.
        /// </summary>
        private void HandlePursuitStage()
        {
            if (!EntityExistsSafe(_driver))
            {
                FinishNormally();
                return;
            }

            if (Functions.IsPedArrested(_driver))
            {
                FinishNormally();
                return;
            }

            if (_driver.IsDead)
            {
                FinishNormally();
                return;
            }

            if (!Functions.IsPursuitStillRunning(_pursuit))
            {
                FinishNormally();
                return;
            }
        }

        private bool HandleDebugEnd()
        {
            // Works only when the debug key is enabled in config. A press deletes everything at
            // once and returns true, so CalloutLoop exits on the spot.
            if (!PluginConfig.EnableDebugEndKey)
                return false;

            if (IsActionPressed(PluginConfig.DebugEndKey, PluginConfig.DebugEndController))
            {
                _forceDeleteOnEnd = true;
                Game.DisplayNotification("Suspicious Cargo Inspection ended by debug.");
                Cleanup(true, false);
                End();
                return true;
            }

            return false;
        }

        private void FinishNormally()
        {
            // The Ending state guard lets several triggers, such as an arrest followed by the
            // pursuit ending, finish the call only once.
            if (_state == CalloutState.Ending)
                return;

            _state = CalloutState.Ending;
            // Cleared so that the End at the close leaves the truck, trailer and driver in the
            // world rather than deleting them.
            _forceDeleteOnEnd = false;

            // The wrap-up runs on a new fiber after 2200 ms so the last subtitle stays readable;
            // meanwhile the loop idles in Ending.
            GameFiber.StartNew(delegate
            {
                GameFiber.Sleep(2200);

                if (_truckBlip != null && _truckBlip.Exists())
                    _truckBlip.Delete();

                Game.DisplayNotification("Suspicious Cargo Inspection completed.");

                // Only a clean, free, living driver is released. He has even odds of driving off
                // in the truck or walking away.
                if (_outcome == InspectionOutcome.CleanCargo &&
                    EntityExistsSafe(_driver) &&
                    !_driver.IsDead &&
                    !Functions.IsPedArrested(_driver))
                {
                    _driver.BlockPermanentEvents = false;

                    if (_rng.Next(0, 2) == 0 && EntityExistsSafe(_truck))
                    {
                        GameFiber.StartNew(delegate
                        {
                            if (!EntityExistsSafe(_driver) || !EntityExistsSafe(_truck))
                                return;

                            // Waits up to 15000 ms for him to get in. If he is not inside by then,
                            // he wanders on foot instead.
                            _driver.Tasks.EnterVehicle(_truck, -1).WaitForCompletion(15000);

                            if (EntityExistsSafe(_driver) && _driver.IsInVehicle(_truck, false))
                            {
                                _driver.Tasks.CruiseWithVehicle(_truck, 15.0f, (VehicleDrivingFlags)183);
                            }
                            else if (EntityExistsSafe(_driver))
                            {
                                _driver.Tasks.Wander();
                            }
                        });
                    }
                    else
                    {
                        _driver.Tasks.Wander();
                    }
                }

                // Clearing _accepted stops CalloutLoop before End runs Cleanup.
                _accepted = false;
                End();
            });
        }

        /// <summary>
        /// Shows the prompt that matches the current state; other states show nothing.
        /// </summary>
        private void ShowHint()
        {
            if (_state == CalloutState.WaitingForSearch)
            {
                ShowSearchHint();
            }
            else if (_state == CalloutState.WaitingForOutcomeDecision)
            {
                Game.DisplaySubtitle("Press ~o~" + FormatAction(PluginConfig.PursuitKey, PluginConfig.PursuitController) + "~s~ to start pursuit, or wait.", 2500);
            }
        }

        private bool IsInvalid()
        {
            // True when any of the three entities is null or no longer exists; CalloutLoop treats
            // that as fatal.
            return _driver == null ||
                   !_driver.Exists() ||
                   _truck == null ||
                   !_truck.Exists() ||
                   _trailer == null ||
                   !_trailer.Exists();
        }

        private bool IsActionPressed(Keys key, GameControl controller)
        {
            // With controller bindings enabled, only the controller is read, and only on the tick
            // it is first pressed. Otherwise the keyboard key counts on every tick it is held.
            return PluginConfig.EnableControllerBindings ? Game.IsControlJustPressed(0, controller) : Game.IsKeyDown(key);
        }

        private string FormatAction(Keys key, GameControl controller)
        {
            // Uses the same switch as IsActionPressed, so the prompt names the input that is
            // actually read.
            return PluginConfig.EnableControllerBindings ? controller.ToString() : key.ToString();
        }

        /// <summary>
        /// Subtitles share one slot, so a later line replaces an earlier one. Empty text, which
        /// PickUnique returns for an empty pool, is skipped.
        /// </summary>
        private void SpeakDispatcher(string text)
        {
            if (string.IsNullOrEmpty(text))
                return;

            Game.DisplaySubtitle("~b~Dispatch:~s~ " + text, 2200);
        }

        private void SpeakDriver(string text)
        {
            if (string.IsNullOrEmpty(text))
                return;

            Game.DisplaySubtitle("~o~Driver:~s~ " + text, 2200);
        }

        private void SpeakOfficer(string text)
        {
            if (string.IsNullOrEmpty(text))
                return;

            Game.DisplaySubtitle("~b~Officer:~s~ " + text, 2200);
        }

        /// <summary>
        /// The last index is shared across all pools, so this avoids repeating a position rather
        /// than a line. For example, after index 2 from the greetings, the calm pick cannot be
        /// index 2 either. A one-line pool returns without updating the index; with two or more
        /// entries the loop always finds another index.
        /// </summary>
        private string PickUnique(string[] lines)
        {
            if (lines == null || lines.Length == 0)
                return string.Empty;

            if (lines.Length == 1)
                return lines[0];

            int index;
            do
            {
                index = _rng.Next(lines.Length);
            } while (index == _lastLineIndex);

            _lastLineIndex = index;
            return lines[index];
        }

        private bool EntityExistsSafe(Entity entity)
        {
            // A null entity counts as missing, so callers need no separate null check.
            return entity != null && entity.Exists();
        }

        /// <summary>
        /// The flag makes this run once; later calls, including the one from End, return
        /// immediately. The blip is removed and the driver freed in every case, but the truck,
        /// trailer and driver are deleted only when forced. Exceptions during teardown are
        /// swallowed.
        /// </summary>
        private void Cleanup(bool forceDeleteImmediately, bool showNormalEndNotification)
        {
            if (_cleanupStarted)
                return;

            _cleanupStarted = true;

            try
            {
                if (_truckBlip != null && _truckBlip.Exists())
                    _truckBlip.Delete();

                if (EntityExistsSafe(_driver))
                {
                    _driver.BlockPermanentEvents = false;
                    _driver.Tasks.Clear();
                }

                if (forceDeleteImmediately)
                {
                    if (EntityExistsSafe(_truck))
                        _truck.Delete();

                    if (EntityExistsSafe(_trailer))
                        _trailer.Delete();

                    if (EntityExistsSafe(_driver))
                        _driver.Delete();
                }

                // The notification appears only for a non-forced end that asked for it, and at
                // most once.
                if (showNormalEndNotification && !forceDeleteImmediately && !_normalEndNotified)
                {
                    _normalEndNotified = true;
                    Game.DisplayNotification("Suspicious Cargo Inspection ended.");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Poses derived by MakeLocation from one truck position and heading.
        /// </summary>
        private sealed class SpawnLocation
        {
            public Vector3 TruckPosition;
            public float TruckHeading;

            public Vector3 DriverPosition;
            public float DriverHeading;

            public Vector3 OfficerPosition;
            public float OfficerHeading;

            public Vector3 SearchPosition;
        }

        /// <summary>
        /// Offsets are in the truck's own frame. For heading 0, forward is (0,1,0) and right is
        /// (1,0,0). That puts the driver at +0.45 x, +3 y, the officer point at +3.2 x, -1 y, and
        /// the search point 13.5 units behind the truck at -13.5 y.
        /// </summary>
        private static SpawnLocation MakeLocation(Vector3 truckPos, float truckHeading)
        {
            Vector3 forward = GetForwardVector(truckHeading);
            Vector3 right = GetRightVector(truckHeading);

            return new SpawnLocation
            {
                TruckPosition = truckPos,
                TruckHeading = truckHeading,
                DriverPosition = truckPos + forward * 3.0f + right * 0.45f,
                DriverHeading = truckHeading + 180.0f,
                OfficerPosition = truckPos + right * 3.2f - forward * 1.0f,
                OfficerHeading = truckHeading,
                SearchPosition = truckPos - forward * 13.5f
            };
        }

        private static Vector3 GetForwardVector(float heading)
        {
            // Converts degrees to radians. Heading 0 points along +Y and heading 90 gives (-1, 0,
            // 0), so headings turn counter-clockwise seen from above.
            float rad = heading * (float)Math.PI / 180.0f;
            return new Vector3((float)-Math.Sin(rad), (float)Math.Cos(rad), 0.0f);
        }

        private static Vector3 GetRightVector(float heading)
        {
            // Forward turned a quarter to the right: heading 0 gives (1, 0, 0) and heading 90
            // gives (0, 1, 0).
            float rad = heading * (float)Math.PI / 180.0f;
            return new Vector3((float)Math.Cos(rad), (float)Math.Sin(rad), 0.0f);
        }
    }
}
