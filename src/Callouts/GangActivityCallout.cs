/*
 * Runs a street gang encounter: when offered, it picks one of three fixed scene points. On
 * acceptance it spawns two vehicles and four or five armed gang peds there, then hands control to
 * MainLogic on its own GameFiber. Each tick MainLogic checks for the debug end input, for every
 * gang ped being dead or gone, and for the player closing to 30 and then 12 units, which removes
 * the route blip, turns the peds and prompts for Talk or Reject. Talk either sends the gang
 * wandering and ends after a delay or, like Reject, sets Hostile and calls StartGangShootout. The
 * flags playerArrived, sceneIntroduced and playerMadeDecision only ever change from false to true,
 * so each stage fires once, and End clears calloutRunning, removes the blip and dismisses every
 * spawned entity.
 */
using System;
using System.Drawing;
using System.Linq;
using Rage;
using Rage.Native;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;

namespace WestCoastCallouts.Callouts
{
    /// <summary>
    /// The Medium probability is given to the callout system, and OnBeforeCalloutDisplayed adds its
    /// own config check and chance roll on top of it.
    /// </summary>
    [CalloutInfo("Gang Activity", CalloutProbability.Medium)]
    public class GangActivityCallout : Callout
    {
        /// <summary>
        /// This one generator drives every random choice in the callout: the scene, the gang size,
        /// models, headings, spawn offsets, weapons, vehicle fire, accuracy and the talk outcome.
        /// </summary>
        private readonly Random rng = new Random();

        /// <summary>
        /// These are the candidate scene centres; every vehicle and ped spawn offset, and both
        /// distance thresholds in MainLogic, are measured from the chosen one.
        /// </summary>
        private readonly Vector3[] gangScenePositions = new Vector3[]
        {
            new Vector3(94.35f, -1932.84f, 20.80f),
            new Vector3(107.50f, -1940.50f, 20.80f),
            new Vector3(-38.42f, -1452.36f, 31.90f)
        };

        /// <summary>
        /// Each ped draws from this pool uniformly and on its own, so repeated models are possible.
        /// </summary>
        private readonly string[] gangPedModels = new string[]
        {
            "g_m_y_mexgoon_01",
            "g_m_y_mexgoon_02",
            "g_m_y_mexgoon_03",
            "g_m_y_ballaorig_01",
            "g_m_y_ballasout_01",
            "g_m_y_famca_01",
            "g_m_y_famdnf_01"
        };

        /// <summary>
        /// Each of the two vehicles draws from this pool separately, so both may be the same model.
        /// </summary>
        private readonly string[] gangVehicleModels = new string[]
        {
            "FELON",
            "SULTAN",
            "GRANGER",
            "BALLER",
            "BUFFALO",
            "GRESLEY"
        };

        /// <summary>
        /// HandleTalkBranch shows one of these lines at random before it rolls for compliance.
        /// </summary>
        private readonly string[] gangWarnings = new string[]
        {
            "Police, get off our block!",
            "This is our street.",
            "You don't belong here!",
            "Back up, officer!"
        };

        /// <summary>
        /// This group is created in OnCalloutAccepted and set to hate COP in both directions, and
        /// SpawnGangScene puts every gang ped in it.
        /// </summary>
        private RelationshipGroup terroristGroup;

        private Vector3 scenePosition;

        private Blip sceneBlip;
        /// <summary>
        /// This array always holds two vehicles. Entries can later be deleted by the game, so every
        /// loop over it checks Exists first.
        /// </summary>
        private Vehicle[] gangVehicles;
        /// <summary>
        /// This array is sized to gangCount. Entries are checked for null, existence and death
        /// before use.
        /// </summary>
        private Ped[] gangPeds;

        /// <summary>
        /// This flag is set just before the MainLogic fiber starts and cleared first thing in End.
        /// The loop and the delayed end fiber both test it.
        /// </summary>
        private bool calloutRunning;
        private bool playerArrived;
        private bool playerMadeDecision;
        private bool sceneIntroduced;

        private int sceneIndex;
        /// <summary>
        /// This holds 4 or 5 once OnCalloutAccepted has run.
        /// </summary>
        private int gangCount;

        /// <summary>
        /// Only Hostile affects MainLogic. Talking and Compliant are recorded by HandleTalkBranch
        /// but never read.
        /// </summary>
        private enum GangState
        {
            Waiting,
            Talking,
            Compliant,
            Hostile
        }

        private GangState currentState = GangState.Waiting;

        /// <summary>
        /// Returning false drops this callout offer, either because it is disabled in config or
        /// because the config chance roll fails. Otherwise the scene is chosen here so that the
        /// pre-accept blip and CalloutPosition match the spawn point.
        /// </summary>
        public override bool OnBeforeCalloutDisplayed()
        {
            if (!PluginConfig.GangActivityEnabled)
            {
                return false;
            }

            if (!PluginConfig.RollChance(PluginConfig.GangActivityChance))
            {
                return false;
            }

            // The upper bound is exclusive, so the index runs from 0 to 2.
            sceneIndex = rng.Next(gangScenePositions.Length);
            scenePosition = gangScenePositions[sceneIndex];

            // The area blip has a 35 unit radius. The minimum distance check keeps the callout
            // from being offered when the player is already within 25 units of the scene.
            ShowCalloutAreaBlipBeforeAccepting(scenePosition, 35f);
            AddMinimumDistanceCheck(25f, scenePosition);

            CalloutMessage = "Gang Activity";
            CalloutPosition = scenePosition;

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Game.DisplayNotification(
                "~b~Dispatch:~s~ Gang activity reported. Respond to the area."
            );

            sceneBlip = new Blip(scenePosition);
            sceneBlip.Color = Color.Yellow;
            sceneBlip.Name = "Gang Activity";
            sceneBlip.EnableRoute(Color.Yellow);

            // The upper bound of Next is exclusive, so the gang has 4 or 5 members.
            gangCount = rng.Next(4, 6);

            // Both arrays must be allocated before SpawnGangScene, because it loops over their
            // lengths.
            gangVehicles = new Vehicle[2];
            gangPeds = new Ped[gangCount];

            // The group has to exist before SpawnGangScene assigns it to the peds.
            terroristGroup = new RelationshipGroup("TERRORIST_GROUP");

            Game.SetRelationshipBetweenRelationshipGroups(
                "TERRORIST_GROUP",
                "COP",
                Relationship.Hate
            );

            Game.SetRelationshipBetweenRelationshipGroups(
                "COP",
                "TERRORIST_GROUP",
                Relationship.Hate
            );

            SpawnGangScene();

            // This is set before the fiber starts; otherwise MainLogic's while test would fail and
            // the loop would exit at once.
            calloutRunning = true;

            GameFiber.StartNew(MainLogic);

            return base.OnCalloutAccepted();
        }

        /// <summary>
        /// This fills gangVehicles and gangPeds in place around scenePosition and leaves every
        /// entity persistent. End is what later releases them.
        /// </summary>
        private void SpawnGangScene()
        {
            // The offsets are fixed. For the first scene point the vehicles land at about (89.85,
            // -1935.04) and (98.35, -1930.84), with z unchanged.
            Vector3[] vehiclePositions = new Vector3[]
            {
                scenePosition + new Vector3(-4.5f, -2.2f, 0f),
                scenePosition + new Vector3(4.0f, 2.0f, 0f)
            };

            for (int i = 0; i < gangVehicles.Length; i++)
            {
                string vehicleModel = gangVehicleModels[
                    rng.Next(gangVehicleModels.Length)
                ];

                // The heading is a whole number of degrees from 0 to 359.
                gangVehicles[i] = new Vehicle(
                    vehicleModel,
                    vehiclePositions[i],
                    rng.Next(0, 360)
                );

                // Persistence keeps the vehicle in the world until End dismisses it.
                gangVehicles[i].IsPersistent = true;
                gangVehicles[i].CanBeDamaged = true;
                gangVehicles[i].IsDeformationEnabled = true;

                // Only the first vehicle can burn. Next(0, 100) < 20 is true for 20 of its 100
                // values, which gives a 20% chance.
                if (i == 0 && rng.Next(0, 100) < 20)
                {
                    gangVehicles[i].IsOnFire = true;
                }
            }

            for (int i = 0; i < gangPeds.Length; i++)
            {
                string pedModel = gangPedModels[
                    rng.Next(gangPedModels.Length)
                ];

                // Each horizontal offset is a whole number from -6 to 6. For example, rolls of -6
                // and 6 place a ped at scenePosition + (-6, 6, 0), at the scene's own height.
                Vector3 spawnPos = scenePosition + new Vector3(
                    rng.Next(-6, 7),
                    rng.Next(-6, 7),
                    0f
                );

                gangPeds[i] = new Ped(
                    pedModel,
                    spawnPos,
                    rng.Next(0, 360)
                );

                gangPeds[i].IsPersistent = true;
                gangPeds[i].BlockPermanentEvents = true;
                gangPeds[i].RelationshipGroup = terroristGroup;

                // Ped 0 gets the berating loop, ped 1 the pointing loop, and all the others the
                // beckoning loop. Because the gang has at least four members, all three animations
                // always appear.
                if (i == 0)
                {
                    gangPeds[i].Tasks.PlayAnimation(
                        "misscarsteal4@actor",
                        "actor_berating_loop",
                        1.0f,
                        AnimationFlags.Loop
                    );
                }
                else if (i == 1)
                {
                    gangPeds[i].Tasks.PlayAnimation(
                        "gestures@m@standing@casual",
                        "gesture_point",
                        1.0f,
                        AnimationFlags.Loop
                    );
                }
                else
                {
                    gangPeds[i].Tasks.PlayAnimation(
                        "gestures@f@standing@casual",
                        "gesture_come_here_soft",
                        1.0f,
                        AnimationFlags.Loop
                    );
                }

                // Each ped gets one weapon, a pistol or a micro SMG with even odds, with 120
                // rounds, and equips it at once.
                gangPeds[i].Inventory.GiveNewWeapon(
                    rng.Next(0, 2) == 0 ? "WEAPON_PISTOL" : "WEAPON_MICROSMG",
                    120,
                    true
                );
            }
        }

        /// <summary>
        /// This re-tasks every living gang ped to fight the player. It clears its tasks, sets
        /// accuracy from 45 to 79 and armor to 80, equips its first weapon and calls FightAgainst.
        /// It does nothing if the player character is missing.
        /// </summary>
        private void StartGangShootout()
        {
            Ped player = Game.LocalPlayer.Character;

            if (
                player == null ||
                !player.Exists()
            )
            {
                return;
            }

            foreach (Ped ped in gangPeds)
            {
                // Dead, deleted or null entries are skipped, so the rest of the gang still
                // engages.
                if (
                    ped == null ||
                    !ped.Exists() ||
                    ped.IsDead
                )
                    continue;

                // give combat control
                ped.BlockPermanentEvents = true;

                ped.Tasks.ClearImmediately();
                ped.Tasks.ClearSecondary();

                // The pauses block the calling fiber, which is MainLogic in every path, for about
                // 20 ms per ped. With five living peds that is roughly 100 ms.
                GameFiber.Wait(10);

                // more accurate shooters
                ped.Accuracy = rng.Next(45, 80);

                // more durable during shootout
                ped.Armor = 80;

                ped.CanAttackFriendlies = false;

                // normal combat attributes
                NativeFunction.Natives.

                SET_PED_COMBAT_ATTRIBUTES(
                    ped,
                    46,
                    true
                );

                NativeFunction.Natives.

                SET_PED_COMBAT_ATTRIBUTES(
                    ped,
                    5,
                    true
                );

                NativeFunction.Natives.

                SET_PED_FLEE_ATTRIBUTES(
                    ped,
                    0,
                    false
                );

                // force equip weapon

                Rage.WeaponDescriptor weapon =
                    ped.Inventory.Weapons.FirstOrDefault();

                // FirstOrDefault returns null when the inventory is empty. Every ped got one
                // weapon in SpawnGangScene, so this normally finds it.
                if (weapon != null)
                {
                    ped.Inventory.EquippedWeapon = weapon;
                }

                GameFiber.Wait(10);

                // continuous combat against player
                ped.Tasks.FightAgainst(player);
            }
        }

        /// <summary>
        /// This loops on its own fiber until calloutRunning is false or it calls End itself. Each
        /// pass checks, in order: the manual end, a downed gang, the 30 unit arrival, the 12 unit
        /// intro, the Talk or Reject input, and the Hostile state.
        /// </summary>
        private void MainLogic()
        {
            while (calloutRunning)
            {
                // Yielding once per pass lets the game advance a tick between checks.
                GameFiber.Yield();

                if (PluginConfig.EnableDebugEndKey)
                {
                    // The keyboard key always counts here. The controller control counts only when
                    // controller bindings are enabled.
                    bool endTriggered =
                        Game.IsKeyDownRightNow(PluginConfig.DebugEndKey) ||
                        (
                            PluginConfig.EnableControllerBindings &&
                            Game.IsControlPressed(
                                0,
                                PluginConfig.DebugEndController
                            )
                        );

                    if (endTriggered)
                    {
                        Game.DisplayNotification(
                            "~y~Callout ended manually."
                        );

                        End();
                        return;
                    }
                }

                if (gangPeds == null || gangVehicles == null)
                {
                    End();
                    return;
                }

                // This starts as true and becomes false at the first living, existing ped. With
                // five peds of which one is still alive, the callout keeps running.
                bool gangDowned = true;

                foreach (Ped ped in gangPeds)
                {
                    if (ped != null && ped.Exists() && !ped.IsDead)
                    {
                        gangDowned = false;
                        break;
                    }
                }

                if (gangDowned)
                {
                    End();
                    return;
                }

                // Arrival fires once, at under 30 units. It deletes the route blip and turns the
                // peds.
                if (
                    !playerArrived &&
                    Game.LocalPlayer.Character.DistanceTo(scenePosition) < 30f
                )
                {
                    playerArrived = true;

                    if (sceneBlip != null && sceneBlip.Exists())
                    {
                        sceneBlip.DisableRoute();
                        sceneBlip.Delete();
                    }

                    Game.DisplayNotification(
                        "~y~Gang members are arguing on the street."
                    );

                    foreach (Ped ped in gangPeds)
                    {
                        if (ped != null && ped.Exists())
                        {
                            ped.Tasks.ClearImmediately();
                            // The target heading is the player's heading plus 180. A player facing
                            // 90 makes the peds turn to 270, so peds facing the player look
                            // straight back.
                            ped.Tasks.AchieveHeading(
                                Game.LocalPlayer.Character.Heading + 180f
                            );
                        }
                    }
                }

                // The intro needs arrival first and a closer range of 12 units, and it shows only
                // once.
                if (
                    playerArrived &&
                    !sceneIntroduced &&
                    Game.LocalPlayer.Character.DistanceTo(scenePosition) < 12f
                )
                {
                    sceneIntroduced = true;

                    Game.DisplaySubtitle(
                        "~o~Gang Member:~s~ What you want officer?",
                        3500
                    );

                    Game.DisplayHelp(
                        "~y~Talk " +
                        PluginConfig.TalkKey +
                        " / " +
                        PluginConfig.TalkController +
                        " ~s~   ~y~Reject " +
                        PluginConfig.RejectKey +
                        " / " +
                        PluginConfig.RejectController +
                        " ~s~"
                    );
                }

                // Input is read only within 12 units. If both Talk and Reject are pressed in the
                // same tick, Talk wins because it is checked first.
                if (
                    sceneIntroduced &&
                    !playerMadeDecision &&
                    Game.LocalPlayer.Character.DistanceTo(scenePosition) < 12f
                )
                {
                    bool talkTriggered =
                        Game.IsKeyDownRightNow(PluginConfig.TalkKey) ||
                        Game.IsControlPressed(
                            0,
                            PluginConfig.TalkController
                        );

                    if (talkTriggered)
                    {
                        playerMadeDecision = true;
                        HandleTalkBranch();
                    }
                    else if (
                        Game.IsKeyDownRightNow(PluginConfig.RejectKey) ||
                        Game.IsControlPressed(
                            0,
                            PluginConfig.RejectController
                        )
                    )
                    {
                        playerMadeDecision = true;
                        HandleRejectBranch();
                    }
                }

                // After either branch sets Hostile and starts the shootout, this resets the state
                // to Waiting and calls StartGangShootout once more. Because the state drops back
                // to Waiting, that second call happens only once.
                if (currentState == GangState.Hostile)
                {
                    currentState = GangState.Waiting;
                    StartGangShootout();
                }
            }
        }

        /// <summary>
        /// This runs on the MainLogic fiber, so its two waits freeze the loop for 8 seconds: no end
        /// key or downed gang checks run during them.
        /// </summary>
        private void HandleTalkBranch()
        {
            currentState = GangState.Talking;

            Game.DisplaySubtitle(
                "~b~Officer:~s~ This is police. Everyone calm down and step back.",
                4500
            );

            GameFiber.Wait(4500);

            Game.DisplaySubtitle(
                "~o~Gang Leader:~s~ " +
                gangWarnings[rng.Next(gangWarnings.Length)],
                3500
            );

            GameFiber.Wait(3500);

            // The roll is from 0 to 99. Values 0 to 84 mean compliance (85%) and 85 to 99 mean a
            // shootout (15%).
            int roll = rng.Next(0, 100);

            if (roll < 85)
            {
                currentState = GangState.Compliant;

                Game.DisplayNotification(
                    "~g~Gang members are backing off."
                );

                foreach (Ped ped in gangPeds)
                {
                    if (
                        ped != null &&
                        ped.Exists() &&
                        !ped.IsDead
                    )
                    {
                        ped.Tasks.ClearImmediately();
                        // Peds that comply wander off, and the callout then ends 6 seconds later.
                        ped.Tasks.Wander();
                    }
                }

                // The delayed End runs on its own fiber, so MainLogic keeps looping until End
                // clears calloutRunning. If every gang member dies or despawns in those 6 seconds,
                // End can also be reached from the loop first, and the delayed call is skipped.
                GameFiber.StartNew(() =>
                {
                    GameFiber.Wait(6000);
                    if (calloutRunning) End();
                });
            }
            else
            {
                currentState = GangState.Hostile;

                Game.DisplayNotification(
                    "~r~Gang members opened fire!"
                );

                StartGangShootout();
            }
        }

        /// <summary>
        /// Rejecting always leads to a shootout, with no roll.
        /// </summary>
        private void HandleRejectBranch()
        {
            currentState = GangState.Hostile;

            Game.DisplayNotification(
                "~r~Gang members are attacking!"
            );

            StartGangShootout();
        }

        /// <summary>
        /// This can be reached from the manual end key, from a downed gang, or from the delayed
        /// fiber after compliance.
        /// </summary>
        public override void End()
        {
            // Clearing the flag first makes MainLogic leave its loop and makes the delayed fiber
            // skip its own call to End.
            calloutRunning = false;

            base.End();

            Game.DisplayHelp("");

            if (sceneBlip != null && sceneBlip.Exists())
            {
                sceneBlip.DisableRoute();
                sceneBlip.Delete();
            }

            // Dismissing releases each vehicle and ped to normal game cleanup instead of deleting
            // it outright, so the scene does not vanish in front of the player.
            if (gangVehicles != null)
            {
                foreach (Vehicle vehicle in gangVehicles)
                {
                    if (vehicle != null && vehicle.Exists())
                    {
                        vehicle.Dismiss();
                    }
                }
            }

            if (gangPeds != null)
            {
                foreach (Ped ped in gangPeds)
                {
                    if (ped != null && ped.Exists())
                    {
                        ped.Dismiss();
                    }
                }
            }

            Game.DisplayNotification(
                "~b~Gang Activity~s~ concluded."
            );
        }
    }
}
