/*
 * An LSPDFR callout that, once its enable flag and chance roll pass, picks one of three fixed
 * scene centres, spawns two vehicles and 5 to 10 armed hostile peds there, and waits for the
 * player to arrive. OnCalloutAccepted builds the scene and starts MainLogic on its own GameFiber,
 * which polls every frame. The loop ends the callout on the debug key or when no attacker is left
 * alive, removes the route blip and calls StartAttack once the player is within 35 units, and then
 * lets burning vehicles explode at random. StartAttack adds live attackers to an LSPDFR pursuit
 * and sets them fighting the player. End stops the loop, ends the pursuit, deletes the blip and
 * dismisses every spawned entity; the step flags and entity arrays are the state these methods
 * share.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;
using WestCoastCallouts;

namespace WestCoastCallouts.Callouts
{
    /// <summary>
    /// LSPDFR uses this name and probability to offer the callout, and OnBeforeCalloutDisplayed
    /// then applies a second, configured chance roll on top.
    /// </summary>
    [CalloutInfo("Terrorist Attack", CalloutProbability.Medium)]
    public class TerroristAttackCallout : Callout
    {
        // ---------------- CONFIG ----------------

        private readonly Random rng = new Random();

        /// <summary>
        /// Set in OnBeforeCalloutDisplayed and read by every later step as the centre for blips,
        /// spawn offsets and the arrival distance.
        /// </summary>
        Vector3 scenePosition;
        Blip sceneBlip;

        /// <summary>
        /// One entry is chosen uniformly per offer, since rng.Next(Length) returns 0 to 2.
        /// </summary>
        readonly Vector3[] attackScenePositions = new Vector3[]
        {
            new Vector3(432.15f, -981.42f, 30.71f),   // Mission Row — Legion Sq
            new Vector3(-457.24f, 6006.31f, 31.84f),  // Paleto Bay — City Hall
            new Vector3(1692.54f, 3760.23f, 34.71f),  // Sandy Shores — PD HQ
        };

        /// <summary>
        /// Each attacker draws its model and weapon independently from these lists.
        /// </summary>
        readonly string[] attackerModels = new string[]
        {
            "g_m_y_lost_01", "g_m_y_lost_02", "g_m_y_ballaorig_01", "g_m_y_mexgoon_02"
        };

        readonly string[] attackerWeapons = new string[]
        {
            "WEAPON_CARBINERIFLE",
            "WEAPON_ASSAULTRIFLE",
            "WEAPON_SMG",
            "WEAPON_PUMPSHOTGUN"
        };

        /// <summary>
        /// Holds exactly two slots; index 1 is the rear vehicle that StartAttack always sets on
        /// fire.
        /// </summary>
        Vehicle[] vehicles;
        Ped[] attackers;

        /// <summary>
        /// calloutRunning keeps MainLogic looping, while playerArrived and attackInitialized are
        /// one-way latches so arrival and StartAttack each happen once.
        /// </summary>
        bool calloutRunning;
        bool playerArrived;
        /// <summary>
        /// Set only at the end of StartAttack, and gates the random vehicle explosions.
        /// </summary>
        bool attackStarted;
        bool sceneAnnounced;
        bool attackInitialized;

        RelationshipGroup terroristGroup;
        LHandle pursuit;

        int sceneIndex;

        // ---------------- RANDOMIZATION ----------------

        // Terrorist Attack uses its own configurable chance (separate from others)
        public override bool OnBeforeCalloutDisplayed()
        {
            // Returning false here stops the offer before any blip or entity exists, so nothing
            // needs cleanup.
            if (!WestCoastCallouts.PluginConfig.TerroristAttackEnabled)
                return false;

            // Proper configurable chance using shared plugin configuration
            if (!WestCoastCallouts.PluginConfig.RollChance(WestCoastCallouts.PluginConfig.TerroristAttackChance))
                return false;

            // Randomly pick scene each time
            sceneIndex = rng.Next(attackScenePositions.Length);
            // For example, rng.Next(3) returning 2 selects the third centre.
            scenePosition = attackScenePositions[sceneIndex];

            ShowCalloutAreaBlipBeforeAccepting(scenePosition, 45f);
            // LSPDFR is asked not to offer the callout while the player is within 30 units of the
            // chosen centre.
            AddMinimumDistanceCheck(30f, scenePosition);
            CalloutMessage = "Terrorist Attack";
            CalloutPosition = scenePosition;

            return base.OnBeforeCalloutDisplayed();
        }

        // ---------------- ACCEPT ----------------

        public override bool OnCalloutAccepted()
        {
            Game.DisplayNotification("~r~Dispatch:~s~ Armed attack in progress. Respond immediately.");

            // This route blip is removed either by MainLogic on arrival or by End, whichever comes
            // first.
            sceneBlip = new Blip(scenePosition);
            sceneBlip.Color = Color.Red;
            sceneBlip.Name = "Attack Scene";
            sceneBlip.EnableRoute(Color.Red);

            vehicles = new Vehicle[2];
            // The upper bound of Next is exclusive, so the count is 5 to 10.
            attackers = new Ped[rng.Next(5, 11)];

            // Relationship Groups
            terroristGroup = new RelationshipGroup("TERRORIST_GROUP");

            // SpawnScene fills the arrays and assigns terroristGroup, so it must run after both
            // are created.
            SpawnScene();

            // The flag must be true before the fiber starts, or the while loop in MainLogic would
            // exit at once.
            calloutRunning = true;
            GameFiber.StartNew(MainLogic);

            return base.OnCalloutAccepted();
        }

        // ---------------- SCENE ----------------

        void SpawnScene()
        {
            // Two intact vehicles — stationary, NOT shooting yet.
            Vector3[] carPos = new Vector3[]
            {
                scenePosition + new Vector3(-4.5f, -2.0f, 0f),
                scenePosition + new Vector3(4.5f, 2.5f, 0f)
            };

            // Opposite headings of 90 and 270 and offsets of ±4.5 on X place the two cars facing
            // each other across the centre.
            vehicles[0] = new Vehicle("KURUMA2", carPos[0], 90f);
            vehicles[0].IsPersistent = true;
            vehicles[0].CanBeDamaged = true;
            vehicles[0].IsDeformationEnabled = true;
            vehicles[0].EngineHealth = 250f;

            vehicles[1] = new Vehicle("GRANGER2", carPos[1], 270f);
            vehicles[1].IsPersistent = true;
            vehicles[1].CanBeDamaged = true;
            vehicles[1].IsDeformationEnabled = true;
            vehicles[1].EngineHealth = 300f;
            // The fire roll only affects the wait before arrival, because StartAttack sets this
            // vehicle on fire anyway.
            vehicles[1].IsOnFire = rng.Next(0, 100) < 40;   // 40% chance the rear one is already burning

            // Spawn all attackers in place.
            // They stay stationary / idle until the player arrives.
            for (int i = 0; i < attackers.Length; i++)
            {
                string model = attackerModels[rng.Next(attackerModels.Length)];
                // Offsets are whole numbers from -7 to 7 on each axis, and Z is left at the scene
                // height.
                Vector3 spawnPos = scenePosition + new Vector3(rng.Next(-7, 8), rng.Next(-7, 8), 0f);

                attackers[i] = new Ped(model, spawnPos, rng.Next(0, 360));
                attackers[i].IsPersistent = true;

                // Freeze ALL natural AI so they don't charge or panic on their own.
                attackers[i].BlockPermanentEvents = true;

                string weapon = attackerWeapons[rng.Next(attackerWeapons.Length)];
                // Gives 240 rounds and equips the weapon at once.
                attackers[i].Inventory.GiveNewWeapon(weapon, 240, true);
                // Yields 30 to 54; StartAttack later raises it to 45 to 84.
                attackers[i].Accuracy = rng.Next(30, 55); // low accuracy until awake

                attackers[i].RelationshipGroup = terroristGroup;

                // Fully hostile to cops and player from the start (cops can still fight back).
                Game.SetRelationshipBetweenRelationshipGroups(
                    new RelationshipGroup("TERRORIST_GROUP"),
                    new RelationshipGroup("COP"),
                    Relationship.Hate);

                // The hate is set in both directions for COP and PLAYER, and because this runs
                // inside the loop it repeats per attacker with the same final result.
                Game.SetRelationshipBetweenRelationshipGroups(
                    new RelationshipGroup("COP"),
                    new RelationshipGroup("TERRORIST_GROUP"),
                    Relationship.Hate);

                Game.SetRelationshipBetweenRelationshipGroups(
                    new RelationshipGroup("TERRORIST_GROUP"),
                    new RelationshipGroup("PLAYER"),
                    Relationship.Hate);

                Game.SetRelationshipBetweenRelationshipGroups(
                    new RelationshipGroup("PLAYER"),
                    new RelationshipGroup("TERRORIST_GROUP"),
                    Relationship.Hate);

                // Companion within the group keeps attackers from treating each other as targets.
                Game.SetRelationshipBetweenRelationshipGroups(
                    new RelationshipGroup("TERRORIST_GROUP"),
                    new RelationshipGroup("TERRORIST_GROUP"),
                    Relationship.Companion);
            }

            Game.DisplaySubtitle("~r~Heavy armed suspects are in the area.", 4000);
        }

        // ---------------- LOGIC ----------------

        void MainLogic()
        {
            while (calloutRunning)
            {
                // Yielding each pass hands control back to the game; without it the fiber would
                // freeze the game thread.
                GameFiber.Yield();

                if (PluginConfig.EnableDebugEndKey)
                {
                    // The controller binding is checked only when controller bindings are enabled
                    // in the config.
                    if (Game.IsKeyDownRightNow(PluginConfig.DebugEndKey) ||
                        (PluginConfig.EnableControllerBindings && Game.IsControlPressed(0, PluginConfig.DebugEndController)))
                    {
                        Game.DisplayNotification("~y~Callout ended manually.");
                        End();
                        return;
                    }
                }

                if (attackers == null || vehicles == null)
                {
                    End();
                    return;
                }

                // End when EVERY attacker is gone (dead or despawned — never despawn alive ones).
                if (attackers.All(p => p == null || !p.Exists() || p.IsDead))
                {
                    // All is true when every slot is null, gone or dead, including a set of
                    // attackers the player killed before ever arriving.
                    End();
                    return;
                }

                // Clean up scene blip once player is close.
                if (!playerArrived && Game.LocalPlayer.Character.DistanceTo(scenePosition) < 35f)
                {
                    // The latch is set before the blip is removed, so this branch runs only once
                    // even if the player leaves and returns.
                    playerArrived = true;

                    if (sceneBlip != null && sceneBlip.Exists())
                    {
                        sceneBlip.DisableRoute();
                        sceneBlip.Delete();
                    }

                    if (!sceneAnnounced)
                    {
                        sceneAnnounced = true;
                        Game.DisplayNotification("~r~Attackers are engaging law enforcement!");
                    }
                }

                // StartAttack waits about 100 ms per attacker, so with 10 attackers this pass
                // blocks the loop for roughly a second.
                if (playerArrived && !attackInitialized)
                {
                    attackInitialized = true;
                    StartAttack();
                }

                // Burning vehicles may explode once the attack has started.
                if (attackStarted)
                {
                    foreach (var v in vehicles)
                    {
                        // Each burning vehicle has a 2 in 10000 chance per frame; at 60 frames a
                        // second that is about 1.2% per second.
                        if (v != null && v.Exists() && v.IsOnFire && rng.Next(0, 10000) < 2)
                        {
                            v.Explode();
                        }
                    }
                }
            }
        }

        // Called once the player pulls up — attackers engage.
        void StartAttack()
        {
            Game.DisplayNotification("~r~Hostiles opened fire!");

            // The pursuit is created before the player check, so an early return leaves it running
            // while attackStarted stays false and no explosions happen.
            pursuit = Functions.CreatePursuit();
            Functions.SetPursuitIsActiveForPlayer(pursuit, true);

            Ped player = Game.LocalPlayer.Character;
            if (player == null || !player.Exists()) return;

            foreach (var attacker in attackers)
            {
                if (attacker == null || !attacker.Exists() || attacker.IsDead)
                    continue;

                // Pull them into the LSPDFR pursuit
                Functions.AddPedToPursuit(pursuit, attacker);

                // Wake them up: unblock permanent events and clear the idle state.
                attacker.BlockPermanentEvents = false;
                // Clearing the primary and secondary tasks drops the idle state, and the short
                // wait gives the engine a tick before new orders.
                attacker.Tasks.ClearImmediately();
                attacker.Tasks.ClearSecondary();
                GameFiber.Wait(50);

                // Raise accuracy / armor for a real firefight.
                attacker.Accuracy = rng.Next(45, 85);
                attacker.Armor = 100;
                attacker.CanAttackFriendlies = false; // don't shoot each other

                // Each attacker received one weapon in SpawnScene, so the first inventory entry is
                // normally that weapon.
                WeaponDescriptor wd = attacker.Inventory.Weapons.FirstOrDefault();
                if (wd != null) attacker.Inventory.EquippedWeapon = wd;

                GameFiber.Wait(50);

                // Actually fight the player instead of just hopping into a car.
                attacker.Tasks.FightAgainst(player);
            }

            // Rear vehicle — now burning for the shootout.
            if (vehicles[1] != null && vehicles[1].Exists())
            {
                vehicles[1].IsOnFire = true;
            }
            attackStarted = true;
        }

        // ---------------- CLEANUP ----------------

        public override void End()
        {
            // Cleared first, so MainLogic leaves its loop on the next check even when LSPDFR calls
            // End from outside the fiber.
            calloutRunning = false;

            // The pursuit is only force-ended if it exists and LSPDFR still reports it as running.
            if (pursuit != null && Functions.IsPursuitStillRunning(pursuit)) Functions.ForceEndPursuit(pursuit);

            base.End();

            // Clear leftover help text.
            Game.DisplayHelp("");

            if (sceneBlip != null && sceneBlip.Exists())
            {
                sceneBlip.DisableRoute();
                sceneBlip.Delete();
            }

            // DISMISS entities instead of deleting.
            if (attackers != null)
            {
                foreach (var p in attackers)
                {
                    // Dismiss hands the ped back to the game's normal cleanup instead of removing
                    // it on the spot.
                    if (p != null && p.Exists()) p.Dismiss();
                }
            }

            if (vehicles != null)
            {
                foreach (var v in vehicles)
                {
                    if (v != null && v.Exists()) v.Dismiss();
                }
            }

            // Shown on every End, whether it came from the debug key, all attackers down or
            // LSPDFR.
            Game.DisplayNotification("~b~Terrorist Attack~s~ concluded.");
        }
    }
}
