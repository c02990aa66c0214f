/*
 * Plugin entry point that loads configuration, update and localization settings at load time, then
 * leaves the rest to the duty-state event. Going on duty starts the ambient world manager, shows
 * notifications, registers each enabled callout type and starts a fiber that ticks the utility
 * menu. Going off duty stops only the ambient manager; unloading stops both it and the menu fiber
 * and detaches the handler. Static flags shared by these handlers keep the menu fiber and the
 * version warning from starting twice.
 */
using LSPD_First_Response.Mod.API;
using Rage;
using System;
using WestCoastCallouts.Callouts;

namespace WestCoastCallouts
{
    internal class Main : Plugin
    {
        private static bool _calloutsRegistered = false;
        
        /// <summary>
        /// Set only after the warning is really displayed, so it appears at most once while the
        /// plugin stays loaded, even though the duty handler can run many times.
        /// </summary>
        private static bool _versionWarningShown = false;

        private static GameFiber _menuFiber;
        /// <summary>
        /// Serves as the loop condition of the fiber in _menuFiber; clearing it is how that fiber
        /// is told to stop.
        /// </summary>
        private static bool _menuRunning = false;

        /// <summary>
        /// Settings load before the duty handler is attached. The callout toggles read in
        /// RegisterCallouts are therefore filled in before the first duty change can arrive.
        /// </summary>
        public override void Initialize()
        {
            PluginConfig.LoadOrCreate();
            UpdateChecker.CheckForUpdates();
            LocalizationManager.LoadOrCreate();
            Functions.OnOnDutyStateChanged += Functions_OnOnDutyStateChanged;

            Game.LogTrivial("======================================");
            Game.LogTrivial("West Coast Callouts v" + VersionInfo.PluginVersion + " loaded successfully.");
            Game.LogTrivial("Author: IxvaRel");
            Game.LogTrivial("Supported LSPDFR: " + VersionInfo.GetSupportRangeText());
            Game.LogTrivial("Patrol systems armed. Awaiting duty status.");
            Game.LogTrivial("======================================");
        }

        /// <summary>
        /// Attaches the same duty handler again when the plugin is initialized again; Finally is
        /// where it is detached.
        /// </summary>
        public override void InitializeAgain()
        {
            Functions.OnOnDutyStateChanged += Functions_OnOnDutyStateChanged;
        }

        /// <summary>
        /// On unload, stops the ambient manager and tells the menu fiber to exit, then detaches the
        /// handler so later duty changes no longer reach this class.
        /// </summary>
        public override void Finally()
        {
            Systems.LivingLosSantosManager.Stop();
            StopUtilityMenu();
            Functions.OnOnDutyStateChanged -= Functions_OnOnDutyStateChanged;
        }

        /// <summary>
        /// Runs on every duty change. Off duty returns right after stopping the ambient manager, so
        /// the menu fiber keeps running and registered callouts stay as they are. On duty runs the
        /// full start sequence each time, and only the methods with their own guards skip repeated
        /// work.
        /// </summary>
        private static void Functions_OnOnDutyStateChanged(bool onDuty)
        {
            if (!onDuty)
            {
                Systems.LivingLosSantosManager.Stop();
                return;
            }

            Systems.LivingLosSantosManager.Start();

            ShowStartupNotification();
            ShowVersionWarningIfNeeded();

            RegisterCallouts(); // sehr wichtig: erst nach onDuty = true registrieren

            StartUtilityMenu();

            Game.LogTrivial("West Coast Callouts: Player is now on duty.");
        }

        private static void ShowStartupNotification()
        {
            Game.DisplayNotification(
                "~b~West Coast Callouts~s~\n" +
                "~w~by IxvaRel~s~ | ~c~v" + VersionInfo.PluginVersion + "~s~\n" +
                "~g~is now active.~s~\n" +
                "~y~Los Santos needs officers like you.~s~\n" +
                "~o~Be ready to ensure security.~s~"
            );
        }

        private static void ShowVersionWarningIfNeeded()
        {
            if (_versionWarningShown) return;

            // If the loaded LSPDFR version cannot be read, no warning appears and the flag stays
            // clear, so the check runs again on the next on-duty change.
            if (!VersionInfo.TryGetLoadedLspdfrVersion(out Version loadedVersion))
                return;

            if (VersionInfo.IsLspdfrSupported(loadedVersion))
                return;

            _versionWarningShown = true;

            Game.DisplayNotification(
                "~r~Compatibility warning~s~\n" +
                $"Loaded LSPDFR: ~w~{loadedVersion}~s~\n" +
                "Supported: ~w~" + VersionInfo.GetSupportRangeText() + "~s~\n" +
                "WestCoast Callouts will need update for new version LSPDFR. Check forum page please!"
            );
        }

        /// <summary>
        /// The _menuRunning guard makes repeated on-duty events keep the existing fiber instead of
        /// starting a second one.
        /// </summary>
        private static void StartUtilityMenu()
        {
            if (_menuRunning) return;

            _menuRunning = true;

            _menuFiber = GameFiber.StartNew(delegate
            {
                // Each pass calls Tick at most once and then yields, so the menu is polled once
                // per fiber turn. An exception from Tick is logged, and the loop keeps going
                // instead of ending the fiber.
                while (_menuRunning)
                {
                    try
                    {
                        if (Game.LocalPlayer != null)
                        {
                            InGameUtilityMenu.Tick();
                        }
                    }
                    catch (Exception ex)
                    {
                        Game.LogTrivial($"West Coast Menu Error: {ex}");
                    }

                    GameFiber.Yield();
                }
            });
        }

        private static void StopUtilityMenu()
        {
            // Does not abort the fiber; the fiber leaves its loop at the next condition check,
            // after its current yield returns.
            _menuRunning = false;
        }
        /// <summary>
        /// Runs on each on-duty change and goes through the callout types in a fixed order. Each
        /// type is handed to LSPDFR only when its PluginConfig toggle is true.
        /// </summary>
        private static void RegisterCallouts()
        {
            TryRegister(PluginConfig.SuspiciousPersonEnabled, typeof(SuspiciousPersonCallout));
            TryRegister(PluginConfig.ArmedStoreRobberyEnabled, typeof(ArmedStoreRobberyCallout));
            TryRegister(PluginConfig.VehicleAccidentEnabled, typeof(VehicleAccidentCallout));
            TryRegister(PluginConfig.BrokenCarEnabled, typeof(BrokenCarCallout));
            TryRegister(PluginConfig.DomesticDisturbanceEnabled, typeof(DomesticDisturbanceCallout));
            TryRegister(PluginConfig.GangActivityEnabled, typeof(GangActivityCallout));
            TryRegister(PluginConfig.TerroristAttackEnabled, typeof(TerroristAttackCallout));
            TryRegister(PluginConfig.FireCarEnabled, typeof(FireCarCallout));
            TryRegister(PluginConfig.WrongParkedVehiclesEnabled, typeof(WrongParkedVehiclesCallout));
            TryRegister(PluginConfig.SidewalkFightEnabled, typeof(SidewalkFightCallout));
            TryRegister(PluginConfig.HotPursuitEnabled, typeof(HotPursuitCallout));
            TryRegister(PluginConfig.IllegalImmigrantsInTruckEnabled, typeof(IllegalImmigrantsInTruckCallout));
            TryRegister(PluginConfig.TrafficStopBackupEnabled, typeof(TrafficStopBackupCallout));
            TryRegister(PluginConfig.PetrolTheftEnabled, typeof(PetrolTheftCallout));
            TryRegister(PluginConfig.StolenPoliceVehicleEnabled, typeof(StolenPoliceVehicleCallout));
            TryRegister(PluginConfig.OrganisedStreetRaceEnabled, typeof(OrganisedStreetRaceCallout));
            TryRegister(PluginConfig.PersonWithKnifeEnabled, typeof(PersonWithKnifeCallout));
            TryRegister(PluginConfig.SolicitationEnabled, typeof(SolicitationCallout));
            TryRegister(PluginConfig.RecklessDrivingEnabled, typeof(RecklessDrivingCallout));
            TryRegister(PluginConfig.StoreRobberyEnabled, typeof(StoreRobberyCallout));
            TryRegister(PluginConfig.ShopliftingEnabled, typeof(ShopliftingCallout));
            TryRegister(PluginConfig.InjuredPedEnabled, typeof(InjuredPedCallout));
            TryRegister(PluginConfig.DrugSellerEnabled, typeof(DrugSellerCallout));
            TryRegister(PluginConfig.StolenBankMoneyVehicleEnabled, typeof(StolenBankMoneyVehicleCallout));
            TryRegister(PluginConfig.OfficerUnderFireEnabled, typeof(OfficerUnderFireCallout));
            TryRegister(PluginConfig.OfficerNotRespondingEnabled, typeof(OfficerNotRespondingCallout));
            TryRegister(PluginConfig.HostageEnabled, typeof(HostageCallout));
            TryRegister(PluginConfig.MurderEnabled, typeof(MurderCallout));
            TryRegister(PluginConfig.InterpolRedNoticeEnabled, typeof(InterpolRedNoticeCallout));
            TryRegister(PluginConfig.CustomPursuitEnabled, typeof(CustomPursuit));
            TryRegister(PluginConfig.VIPConvoyEscortEnabled, typeof(VIPConvoyEscort));
            TryRegister(PluginConfig.TaxiFareDisputeEnabled, typeof(TaxiFareDispute));
            TryRegister(PluginConfig.RoadRageEnabled, typeof(RoadRageCallout));
            TryRegister(PluginConfig.CivilianAssistanceEnabled, typeof(CivilianAssistance));
            TryRegister(PluginConfig.SuspiciousHouseWatchEnabled, typeof(SuspiciousHouseWatch));
            TryRegister(PluginConfig.HelicopterVehicleVerificationEnabled, typeof(HelicopterVehicleVerification));
            TryRegister(PluginConfig.HelicopterPursuitSupportEnabled, typeof(HelicopterPursuitSupport));
            TryRegister(PluginConfig.BrushFireEnabled, typeof(BrushFire));
            TryRegister(PluginConfig.CoastalCalloutEnabled, typeof(CoastalCallout));
            TryRegister(PluginConfig.StructureFireEnabled, typeof(StructureFire));
            TryRegister(PluginConfig.SuspiciousCargoInspectionEnabled, typeof(SuspiciousCargoInspectionCallout));
            TryRegister(PluginConfig.CargoShipResearchEnabled, typeof(CargoShipResearchCallout));
        }

        /// <summary>
        /// A false toggle returns at once; otherwise the type goes straight to LSPDFR's
        /// registration call.
        /// </summary>
        private static void TryRegister(bool enabled, Type calloutType)
        {
            if (!enabled) return;
            Functions.RegisterCallout(calloutType);
        }
    }
}
