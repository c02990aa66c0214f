/*
 * Runs a brush fire callout at one of seven fixed spots. Accepting seeds ten script fires and
 * starts one fiber that drives the scene. The fiber spreads more fires every 4 to 8 seconds until
 * either 15 seconds have passed since the player came within 90 m or the player requests fire
 * trucks within 70 m, whichever comes first. After the request, the callout ends once no fire has
 * been counted within 35 m of the scene for three seconds in a row. Fire handles and backup
 * vehicles are kept in lists, so cleanup can remove every fire it started and, on a forced end,
 * the trucks too.
 */
using Rage;
using Rage.Native;
using System;
using System.Collections.Generic;
using System.Drawing;
using LSPD_First_Response;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;

namespace WestCoastCallouts.Callouts
{
    [CalloutInfo("Brush Fire", CalloutProbability.Medium)]
    public class BrushFire : Callout
    {
        private readonly Random _rng = new Random();

        private readonly FireLocation[] _locations = new[]
        {
            new FireLocation(new Vector3(-1057.06f, -704.85f, 20.58f), 121.32f),
            new FireLocation(new Vector3(-2988.9f, 296.64f, 17.05f), 225.13f),
            new FireLocation(new Vector3(-318.96f, -336.02f, 30.03f), 310.82f),
            new FireLocation(new Vector3(-652.17f, -29.32f, 39.78f), 78f),
            new FireLocation(new Vector3(-843.38f, -70.59f, 37.63f), 94.27f),
            new FireLocation(new Vector3(-907.87f, -1197.6f, 4.97f), 122.46f),
            new FireLocation(new Vector3(-997.8f, -1622.04f, 4.68f), 215.98f)
        };

        /// <summary>
        /// Handles from StartScriptFire, kept so that CleanupFires can remove each one.
        /// </summary>
        private readonly List<uint> _fires = new List<uint>();
        private readonly List<Vehicle> _backupVehicles = new List<Vehicle>();

        private Vector3 ScenePosition;
        private float SceneHeading;
        private Blip _sceneBlip;
        /// <summary>
        /// Set by every end path; CalloutFiber exits its loop when it sees this.
        /// </summary>
        private bool _ended;
        private bool _helpShown;
        /// <summary>
        /// Last sampled key state, which turns a held key into one press.
        /// </summary>
        private bool _fireKeyLatched;
        private bool _endKeyLatched;
        private bool _fireDepartmentRequested;
        private DateTime _nextSpreadTime;
        private bool _playerNearScene;
        private bool _promptShown;
        private bool _waitingForFireToGoOut;
        /// <summary>
        /// Chooses between CleanupForced and CleanupNatural in End; only the debug end key sets it.
        /// </summary>
        private bool _forceCleanup;
        /// <summary>
        /// MaxValue means no spread cutoff yet; the first approach within 90 m sets it to 15
        /// seconds later.
        /// </summary>
        private DateTime _stopSpreadAt = DateTime.MaxValue;
        private DateTime _nextPromptRefresh = DateTime.MinValue;
        /// <summary>
        /// MinValue means the fire has not been seen out; otherwise this holds when the fire was
        /// first seen out.
        /// </summary>
        private DateTime _fireOutSince = DateTime.MinValue;

        public override bool OnBeforeCalloutDisplayed()
        {
            if (!PluginConfig.BrushFireEnabled)
            {
                return false;
            }

            if (!PluginConfig.RollChance(PluginConfig.BrushFireChance))
            {
                return false;
            }

            // The stored heading goes unread in this callout; only the position drives the scene.
            var location = _locations[_rng.Next(_locations.Length)];

            ScenePosition = location.Position;
            SceneHeading = location.Heading;

            CalloutMessage = LocalizationManager.T("Brush Fire", "Flächenbrand");
            CalloutPosition = ScenePosition;

            ShowCalloutAreaBlipBeforeAccepting(ScenePosition, 35f);
            AddMinimumDistanceCheck(40f, ScenePosition);

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            _sceneBlip = new Blip(ScenePosition, 40f)
            {
                Color = Color.Orange
            };

            _sceneBlip.EnableRoute(Color.Orange);

            // Fires are seeded at acceptance, so the scene is already burning when the player
            // arrives; spreading starts six seconds later.
            SeedInitialFire();

            _nextSpreadTime = DateTime.UtcNow.AddSeconds(6);
            GameFiber.StartNew(CalloutFiber, "WestCoastCallouts_BrushFire");

            return base.OnCalloutAccepted();
        }

        public override void OnCalloutNotAccepted()
        {
            // A callout that was never accepted has no fires or trucks, so the forced cleanup only
            // clears empty lists.
            _ended = true;
            CleanupForced();
            base.OnCalloutNotAccepted();
        }

        public override void End()
        {
            _ended = true;

            // The natural path leaves requested trucks in the world; the forced path deletes them.
            if (_forceCleanup)
            {
                CleanupForced();
            }
            else
            {
                CleanupNatural();
            }

            base.End();
        }

        private void CalloutFiber()
        {
            while (!_ended)
            {
                // A missing or dead player ends the callout through the natural path.
                if (!Game.LocalPlayer.Character.Exists() || Game.LocalPlayer.Character.IsDead)
                {
                    End();
                    return;
                }

                if (PluginConfig.EnableDebugEndKey && IsEndKeyPressed())
                {
                    _forceCleanup = true;
                    End();
                    return;
                }

                float distanceToScene = Game.LocalPlayer.Character.DistanceTo2D(ScenePosition);

                if (distanceToScene < 90f)
                {
                    _playerNearScene = true;

                    // The prompt is re-shown every three seconds while the player is within 90 m
                    // and no request has been made.
                    if (!_promptShown)
                    {
                        Game.DisplayHelp(LocalizationManager.T(
                            "Brush fire ahead. Stop traffic and press ~b~" + GetFireRequestPrompt() + "~s~ to request fire department.",
                            "Flächenbrand voraus. Halten Sie den Verkehr an und drücken Sie ~b~" + GetFireRequestPrompt() + "~s~, um die Feuerwehr anzufordern."
                        ));
                        _promptShown = true;
                        _nextPromptRefresh = DateTime.UtcNow.AddSeconds(3);
                    }
                    else if (DateTime.UtcNow >= _nextPromptRefresh && !_fireDepartmentRequested)
                    {
                        Game.DisplayHelp(LocalizationManager.T(
                            "Brush fire ahead. Stop traffic and press ~b~" + GetFireRequestPrompt() + "~s~ to request fire department.",
                            "Flächenbrand voraus. Halten Sie den Verkehr an und drücken Sie ~b~" + GetFireRequestPrompt() + "~s~, um die Feuerwehr anzufordern."
                        ));
                        _nextPromptRefresh = DateTime.UtcNow.AddSeconds(3);
                    }

                    if (_stopSpreadAt == DateTime.MaxValue)
                    {
                        _stopSpreadAt = DateTime.UtcNow.AddSeconds(15);
                    }
                }

                // Requests need the player within 70 m, tighter than the 90 m prompt range.
                if (!_fireDepartmentRequested && distanceToScene < 70f && IsFireRequestPressed())
                {
                    RequestFireDepartment();
                }

                if (_fireDepartmentRequested)
                {
                    _waitingForFireToGoOut = true;

                    // Any fire counted in range resets the timer, so the three seconds must be
                    // continuous. For example, fire counted out at t=10 and again at t=11 restarts
                    // the count, so the earliest finish becomes three seconds after the next time
                    // it is counted out.
                    if (IsFireStillBurning())
                    {
                        _fireOutSince = DateTime.MinValue;
                    }
                    else
                    {
                        if (_fireOutSince == DateTime.MinValue)
                        {
                            _fireOutSince = DateTime.UtcNow;
                        }

                        if ((DateTime.UtcNow - _fireOutSince).TotalSeconds >= 3)
                        {
                            ExtinguishAndFinish();
                            return;
                        }
                    }
                }
                else
                {
                    // Before a request, spreading continues until the cutoff; past it, the fire
                    // stays the size it was.
                    if (DateTime.UtcNow < _stopSpreadAt)
                    {
                        if (DateTime.UtcNow >= _nextSpreadTime)
                        {
                            SpreadFire();
                            // Next(4, 9) excludes 9, so the gap is 4 to 8 whole seconds.
                            _nextSpreadTime = DateTime.UtcNow.AddSeconds(_rng.Next(4, 9));
                        }
                    }
                }

                // Polling every 100 ms; key edge detection depends on this sampling rate.
                GameFiber.Sleep(100);
            }
        }

        private void RequestFireDepartment()
        {
            _fireDepartmentRequested = true;
            // Moving the cutoff to now stops further spreading once help is called.
            _stopSpreadAt = DateTime.UtcNow;

            // Two Code 3 fire truck units are requested; only those that came back and exist are
            // tracked for the forced cleanup.
            Vehicle firePumper = Functions.RequestBackup(
                ScenePosition,
                EBackupResponseType.Code3,
                EBackupUnitType.Firetruck
            );

            Vehicle fireTruck = Functions.RequestBackup(
                ScenePosition,
                EBackupResponseType.Code3,
                EBackupUnitType.Firetruck
            );

            if (firePumper != null && firePumper.Exists())
                _backupVehicles.Add(firePumper);

            if (fireTruck != null && fireTruck.Exists())
                _backupVehicles.Add(fireTruck);

            Game.DisplayNotification("~b~" + LocalizationManager.T("Fire department requested.", "Feuerwehr angefordert."));
        }

        private bool IsFireStillBurning()
        {
            // Counts fires within a 35 m radius of the scene rather than the tracked handles, so
            // any fire in that radius keeps the callout going.
            int nearbyFires = NativeFunction.Natives.GetNumberOfFiresInRange<int>(
                ScenePosition.X,
                ScenePosition.Y,
                ScenePosition.Z,
                35.0f
            );

            return nearbyFires > 0;
        }

        private void ExtinguishAndFinish()
        {
            Game.DisplayNotification("~g~" + LocalizationManager.T("Fire department has contained the brush fire.", "Die Feuerwehr hat den Flächenbrand unter Kontrolle gebracht."));
            End();
        }

        private void CleanupNatural()
        {
            CleanupFires();

            if (_sceneBlip != null && _sceneBlip.Exists())
            {
                _sceneBlip.Delete();
                _sceneBlip = null;
            }
        }

        /// <summary>
        /// Used for the debug end and for declined callouts; it removes the backup vehicles as well
        /// as the fires and the blip.
        /// </summary>
        private void CleanupForced()
        {
            CleanupFires();

            if (_sceneBlip != null && _sceneBlip.Exists())
            {
                _sceneBlip.Delete();
                _sceneBlip = null;
            }

            for (int i = 0; i < _backupVehicles.Count; i++)
            {
                Vehicle v = _backupVehicles[i];
                if (v != null && v.Exists())
                {
                    v.Delete();
                }
            }
            _backupVehicles.Clear();
        }

        private void CleanupFires()
        {
            foreach (uint fire in _fires)
            {
                NativeFunction.Natives.RemoveScriptFire(fire);
            }
            // Clearing after removal keeps a second cleanup call from removing the same handles
            // again.
            _fires.Clear();
        }

        private void SeedInitialFire()
        {
            // Ten fires, each 1.5 to 6 m from the centre.
            for (int i = 0; i < 10; i++)
            {
                SpawnFireAt(GetRandomPoint(ScenePosition, 1.5f, 6f));
            }
        }

        private void SpreadFire()
        {
            int burstCount = _fireDepartmentRequested ? 1 : 2;

            for (int i = 0; i < burstCount; i++)
            {
                // Spread fires land 2 to 12 m out, wider than the seed ring, so the burn area
                // grows.
                SpawnFireAt(GetRandomPoint(ScenePosition, 2f, 12f));
            }
        }

        private void SpawnFireAt(Vector3 position)
        {
            uint fire = NativeFunction.Natives.StartScriptFire<uint>(
                position.X,
                position.Y,
                position.Z,
                25,
                true
            );

            _fires.Add(fire);
        }

        /// <summary>
        /// Picks a uniform angle and a radius linear in [minRadius, maxRadius). For example, with
        /// radii 2 and 12 and a draw of 0.5, the radius is 7 m. Z is copied from the centre, so the
        /// ground height is not adjusted.
        /// </summary>
        private Vector3 GetRandomPoint(Vector3 center, float minRadius, float maxRadius)
        {
            double angle = _rng.NextDouble() * Math.PI * 2.0;
            float radius = minRadius + (float)(_rng.NextDouble() * (maxRadius - minRadius));

            float x = center.X + (float)Math.Cos(angle) * radius;
            float y = center.Y + (float)Math.Sin(angle) * radius;

            return new Vector3(x, y, center.Z);
        }

        /// <summary>
        /// The prompt names the controller binding when controller bindings are enabled, otherwise
        /// the key, which matches the input that IsFireRequestPressed checks.
        /// </summary>
        private string GetFireRequestPrompt()
        {
            if (PluginConfig.EnableControllerBindings)
                return PluginConfig.FireUnitRequestController.ToString();

            return PluginConfig.FireUnitRequestKey.ToString();
        }

        private bool IsFireRequestPressed()
        {
            // The controller path has no latch, so it reports true on every 100 ms tick while
            // held.
            if (PluginConfig.EnableControllerBindings)
                return Game.IsControlPressed(0, PluginConfig.FireUnitRequestController);

            bool currentPressed = Game.IsKeyDownRightNow(PluginConfig.FireUnitRequestKey);
            // True only on the tick the key goes down. Holding the key gives one press, and
            // releasing it rearms the latch.
            bool justPressed = currentPressed && !_fireKeyLatched;
            _fireKeyLatched = currentPressed;
            return justPressed;
        }

        /// <summary>
        /// With controller bindings on, only the pad control is checked, not the keyboard key.
        /// </summary>
        private bool IsEndKeyPressed()
        {
            if (PluginConfig.EnableControllerBindings)
                return Game.IsControlPressed(0, PluginConfig.DebugEndController);

            bool currentPressed = Game.IsKeyDownRightNow(PluginConfig.DebugEndKey);
            bool justPressed = currentPressed && !_endKeyLatched;
            _endKeyLatched = currentPressed;
            return justPressed;
        }

        /// <summary>
        /// Pairs a fixed scene position with a heading for the location table.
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
    }
}
