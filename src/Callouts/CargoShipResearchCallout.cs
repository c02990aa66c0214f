/*
 * Runs a timed search for contraband boxes at a fixed cargo-ship scene. Acceptance spawns a random
 * number of boxes at shuffled, distinct spawn points. If none exist, a short fiber reports a clear
 * scene and ends the callout. Otherwise a MainLoop fiber waits for the player to come within 55
 * units, then starts a countdown, shows the time left and lets the player collect boxes in range
 * by key press, each adding five seconds. Timeout, collecting every box or the debug end key all
 * route through EndCallout, which the _cleanedUp flag lets run once to report values and delete
 * entities.
 */
using Rage;
using Rage.Native;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;

namespace WestCoastCallouts.Callouts
{
    /// <summary>
    /// The attribute registers the callout with LSPDFR under this name and probability;
    /// OnBeforeCalloutDisplayed applies its own config gate and chance roll on top.
    /// </summary>
    [CalloutInfo("Cargo Ship Research", CalloutProbability.Medium)]
    public class CargoShipResearchCallout : Callout
    {
        /// <summary>
        /// Tuning values: SearchTimeSeconds is the starting countdown, MoneyPerEvidence multiplies
        /// the collected and missed counts in EndCallout, AllowManualEnd gates the end-key check in
        /// MainLoop, and EvidenceModel is the prop spawned at each point.
        /// </summary>
        private static class Settings
        {
            public static bool Enabled = true;
            public static int Chance = 20;

            public static int SearchTimeSeconds = 240;
            public static int MoneyPerEvidence = 90000;

            public static bool AllowManualEnd = true;

            public static string EvidenceModel = "prop_cs_cardbox_01";
        }

        private static class UiText
        {
            public const string CalloutMessage = "Cargo Ship Research";

            public const string TimerLabel = "~y~Time remaining:";
            public const string CollectLabel = "~b~Collect evidence";
            public const string EndLabel = "~r~End callout";

            public const string EvidenceCollected = "~g~Evidence secured. +5 secs earned!";
            public const string NoEvidenceAtScene = "~b~The cargo area is clear. No contraband detected.";
            public const string NoEvidenceSeized = "~r~No evidence was recovered.";
            public const string ManualEnd = "~b~Callout closed by officer.";

            public const string ScannedClear = "DISP_IN_ORD";
            public const string ScannedEvidence = "COPY_THAT";
            public const string ScannedEnd = "WE_ARE_CODE_4";
        }

        private Vector3 _calloutPos;
        private Blip _calloutBlip;

        /// <summary>
        /// Owns the spawned boxes; SpawnEvidence fills it and CleanupEvidence deletes their objects
        /// and empties it.
        /// </summary>
        private readonly List<EvidenceItem> _evidence = new List<EvidenceItem>();
        private readonly Random _rng = new Random();

        /// <summary>
        /// Deadline for the search, set when the search phase starts and pushed back five seconds
        /// per collected box.
        /// </summary>
        private DateTime _endTime;
        private bool _running;
        /// <summary>
        /// Set by the first EndCallout call so later calls and the loop stop at once.
        /// </summary>
        private bool _cleanedUp;

        /// <summary>
        /// Holds the random target count during spawning, then the count of boxes actually created.
        /// </summary>
        private int _spawnedCount;
        private int _collectedCount;

        private bool _noEvidenceStart;
        /// <summary>
        /// Starts at -1 so the first timer update always draws, since remaining time is never
        /// negative.
        /// </summary>
        private int _lastSecondsShown = -1;
        private bool _searchStarted;
        /// <summary>
        /// Radius around the scene position that the player must enter before the countdown begins.
        /// </summary>
        private const float StartSearchDistance = 55f;

        /// <summary>
        /// Returning false drops the callout before it is offered, when it is disabled or its
        /// chance roll fails.
        /// </summary>
        public override bool OnBeforeCalloutDisplayed()
        {
            if (!PluginConfig.CargoShipResearchEnabled)
                return false;

            if (!PluginConfig.RollChance(PluginConfig.CargoShipResearchChance))
                return false;

            // The one scene position, reused for the area blip, route blip, search-start distance
            // and every scanner call.
            _calloutPos = new Vector3(1240.2f, -2955f, 9.3f);

            ShowCalloutAreaBlipBeforeAccepting(_calloutPos, 80f);
            CalloutMessage = UiText.CalloutMessage;
            CalloutPosition = _calloutPos;

            Functions.PlayScannerAudioUsingPosition("WE_HAVE", _calloutPos);

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            // The base call comes first; a false return from it is not checked, and the method
            // returns true on both branches below.
            base.OnCalloutAccepted();

            _calloutBlip = new Blip(_calloutPos)
            {
                Color = Color.Orange,
                Scale = 1.0f
            };
            _calloutBlip.EnableRoute(Color.Orange);

            SpawnEvidence();

            // Zero here means either the random draw chose no boxes or every spawn attempt failed.
            if (_spawnedCount == 0)
            {
                _noEvidenceStart = true;
                GameFiber.StartNew(new ThreadStart(NoEvidenceFlow));
                return true;
            }

            _searchStarted = false;
            _running = true;
            GameFiber.StartNew(new ThreadStart(MainLoop));
            return true;
        }

        /// <summary>
        /// Starts the timer on arrival rather than on acceptance, so travel time does not use up
        /// the search time; the guard keeps a second call from resetting the deadline.
        /// </summary>
        private void StartSearchPhase()
        {
            if (_searchStarted)
                return;

            _searchStarted = true;
            _endTime = DateTime.UtcNow.AddSeconds(Settings.SearchTimeSeconds);

            // The route blip is deleted once the player is on scene.
            if (_calloutBlip != null && _calloutBlip.Exists())
                _calloutBlip.Delete();

            Game.DisplayNotification("~b~Search the cargo ship for illegal items.");
        }

        private struct EvidenceSpawnPoint
        {
            public Vector3 Position;
            public float Heading;

            public EvidenceSpawnPoint(Vector3 position, float heading)
            {
                Position = position;
                Heading = heading;
            }
        }

        private class EvidenceItem
        {
            public EvidenceSpawnPoint SpawnPoint;
            public Rage.Object Object;
            public bool Collected;
        }

        /// <summary>
        /// Twenty fixed props positions with headings, grouped at several heights across the ship.
        /// </summary>
        private static readonly EvidenceSpawnPoint[] AllSpawnPoints = new EvidenceSpawnPoint[]
        {
            new EvidenceSpawnPoint(new Vector3(1233.85f, -2987.68f, 9.32f), 20.43f),
            new EvidenceSpawnPoint(new Vector3(1227.02f, -2977.43f, 9.32f), 271.75f),
            new EvidenceSpawnPoint(new Vector3(1248.31f, -2969.05f, 9.32f), 121.98f),
            new EvidenceSpawnPoint(new Vector3(1253.97f, -2949.62f, 9.32f), 19.77f),
            new EvidenceSpawnPoint(new Vector3(1250.73f, -2915.65f, 9.32f), 357.20f),
            new EvidenceSpawnPoint(new Vector3(1242.20f, -2887.81f, 9.32f), 104.72f),
            new EvidenceSpawnPoint(new Vector3(1231.54f, -2891.15f, 9.32f), 95.76f),
            new EvidenceSpawnPoint(new Vector3(1227.26f, -2914.52f, 9.32f), 322.29f),

            new EvidenceSpawnPoint(new Vector3(1226.43f, -2909.40f, 13.33f), 322.96f),
            new EvidenceSpawnPoint(new Vector3(1235.66f, -2920.78f, 17.33f), 268.75f),
            new EvidenceSpawnPoint(new Vector3(1247.80f, -2901.75f, 17.33f), 17.86f),
            new EvidenceSpawnPoint(new Vector3(1249.22f, -2916.63f, 26.46f), 194f),
            new EvidenceSpawnPoint(new Vector3(1240.39f, -2904.99f, 25.33f), 5.42f),
            new EvidenceSpawnPoint(new Vector3(1240.37f, -2915.96f, 29.68f), 187.64f),

            new EvidenceSpawnPoint(new Vector3(1236.72f, -3017.56f, 13.74f), 197.88f),
            new EvidenceSpawnPoint(new Vector3(1240.34f, -3025.39f, 16.61f), 234.67f),
            new EvidenceSpawnPoint(new Vector3(1240.38f, -3028.23f, 13.77f), 116.66f),
            new EvidenceSpawnPoint(new Vector3(1239.76f, -3052.70f, 14.30f), 193.53f),
            new EvidenceSpawnPoint(new Vector3(1240.84f, -2990.78f, 12.16f), 174.31f),
            new EvidenceSpawnPoint(new Vector3(1240.15f, -2936.28f, 12.19f), 10.33f),
        };

        /// <summary>
        /// Clears the list, then draws a count from 0 to 20 inclusive, since Next excludes its
        /// upper bound. The points are shuffled by random sort keys and the first N are taken, so
        /// no point repeats; with 7 drawn, seven different points get a box. Any point whose model
        /// is invalid, fails to load or whose object throws or does not exist is skipped, so the
        /// final count is set from the list afterwards.
        /// </summary>
        private void SpawnEvidence()
        {
            _evidence.Clear();

            _spawnedCount = _rng.Next(0, AllSpawnPoints.Length + 1);
            if (_spawnedCount == 0)
                return;

            var chosen = AllSpawnPoints
                .OrderBy(_ => _rng.Next())
                .Take(_spawnedCount)
                .ToList();

            foreach (var sp in chosen)
            {
                var model = new Model(Settings.EvidenceModel);
                if (!model.IsValid)
                    continue;

                // Loaded per point and dismissed after the object exists; the persistent object
                // keeps the prop in the world.
                model.LoadAndWait();
                if (!model.IsLoaded)
                {
                    model.Dismiss();
                    continue;
                }

                Rage.Object ent = null;
                try
                {
                    ent = new Rage.Object(model, sp.Position, sp.Heading);
                    ent.IsPersistent = true;
                    ent.IsPositionFrozen = false;

                    // Settle onto the deck / surface
                    NativeFunction.Natives.PLACE_OBJECT_ON_GROUND_PROPERLY(ent);
                    // Gives the unfrozen object a moment to settle before it is frozen in its
                    // final spot.
                    GameFiber.Sleep(100);
                    ent.IsPositionFrozen = true;
                }
                catch
                {
                    model.Dismiss();
                    continue;
                }

                if (ent == null || !ent.Exists())
                {
                    model.Dismiss();
                    continue;
                }

                _evidence.Add(new EvidenceItem
                {
                    SpawnPoint = sp,
                    Object = ent,
                    Collected = false
                });

                model.Dismiss();
            }

            _spawnedCount = _evidence.Count;
        }

        /// <summary>
        /// Each tick checks, in order: cleanup already done, the manual end key, arrival near the
        /// scene, then, once the search has started, timeout, timer text, collection and whether
        /// every box is taken. Any end condition calls EndCallout and returns, and the fiber yields
        /// between ticks.
        /// </summary>
        private void MainLoop()
        {
            while (_running)
            {
                if (_cleanedUp)
                    return;

                if (Settings.AllowManualEnd && IsEndPressed())
                {
                    EndCallout(manualEnd: true);
                    return;
                }

                var player = Game.LocalPlayer.Character;

                if (player != null && player.Exists() && player.IsAlive)
                {
                    float distToScene = player.Position.DistanceTo(_calloutPos);

                    if (!_searchStarted && distToScene <= StartSearchDistance)
                    {
                        StartSearchPhase();
                    }
                }

                if (_searchStarted)
                {
                    // Timeout is checked before collection, so a box in range at the final tick is
                    // counted as missed.
                    if (DateTime.UtcNow >= _endTime)
                    {
                        EndCallout(manualEnd: false);
                        return;
                    }

                    UpdateTimerUi();
                    CheckEvidenceCollection();

                    // Once every box is collected there is nothing left to search.
                    if (_collectedCount >= _spawnedCount)
                    {
                        EndCallout(manualEnd: false);
                        return;
                    }
                }

                GameFiber.Yield();
            }
        }

        /// <summary>
        /// Waits 1.5 s before the notice and scanner call, then 1 s more before ending the callout.
        /// </summary>
        private void NoEvidenceFlow()
        {
            GameFiber.Sleep(1500);
            Game.DisplayNotification(UiText.NoEvidenceAtScene);
            Functions.PlayScannerAudioUsingPosition(UiText.ScannedClear, _calloutPos);

            GameFiber.Sleep(1000);
            EndCallout(manualEnd: false);
        }

        /// <summary>
        /// Remaining time is truncated to whole seconds and the help text is redrawn only when that
        /// number changes; 239.7 s left shows 03:59 and stays until 238.x.
        /// </summary>
        private void UpdateTimerUi()
        {
            if (!_searchStarted)
                return;

            int remaining = (int)Math.Max(0, (_endTime - DateTime.UtcNow).TotalSeconds);
            if (remaining == _lastSecondsShown)
                return;

            _lastSecondsShown = remaining;
            Game.DisplayHelp("~y~Time remaining: " + FormatTime(remaining) + "~n~~b~Search for suspicious cargo and recover evidence.");
        }

        /// <summary>
        /// Collects at most one box per tick: boxes already collected or without a live object are
        /// skipped, the prompt appears within 1.6 units, and after a collection the fiber pauses
        /// 350 ms and leaves the loop.
        /// </summary>
        private void CheckEvidenceCollection()
        {
            if (_evidence.Count == 0)
                return;

            var player = Game.LocalPlayer.Character;
            if (player == null || !player.Exists() || !player.IsAlive)
                return;

            var playerPos = player.Position;

            foreach (var item in _evidence)
            {
                if (item.Collected || item.Object == null || !item.Object.Exists())
                    continue;

                // Distance is measured to the object's current position, not the stored spawn
                // point, since the two can differ after it is placed on the ground.
                float d = playerPos.DistanceTo(item.Object.Position);
                if (d > 1.6f)
                    continue;

                // This help text replaces the timer text until the timer redraws at the next
                // second change.
                Game.DisplayHelp($"~b~Evidence located.~n~~s~ Press {PluginConfig.SearchKey} or {PluginConfig.SearchController} to collect it.");

                if (!IsSearchPressed())
                    continue;

                CollectEvidence(item);
                GameFiber.Sleep(350);
                break;
            }
        }

        /// <summary>
        /// Marks the box, counts it, deletes its object and extends the deadline; with 12 s left, a
        /// collection leaves 17 s.
        /// </summary>
        private void CollectEvidence(EvidenceItem item)
        {
            item.Collected = true;
            _collectedCount++;

            if (item.Object != null && item.Object.Exists())
                item.Object.Delete();

            if (_searchStarted)
                _endTime = _endTime.AddSeconds(5);

            Game.DisplayNotification(UiText.EvidenceCollected);
            Functions.PlayScannerAudioUsingPosition(UiText.ScannedEvidence, _calloutPos);
        }

        /// <summary>
        /// Turns off the loop and sets the guard before cleanup, so the fiber stops on its next
        /// tick. Payout uses the final counts: 10 spawned and 4 collected gives 6 missed, a seized
        /// value of 360,000 and a missed value of 540,000 at 90,000 each. Max keeps missed at zero
        /// or above. The base End is called after a 500 ms pause.
        /// </summary>
        private void EndCallout(bool manualEnd)
        {
            if (_cleanedUp)
                return;

            _running = false;
            _cleanedUp = true;

            CleanupEvidence();

            int missed = Math.Max(0, _spawnedCount - _collectedCount);
            int seizedValue = _collectedCount * Settings.MoneyPerEvidence;
            int missedValue = missed * Settings.MoneyPerEvidence;

            if (_spawnedCount == 0)
            {
                Game.DisplayNotification(UiText.NoEvidenceAtScene);
            }
            else
            {
                if (_collectedCount > 0)
                {
                    Game.DisplayNotification($"~g~Recovered {_collectedCount} evidence item(s). ~s~Estimated seizure value: ${seizedValue:N0}.");
                }

                if (missed > 0)
                {
                    Game.DisplayNotification($"~r~Missed {missed} evidence item(s). ~s~Estimated loss: ${missedValue:N0}.");
                }

                // This line appears only when boxes existed and none were taken, after the
                // missed-value line.
                if (_collectedCount == 0 && missed > 0)
                {
                    Game.DisplayNotification(UiText.NoEvidenceSeized);
                }
            }

            if (manualEnd)
                Game.DisplayNotification(UiText.ManualEnd);

            Functions.PlayScannerAudioUsingPosition(UiText.ScannedEnd, _calloutPos);
            GameFiber.Sleep(500);
            End();
        }

        /// <summary>
        /// Deletes every remaining box object and the route blip if it still exists.
        /// </summary>
        private void CleanupEvidence()
        {
            foreach (var item in _evidence)
            {
                if (item.Object != null && item.Object.Exists())
                    item.Object.Delete();
            }
            _evidence.Clear();

            if (_calloutBlip != null && _calloutBlip.Exists())
                _calloutBlip.Delete();
        }

        /// <summary>
        /// Splits whole seconds into zero-padded minutes and seconds; 125 becomes 02:05.
        /// </summary>
        private static string FormatTime(int seconds)
        {
            int m = seconds / 60;
            int s = seconds % 60;
            return $"{m:00}:{s:00}";
        }

        /// <summary>
        /// The keyboard key always counts; the controller control is read on pad 0 and only when
        /// controller bindings are enabled.
        /// </summary>
        private bool IsSearchPressed()
        {
            if (Game.IsKeyDown(PluginConfig.SearchKey))
                return true;

            if (PluginConfig.EnableControllerBindings && Game.IsControlPressed(0, PluginConfig.SearchController))
                return true;

            return false;
        }

        /// <summary>
        /// Works only with the debug end key option on, and MainLoop checks it only when
        /// AllowManualEnd is set; controller input also needs controller bindings enabled.
        /// </summary>
        private bool IsEndPressed()
        {
            if (!PluginConfig.EnableDebugEndKey)
                return false;

            if (Game.IsKeyDown(PluginConfig.DebugEndKey))
                return true;

            if (PluginConfig.EnableControllerBindings && Game.IsControlPressed(0, PluginConfig.DebugEndController))
                return true;

            return false;
        }
    }
}
