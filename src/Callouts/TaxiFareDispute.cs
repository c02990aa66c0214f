/*
 * Runs a taxi fare dispute callout, from spawning a cab with a driver and a passenger through
 * dialogue to either a paid fare or a fight and pursuit. A shared TaxiFareState field drives
 * everything: SceneFiber waits for the player to approach and plays the intro, Process reacts to
 * key presses each tick, and MonitorCalloutState runs the mediation dialogue once Process sets
 * MediationDialogue. Mediation then rolls for payment or a fight, and a fight ends in a payment or
 * a pursuit through the warning in Process. Cleanup or StoryCleanup sets _calloutEnded, which
 * stops every polling fiber.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Rage;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;

namespace WestCoastCallouts.Callouts
{
    [CalloutInfo("Taxi Fare Dispute", CalloutProbability.Medium)]
    internal class TaxiFareDispute : Callout
    {
        /// <summary>
        /// One generator serves both the spawn location pick and every dialogue line pick.
        /// </summary>
        private readonly Random _rng = new Random();
        /// <summary>
        /// Serialises PickLine, which reads and removes from the line pools.
        /// </summary>
        private readonly object _lineLock = new object();

        /// <summary>
        /// Set by Cleanup and StoryCleanup; every fiber loop and branch method checks it and stops
        /// once it is true.
        /// </summary>
        private bool _calloutEnded;
        private bool _playerIntervened;
        /// <summary>
        /// Allows only one outcome from the fight state, whether it comes from the warning key or
        /// from the 10-second timeout.
        /// </summary>
        private bool _fightWarningUsed;
        private bool _talkPromptShown;
        private bool _fightPromptShown;
        private bool _pursuitStarted;
        private bool _cleanupRequested;
        private bool _passengerPaysBranch;
        private bool _gunBranch;
        private bool _hasPursuitHandle;
        private bool _sceneStarted;
        /// <summary>
        /// Set when the fight tasks are given; Process measures the 10-second warning window from
        /// it.
        /// </summary>
        private DateTime _fightStateEnteredAt;
        /// <summary>
        /// Ensures the delayed taxi deletion fiber is started at most once, even though Process can
        /// ask for it every tick.
        /// </summary>
        private bool _deleteTaxiLaterStarted;

        private Vector3 _spawnPos;
        private float _spawnHeading;

        private Ped _driver;
        private Ped _passenger;
        private Vehicle _taxi;
        private Blip _areaBlip;
        private Blip _taxiBlip;

        private LSPD_First_Response.Mod.API.LHandle _pursuitHandle;

        private TaxiFareState _state = TaxiFareState.NotStarted;

        /// <summary>
        /// Each pool holds (English, German) pairs; PickLine removes the line it returns, so a line
        /// is spoken at most once per callout.
        /// </summary>
        private readonly List<(string, string)> _driverIntroLines = new List<(string, string)>()
        {
            ("You heard the meter. That is the fare.", "Sie haben den Zähler gehört. Das ist der Fahrpreis."),
            ("We are not doing this argument again.", "Wir führen diese Diskussion nicht noch einmal."),
            ("I drove you here. You pay what the meter says.", "Ich habe Sie hierher gefahren. Sie zahlen, was der Zähler anzeigt."),
            ("No, I am not lowering the price just because you do not like it.", "Nein, ich senke den Preis nicht nur, weil er Ihnen nicht gefällt."),
            ("You got in knowing the rate. Pay the fare.", "Sie sind eingestiegen und kannten den Tarif. Zahlen Sie den Fahrpreis.")
        };

        private readonly List<(string, string)> _passengerIntroLines = new List<(string, string)>()
        {
            ("That fare is too high. I am not paying that.", "Der Fahrpreis ist zu hoch. Das zahle ich nicht."),
            ("You changed the price after the ride started.", "Sie haben den Preis nach Fahrtbeginn geändert."),
            ("I do not owe you that much money.", "Ich schulde Ihnen nicht so viel Geld."),
            ("That is not what the trip was supposed to cost.", "So viel sollte die Fahrt nicht kosten."),
            ("You are trying to overcharge me.", "Sie versuchen, mich zu übervorteilen.")
        };

        private readonly List<(string, string)> _driverPoliceLines = new List<(string, string)>()
        {
            ("Officer, I drove them here and they are refusing to pay.", "Beamter, ich habe sie gefahren und sie weigern sich zu zahlen."),
            ("They are trying to walk off without paying the fare.", "Sie wollen einfach ohne zu bezahlen gehen."),
            ("I just want the money they owe me.", "Ich will nur das Geld, das sie mir schulden."),
            ("This is a fare dispute. I am trying to finish the trip normally.", "Das ist ein Fahrpreisstreit. Ich versuche nur die Fahrt normal zu beenden."),
            ("I do not want trouble. I just want payment.", "Ich will keinen Ärger. Ich will nur die Zahlung.")
        };

        private readonly List<(string, string)> _passengerPoliceLines = new List<(string, string)>()
        {
            ("That driver is trying to scam me.", "Der Fahrer versucht mich zu betrügen."),
            ("I already told to driver the price was too high.", "Ich habe ihnen gesagt, dass der Preis zu hoch ist."),
            ("They are making this into a bigger problem.", "Sie machen daraus ein größeres Problem."),
            ("I am not trying to fight anybody. I just do not want to pay that.", "Ich will keinen Streit. Ich will nur das nicht bezahlen."),
            ("The driver will not listen to reason.", "Der Fahrer hört nicht auf Vernunft.")
        };

        private readonly List<(string, string)> _policeMediationLines = new List<(string, string)>()
        {
            ("Both of you calm down and separate.", "Beruhigen Sie sich beide und gehen Sie auseinander."),
            ("This is a fare dispute, not a reason to fight.", "Das ist ein Fahrpreisstreit, kein Grund zu kämpfen."),
            ("Step away from each other and keep your hands to yourselves.", "Gehen Sie auseinander und lassen Sie die Hände bei sich."),
            ("Nobody is going to solve this by swinging at each other.", "Niemand löst das, indem er sich schlägt."),
            ("Last warning. Separate now and settle this peacefully.", "Letzte Warnung. Sofort trennen und friedlich klären.")
        };

        private readonly List<(string, string)> _fightWarningLines = new List<(string, string)>()
        {
            ("Back off now. Stop fighting.", "Gehen Sie jetzt zurück. Hören Sie auf zu kämpfen."),
            ("Hands down. Separate immediately.", "Hände runter. Sofort auseinandergehen."),
            ("That is enough. Stop right now.", "Das reicht. Sofort aufhören."),
            ("Do not make this worse. Step away.", "Verschlimmern Sie das nicht. Gehen Sie weg."),
            ("Last warning. Separate and calm down.", "Letzte Warnung. Gehen Sie auseinander und beruhigen Sie sich.")
        };

        private readonly List<(string, string)> _paymentLines = new List<(string, string)>()
        {
            ("Fine. Here is the money.", "Schon gut. Hier ist das Geld."),
            ("I am paying. Just let me go.", "Ich zahle. Lassen Sie mich einfach gehen."),
            ("Take it and be done with it.", "Nehmen Sie es und machen Sie es damit gut."),
            ("Here. This ends now.", "Hier. Das endet jetzt."),
            ("I am paying so this can be over.", "Ich zahle, damit das hier vorbei ist.")
        };

        private readonly List<(string, string)> _afterPayLines = new List<(string, string)>()
        {
            ("Good. The matter is settled.", "Gut. Die Sache ist geklärt."),
            ("That is all I wanted.", "Mehr wollte ich nicht."),
            ("All right, get back in the cab and go.", "Gut, steigen Sie wieder ins Taxi und fahren Sie."),
            ("The fare is paid. Move on.", "Der Fahrpreis ist bezahlt. Fahren Sie weiter."),
            ("Now everybody leaves peacefully.", "Jetzt geht jeder friedlich seiner Wege.")
        };

        /// <summary>
        /// Ten spawn points with headings, chosen uniformly at random when the callout is offered.
        /// </summary>
        private static readonly (Vector3 pos, float heading)[] TaxiLocations =
        {
            (new Vector3(781.13f, -1078.24f, 28.28f), 187.28f),
            (new Vector3(534.53f, -230.05f,  49.82f), 352.08f),
            (new Vector3(311.28f, -83.61f,  69.38f),   71.81f),
            (new Vector3(137.72f, -427.32f,  40.86f), 162.53f),
            (new Vector3(-149.45f, -1411.51f, 30.39f), 32.51f),
            (new Vector3(-527.61f, -1022.12f, 22.53f), 17.67f),
            (new Vector3(-876.47f, -1046.81f,  4.43f), 299.64f),
            (new Vector3(-874.84f,  -573.82f, 30.83f),  26.4f),
            (new Vector3(-1502.79f, -114.88f, 51.29f), 129.74f),
            (new Vector3(-1758.46f, -522.6f,   38.2f),  299.72f)
        };

        /// <summary>
        /// Normal flow is NotStarted, WaitingForPlayerApproach, IntroDialogue, PlayerCanIntervene,
        /// MediationDialogue, PaymentResult, then either the payment ending or FightStart,
        /// WarnFight, ArrestPhase, Finished.
        /// </summary>
        private enum TaxiFareState
        {
            NotStarted,
            WaitingForPlayerApproach,
            IntroDialogue,
            PlayerCanIntervene,
            MediationDialogue,
            /// <summary>
            /// Set at the start of mediation, so the monitor loop does not run the dialogue a
            /// second time; it stays set through the payment outcome.
            /// </summary>
            PaymentResult,
            FightStart,
            WarnFight,
            ArrestPhase,
            Finished
        }

        /// <summary>
        /// Declines the callout when the config disables it or the chance roll fails; otherwise
        /// fixes the spawn point before the player sees the offer.
        /// </summary>
        public override bool OnBeforeCalloutDisplayed()
        {
            if (!PluginConfig.TaxiFareDisputeEnabled)
                return false;

            if (!PluginConfig.RollChance(PluginConfig.TaxiFareDisputeChance))
                return false;

            var pick = TaxiLocations[_rng.Next(TaxiLocations.Length)];
            _spawnPos = pick.pos;
            _spawnHeading = pick.heading;

            // Shows a 40 m area before acceptance; a separate 35 m routed blip is made in
            // SpawnScene after acceptance.
            ShowCalloutAreaBlipBeforeAccepting(_spawnPos, 40f);
            CalloutMessage = LocalizationManager.T("Taxi Fare Dispute", "Taxistreit");
            CalloutPosition = _spawnPos;

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            // The scene is spawned and the state set before either fiber starts, so SceneFiber's
            // first check already sees WaitingForPlayerApproach.
            base.OnCalloutAccepted();

            try
            {
                SpawnScene();
                _state = TaxiFareState.WaitingForPlayerApproach;

                GameFiber.StartNew(SceneFiber);
                GameFiber.StartNew(MonitorCalloutState);
            }
            catch (Exception ex)
            {
                // A spawn failure removes whatever was already created and refuses the callout.
                Game.LogTrivial($"[WestCoastCallouts] TaxiFareDispute spawn failed: {ex}");
                Cleanup();
                return false;
            }

            return true;
        }

        public override void Process()
        {
            base.Process();

            // The debug end key works in every state, even after the callout has ended.
            if (PluginConfig.EnableDebugEndKey)
            {
                if (Game.IsKeyDownRightNow(PluginConfig.DebugEndKey) ||
                    (PluginConfig.EnableControllerBindings && Game.IsControlPressed(0, PluginConfig.DebugEndController)))
                {
                    Game.DisplayNotification(LocalizationManager.T("~y~Callout ended manually.", "~y~Einsatz manuell beendet."));
                    Cleanup();
                    End();
                    return;
                }
            }

            if (_calloutEnded)
                return;

            // Ends the callout as soon as any of the three entities is gone; the 30-second taxi
            // deletion in DeleteTaxiLater therefore also ends a callout still running.
            if (_taxi == null || !_taxi.Exists() || _driver == null || !_driver.Exists() || _passenger == null || !_passenger.Exists())
            {
                Cleanup();
                End();
                return;
            }

            // Only the intervene state listens for the talk key; setting MediationDialogue hands
            // work to MonitorCalloutState, which picks it up within 250 ms.
            if (_state == TaxiFareState.PlayerCanIntervene && !_playerIntervened)
            {
                ShowTalkPromptOnce();

                if (IsTalkPressed())
                {
                    _playerIntervened = true;
                    _state = TaxiFareState.MediationDialogue;
                }
            }
			
			if (_state == TaxiFareState.WarnFight)
			{
			    ShowFightPromptOnce();
			
			    if (!_fightWarningUsed && IsTalkPressed())
			    {
			        _fightWarningUsed = true;
			
			        // There is an even chance that the warning stops the fight and leads to
			        // payment, whose lines sleep on their own fiber so Process never does.
			        // Otherwise it escalates to a pursuit.
			        if (PluginConfig.RollChance(50))
			            GameFiber.StartNew(ResolveFightByPayment);
			        else
			            StartPursuitBranch();
			    }
			
			    // With no warning within 10 seconds of the fight starting, the fight escalates
			    // straight to a pursuit.
			    if (!_fightWarningUsed && (DateTime.UtcNow - _fightStateEnteredAt).TotalSeconds > 10)
			    {
			        _fightWarningUsed = true;
			        StartPursuitBranch();
			    }
			}

            // FinishCalloutSoon sets Finished and guards itself, so this check fires its delayed
            // end only once.
            if (_state == TaxiFareState.ArrestPhase && BothSuspectsResolved())
                FinishCalloutSoon();

			if (_driver != null && _driver.Exists() && _driver.IsDead)
			    DeleteTaxiLater();
			
            // Once the pursuit handle reports the pursuit over, the taxi is queued for deletion; a
            // failing pursuit query is ignored for that tick.
            if (_pursuitStarted && _hasPursuitHandle)
            {
                try
                {
                    if (!Functions.IsPursuitStillRunning(_pursuitHandle))
					    DeleteTaxiLater();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Wraps the speaker name in a color code and resets with ~s~, e.g. speaker "Police" with
        /// "~y~" gives "~y~Police:~s~ text".
        /// </summary>
        private void DisplayDialogue(string speaker, string text, string colorPrefix, int duration)
        {
            Game.DisplaySubtitle($"{colorPrefix}{speaker}:~s~ {text}", duration);
        }

        /// <summary>
        /// Acts only when the ped is inside this taxi; clearing tasks first makes the leave order
        /// replace whatever the ped was doing.
        /// </summary>
        private void ForceLeaveVehicleSafe(Ped ped)
        {
            if (ped == null || !ped.Exists())
                return;

            try
            {
                if (_taxi != null && _taxi.Exists() && ped.IsInVehicle(_taxi, false))
                {
                    ped.Tasks.ClearImmediately();
                    ped.Tasks.LeaveVehicle(LeaveVehicleFlags.None);
                }
            }
            catch (Exception ex)
            {
                Game.LogTrivial($"[WestCoastCallouts] TaxiFareDispute leave vehicle failed: {ex}");
            }
        }

        /// <summary>
        /// Models are loaded before any entity is created; all three entities are persistent so the
        /// game does not remove them while the callout uses them.
        /// </summary>
        private void SpawnScene()
        {
            Model taxiModel = new Model("taxi");
            Model driverModel = new Model("s_m_m_gentransport");
            Model passengerModel = new Model("a_m_m_bevhills_02");

            taxiModel.LoadAndWait();
            driverModel.LoadAndWait();
            passengerModel.LoadAndWait();

            _taxi = new Vehicle(taxiModel, _spawnPos, _spawnHeading)
            {
                IsPersistent = true,
                IsEngineOn = true,
                LicensePlate = "TAXI"
            };

            // The peds spawn beside the taxi and are then warped in, the driver into seat -1 and
            // the passenger into seat index 2.
            _driver = new Ped(driverModel, _spawnPos.Around(1.2f), _spawnHeading)
            {
                IsPersistent = true,
                BlockPermanentEvents = true,
                Armor = 0,
                Health = 200
            };

            _passenger = new Ped(passengerModel, _spawnPos.Around(1.4f), _spawnHeading)
            {
                IsPersistent = true,
                BlockPermanentEvents = true,
                Armor = 0,
                Health = 200
            };

            GameFiber.Sleep(200);

          if (_taxi != null && _taxi.Exists())
          {
              _driver.WarpIntoVehicle(_taxi, -1);
              _passenger.WarpIntoVehicle(_taxi, 2);			
          }
		  
		  
            // BlockPermanentEvents stops the peds from reacting to ambient events on their own
            // while the scripted dialogue runs.
            _driver.BlockPermanentEvents = true;
            _passenger.BlockPermanentEvents = true;

            // This routed blip guides the player to the scene and is removed by SceneFiber once
            // the player is within 12 m.
            _areaBlip = new Blip(_spawnPos, 35f)
            {
                Alpha = 0.60f,
                IsRouteEnabled = true,
                Color = System.Drawing.Color.Orange
            };

            _taxiBlip = _taxi.AttachBlip();
            _taxiBlip.Name = "Taxi Dispute";
            _taxiBlip.Color = System.Drawing.Color.Yellow;
        }

/// <summary>
/// Polls every 500 ms until the player is within 12 m, then plays four alternating intro lines and
/// opens the intervene state for Process.
/// </summary>
private void SceneFiber()
{
    try
    {
        while (!_calloutEnded)
        {
            if (_state == TaxiFareState.WaitingForPlayerApproach)
            {
                float distance = Game.LocalPlayer.Character.DistanceTo(_spawnPos);
                if (distance <= 12.0f)
                {
                    if (_areaBlip != null && _areaBlip.Exists())
                    {
                        _areaBlip.IsRouteEnabled = false;
                        _areaBlip.Delete();
                        _areaBlip = null;
                    }

                    _state = TaxiFareState.IntroDialogue;
                    break;
                }
            }

            GameFiber.Sleep(500);
        }

        // Leaves without dialogue when the callout ended during the approach wait.
        if (_calloutEnded)
            return;

        GameFiber.Sleep(500);

        DisplayDialogue(LocalizationManager.T("Taxi Driver", "Taxifahrer"),
            PickLine(_driverIntroLines), "~b~", 3200);

        GameFiber.Sleep(2000);

        DisplayDialogue(LocalizationManager.T("Passenger", "Fahrgast"),
            PickLine(_passengerIntroLines), "~o~", 3200);

        GameFiber.Sleep(2000);

        // The second driver line is drawn from the same pool, and since PickLine removes lines, it
        // always differs from the first.
        DisplayDialogue(LocalizationManager.T("Taxi Driver", "Taxifahrer"),
            PickLine(_driverIntroLines), "~b~", 3200);

        GameFiber.Sleep(1800);

        DisplayDialogue(LocalizationManager.T("Passenger", "Fahrgast"),
            PickLine(_passengerIntroLines), "~o~", 3200);

        GameFiber.Sleep(1600);

        _state = TaxiFareState.PlayerCanIntervene;
    }
    catch (ThreadAbortException)
    {
    }
    catch (Exception ex)
    {
        Game.LogTrivial($"[WestCoastCallouts] TaxiFareDispute scene fiber error: {ex}");
        // Any other error ends the whole callout rather than leaving a half-played scene.
        Cleanup();
        End();
    }
}

        /// <summary>
        /// Runs the mediation dialogue on this fiber, so the loop blocks for the whole dialogue and
        /// branch before polling again.
        /// </summary>
        private void MonitorCalloutState()
        {
            try
            {
                while (!_calloutEnded)
                {
                    if (_state == TaxiFareState.MediationDialogue)
                    {
                        RunMediationDialogue();
                    }

                    GameFiber.Sleep(250);
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                Game.LogTrivial($"[WestCoastCallouts] TaxiFareDispute monitor error: {ex}");
            }
        }

        private void RunMediationDialogue()
		{
		    if (_calloutEnded)
		        return;
		
		    // Moving off MediationDialogue at once keeps the monitor loop from starting the
		    // dialogue a second time after this call returns.
		    _state = TaxiFareState.PaymentResult;
		
		    DisplayDialogue(LocalizationManager.T("Taxi Driver", "Taxifahrer"),
		        PickLine(_driverPoliceLines), "~b~", 3200);
		    GameFiber.Sleep(1800);
		
		    DisplayDialogue(LocalizationManager.T("Passenger", "Fahrgast"),
		        PickLine(_passengerPoliceLines), "~o~", 3200);
		    GameFiber.Sleep(1800);
		
		    DisplayDialogue(LocalizationManager.T("Police", "Polizei"),
		        PickLine(_policeMediationLines), "~y~", 3000);
		    GameFiber.Sleep(1800);
		
		    DisplayDialogue(LocalizationManager.T("Taxi Driver", "Taxifahrer"),
		        PickLine(_driverPoliceLines), "~b~", 3200);
		    GameFiber.Sleep(1800);
		
		    DisplayDialogue(LocalizationManager.T("Passenger", "Fahrgast"),
		        PickLine(_passengerPoliceLines), "~b~", 3200);
		    GameFiber.Sleep(1800);
		
		    DisplayDialogue(LocalizationManager.T("Police", "Polizei"),
		        PickLine(_policeMediationLines), "~y~", 3000);
		    // The six lines take about 10.4 seconds of sleeps (five of 1800 ms plus 1400 ms).
		    GameFiber.Sleep(1400);
		
		    // An even roll sends the scene to payment, otherwise to a fight.
		    _passengerPaysBranch = PluginConfig.RollChance(50);
		
		    if (_passengerPaysBranch)
		        ResolvePaymentBranch();
		    else
		        ResolveFightBranch();
		}

        /// <summary>
        /// Shows the payment lines, then sends both peds off on a separate fiber so the caller
        /// returns right away.
        /// </summary>
        private void ResolvePaymentBranch()
		{
		    if (_calloutEnded)
		        return;
		
		    DisplaySubtitle(PickLine(_paymentLines), 3000);
		    GameFiber.Sleep(1800);
		
		    DisplaySubtitle(PickLine(_afterPayLines), 3000);
		    GameFiber.Sleep(1200);
		
		    // In the mediation path the driver never left the taxi, so the enter step is skipped;
		    // after a fight the driver was forced out and gets 4 seconds to climb back in.
		    GameFiber.StartNew(() =>
		    {
		        GameFiber.Sleep(2000);
		
		        if (_passenger != null && _passenger.Exists())
		        {
		            _passenger.Tasks.ClearImmediately();
		
		            if (_passenger.IsInAnyVehicle(false))
		            {
		                _passenger.Tasks.LeaveVehicle(LeaveVehicleFlags.None);
		                GameFiber.Sleep(2500);
		            }
		
		            _passenger.Tasks.Wander();
		        }
		
		        if (_driver != null && _driver.Exists() && _taxi != null && _taxi.Exists())
		        {
		            if (!_driver.IsInVehicle(_taxi, false))
		            {
		                _driver.Tasks.EnterVehicle(_taxi, -1);
		                GameFiber.Sleep(4000);
		            }
		
		            if (_driver != null && _driver.Exists() &&
		                _taxi != null && _taxi.Exists() &&
		                !_driver.IsDead &&
		                _driver.IsInVehicle(_taxi, false))
		            {
		                // Driving only starts when the driver is alive and really seated, because
		                // the 4-second wait does not ensure the enter task finished.
		                _driver.Tasks.CruiseWithVehicle(18.0f, (VehicleDrivingFlags)183);
		            }
		        }
		
		        GameFiber.Sleep(2000);
		        // StoryCleanup releases the peds and taxi to the world instead of deleting them,
		        // and base.End skips this class's End override, so Cleanup and the concluded
		        // notification do not run in this ending.
		        StoryCleanup();
		        base.End();
		    });
		}

        private void ResolveFightBranch()
		{
		    if (_calloutEnded)
		        return;
		
		    _state = TaxiFareState.FightStart;
		    // The gun roll, 25 percent, is made here but only used if the fight later turns into a
		    // pursuit.
		    _gunBranch = PluginConfig.RollChance(25);
		
		    DisplaySubtitle(
		        LocalizationManager.T(
		            "The argument turns into a fight.",
		            "Der Streit eskaliert zu einer Prügelei."
		        ),
		        2500
		    );
		
		    GameFiber.Sleep(1200);
		
		    // Force both peds out first
		    ForceLeaveVehicleSafe(_driver);
		    ForceLeaveVehicleSafe(_passenger);
		
		    // Wait until both are actually on foot
		    GameFiber.Sleep(1300);
		
		    // The fight tasks are given only after the 1300 ms wait, so both peds are out of the
		    // taxi before they fight.
		    if (_driver != null && _driver.Exists() && _passenger != null && _passenger.Exists())
		    {
		        _driver.Tasks.FightAgainst(_passenger);
		        _passenger.Tasks.FightAgainst(_driver);
		    }
		
		    // WarnFight is set last, so Process shows the warning prompt and starts the 10-second
		    // window only once the fight has begun.
		    _state = TaxiFareState.WarnFight;
		    _fightStateEnteredAt = DateTime.UtcNow;
		}

        /// <summary>
        /// Clearing both peds' tasks ends the fight before the payment lines play; this runs on its
        /// own fiber because it sleeps.
        /// </summary>
        private void ResolveFightByPayment()
        {
            if (_calloutEnded)
                return;

            if (_driver != null && _driver.Exists())
                _driver.Tasks.ClearImmediately();

            if (_passenger != null && _passenger.Exists())
                _passenger.Tasks.ClearImmediately();

            DisplaySubtitle(LocalizationManager.T("Both subjects stop fighting.", "Beide Beteiligten hören auf zu kämpfen."), 2500);
            GameFiber.Sleep(2500);
            DisplaySubtitle(LocalizationManager.T("The passenger decides to pay the fare.", "Der Fahrgast entscheidet sich, den Fahrpreis zu zahlen."), 2500);
            GameFiber.Sleep(1500);
            ResolvePaymentBranch();
        }

        /// <summary>
        /// Guarded so a second call does nothing; it turns the peds hostile or fleeing, opens an
        /// LSPDFR pursuit and then starts arrest preparation.
        /// </summary>
        private void StartPursuitBranch()
		{
		    if (_pursuitStarted || _calloutEnded)
		        return;
		
		    _pursuitStarted = true;
		    _state = TaxiFareState.ArrestPhase;
		
		    if (_driver != null && _driver.Exists())
		    {
		        _driver.Tasks.ClearImmediately();
		        // Releasing event blocking lets the peds react normally during the chase.
		        _driver.BlockPermanentEvents = false;
		    }
		
		    if (_passenger != null && _passenger.Exists())
		    {
		        _passenger.Tasks.ClearImmediately();
		        _passenger.BlockPermanentEvents = false;
		    }
		
		    // In the gun branch only the passenger gets a new task, attacking the player with a
		    // pistol; the driver is left with cleared tasks.
		    if (_passenger != null && _passenger.Exists() && !_passenger.IsDead && _gunBranch)
		    {
		        GiveWeaponIfPossible(_passenger, WeaponHash.Pistol);
		        _passenger.Tasks.FightAgainst(Game.LocalPlayer.Character);
		    }
		    else
		    {
		        // Otherwise both peds flee from the player, with a distance of 20 and a time of
		        // 8000 ms.
		        if (_driver != null && _driver.Exists() && !_driver.IsDead)
		            _driver.Tasks.Flee(Game.LocalPlayer.Character, 20.0f, 8000);
		
		        if (_passenger != null && _passenger.Exists() && !_passenger.IsDead)
		            _passenger.Tasks.Flee(Game.LocalPlayer.Character, 20.0f, 8000);
		    }
		
		    try
		    {
		        _pursuitHandle = Functions.CreatePursuit();
		        // The flag is set right after creation so Cleanup can end the pursuit even when a
		        // later step in this block throws.
		        _hasPursuitHandle = true;
		
		        if (_driver != null && _driver.Exists() && !_driver.IsDead)
		            Functions.AddPedToPursuit(_pursuitHandle, _driver);
		
		        if (_passenger != null && _passenger.Exists() && !_passenger.IsDead)
		            Functions.AddPedToPursuit(_pursuitHandle, _passenger);
		
		        Functions.SetPursuitIsActiveForPlayer(_pursuitHandle, true);
		
		        // A backup failure is only logged and does not stop the pursuit setup or the
		        // message after it.
		        try
		        {
		            Functions.RequestBackup(_spawnPos, LSPD_First_Response.EBackupResponseType.Pursuit, LSPD_First_Response.EBackupUnitType.LocalUnit);
		        }
		        catch (Exception ex)
		        {
		            Game.LogTrivial($"[WestCoastCallouts] Backup request failed: {ex}");
		        }
		
		        DisplaySubtitle(LocalizationManager.T("Suspects are resisting. Pursuit procedures are active.",
		            "Verdächtige leisten Widerstand. Verfolgungsmaßnahmen sind aktiv."), 2500);
		    }
		    catch (Exception ex)
		    {
		        Game.LogTrivial($"[WestCoastCallouts] TaxiFareDispute pursuit start issue: {ex}");
		    }
		
		    // Starts whether or not the pursuit was created.
		    GameFiber.StartNew(ArrestPreparationFiber);
		}

        /// <summary>
        /// After 3 seconds, replaces the flee or attack tasks given by StartPursuitBranch with a
        /// short stand-still for each living suspect.
        /// </summary>
        private void ArrestPreparationFiber()
        {
            GameFiber.Sleep(3000);

            if (_calloutEnded)
                return;

            if (_driver != null && _driver.Exists() && !_driver.IsDead)
                PrepareSuspectForArrest(_driver);

            if (_passenger != null && _passenger.Exists() && !_passenger.IsDead)
                PrepareSuspectForArrest(_passenger);
        }

        private void PrepareSuspectForArrest(Ped suspect)
        {
            if (suspect == null || !suspect.Exists())
                return;

            suspect.Tasks.ClearImmediately();
            // Blocks events again and keeps the ped persistent so it stays in place through the
            // stand-still.
            suspect.BlockPermanentEvents = true;
            suspect.IsPersistent = true;
            suspect.Tasks.StandStill(2500);
        }

        private void GiveWeaponIfPossible(Ped ped, WeaponHash weaponHash)
        {
            if (ped == null || !ped.Exists())
                return;

            try
            {
                // Gives 60 rounds and equips the weapon at once.
                ped.Inventory.GiveNewWeapon(weaponHash, 60, true);
            }
            catch (Exception ex)
            {
                Game.LogTrivial($"[WestCoastCallouts] Failed to give {weaponHash} to suspect: {ex}");
            }
        }

        /// <summary>
        /// A suspect counts as resolved when missing, dead or cuffed; e.g. a cuffed driver and a
        /// dead passenger return true, while one suspect still free returns false.
        /// </summary>
        private bool BothSuspectsResolved()
        {
            bool driverResolved = _driver == null || !_driver.Exists() || _driver.IsDead || _driver.IsCuffed;
            bool passengerResolved = _passenger == null || !_passenger.Exists() || _passenger.IsDead || _passenger.IsCuffed;
            return driverResolved && passengerResolved;
        }

        /// <summary>
        /// Guarded by _cleanupRequested; the end is delayed by the configured seconds, e.g. 5 gives
        /// a 5000 ms sleep before Cleanup and End.
        /// </summary>
        private void FinishCalloutSoon()
        {
            if (_cleanupRequested)
                return;

            _cleanupRequested = true;
            _state = TaxiFareState.Finished;

            GameFiber.StartNew(() =>
            {
                GameFiber.Sleep(PluginConfig.CleanupDelaySeconds * 1000);
                Cleanup();
                End();
            });
        }

        /// <summary>
        /// With controller bindings on, only the controller button is checked and the keyboard key
        /// is ignored; the key check reports true for as long as the key is held.
        /// </summary>
        private bool IsTalkPressed()
        {
            if (PluginConfig.EnableControllerBindings)
                return Game.IsControlJustPressed(0, PluginConfig.TalkController);

            return Game.IsKeyDown(PluginConfig.TalkKey);
        }

        /// <summary>
        /// Shows the help text only once per callout, though Process calls this every tick in the
        /// intervene state.
        /// </summary>
        private void ShowTalkPromptOnce()
        {
            if (_talkPromptShown)
                return;

            _talkPromptShown = true;
            Game.DisplayHelp(LocalizationManager.T(
                $"Press ~y~{PluginConfig.TalkKey}~s~ to speak with the driver and passenger.",
                $"Drücken Sie ~y~{PluginConfig.TalkKey}~s~ um mit Fahrer und Fahrgast zu sprechen."));
        }

        private void ShowFightPromptOnce()
        {
            if (_fightPromptShown)
                return;

            _fightPromptShown = true;
            Game.DisplayHelp(LocalizationManager.T(
                $"Press ~y~{PluginConfig.TalkKey}~s~ to warn them to stop fighting.",
                $"Drücken Sie ~y~{PluginConfig.TalkKey}~s~ um sie aufzufordern, aufzuhören zu kämpfen."));
        }

        private void DisplaySubtitle(string text, int duration)
        {
            Game.DisplaySubtitle(text, duration);
        }

        /// <summary>
        /// Returns a random line in the current language and removes it from the pool; an empty
        /// pool gives an empty string.
        /// </summary>
        private string PickLine(List<(string, string)> pool)
        {
            lock (_lineLock)
            {
                if (pool.Count == 0)
                    return string.Empty;

                int index = _rng.Next(pool.Count);
                var picked = pool[index];
                pool.RemoveAt(index);
                return LocalizationManager.T(picked.Item1, picked.Item2);
            }
        }

		/// <summary>
		/// Deletes the taxi 30 seconds after the first request; later calls do nothing, and a
		/// failing delete is ignored.
		/// </summary>
		private void DeleteTaxiLater()
		{
		    if (_deleteTaxiLaterStarted)
		        return;
		
		    _deleteTaxiLaterStarted = true;
		
		    GameFiber.StartNew(() =>
		    {
		        GameFiber.Sleep(30000);
		
		        try
		        {
		            if (_taxi != null && _taxi.Exists())
		                _taxi.Delete();
		        }
		        catch
		        {
		        }
		    });
		}

        /// <summary>
        /// Sets _calloutEnded first so every fiber loop and branch stops, then removes the blips
        /// and handles the taxi, the peds and the pursuit. Each removal checks existence and nulls
        /// the blips, so calling it again does no harm.
        /// </summary>
        private void Cleanup()
		{
		    try
		    {
		        _calloutEnded = true;
		        _state = TaxiFareState.Finished;
		
		        if (_areaBlip != null && _areaBlip.Exists())
		        {
		            _areaBlip.Delete();
		            _areaBlip = null;
		        }
		
		        if (_taxiBlip != null && _taxiBlip.Exists())
		        {
		            _taxiBlip.Delete();
		            _taxiBlip = null;
		        }
		
		        if (_taxi != null && _taxi.Exists())
		        {
		            // The DeletePursuitVehicleAfterEnd setting decides if the taxi is removed or
		            // only released to the world.
		            if (PluginConfig.DeletePursuitVehicleAfterEnd)
		            {
		                _taxi.Delete();
		            }
		            else
		            {
		                _taxi.IsPositionFrozen = false;
		                _taxi.IsPersistent = false;
		            }
		        }
		
		        if (_driver != null && _driver.Exists())
		        {
		            // Dead peds are deleted when the setting asks for it. Live ones, cuffed or not,
		            // are never deleted, and are returned to ambient control.
		            if (PluginConfig.DeleteDeadBodiesAfterEnd && !_driver.IsAlive)
		            {
		                _driver.Delete();
		            }
		            else
		            {
		                _driver.BlockPermanentEvents = false;
		                _driver.IsPersistent = false;
		            }
		        }
		
		        if (_passenger != null && _passenger.Exists())
		        {
		            if (PluginConfig.DeleteDeadBodiesAfterEnd && !_passenger.IsAlive)
		            {
		                _passenger.Delete();
		            }
		            else
		            {
		                _passenger.BlockPermanentEvents = false;
		                _passenger.IsPersistent = false;
		            }
		        }
		
		        // Deactivation and the forced end each have their own try, so one failing call
		        // does not skip the other.
		        if (_hasPursuitHandle)
		        {
		            try { Functions.SetPursuitIsActiveForPlayer(_pursuitHandle, false); } catch { }
		            try { if (Functions.IsPursuitStillRunning(_pursuitHandle)) Functions.ForceEndPursuit(_pursuitHandle); } catch { }
		        }
		    }
		    catch (Exception ex)
		    {
		        Game.LogTrivial($"[WestCoastCallouts] TaxiFareDispute cleanup error: {ex}");
		    }
		}

        /// <summary>
        /// Used by the payment ending: deletes only the blips and releases the peds and taxi to the
        /// world, keeping them alive so they can walk and drive away.
        /// </summary>
        private void StoryCleanup()
        {
            try
            {
                _calloutEnded = true;
                _state = TaxiFareState.Finished;

                if (_areaBlip != null && _areaBlip.Exists())
                {
                    _areaBlip.Delete();
                    _areaBlip = null;
                }

                if (_taxiBlip != null && _taxiBlip.Exists())
                {
                    _taxiBlip.Delete();
                    _taxiBlip = null;
                }

                if (_driver != null && _driver.Exists())
                {
                    _driver.BlockPermanentEvents = false;
                    _driver.IsPersistent = false;
                }

                if (_passenger != null && _passenger.Exists())
                {
                    _passenger.BlockPermanentEvents = false;
                    _passenger.IsPersistent = false;
                }

                if (_taxi != null && _taxi.Exists())
                {
                    _taxi.IsPersistent = false;
                    _taxi.IsPositionFrozen = false;
                }
            }
            catch (Exception ex)
            {
                Game.LogTrivial($"[WestCoastCallouts] Story cleanup error: {ex}");
            }
        }

        /// <summary>
        /// Cleanup runs before base.End so the callout's entities and pursuit are handled before
        /// LSPDFR ends the callout; _calloutEnded is set again afterwards.
        /// </summary>
        public override void End()
        {
            Cleanup();
            base.End();
            _calloutEnded = true;
            Game.DisplayNotification(LocalizationManager.T("~b~Taxi Fare Dispute ~s~concluded.", "~b~Taxistreit ~s~beendet."));
        }
    }
}
