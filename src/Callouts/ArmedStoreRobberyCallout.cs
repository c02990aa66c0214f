/*
 * Runs an armed store robbery callout at one of five fixed stores. When the callout is offered,
 * one random index picks a store, its clerk spot and its suspect spot. On acceptance the clerk and
 * an armed suspect spawn, counts and rolls are drawn, and MainLogic starts on its own GameFiber to
 * poll each tick for the deadline, the suspect's death, the player's approach and the pursuit
 * prompt. Each scenario then runs in further fibers that share flags with the main loop, chiefly
 * calloutRunning, hostageScenario, pursuitCreated and preserveSuspectAfterEnd. End clears
 * calloutRunning first so every loop that checks it stops, then releases the peds, vehicle, blips
 * and pursuit the callout created.
 */
using System;
using System.Linq;
using System.Drawing;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;

namespace WestCoastCallouts.Callouts
{
    /// <summary>
    /// Registers the class with LSPD First Response under this name at medium probability; the
    /// plugin's own enable switch and chance roll are applied later in OnBeforeCalloutDisplayed.
    /// </summary>
    [CalloutInfo("Armed Store Robbery", CalloutProbability.Medium)]
    public class ArmedStoreRobberyCallout : Callout
    {
        /// <summary>
        /// Evaluated on each access, passing the English and German texts to LocalizationManager.T,
        /// the same pattern used for every player-facing string here.
        /// </summary>
        private static string CalloutName => WestCoastCallouts.LocalizationManager.T("Armed Store Robbery", "Bewaffneter Ladenüberfall");

        /// <summary>
        /// One generator serves the main loop and every fiber, so all store, count, scenario,
        /// surrender, backup and taunt rolls come from it.
        /// </summary>
        private readonly Random rng = new Random();

        /// <summary>
        /// Index shared by storeLocations, clerkPositions and suspectPositions; it is drawn once
        /// per offer and fixes all three spawn points together.
        /// </summary>
        private int selectedStoreIndex;
        private Vector3 storePosition;
        private Vector3 suspectSpawnPosition;
        private Vector3 clerkSpawnPosition;

        private Ped suspect;
        private Ped clerk;
        private Ped hostage;
        private Blip sceneBlip;
        private Blip suspectBlip;
        private LHandle pursuit;

        /// <summary>
        /// Milliseconds, compared against Game.GameTime minus calloutStartTime: 90000 gives the
        /// player 90 seconds to get within 25 units of the suspect.
        /// </summary>
        private int arrivalTimeLimit = 90000;
        /// <summary>
        /// Set true only after everything has spawned and cleared first thing in End; MainLogic and
        /// every scenario fiber test it to know when to stop.
        /// </summary>
        private bool calloutRunning = false;
        /// <summary>
        /// Becomes true the first time the player is within 25 units of the suspect; from then on
        /// the countdown subtitle and the deadline check are skipped.
        /// </summary>
        private bool playerArrived = false;

        /// <summary>
        /// Ensures ChooseScenario runs at most once; the hostage roll sets it already at
        /// acceptance.
        /// </summary>
        private bool scenarioChosen = false;
        /// <summary>
        /// True once the player has started an LSPDFR pursuit; it stops the pursuit prompt and
        /// makes the loops watch IsPursuitStillRunning.
        /// </summary>
        private bool pursuitCreated = false;
        /// <summary>
        /// Loop condition of both hostage fibers and abort condition of the backup fiber;
        /// negotiating, rushing, or the suspect vanishing or dying clears it.
        /// </summary>
        private bool hostageScenario = false;

        private uint calloutStartTime = 0;
        /// <summary>
        /// Game time of the last countdown subtitle, used to refresh it about once a second.
        /// </summary>
        private uint lastTimerUpdate = 0;
        private uint lastAlarmTime = 0;
        /// <summary>
        /// Set to 1 to 3 on acceptance; used for the accomplice chance and in the escape message of
        /// FailCallout.
        /// </summary>
        private int suspectCount = 1;
        /// <summary>
        /// Only shown in the FailCallout message.
        /// </summary>
        private int stolenMoney = 0;

        /// <summary>
        /// Milliseconds between the surrender starting and both the fake-surrender roll and the End
        /// call that follows it.
        /// </summary>
        private const int surrenderEndDelay = 2000;
        /// <summary>
        /// Milliseconds a surrendered suspect is held before being released; it also bounds the
        /// random extra delay before hostage backup and sets how long the backup blip stays.
        /// </summary>
        private const int surrenderStayDuration = 12000;

        private uint lastHostagePromptTime = 0;
        /// <summary>
        /// The negotiate/rush prompt is shown only the first time the player comes within 10 units
        /// of a hostage taker.
        /// </summary>
        private bool hostagePromptShown = false;

        /// <summary>
        /// Scenario number 0 to 4, or -1 before it is drawn; 0 surrender, 1 gunfight, 2 foot
        /// pursuit, 3 hostage, any other value vehicle escape.
        /// </summary>
        private int chosenRoll = -1;

        /// <summary>
        /// Makes HandlePursuitConcluded act once even if called again.
        /// </summary>
        private bool pursuitResolved = false;

        /// <summary>
        /// Store centres; the route blip, alarm audio and backup destination all use the entry
        /// chosen here.
        /// </summary>
        private readonly Vector3[] storeLocations =
        {
            new Vector3(24.49f, -1347.34f, 29.49f),
            new Vector3(-47.12f, -1758.73f, 29.42f),
            new Vector3(1134.25f, -982.47f, 46.41f),
            new Vector3(1165.05f, 2710.86f, 38.15f),
            new Vector3(-1222.01f, -908.29f, 12.32f)
        };

        /// <summary>
        /// Clerk spawn points, kept in the same order as storeLocations so one index gives matching
        /// entries.
        /// </summary>
        private readonly Vector3[] clerkPositions =
        {
            new Vector3(24.2f, -1345.8f, 29.49f),
            new Vector3(-46.5f, -1757.7f, 29.42f),
            new Vector3(1134.8f, -980.2f, 46.41f),
            new Vector3(1165.2f, 2710.0f, 38.15f),
            new Vector3(-1221.9f, -906.1f, 12.32f)
        };

        /// <summary>
        /// Suspect spawn points in the same order as storeLocations; the accomplice spawns at a
        /// fixed offset from the chosen one.
        /// </summary>
        private readonly Vector3[] suspectPositions =
        {
            new Vector3(26.0f, -1346.5f, 29.49f),
            new Vector3(-44.8f, -1758.0f, 29.42f),
            new Vector3(1136.0f, -981.2f, 46.41f),
            new Vector3(1166.3f, 2711.0f, 38.15f),
            new Vector3(-1220.5f, -907.5f, 12.32f)
        };

        /// <summary>
        /// Second armed robber, spawned only by the gunfight, foot pursuit and vehicle escape paths
        /// when accompliceEnabled is set.
        /// </summary>
        private Ped accomplice = null;
        private bool accompliceEnabled = false;
        private bool accompliceSpawned = false;
        private bool hostageBackupTriggered = false;

        /// <summary>
        /// Backup car, its two officers and its blip are created inside the hostage backup fiber;
        /// End dismisses or deletes any that exist.
        /// </summary>
        private Vehicle backupVehicle = null;
        private Ped[] backupUnits = null;
        private Blip backupBlip = null;

        /// <summary>
        /// When true, End leaves the suspect in the world so a surrendered suspect can still be
        /// arrested after the callout has ended.
        /// </summary>
        private bool preserveSuspectAfterEnd = false;

        /// <summary>
        /// currentState decides whether MainLogic shows the pursuit prompt and what
        /// OrderAccompliceForCurrentState tells the accomplice to do.
        /// </summary>
        private enum RobberyState
        {
            /// <summary>
            /// Initial state, and also the state held during a hostage standoff.
            /// </summary>
            Waiting,
            Surrender,
            Gunfight,
            FootPursuit,
            VehicleEscape
        }

        /// <summary>
        /// Only FootPursuit and VehicleEscape trigger the pursuit prompt in MainLogic.
        /// </summary>
        private RobberyState currentState = RobberyState.Waiting;

        /// <summary>
        /// Each tuple holds an English and a German line; helpers pick one at random and pass both
        /// texts to LocalizationManager.T.
        /// </summary>
        private readonly (string en, string de)[] officerLines =
        {
            ("Police! Drop the weapon!", "Polizei! Waffe fallen lassen!"),
            ("Hands where I can see them!", "Hände hoch, wo ich sie sehen kann!"),
            ("Do not move!", "Nicht bewegen!"),
            ("Put the gun down now!", "Legen Sie die Waffe sofort nieder!")
        };

        private readonly (string en, string de)[] suspectLines =
        {
            ("Stay back!", "Bleiben Sie zurück!"),
            ("I'm not going back to prison!", "Ich gehe nicht zurück ins Gefängnis!"),
            ("Leave me alone!", "Lassen Sie mich in Ruhe!"),
            ("Don't come closer!", "Kommen Sie nicht näher!")
        };

        private readonly (string en, string de)[] surrenderLines =
        {
            ("Okay! I'm done!", "Okay! Ich gebe auf!"),
            ("Don't shoot!", "Nicht schießen!"),
            ("I surrender!", "Ich ergebe mich!"),
            ("Alright officer!", "In Ordnung, Officer!")
        };

        private readonly (string en, string de)[] clerkLines =
        {
            ("Please, don't hurt me!", "Bitte tun Sie mir nichts!"),
            ("Officer, help me!", "Officer, helfen Sie mir!"),
            ("Please save me!", "Bitte retten Sie mich!"),
            ("Don't let him shoot me!", "Lassen Sie nicht zu, dass er auf mich schießt!")
        };

        /// <summary>
        /// Taunts used when the hostage is taken, at random during the standoff and after a failed
        /// negotiation.
        /// </summary>
        private readonly (string en, string de)[] hostageLines =
        {
            ("One move and the clerk dies!", "Eine falsche Bewegung und der Verkäufer stirbt!"),
            ("Back off!", "Zurück!"),
            ("Stay away from me!", "Bleiben Sie mir vom Leib!"),
            ("You want them alive? Listen to me!", "Wenn Sie wollen, dass sie leben, hören Sie auf mich!"),
            ("Don't test me officer!", "Fordern Sie mich nicht heraus, Officer!")
        };

        /// <summary>
        /// One of these is shown as a dispatch subtitle when the callout is accepted.
        /// </summary>
        private readonly (string en, string de)[] dispatchLines =
        {
            ("Units respond code 3. Armed robbery in progress.", "Einheiten reagieren mit Code 3. Bewaffneter Raubüberfall im Gange."),
            ("Caller reports suspect still inside the store.", "Anrufer meldet Verdächtigen weiterhin im Geschäft."),
            ("Use caution. Suspect reported armed and dangerous.", "Vorsicht. Verdächtiger ist bewaffnet und gefährlich."),
            ("Additional units are en route.", "Zusätzliche Einheiten sind unterwegs."),
            ("Possible hostage situation developing.", "Mögliche Geisellage entwickelt sich.")
        };

        /// <summary>
        /// Returning false withdraws the offer before the player sees it; otherwise the store is
        /// chosen and the base result decides.
        /// </summary>
        public override bool OnBeforeCalloutDisplayed()
        {
            if (!PluginConfig.ArmedStoreRobberyEnabled)
                return false;

            // Second gate: the configured chance is rolled each time, and a failed roll declines
            // the offer like a disabled callout does.
            if (!PluginConfig.RollChance(PluginConfig.ArmedStoreRobberyChance))
                return false;

            // rng.Next(5) yields 0 to 4; the same index then picks the clerk and suspect points,
            // so all three arrays must stay the same length.
            selectedStoreIndex = rng.Next(storeLocations.Length);
            storePosition = storeLocations[selectedStoreIndex];
            clerkSpawnPosition = clerkPositions[selectedStoreIndex];
            suspectSpawnPosition = suspectPositions[selectedStoreIndex];

            // A 30-unit area blip marks the store while the offer is pending, and the distance
            // check keeps the offer from applying when the player is within 25 units of it.
            ShowCalloutAreaBlipBeforeAccepting(storePosition, 30f);
            AddMinimumDistanceCheck(25f, storePosition);

            CalloutMessage = CalloutName;
            CalloutPosition = storePosition;

            Functions.PlayScannerAudioUsingPosition(
                "WE_HAVE CRIME_ROBBERY IN_OR_ON_POSITION",
                storePosition);

            // Scanner audio and message are set before the base call so they belong to this offer.
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            // Start of the arrival countdown measured by MainLogic.
            calloutStartTime = Game.GameTime;

            // rng.Next(1, 4) gives 1 to 3. An accomplice needs at least two suspects and a roll of
            // 0 to 34 out of 0 to 99: with suspectCount 2 and a roll of 20 it is enabled.
            suspectCount = rng.Next(1, 4);
            accompliceEnabled = (suspectCount > 1 && rng.Next(100) < 35);
            // Upper bound is exclusive, so the amount is 5,000 to 500,000.
            stolenMoney = rng.Next(5000, 500001);

            Game.DisplayNotification(
                "~r~" + WestCoastCallouts.LocalizationManager.T("Dispatch:", "Leitstelle:") + "~s~ " +
                WestCoastCallouts.LocalizationManager.T("Respond to the armed robbery.", "Reagieren Sie auf den bewaffneten Raubüberfall."));

            var chosenDispatch = dispatchLines[rng.Next(dispatchLines.Length)];
                Game.DisplaySubtitle(
                "~b~" + WestCoastCallouts.LocalizationManager.T("Dispatch", "Leitstelle") + ": ~s~" + WestCoastCallouts.LocalizationManager.T(chosenDispatch.en, chosenDispatch.de),
                5000);


            // Shows the alarm notification and plays an attention-all-units scanner line.
            StartAlarmSystem();

            // Red blip with a yellow route to the store; MainLogic removes it when the player
            // arrives.
            sceneBlip = new Blip(storePosition);
            sceneBlip.Color = Color.Red;
            sceneBlip.Name = CalloutName;
            sceneBlip.EnableRoute(Color.Yellow);

            // Shopkeeper model, persistent so the game does not clean it up and blocked from
            // ambient reactions so only this callout's tasks drive it.
            clerk = new Ped("mp_m_shopkeep_01", clerkSpawnPosition, 0f);
            clerk.IsPersistent = true;
            clerk.BlockPermanentEvents = true;

            // Random model; clearing tasks and resetting the position pin the ped to its spot
            // before it gets a pistol with 60 rounds and stands still indefinitely until a
            // scenario retasks it.
            suspect = new Ped(suspectSpawnPosition, 0f);
            suspect.Tasks.ClearImmediately();
            suspect.Position = suspectSpawnPosition;
            suspect.IsPersistent = true;
            suspect.BlockPermanentEvents = true;
            suspect.Inventory.GiveNewWeapon("WEAPON_PISTOL", 60, true);
            suspect.Tasks.StandStill(-1);

            // Up to four nearby peds within 20 units, other than the clerk and the suspect, are made
            // to flee from the suspect so the scene reads as a robbery.
            Ped[] bystanders = World.GetEntities(storePosition, 20f, GetEntitiesFlags.ConsiderHumanPeds)
                .OfType<Ped>()
                .Where(p => p.Exists() && p != clerk && p != suspect)
                .Take(4)
                .ToArray();

            // Each picked bystander reacts and flees from the suspect.
            foreach (Ped bystander in bystanders)
            {
                bystander.Tasks.ReactAndFlee(suspect);
            }

            // Red suspect blip, deleted in End.
            suspectBlip = suspect.AttachBlip();
            suspectBlip.Color = Color.Red;
            suspectBlip.Name = WestCoastCallouts.LocalizationManager.T("Robbery Suspect", "Raubverdächtiger");

            // Must be true before MainLogic starts, or its loop would exit on its first check.
            calloutRunning = true;

            // rng.Next(0, 5) gives 0 to 4, drawn here so the hostage case can start at once and
            // the rest can wait for the player's approach.
            chosenRoll = rng.Next(0, 5);

            // Hostage is set up immediately, before the player arrives; marking scenarioChosen
            // keeps MainLogic from calling ChooseScenario later.
            if (chosenRoll == 3)
            {
                scenarioChosen = true;
                StartHostageScenario();
            }

            // The loop runs on its own fiber so the accept call can return at once.
            GameFiber.StartNew(MainLogic);

            return base.OnCalloutAccepted();
        }

        /// <summary>
        /// Runs once per game tick until calloutRunning drops or one of its end conditions returns.
        /// </summary>
        private void MainLogic()
        {
            while (calloutRunning)
            {
                GameFiber.Yield();

                // Another fiber, such as the standoff loop, may have ended the callout meanwhile.
                if (!calloutRunning)
                    return;

                // Optional debug key or controller button ends the callout at once.
                if (PluginConfig.EnableDebugEndKey)
                {
                    if (Game.IsKeyDownRightNow(PluginConfig.DebugEndKey) ||
                        (PluginConfig.EnableControllerBindings &&
                         Game.IsControlPressed(0, PluginConfig.DebugEndController)))
                    {
                        Game.DisplayNotification(
                            "~y~" + WestCoastCallouts.LocalizationManager.T("Callout ended manually.", "Einsatz manuell beendet."));
                        End();
                        return;
                    }
                }

                if (!playerArrived)
                {
                    // Seconds left, using integer division: after 30500 ms elapsed, (90000 -
                    // 30500) / 1000 = 59; negative results are clamped to 0.
                    int remaining = (arrivalTimeLimit - (int)(Game.GameTime - calloutStartTime)) / 1000;
                    if (remaining < 0)
                        remaining = 0;

                    // Refreshes roughly once a second with a one-second subtitle so the countdown
                    // stays visible without being redrawn every tick.
                    if (Game.GameTime - lastTimerUpdate > 900)
                    {
                        lastTimerUpdate = Game.GameTime;

                        Game.DisplaySubtitle(
                            "~r~" + WestCoastCallouts.LocalizationManager.T("Response Time Remaining: ", "Verbleibende Reaktionszeit: ") + "~w~" + remaining.ToString() + "s",
                            1000);
                    }
                }

                // Death is checked before existence so a killed suspect ends with the neutralized
                // message; this also ends a hostage standoff whose taker dies.
                if (suspect != null && suspect.Exists() && suspect.IsDead)
                {
                    Game.DisplayNotification(
                        "~g~" + WestCoastCallouts.LocalizationManager.T("Suspect neutralized.", "Verdächtiger ausgeschaltet."));
                    End();
                    return;
                }

                // A suspect that no longer exists ends the callout without a message.
                if (suspect == null || !suspect.Exists())
                {
                    End();
                    return;
                }

                // The deadline applies only before arrival; FailCallout waits 1.5 seconds on this
                // fiber and then ends the callout.
                if (!playerArrived)
                {
                    if (Game.GameTime - calloutStartTime > arrivalTimeLimit)
                    {
                        FailCallout();
                        return;
                    }
                }

                // Distance is measured to the suspect, not the store, so arrival and scenario
                // triggers follow a suspect who has moved.
                float distance =
                    Game.LocalPlayer.Character.DistanceTo(suspect);

                // Arrival happens once, under 25 units: the route blip is removed and an officer
                // line is shown.
                if (!playerArrived && distance < 25f)
                {
                    playerArrived = true;

                    if (sceneBlip != null && sceneBlip.Exists())
                    {
                        sceneBlip.DisableRoute();
                        sceneBlip.Delete();
                    }

                    SpeakOfficerLine();
                }

                // The scenario starts only closer than 18 units, after the arrival radius; roll 3
                // is excluded because acceptance already handled it.
                if (!scenarioChosen && distance < 18f && chosenRoll != 3)
                {
                    scenarioChosen = true;
                    ChooseScenario();
                }

                // While the suspect flees and no pursuit exists, HandlePursuitPrompt redraws the
                // prompt and checks the pursuit key every tick.
                if ((currentState == RobberyState.FootPursuit ||
                     currentState == RobberyState.VehicleEscape)
                    && !pursuitCreated)
                {
                    HandlePursuitPrompt();
                }

                // When the pursuit ends, MainLogic hands over to HandlePursuitConcluded and stops;
                // the callout then ends from that method's delayed fiber.
                if (pursuitCreated)
                {
                    if (!Functions.IsPursuitStillRunning(pursuit))
                    {
                        HandlePursuitConcluded();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Notification and scanner line only.
        /// </summary>
        private void StartAlarmSystem()
        {
            Game.DisplayNotification(
                "~r~" + WestCoastCallouts.LocalizationManager.T("STORE ALARM ACTIVE", "LADENALARM AKTIV"));

            Functions.PlayScannerAudio(
                "ATTENTION_ALL_UNITS");
        }

        /// <summary>
        /// Stops a suspect whose pursuit has ended: clears tasks, sends it out of any vehicle with
        /// the engine off, keeps it persistent and standing, then ends the callout 17 seconds later
        /// if it is still running.
        /// </summary>
        private void HandlePursuitConcluded()
        {
            if (pursuitResolved)
                return;

            pursuitResolved = true;

            if (suspect != null && suspect.Exists())
            {
                suspect.Tasks.ClearImmediately();

                if (suspect.IsInAnyVehicle(false))
                {
                    Vehicle veh = suspect.CurrentVehicle;
                    suspect.Tasks.LeaveVehicle(veh, LeaveVehicleFlags.None);

                    if (veh != null && veh.Exists())
                    {
                        veh.IsEngineOn = false;
                    }
                }

                suspect.BlockPermanentEvents = true;
                suspect.IsPersistent = true;
                suspect.Tasks.StandStill(-1);
            }

            Game.DisplayNotification(
                "~g~" + WestCoastCallouts.LocalizationManager.T("Suspect pursuit concluded. Awaiting arrest.", "Verfolgung beendet. Warte auf Festnahme."));

            // The 17-second delay runs on a separate fiber so the caller is not blocked; End
            // dismisses the suspect unless preserveSuspectAfterEnd is set.
            GameFiber.StartNew(delegate
            {
                GameFiber.Wait(17000);
                if (calloutRunning)
                {
                    End();
                }
            });
        }

        /// <summary>
        /// Spawns at most one accomplice, only when enabled, with the same pistol and 60 rounds as
        /// the suspect.
        /// </summary>
        private void SpawnAccomplice()
        {
            if (accompliceSpawned || !accompliceEnabled)
                return;

            accompliceSpawned = true;

            // Fixed offset from the suspect's spot: for the first store, (26.0, -1346.5) becomes
            // (28.2, -1348.3).
            Vector3 accompliceSpawnPosition =
                suspectSpawnPosition + new Vector3(2.2f, -1.8f, 0f);

            accomplice = new Ped(accompliceSpawnPosition, 0f);
            accomplice.IsPersistent = true;
            accomplice.BlockPermanentEvents = true;
            accomplice.Inventory.GiveNewWeapon("WEAPON_PISTOL", 60, true);
        }

        /// <summary>
        /// Does nothing if no living accomplice exists; gunfight makes it fight the player, the two
        /// flight states make it flee up to 400 units, and other states leave it untasked.
        /// </summary>
        private void OrderAccompliceForCurrentState()
        {
            if (accomplice == null || !accomplice.Exists() || accomplice.IsDead)
                return;

            if (currentState == RobberyState.Gunfight)
            {
                accomplice.Tasks.FightAgainst(Game.LocalPlayer.Character);
            }
            else if (currentState == RobberyState.FootPursuit ||
                     currentState == RobberyState.VehicleEscape)
            {
                accomplice.Tasks.Flee(Game.LocalPlayer.Character, 400f, -1);
            }
        }

        /// <summary>
        /// Sends a two-officer patrol car to the store, at most once per callout, after a random
        /// delay.
        /// </summary>
        private void TriggerHostageBackup()
        {
            if (hostageBackupTriggered)
                return;

            hostageBackupTriggered = true;

            GameFiber.StartNew(delegate
            {
                // 18000 plus 0 to 11999 ms, so backup starts about 18 to 30 seconds after the
                // hostage is taken.
                GameFiber.Wait(
                    18000 +
                    rng.Next(surrenderStayDuration));

                // If the callout ended or the standoff was resolved during the wait, no backup
                // spawns.
                if (!calloutRunning || !hostageScenario)
                    return;

                // A street point near a random spot within 80 units of the store, so the car
                // spawns on a road.
                Vector3 spawnPosition =
                    World.GetNextPositionOnStreet(
                        storePosition.Around(80f));

                backupVehicle = new Vehicle(
                    "POLICE",
                    spawnPosition,
                    0f);

                // If the car failed to spawn, no officers are created and no blip is made.
                if (backupVehicle == null ||
                    !backupVehicle.Exists())
                {
                    return;
                }

                backupVehicle.IsPersistent = true;

                backupBlip = backupVehicle.AttachBlip();
                backupBlip.Color =
                    System.Drawing.Color.Blue;

                backupBlip.Name =
                    WestCoastCallouts.LocalizationManager.T(
                        "Backup Units",
                        "Verstärkungseinheiten");

                // Both officers spawn at the car's position with carbines and 120 rounds and are
                // then warped into it.
                backupUnits = new Ped[2];

                for (int i = 0; i < backupUnits.Length; i++)
                {
                    backupUnits[i] = new Ped(
                        "s_m_y_cop_01",
                        spawnPosition,
                        0f);

                    backupUnits[i].IsPersistent = true;
                    backupUnits[i].BlockPermanentEvents = true;

                    backupUnits[i].Inventory.GiveNewWeapon(
                        "WEAPON_CARBINERIFLE",
                        120,
                        true);

                    // Seat i - 1 gives -1, the driver's seat, for the first officer and 0, the
                    // front passenger seat, for the second.
                    backupUnits[i].WarpIntoVehicle(
                        backupVehicle,
                        i - 1);
                }

                Game.DisplaySubtitle(
                    "~b~" + WestCoastCallouts.LocalizationManager.T(
                        "Dispatch",
                        "Leitstelle") +
                    ": ~s~" +
                    WestCoastCallouts.LocalizationManager.T(
                        "Backup units are arriving on scene.",
                        "Verstärkungseinheiten treffen am Einsatzort ein."),
                    5000);

                // Only the driver gets the drive task; the passenger rides along.
                backupVehicle.IsSirenOn = true;

                backupUnits[0].Tasks.DriveToPosition(
                    storePosition,
                    18f,
                    VehicleDrivingFlags.YieldToCrossingPedestrians |
                    VehicleDrivingFlags.DriveAroundVehicles |
                    VehicleDrivingFlags.DriveAroundPeds |
                    VehicleDrivingFlags.DriveAroundObjects |
                    VehicleDrivingFlags.AllowWrongWay |
                    VehicleDrivingFlags.AllowMedianCrossing);

                // Polls each tick until the car is within 22 units of the store, the car is gone,
                // or the callout or standoff is over.
                while (calloutRunning &&
                       hostageScenario &&
                       backupVehicle.Exists() &&
                       backupVehicle.DistanceTo(
                            storePosition) > 22f)
                {
                    GameFiber.Yield();
                }

                // An ended callout or resolved standoff stops the officers from deploying.
                if (!calloutRunning ||
                    !hostageScenario)
                {
                    return;
                }

                foreach (Ped unit in backupUnits)
                {
                    if (unit != null &&
                        unit.Exists())
                    {
                        unit.Tasks.LeaveVehicle(
                            backupVehicle,
                            LeaveVehicleFlags.None);
                    }
                }

                // Gives the officers time to get out before they are given new tasks.
                GameFiber.Wait(2500);

                foreach (Ped unit in backupUnits)
                {
                    if (unit != null &&
                        unit.Exists())
                    {
                        // Each officer heads to a separate random point within 8 units of the
                        // store and is told to aim at the suspect.
                        Vector3 moveTarget =
                            storePosition.Around(8f);

                        unit.Tasks.FollowNavigationMeshToPosition(
                            moveTarget,
                            unit.Heading,
                            1.2f);

                        unit.Tasks.AimWeaponAt(
                            suspect,
                            -1);
                    }
                }

                Game.DisplayNotification(
                    "~b~" + WestCoastCallouts.LocalizationManager.T(
                        "Backup units established perimeter.",
                        "Verstärkungseinheiten haben einen Sicherheitsbereich eingerichtet."));

                // After 12 seconds only the blip is removed; the car and officers stay until End
                // dismisses them.
                GameFiber.Wait(
                    surrenderStayDuration);

                if (backupBlip != null &&
                    backupBlip.Exists())
                {
                    backupBlip.Delete();
                }
            });
        }

        private void PlayClerkAftermath()
        {
            if (clerk == null ||
                !clerk.Exists() ||
                clerk.IsDead)
            {
                return;
            }

            clerk.Tasks.Cower(-1);

            GameFiber.StartNew(delegate
            {
                GameFiber.Wait(1200);

                if (clerk != null &&
                    clerk.Exists() &&
                    !clerk.IsDead)
                {
                    SpeakClerkLine();
                }
            });
        }

        /// <summary>
        /// Shown under a yellow clerk label for four seconds.
        /// </summary>
        private void SpeakClerkLine()
        {
                var chosenClerkLine = clerkLines[rng.Next(clerkLines.Length)];

                Game.DisplaySubtitle(
                "~y~" + WestCoastCallouts.LocalizationManager.T("Clerk", "Verkäufer") + ": ~s~" + WestCoastCallouts.LocalizationManager.T(chosenClerkLine.en, chosenClerkLine.de),
                4000);
        }

        /// <summary>
        /// Runs once when the player first comes within 18 units. A suspect already in a vehicle
        /// goes straight to VehicleEscape with no further setup; otherwise the stored roll selects
        /// the branch.
        /// </summary>
        private void ChooseScenario()
        {
            if (suspect == null || !suspect.Exists())
                return;

            if (suspect.IsInAnyVehicle(false))
            {
                currentState = RobberyState.VehicleEscape;
                return;
            }

            int roll = chosenRoll;
            // A roll of -1 means none was drawn at acceptance, so one is drawn here and stored.
            if (roll < 0)
            {
                roll = rng.Next(0, 5);
                chosenRoll = roll;
            }

            // Roll 0: surrender, with an 18% chance the suspect fights after all.
            if (roll == 0)
            {
                currentState = RobberyState.Surrender;

                Game.DisplayNotification(
                    "~g~" + WestCoastCallouts.LocalizationManager.T("Suspect is surrendering.", "Der Verdächtige ergibt sich."));

                SpeakRandomLine(surrenderLines);

                suspect.Tasks.PutHandsUp(
                    -1,
                    Game.LocalPlayer.Character);

                // Set before the delayed End so End leaves the suspect in place for the arrest.
                preserveSuspectAfterEnd = true;

                GameFiber.StartNew(delegate
                {
                    GameFiber.Wait(surrenderEndDelay);

                    if (suspect != null && suspect.Exists())
                    {
                        // Values 0 to 17 of 0 to 99, an 18% chance, turn the surrender into a
                        // gunfight and clear the preserve flag so End will dismiss the suspect.
                        if (rng.Next(100) < 18)
                        {
                            preserveSuspectAfterEnd = false;

                            currentState = RobberyState.Gunfight;

                            Game.DisplayNotification(
                                "~r~" + WestCoastCallouts.LocalizationManager.T("Suspect faked surrender and opened fire!", "Der Verdächtige täuschte eine Aufgabe vor und eröffnete das Feuer!"));

                            suspect.Tasks.ClearImmediately();

                            SpeakRandomLine(suspectLines);

                            suspect.Tasks.FightAgainst(
                                Game.LocalPlayer.Character);

                            // No accomplice is spawned here, so this acts only if one already
                            // exists.
                            OrderAccompliceForCurrentState();

                            // Returning here skips the clerk aftermath and the End call, so the
                            // callout stays running as a gunfight until the suspect dies or
                            // another end condition hits.
                            return;
                        }

                        // Outlives the End call made about two seconds in: 12 seconds later a
                        // suspect who is not arrested is released to wander, and the preserve flag
                        // is cleared.
                        GameFiber.StartNew(delegate
                        {
                            GameFiber.Wait(surrenderStayDuration);

                            if (suspect != null &&
                                suspect.Exists() &&
                                !Functions.IsPedArrested(suspect))
                            {
                                suspect.Tasks.ClearImmediately();
                                suspect.BlockPermanentEvents = false;
                                suspect.IsPersistent = false;
                                suspect.Tasks.Wander();
                            }

                            preserveSuspectAfterEnd = false;
                        });
                    }

                    PlayClerkAftermath();
                    // End runs about 2 seconds after the surrender starts, unless the callout has
                    // already ended. The suspect survives it only because of the preserve flag.
                    if (calloutRunning)
                        End();
                });

                return;
            }

            // Roll 1: the suspect attacks the player, joined by an accomplice if enabled.
            if (roll == 1)
            {
                currentState = RobberyState.Gunfight;

                Game.DisplayNotification(
                    "~r~" + WestCoastCallouts.LocalizationManager.T("Suspect is engaging officers!", "Der Verdächtige greift die Beamten an!"));

                SpeakRandomLine(suspectLines);

                suspect.Tasks.FightAgainst(
                    Game.LocalPlayer.Character);

                if (accompliceEnabled)
                {
                    SpawnAccomplice();
                    OrderAccompliceForCurrentState();
                }

                return;
            }

            // Roll 2: the suspect flees; the LSPDFR pursuit itself starts only when the player
            // answers MainLogic's prompt.
            if (roll == 2)
            {
                currentState = RobberyState.FootPursuit;

                Game.DisplayNotification(
                    "~r~" + WestCoastCallouts.LocalizationManager.T("Suspect fleeing! Hold ", "Verdächtiger flüchtet! Halten Sie ") + PluginConfig.PursuitKey.ToString() + " / " +
                    PluginConfig.PursuitController.ToString() + WestCoastCallouts.LocalizationManager.T(" for pursuit.", " gedrückt, um die Verfolgung zu starten."));

                SpeakRandomLine(suspectLines);

                suspect.Tasks.Flee(
                    Game.LocalPlayer.Character,
                    400f,
                    -1);

                if (accompliceEnabled)
                {
                    SpawnAccomplice();
                    OrderAccompliceForCurrentState();
                }

                return;
            }

            // Reached only when the roll is drawn in this method rather than at acceptance.
            if (roll == 3)
            {
                currentState = RobberyState.Waiting;
                StartHostageScenario();
                return;
            }

            // Roll 4, and any other value, tries a vehicle escape.
            StartVehicleEscape();
        }

        /// <summary>
        /// Sends the suspect to a random driverless car within 80 units and then drives off in it;
        /// with no such car, or if boarding takes too long, it becomes a foot pursuit instead.
        /// </summary>
        private void StartVehicleEscape()
        {
            if (suspect == null || !suspect.Exists())
                return;

            // Only existing, undamaged vehicles without a driver are candidates.
            Vehicle[] vehicles =
                World.GetEntities(
                        suspect.Position,
                        80f,
                        GetEntitiesFlags.ConsiderAllVehicles)
                    .OfType<Vehicle>()
                    .Where(v => v.Exists() && !v.IsDead && v.Driver == null)
                    .ToArray();

            // With no candidate the suspect flees on foot and no accomplice is spawned.
            if (vehicles.Length == 0)
            {
                currentState = RobberyState.FootPursuit;

                Game.DisplayNotification(
                    "~r~" + WestCoastCallouts.LocalizationManager.T("No usable vehicle found. Suspect fleeing on foot!", "Kein nutzbares Fahrzeug gefunden. Verdächtiger flüchtet zu Fuß!"));

                suspect.Tasks.Flee(
                    Game.LocalPlayer.Character,
                    400f,
                    -1);

                return;
            }

            currentState = RobberyState.VehicleEscape;

            Vehicle targetVehicle =
                vehicles[rng.Next(vehicles.Length)];

            Game.DisplayNotification(
                "~r~" + WestCoastCallouts.LocalizationManager.T("Suspect attempting vehicle escape!", "Verdächtiger versucht mit einem Fahrzeug zu fliehen!"));

            Game.DisplaySubtitle(
                "~b~" + WestCoastCallouts.LocalizationManager.T("Dispatch", "Leitstelle") + ": ~s~" + WestCoastCallouts.LocalizationManager.T("Suspect attempting escape in a vehicle!", "Verdächtiger versucht mit einem Fahrzeug zu fliehen!"),
                4500);

            if (accompliceEnabled)
            {
                SpawnAccomplice();
                OrderAccompliceForCurrentState();
            }

            // Permanent events stay blocked so the suspect keeps walking to the car at speed 2.0
            // instead of reacting to the scene.
            suspect.BlockPermanentEvents = true;
            suspect.Tasks.ClearImmediately();

            suspect.Tasks.FollowNavigationMeshToPosition(
                targetVehicle.Position,
                targetVehicle.Heading,
                2.0f);

            // Phase one runs each tick until the suspect is within 6 units of the car and is told
            // to enter it; a finished pursuit releases the suspect and a death ends the callout.
            GameFiber.StartNew(delegate
            {
                while (calloutRunning)
                {
                    GameFiber.Yield();

                    if (!calloutRunning || suspect == null || !suspect.Exists())
                        return;

                    if (pursuitCreated &&
                        !Functions.IsPursuitStillRunning(pursuit))
                    {
                        suspect.Tasks.ClearImmediately();

                        if (suspect.IsInAnyVehicle(false))
                        {
                            suspect.Tasks.LeaveVehicle(
                                suspect.CurrentVehicle,
                                LeaveVehicleFlags.None);
                        }

                        suspect.BlockPermanentEvents = false;
                        return;
                    }

                    if (suspect.IsDead)
                    {
                        End();
                        return;
                    }

                    if (suspect.DistanceTo(targetVehicle) < 6f)
                    {
                        suspect.Tasks.EnterVehicle(
                            targetVehicle,
                            -1);

                        break;
                    }
                }

                // Phase two counts 100 per pass and also waits about 100 ms per pass, so the
                // suspect gets roughly 15 seconds or more to get in before the foot fallback.
                int waited = 0;

                while (waited < 15000)
                {
                    GameFiber.Yield();
                    waited += 100;

                    if (!calloutRunning ||
                        suspect == null ||
                        !suspect.Exists())
                    {
                        return;
                    }

                    if (pursuitCreated &&
                        !Functions.IsPursuitStillRunning(pursuit))
                    {
                        suspect.Tasks.ClearImmediately();

                        if (suspect.IsInAnyVehicle(false))
                        {
                            suspect.Tasks.LeaveVehicle(
                                suspect.CurrentVehicle,
                                LeaveVehicleFlags.None);
                        }

                        suspect.BlockPermanentEvents = false;
                        return;
                    }

                    if (suspect.IsDead)
                    {
                        End();
                        return;
                    }

                    if (suspect.IsInAnyVehicle(false))
                        break;

                    GameFiber.Wait(100);
                }

                // If in a vehicle, the suspect cruises at speed 120; the state is still
                // VehicleEscape, so MainLogic keeps showing the pursuit prompt.
                if (suspect.IsInAnyVehicle(false))
                {
                    if (pursuitCreated &&
                        !Functions.IsPursuitStillRunning(pursuit))
                    {
                        suspect.Tasks.ClearImmediately();
                        suspect.Tasks.LeaveVehicle(
                            suspect.CurrentVehicle,
                            LeaveVehicleFlags.None);
                        suspect.BlockPermanentEvents = false;
                        return;
                    }

                    Game.DisplaySubtitle(
                        WestCoastCallouts.LocalizationManager.T("~y~Hold~s~ ", "~y~Halten Sie~s~ ") + PluginConfig.PursuitKey.ToString() + " / " +
                        PluginConfig.PursuitController.ToString() +
                        WestCoastCallouts.LocalizationManager.T(" ~y~ to initiate pursuit.", " ~y~ gedrückt, um die Verfolgung zu starten."));

                    suspect.Tasks.CruiseWithVehicle(
                        suspect.CurrentVehicle,
                        120f,
                        VehicleDrivingFlags.YieldToCrossingPedestrians |
                        VehicleDrivingFlags.DriveAroundVehicles |
                        VehicleDrivingFlags.DriveAroundPeds |
                        VehicleDrivingFlags.DriveAroundObjects |
                        VehicleDrivingFlags.AllowWrongWay |
                        VehicleDrivingFlags.AllowMedianCrossing);
                }
                else
                {
                    // Switching to FootPursuit keeps MainLogic's pursuit prompt active for the
                    // on-foot escape.
                    currentState = RobberyState.FootPursuit;

                    Game.DisplayNotification(
                        "~r~" + WestCoastCallouts.LocalizationManager.T("Vehicle escape failed! Suspect fleeing on foot!", "Fluchtfahrzeug fehlgeschlagen! Verdächtiger flüchtet zu Fuß!"));

                    suspect.Tasks.Flee(
                        Game.LocalPlayer.Character,
                        400f,
                        -1);
                }
            });
        }

        /// <summary>
        /// Turns the clerk into a hostage: hostage and clerk then refer to the same ped. Requires
        /// both peds to exist; otherwise nothing happens and the state is unchanged.
        /// </summary>
        private void StartHostageScenario()
        {
            if (suspect == null || !suspect.Exists() ||
                clerk == null || !clerk.Exists())
            {
                return;
            }

            hostageScenario = true;

            hostage = clerk;

            currentState = RobberyState.Waiting;

            Game.DisplayNotification(
                "~r~" + WestCoastCallouts.LocalizationManager.T("Suspect has taken the clerk hostage!", "Der Verdächtige hat den Verkäufer als Geisel genommen!"));

            SpeakRandomLine(hostageLines);

            // Starts the delayed backup fiber; it aborts itself if the standoff ends first.
            TriggerHostageBackup();

            GameFiber.StartNew(delegate
            {
                GameFiber.Wait(1200);

                if (hostage != null &&
                    hostage.Exists() &&
                    !hostage.IsDead)
                {
                    SpeakClerkLine();
                }
            });

            suspect.Tasks.ClearImmediately();
            hostage.Tasks.ClearImmediately();

            suspect.BlockPermanentEvents = true;
            hostage.BlockPermanentEvents = true;

            suspect.IsPersistent = true;
            hostage.IsPersistent = true;

            // Places the suspect 0.6 units behind the hostage, using the negative forward vector:
            // a hostage at (0, 0) facing north puts the suspect at (0, -0.6), with the same
            // heading.
            suspect.Position =
                hostage.Position + hostage.ForwardVector * -0.6f;

            suspect.Heading = hostage.Heading;

            // The indefinite aim and raised hands are refreshed by the aim fiber below.
            suspect.Tasks.AimWeaponAt(
                hostage,
                -1);

            hostage.Tasks.PutHandsUp(
                -1,
                suspect);

            // Every pass renews a one-second aim and, with an 18% chance, shows a taunt; with 800
            // ms per pass that averages one taunt about every 4.4 seconds.
            GameFiber.StartNew(delegate
            {
                while (hostageScenario)
                {
                    GameFiber.Yield();

                    if (suspect == null || !suspect.Exists() ||
                        hostage == null || !hostage.Exists())
                    {
                        return;
                    }

                    suspect.Tasks.AimWeaponAt(
                        hostage,
                        1000);

                    if (rng.Next(100) < 18)
                    {
                        SpeakRandomLine(hostageLines);
                    }

                    GameFiber.Wait(800);
                }
            });

            // Decision loop: ends the standoff if the suspect vanishes or dies, and within 10
            // units waits for the negotiate or rush input.
            GameFiber.StartNew(delegate
            {
                while (hostageScenario)
                {
                    GameFiber.Yield();

                    if (suspect == null ||
                        !suspect.Exists())
                    {
                        hostageScenario = false;
                        return;
                    }

                    if (suspect.IsDead)
                    {
                        hostageScenario = false;
                        // The main loop ends the callout for the same death, with the neutralized
                        // message.
                        return;
                    }

                    if (Game.LocalPlayer.Character.DistanceTo(
                            suspect) < 10f)
                    {
                        if (!hostagePromptShown)
                        {
                            hostagePromptShown = true;

                            Game.DisplaySubtitle(
                                "~g~" + WestCoastCallouts.LocalizationManager.T("Negotiate", "Verhandeln") + ": ~y~" + PluginConfig.NegotiateKey.ToString() + " ~s~/ ~y~" +
                                PluginConfig.NegotiateController.ToString() +
                                "    ~r~" + WestCoastCallouts.LocalizationManager.T("Rush", "Stürmen") + ": ~y~" + PluginConfig.RushKey.ToString() + " ~s~/ ~y~" +
                                PluginConfig.RushController.ToString(),
                                1500);
                        }

                        // The key is checked as held down, the controller button only on the tick
                        // it is first pressed.
                        if (Game.IsKeyDown(PluginConfig.NegotiateKey) ||
                            Game.IsControlJustPressed(
                                0,
                                PluginConfig.NegotiateController))
                        {
                            hostageScenario = false;

                            // Values 0 to 74 of 0 to 99, a 75% chance, give a successful
                            // negotiation.
                            int result = rng.Next(0, 100);

                            // Success: the suspect raises its hands to the player and the clerk
                            // cowers.
                            if (result < 75)
                            {
                                Game.DisplayNotification(
                                    "~g~" + WestCoastCallouts.LocalizationManager.T("Negotiation successful.", "Verhandlung erfolgreich."));

                                SpeakClerkLine();
                                SpeakRandomLine(surrenderLines);

                                PlayClerkAftermath();

                                suspect.Tasks.PutHandsUp(
                                    -1,
                                    Game.LocalPlayer.Character);

                                hostage.Tasks.Cower(-1);
                            }
                            else
                            {
                                // Failure: the suspect turns on the player, then after one second
                                // fires at the hostage for three seconds; the wait blocks only
                                // this fiber.
                                Game.DisplayNotification(
                                    "~r~" + WestCoastCallouts.LocalizationManager.T("Negotiation failed!", "Verhandlung fehlgeschlagen!"));

                                SpeakRandomLine(hostageLines);

                                suspect.Tasks.FightAgainst(
                                    Game.LocalPlayer.Character);

                                GameFiber.Wait(1000);

                                if (hostage != null &&
                                    hostage.Exists() &&
                                    !hostage.IsDead)
                                {
                                    suspect.Tasks.FireWeaponAt(
                                        hostage,
                                        3000,
                                        default(FiringPattern));
                                }
                            }

                            return;
                        }

                        // Rushing always makes the suspect fight the player; the standoff flag is
                        // cleared first so the aim fiber stops retasking it.
                        if (Game.IsKeyDown(
                                PluginConfig.RushKey) ||
                            Game.IsControlJustPressed(
                                0,
                                PluginConfig.RushController))
                        {
                            hostageScenario = false;

                            Game.DisplayNotification(
                                "~r~" + WestCoastCallouts.LocalizationManager.T("Suspect opening fire!", "Der Verdächtige eröffnet das Feuer!"));

                            suspect.Tasks.FightAgainst(
                                Game.LocalPlayer.Character);

                            return;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Called each tick by MainLogic while the suspect flees and no pursuit exists. Holding the
        /// key or control creates a pursuit containing only the suspect, and pursuitCreated stops
        /// further calls.
        /// </summary>
        private void HandlePursuitPrompt()
        {
            Game.DisplaySubtitle(
                WestCoastCallouts.LocalizationManager.T("~y~Hold~s~ ", "~y~Halten Sie~s~ ") + PluginConfig.PursuitKey.ToString() + " / " +
                PluginConfig.PursuitController.ToString() +
                WestCoastCallouts.LocalizationManager.T(" ~y~ to initiate pursuit.", " ~y~ gedrückt, um die Verfolgung zu starten."));

            if (Game.IsKeyDownRightNow(
                    PluginConfig.PursuitKey) ||
                Game.IsControlPressed(
                    0,
                    PluginConfig.PursuitController))
            {
                pursuit =
                    Functions.CreatePursuit();

                Functions.AddPedToPursuit(
                    pursuit,
                    suspect);

                Functions.SetPursuitIsActiveForPlayer(
                    pursuit,
                    true);

                pursuitCreated = true;

                Game.DisplayNotification(
                    "~r~" + WestCoastCallouts.LocalizationManager.T("Pursuit initiated.", "Verfolgung eingeleitet."));
            }
        }

        /// <summary>
        /// Runs on the MainLogic fiber, so its 1.5-second wait pauses that loop before End.
        /// </summary>
        private void FailCallout()
        {
            Game.DisplayNotification(
                "~r~" + WestCoastCallouts.LocalizationManager.T("Dispatch:", "Leitstelle:") + "~s~ " + WestCoastCallouts.LocalizationManager.T("Suspects escaped.", "Verdächtige sind entkommen."));

            GameFiber.Wait(1500);

            // The N0 format adds group separators and no decimals, so 123456 shows as 123,456
            // under an English culture.
            Game.DisplayNotification(
                "~r~" + suspectCount.ToString() + WestCoastCallouts.LocalizationManager.T(" suspect(s) escaped with ~g~$", " Verdächtige(r) entkam(en) mit ~g~$") + stolenMoney.ToString("N0") + "~s~.");

            End();
        }

        /// <summary>
        /// Every line is shown under the suspect label, including surrender lines; an empty array
        /// shows nothing.
        /// </summary>
        private void SpeakRandomLine((string en, string de)[] lines)
        {
            if (lines.Length == 0)
                return;

            var chosenLine = lines[rng.Next(lines.Length)];

            Game.DisplaySubtitle(
                "~o~" + WestCoastCallouts.LocalizationManager.T("Suspect", "Verdächtiger") + ": ~s~" + WestCoastCallouts.LocalizationManager.T(chosenLine.en, chosenLine.de),
                4000);
        }

        private void SpeakOfficerLine()
        {
            var chosenLine = officerLines[rng.Next(officerLines.Length)];

            Game.DisplaySubtitle(
                "~b~" + WestCoastCallouts.LocalizationManager.T("Officer", "Polizist") + ": ~s~" + WestCoastCallouts.LocalizationManager.T(chosenLine.en, chosenLine.de),
                3500);
        }

        /// <summary>
        /// Can run more than once, and fibers may still be running when it does; clearing
        /// calloutRunning first tells them to stop before the entities go away.
        /// </summary>
        public override void End()
        {
            calloutRunning = false;

            base.End();

            Game.DisplayHelp("");

            if (sceneBlip != null &&
                sceneBlip.Exists())
            {
                sceneBlip.DisableRoute();
                sceneBlip.Delete();
            }

            if (suspectBlip != null &&
                suspectBlip.Exists())
            {
                suspectBlip.Delete();
            }

            // A surrendered suspect is kept while preserveSuspectAfterEnd is set; the surrender
            // fiber releases it later.
            if (suspect != null &&
                suspect.Exists() &&
                !preserveSuspectAfterEnd)
            {
                suspect.Dismiss();
            }

            if (accomplice != null && accomplice.Exists())
            {
                accomplice.Dismiss();
            }

            if (clerk != null &&
                clerk.Exists())
            {
                clerk.Dismiss();
            }

            // In the hostage scenario this is the same ped as clerk, which the existence check
            // above has already dismissed.
            if (hostage != null &&
                hostage.Exists())
            {
                hostage.Dismiss();
            }

            if (backupBlip != null && backupBlip.Exists())
            {
                backupBlip.Delete();
            }

            if (backupVehicle != null && backupVehicle.Exists())
            {
                backupVehicle.Dismiss();
            }

            if (backupUnits != null)
            {
                foreach (Ped unit in backupUnits)
                {
                    if (unit != null && unit.Exists())
                    {
                        unit.Dismiss();
                    }
                }
            }

            // A pursuit still running is force-ended so it does not outlast the callout.
            if (pursuitCreated &&
                Functions.IsPursuitStillRunning(pursuit))
            {
                Functions.ForceEndPursuit(pursuit);
            }

            Game.DisplayNotification(
                "~b~" + CalloutName +
                "~s~ " + WestCoastCallouts.LocalizationManager.T("concluded.", "abgeschlossen."));
        }
    }
}
