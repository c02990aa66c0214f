/*
 * Loads the plugin's settings from an INI file under plugins/LSPDFR into public static fields,
 * writing a full default file first when none exists, and offers a percentage roll for callout
 * chances. LoadOrCreate is the entry point: it creates the file if needed, reads each value with a
 * fallback equal to the matching field initializer, and runs ValidateConfig to clamp the numbers
 * into fixed ranges. Callout settings go through LoadCalloutSetting and WriteCalloutSetting, which
 * build key names from a shared prefix and pass every chance through ClampCalloutChance.
 * RollChance can be called at any time and serializes access to one shared Random with a lock.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Rage;

namespace WestCoastCallouts
{
    /// <summary>
    /// Holds the settings as mutable public static fields. Each field initializer equals the
    /// fallback passed to the matching read in LoadOrCreate, so a field read before loading, or a
    /// key missing from the file, gives the same value.
    /// </summary>
    internal static class PluginConfig
    {
        /// <summary>
        /// The path is relative, so it resolves against the process's current working directory.
        /// The same path is used for the existence check, for writing defaults and for reading.
        /// </summary>
        private static readonly string ConfigPath = "plugins/LSPDFR/WestCoastCallouts.ini";
        /// <summary>
        /// One shared generator serves every RollChance call. System.Random is not built for
        /// concurrent use, so every draw from it is taken under _rngLock.
        /// </summary>
        private static readonly Random _rng = new Random();
        /// <summary>
        /// Lock object taken only around _rng.Next in RollChance.
        /// </summary>
        private static readonly object _rngLock = new object();

        /// <summary>
        /// Steps run in this order: create the file if absent, open it, read and clamp the pursuit
        /// values, then read the update URL, deletion flags, key and controller bindings and
        /// callout settings, and clamp again. Every field is overwritten on each call, so calling
        /// it again reloads from disk. A missing key yields the third argument of each read.
        /// </summary>
        public static void LoadOrCreate()
        {
            // When the file is missing, the defaults are written first so the user gets an
            // editable file. The reads below then find every key they ask for except the optional
            // Update entry.
            if (!File.Exists(ConfigPath))
                CreateDefaultConfig();

            // Opening after the possible create means this object reads the file just written, not
            // an empty one.
            InitializationFile ini = new InitializationFile(ConfigPath);

            // Custom pursuit
            PursuitVehicleTopSpeed      = ini.ReadSingle("CustomPursuit", "VehicleTopSpeed", 120f);
            // Engine health is kept between 300 and 1000 by ValidateConfig; a value such as 1500
            // ends up as 1000.
            PursuitVehicleEngineHealth  = ini.ReadSingle("CustomPursuit", "VehicleEngineHealth", 900f);
            PursuitVehicleBulletproofTires = ini.ReadBoolean("CustomPursuit", "BulletproofTires", false);
            PursuitVehicleStrongEngine  = ini.ReadBoolean("CustomPursuit", "StrongEngine", true);
            // -1 is the value the default file documents as applying no armor mod. ValidateConfig
            // raises anything lower to -1 and sets no upper bound here.
            PursuitVehicleArmorModIndex = ini.ReadInt32("CustomPursuit", "VehicleArmorModIndex", -1);
            // The engine index can still change after this read: with StrongEngine on,
            // ValidateConfig turns -1 into 0.
            PursuitVehicleEngineModIndex = ini.ReadInt32("CustomPursuit", "VehicleEngineModIndex", -1);
            PursuitDriverCanShoot       = ini.ReadBoolean("CustomPursuit", "DriverCanShoot", false);
            AllowPassengers             = ini.ReadBoolean("CustomPursuit", "AllowPassengers", true);
            PassengerCanShoot           = ini.ReadBoolean("CustomPursuit", "PassengerCanShoot", true);
            // Min and Max passengers form a pair. After clamping, both lie in 0 to 4, and Max is
            // never below Min.
            MinPassengers               = ini.ReadInt32("CustomPursuit", "MinPassengers", 0);
            MaxPassengers               = ini.ReadInt32("CustomPursuit", "MaxPassengers", 2);
            BackupResponseLevel         = ini.ReadInt32("CustomPursuit", "BackupResponseLevel", 2);
            // Stored in seconds; ValidateConfig keeps it between 10 and 300.
            CleanupDelaySeconds         = ini.ReadInt32("CustomPursuit", "CleanupDelaySeconds", 45);

            // This first pass clamps the pursuit values just read. The callout chances at this
            // point still hold their initializers or the values from a previous load.
            ValidateConfig();

            // Optional; not written to the default file. Points the update check at another server.
            UpdateVersionUrl = ini.ReadString("Update", "VersionUrl", UpdateChecker.VersionUrl);

            // These flags are read after the first validation pass. ValidateConfig changes no
            // booleans and reads only PursuitVehicleStrongEngine among them, so this placement
            // does not affect them.
            DeletePursuitVehicleAfterEnd = ini.ReadBoolean("CustomPursuit", "DeleteVehicleAfterEnd", true);
            DeleteDeadBodiesAfterEnd     = ini.ReadBoolean("CustomPursuit", "DeleteDeadBodiesAfterEnd", true);

            // The default file stores bindings as enum member names such as F12 and LShiftKey. The
            // typed default here is used when the key is absent.
            MenuKey       = ini.ReadEnum<Keys>("Keys", "MenuKey", Keys.F12);
            // The debug end key has its own enable flag and is read from [Debug], not [Keys].
            EnableDebugEndKey = ini.ReadBoolean("Debug", "EnableDebugEndKey", true);
            // The controller bindings below are loaded whatever this flag holds. It defaults to
            // false both here and in the written file.
            EnableControllerBindings = ini.ReadBoolean("Debug", "EnableControllerBindings", false);
            DebugEndKey   = ini.ReadEnum<Keys>("Debug", "DebugEndKey", Keys.End);
            // The default matches the DebugEndButton value written by CreateDefaultConfig; the key
            // name is DebugEndButton, not DebugEndController.
            DebugEndController = ini.ReadEnum<GameControl>("Debug", "DebugEndButton", GameControl.MultiplayerInfo);
            PursuitKey    = ini.ReadEnum<Keys>("Keys", "PursuitKey", Keys.B);
            NegotiateKey  = ini.ReadEnum<Keys>("Keys", "NegotiateKey", Keys.Y);
            // Several actions share a default key: Y for Negotiate, Reject, Surrender and
            // OrderAway; X for Rush, Calm, Talk, FireUnitRequest and AmbulanceRequest; E for
            // Search and SolicitationIntervene. Nothing in this class keeps bindings distinct.
            RejectKey     = ini.ReadEnum<Keys>("Keys", "RejectKey", Keys.Y);
            SurrenderKey  = ini.ReadEnum<Keys>("Keys", "SurrenderKey", Keys.Y);
            RushKey       = ini.ReadEnum<Keys>("Keys", "RushKey", Keys.X);
            CalmKey       = ini.ReadEnum<Keys>("Keys", "CalmKey", Keys.X);
            OrderAwayKey  = ini.ReadEnum<Keys>("Keys", "OrderAwayKey", Keys.Y);
            // LShiftKey names the left Shift key specifically, not the generic Shift key.
            TrafficStopKey= ini.ReadEnum<Keys>("Keys", "TrafficStopKey", Keys.LShiftKey);
            // Controller bindings share defaults the same way. Context serves Negotiate,
            // Surrender, OrderAway, Reject, Search and SolicitationIntervene; Reload serves Rush,
            // Calm, Talk, FireUnitRequest and AmbulanceRequest.
            PursuitController       = ini.ReadEnum<GameControl>("Controller", "PursuitButton", GameControl.FrontendAccept);
            NegotiateController     = ini.ReadEnum<GameControl>("Controller", "NegotiateButton", GameControl.Context);
            SurrenderController     = ini.ReadEnum<GameControl>("Controller", "SurrenderButton", GameControl.Context);
            RushController          = ini.ReadEnum<GameControl>("Controller", "RushButton", GameControl.Reload);
            CalmController          = ini.ReadEnum<GameControl>("Controller", "CalmButton", GameControl.Reload);
            TalkKey = ini.ReadEnum<Keys>("Keys", "TalkKey", Keys.X);
            TalkController = ini.ReadEnum<GameControl>("Controller", "TalkButton", GameControl.Reload);
            OrderAwayController = ini.ReadEnum<GameControl>("Controller", "OrderAwayButton", GameControl.Context);
            RejectController = ini.ReadEnum<GameControl>("Controller", "RejectButton", GameControl.Context);
            // TrafficStopButton defaults to VehicleHorn, which the Info section of the default
            // file lists as the left stick press.
            TrafficStopController = ini.ReadEnum<GameControl>("Controller", "TrafficStopButton", GameControl.VehicleHorn);
            FireUnitRequestKey = ini.ReadEnum<Keys>("Keys", "FireUnitRequestKey", Keys.X);
            FireUnitRequestController = ini.ReadEnum<GameControl>("Controller", "FireUnitRequestButton", GameControl.Reload);
            SearchKey = ini.ReadEnum<Keys>("Keys", "SearchKey", Keys.E);
            SearchController = ini.ReadEnum<GameControl>("Controller", "SearchButton", GameControl.Context);
            AmbulanceRequestKey = ini.ReadEnum<Keys>("Keys", "AmbulanceRequestKey", Keys.X);
            AmbulanceRequestController = ini.ReadEnum<GameControl>("Controller", "AmbulanceRequestButton", GameControl.Reload);
            SolicitationInterveneKey = ini.ReadEnum<Keys>("Keys", "SolicitationInterveneKey", Keys.E);
            SolicitationInterveneController = ini.ReadEnum<GameControl>("Controller", "SolicitationInterveneButton", GameControl.Context);

            // The menu binding is read last among the bindings. Its default matches the MenuButton
            // value written by CreateDefaultConfig.
            MenuController  = ini.ReadEnum<GameControl>("Controller", "MenuButton", GameControl.ReplayStartStopRecordingSecondary);

            // Each call reads two [Callouts] keys built from the prefix, such as
            // SuspiciousPersonEnabled and SuspiciousPersonChance, and stores them straight into
            // the two fields passed by ref. A prefix that differs from the one CreateDefaultConfig
            // writes silently falls back to enabled with chance 100. A new callout needs a field
            // pair plus matching lines here, in CreateDefaultConfig and in ValidateConfig.
            LoadCalloutSetting(ini, "SuspiciousPerson",   true, 100, ref SuspiciousPersonEnabled,   ref SuspiciousPersonChance);
            LoadCalloutSetting(ini, "ArmedStoreRobbery",  true, 100, ref ArmedStoreRobberyEnabled,  ref ArmedStoreRobberyChance);
            LoadCalloutSetting(ini, "VehicleAccident",    true, 100, ref VehicleAccidentEnabled,    ref VehicleAccidentChance);
            LoadCalloutSetting(ini, "BrokenCar",          true, 100, ref BrokenCarEnabled,          ref BrokenCarChance);
            LoadCalloutSetting(ini, "DomesticDisturbance",true, 100, ref DomesticDisturbanceEnabled,ref DomesticDisturbanceChance);
            LoadCalloutSetting(ini, "GangActivity",       true, 100, ref GangActivityEnabled,       ref GangActivityChance);
            LoadCalloutSetting(ini, "TerroristAttack",    true, 100, ref TerroristAttackEnabled,    ref TerroristAttackChance);
            LoadCalloutSetting(ini, "FireCar",            true, 100, ref FireCarEnabled,            ref FireCarChance);
            LoadCalloutSetting(ini, "WrongParkedVehicles",true, 100, ref WrongParkedVehiclesEnabled,ref WrongParkedVehiclesChance);
            LoadCalloutSetting(ini, "SidewalkFight",      true, 100, ref SidewalkFightEnabled,      ref SidewalkFightChance);
            LoadCalloutSetting(ini, "HotPursuit",         true, 100, ref HotPursuitEnabled,         ref HotPursuitChance);
            LoadCalloutSetting(ini, "IllegalImmigrantsInTruck", true, 100, ref IllegalImmigrantsInTruckEnabled, ref IllegalImmigrantsInTruckChance);
            LoadCalloutSetting(ini, "TrafficStopBackup",  true, 100, ref TrafficStopBackupEnabled,  ref TrafficStopBackupChance);
            LoadCalloutSetting(ini, "PetrolTheft",        true, 100, ref PetrolTheftEnabled,        ref PetrolTheftChance);
            LoadCalloutSetting(ini, "StolenPoliceVehicle",true, 100, ref StolenPoliceVehicleEnabled,ref StolenPoliceVehicleChance);
            LoadCalloutSetting(ini, "OrganisedStreetRace",true, 100, ref OrganisedStreetRaceEnabled,ref OrganisedStreetRaceChance);
            LoadCalloutSetting(ini, "PersonWithKnife",    true, 100, ref PersonWithKnifeEnabled,   ref PersonWithKnifeChance);
            LoadCalloutSetting(ini, "Solicitation",       true, 100, ref SolicitationEnabled,      ref SolicitationChance);
            LoadCalloutSetting(ini, "RecklessDriving",    true, 100, ref RecklessDrivingEnabled,   ref RecklessDrivingChance);
            LoadCalloutSetting(ini, "StoreRobbery",       true, 100, ref StoreRobberyEnabled,      ref StoreRobberyChance);
            LoadCalloutSetting(ini, "Shoplifting",        true, 100, ref ShopliftingEnabled,       ref ShopliftingChance);
            LoadCalloutSetting(ini, "InjuredPed",         true, 100, ref InjuredPedEnabled,        ref InjuredPedChance);
            LoadCalloutSetting(ini, "DrugSeller",         true, 100, ref DrugSellerEnabled,        ref DrugSellerChance);
            LoadCalloutSetting(ini, "StolenBankMoneyVehicle", true, 100, ref StolenBankMoneyVehicleEnabled, ref StolenBankMoneyVehicleChance);
            LoadCalloutSetting(ini, "OfficerUnderFire",   true, 100, ref OfficerUnderFireEnabled,  ref OfficerUnderFireChance);
            LoadCalloutSetting(ini, "OfficerNotResponding",true, 100, ref OfficerNotRespondingEnabled, ref OfficerNotRespondingChance);
            LoadCalloutSetting(ini, "Hostage",            true, 100, ref HostageEnabled,           ref HostageChance);
            LoadCalloutSetting(ini, "Murder",             true, 100, ref MurderEnabled,            ref MurderChance);
            LoadCalloutSetting(ini, "InterpolRedNotice",  true, 100, ref InterpolRedNoticeEnabled, ref InterpolRedNoticeChance);
            // This prefix builds keys in [Callouts]. They are separate from the [CustomPursuit]
            // section read above, so CustomPursuitEnabled and CustomPursuitChance do not collide
            // with the pursuit tuning keys.
            LoadCalloutSetting(ini, "CustomPursuit",      true, 100, ref CustomPursuitEnabled,     ref CustomPursuitChance);
            LoadCalloutSetting(ini, "VIPConvoyEscort",    true, 100, ref VIPConvoyEscortEnabled,   ref VIPConvoyEscortChance);
            LoadCalloutSetting(ini, "TaxiFareDispute",    true, 100, ref TaxiFareDisputeEnabled,   ref TaxiFareDisputeChance);
            LoadCalloutSetting(ini, "RoadRage",           true, 100, ref RoadRageEnabled,          ref RoadRageChance);
            LoadCalloutSetting(ini, "CivilianAssistance", true, 100, ref CivilianAssistanceEnabled,ref CivilianAssistanceChance);
            LoadCalloutSetting(ini, "SuspiciousHouseWatch",true, 100,ref SuspiciousHouseWatchEnabled,ref SuspiciousHouseWatchChance);
            LoadCalloutSetting(ini, "HelicopterVehicleVerification", true, 100, ref HelicopterVehicleVerificationEnabled, ref HelicopterVehicleVerificationChance);
            LoadCalloutSetting(ini, "HelicopterPursuitSupport", true, 100, ref HelicopterPursuitSupportEnabled, ref HelicopterPursuitSupportChance);
            LoadCalloutSetting(ini, "BrushFire",          true, 100, ref BrushFireEnabled,         ref BrushFireChance);
            LoadCalloutSetting(ini, "CoastalCallout",     true, 100, ref CoastalCalloutEnabled, ref CoastalCalloutChance);
            LoadCalloutSetting(ini, "StructureFire",      true, 100, ref StructureFireEnabled,  ref StructureFireChance);
            LoadCalloutSetting(ini, "SuspiciousCargoInspection", true, 100, ref SuspiciousCargoInspectionEnabled, ref SuspiciousCargoInspectionChance);
            // Last of the 42 callout pairs, the same count as in CreateDefaultConfig and
            // ValidateConfig.
            LoadCalloutSetting(ini, "CargoShipResearch", true, 100, ref CargoShipResearchEnabled, ref CargoShipResearchChance);

            // The second pass runs after every read. Both the pursuit values and each callout
            // chance therefore leave this method within range, even though LoadCalloutSetting
            // already clamped the chances.
            ValidateConfig();
        }

        // ── Default config file ───────────────────────────────────────────────

        private static void CreateDefaultConfig()
        {
            // CreateDefaultConfig writes a complete default file whose values mirror the fallbacks
            // used in LoadOrCreate, section by section: Info, Debug, CustomPursuit, Keys,
            // Controller and Callouts. CreateDirectory makes sure the target folder exists before
            // any write and does nothing when it already does.
            Directory.CreateDirectory("plugins/LSPDFR");
            // The file does not exist yet at this point; the Write calls that follow produce it.
            InitializationFile ini = new InitializationFile(ConfigPath);

            // Each Info key starts with a semicolon, so the written line begins with one and INI
            // readers treat it as a comment. LoadOrCreate reads nothing from [Info].
            ini.Write("Info", "; Available controller values", "https://docs.ragepluginhook.net/html/T_Rage_GameControl.html");
            // The maximums listed here for speed, health, passengers, cleanup delay and backup
            // level match the upper clamps applied in ValidateConfig.
            ini.Write("Info", "; Max Speed = 250 / Max Health = 1000 / Max Passengers = 4 / Max Cleanup Delay = 300 sec / Max Armor = 4 / Max Backup Level = 3", "...");
            ini.Write("Info", "; Common controller mappings", "");
            ini.Write("Info", "; FrontendAccept = Xbox A / PlayStation X", ".");
            ini.Write("Info", "; FrontendCancel = Xbox B / PlayStation Circle", ".");
            ini.Write("Info", "; VehicleHorn = Left Stick Press (L3)", ".");
            ini.Write("Info", "; Context = D-Pad Right", ".");
            ini.Write("Info", "; Reload = Xbox X / PlayStation Square", ".");
            ini.Write("Info", "; MultiplayerInfo = Xbox View / Back button / PlayStation Touchpad", ".");

            // Booleans are written as lowercase text, which ReadBoolean reads back in
            // LoadOrCreate.
            ini.Write("Debug", "EnableDebugEndKey", "true");
            ini.Write("Debug", "EnableControllerBindings", "false");
            ini.Write("Debug", "DebugEndKey",      "End");
            ini.Write("Debug", "DebugEndButton",   "MultiplayerInfo");

            // A semicolon-prefixed key also works inside a regular section and adds a comment line
            // above the settings.
            ini.Write("CustomPursuit", "; Custom pursuit settings", "");
            ini.Write("CustomPursuit", "VehicleTopSpeed",           "120");
            ini.Write("CustomPursuit", "VehicleEngineHealth",       "900");
            ini.Write("CustomPursuit", "BulletproofTires",          "false");
            ini.Write("CustomPursuit", "StrongEngine",              "true");
            // This comment line sits directly above the armor index it describes, and the engine
            // index follows the same -1 convention.
            ini.Write("CustomPursuit", "; -1 = do not apply any armor mod", ".");
            ini.Write("CustomPursuit", "VehicleArmorModIndex",      "-1");
            ini.Write("CustomPursuit", "VehicleEngineModIndex",     "-1");
            ini.Write("CustomPursuit", "DriverCanShoot",            "false");
            ini.Write("CustomPursuit", "AllowPassengers",           "true");
            ini.Write("CustomPursuit", "PassengerCanShoot",         "true");
            ini.Write("CustomPursuit", "MinPassengers",             "0");
            ini.Write("CustomPursuit", "MaxPassengers",             "2");
            ini.Write("CustomPursuit", "BackupResponseLevel",       "2");
            // Written as 45, the same default that ValidateConfig would keep inside its 10 to 300
            // window.
            ini.Write("CustomPursuit", "CleanupDelaySeconds",       "45");
            ini.Write("CustomPursuit", "DeleteVehicleAfterEnd",     "true");
            ini.Write("CustomPursuit", "DeleteDeadBodiesAfterEnd",  "true");

            // Key values are written as enum member names so that ReadEnum in LoadOrCreate can
            // turn them back into Keys values.
            ini.Write("Keys", "MenuKey",          "F12");
            ini.Write("Keys", "PursuitKey",       "B");
            ini.Write("Keys", "NegotiateKey",     "Y");
            ini.Write("Keys", "RushKey",          "X");
            ini.Write("Keys", "TalkKey",          "X");
            ini.Write("Keys", "AmbulanceRequestKey", "X");
            ini.Write("Keys", "CalmKey",          "X");
            ini.Write("Keys", "OrderAwayKey",     "Y");
            ini.Write("Keys", "RejectKey",        "Y");
            ini.Write("Keys", "SurrenderKey",     "Y");
            ini.Write("Keys", "TrafficStopKey",   "LShiftKey");
            ini.Write("Keys", "FireUnitRequestKey", "X");
            ini.Write("Keys", "SearchKey",        "E");
            ini.Write("Keys", "SolicitationInterveneKey", "E");

            // Controller values are GameControl member names; the Info lines above explain some of
            // them.
            ini.Write("Controller", "MenuButton",            "ReplayStartStopRecordingSecondary");
            ini.Write("Controller", "OrderAwayButton",       "Context");
            ini.Write("Controller", "RejectButton",           "Context");
            ini.Write("Controller", "SearchButton",           "Context");
            ini.Write("Controller", "TrafficStopButton",      "VehicleHorn");
            ini.Write("Controller", "PursuitButton",         "FrontendAccept");
            ini.Write("Controller", "NegotiateButton",       "Context");
            ini.Write("Controller", "SurrenderButton",       "Context");
            ini.Write("Controller", "SolicitationInterveneButton", "Context");
            ini.Write("Controller", "RushButton",             "Reload");
            ini.Write("Controller", "TalkButton",             "Reload");
            ini.Write("Controller", "FireUnitRequestButton",  "Reload");
            ini.Write("Controller", "AmbulanceRequestButton", "Reload");
            ini.Write("Controller", "CalmButton",             "Reload");

            // The comment line states the 0-100 range that ClampCalloutChance enforces. Each
            // WriteCalloutSetting call below adds two keys.
            ini.Write("Callouts", "; Enable or disable each callout and set a 0-100 chance", "");
            WriteCalloutSetting(ini, "SuspiciousPerson",    true, 100);
            WriteCalloutSetting(ini, "ArmedStoreRobbery",   true, 100);
            WriteCalloutSetting(ini, "VehicleAccident",     true, 100);
            WriteCalloutSetting(ini, "BrokenCar",           true, 100);
            WriteCalloutSetting(ini, "DomesticDisturbance", true, 100);
            WriteCalloutSetting(ini, "GangActivity",        true, 100);
            WriteCalloutSetting(ini, "TerroristAttack",     true, 100);
            WriteCalloutSetting(ini, "FireCar",             true, 100);
            WriteCalloutSetting(ini, "WrongParkedVehicles", true, 100);
            WriteCalloutSetting(ini, "SidewalkFight",       true, 100);
            WriteCalloutSetting(ini, "HotPursuit",          true, 100);
            WriteCalloutSetting(ini, "IllegalImmigrantsInTruck", true, 100);
            WriteCalloutSetting(ini, "TrafficStopBackup",   true, 100);
            WriteCalloutSetting(ini, "PetrolTheft",         true, 100);
            WriteCalloutSetting(ini, "StolenPoliceVehicle", true, 100);
            WriteCalloutSetting(ini, "OrganisedStreetRace", true, 100);
            WriteCalloutSetting(ini, "PersonWithKnife",     true, 100);
            WriteCalloutSetting(ini, "Solicitation",        true, 100);
            WriteCalloutSetting(ini, "RecklessDriving",     true, 100);
            WriteCalloutSetting(ini, "StoreRobbery",        true, 100);
            WriteCalloutSetting(ini, "Shoplifting",         true, 100);
            WriteCalloutSetting(ini, "InjuredPed",          true, 100);
            WriteCalloutSetting(ini, "DrugSeller",          true, 100);
            WriteCalloutSetting(ini, "StolenBankMoneyVehicle", true, 100);
            WriteCalloutSetting(ini, "OfficerUnderFire",    true, 100);
            WriteCalloutSetting(ini, "OfficerNotResponding",true, 100);
            WriteCalloutSetting(ini, "Hostage",             true, 100);
            WriteCalloutSetting(ini, "Murder",              true, 100);
            WriteCalloutSetting(ini, "InterpolRedNotice",   true, 100);
            WriteCalloutSetting(ini, "CustomPursuit",       true, 100);
            WriteCalloutSetting(ini, "VIPConvoyEscort",     true, 100);
            WriteCalloutSetting(ini, "TaxiFareDispute",     true, 100);
            WriteCalloutSetting(ini, "RoadRage",            true, 100);
            WriteCalloutSetting(ini, "CivilianAssistance",  true, 100);
            WriteCalloutSetting(ini, "SuspiciousHouseWatch",true, 100);
            WriteCalloutSetting(ini, "HelicopterVehicleVerification", true, 100);
            WriteCalloutSetting(ini, "HelicopterPursuitSupport", true, 100);
            WriteCalloutSetting(ini, "BrushFire",           true, 100);
            WriteCalloutSetting(ini, "CoastalCallout",      true, 100);
            WriteCalloutSetting(ini, "StructureFire",       true, 100);
            WriteCalloutSetting(ini, "SuspiciousCargoInspection", true, 100);
            WriteCalloutSetting(ini, "CargoShipResearch",   true, 100);
        }

        /// <summary>
        /// Clamps the fields in place. Order matters: each value gets its lower bound and then its
        /// upper bound, the passenger bounds apply before Max is compared with Min, and the engine
        /// index is raised to -1 before the StrongEngine check.
        /// </summary>
        private static void ValidateConfig()
        {
            // Example: a top speed of 300 becomes 250, and 5 becomes 20.
            if (PursuitVehicleTopSpeed < 20f)  PursuitVehicleTopSpeed = 20f;
            if (PursuitVehicleTopSpeed > 250f) PursuitVehicleTopSpeed = 250f;
            if (PursuitVehicleEngineHealth < 300f)  PursuitVehicleEngineHealth = 300f;
            if (PursuitVehicleEngineHealth > 1000f) PursuitVehicleEngineHealth = 1000f;
            if (PursuitVehicleArmorModIndex < -1)  PursuitVehicleArmorModIndex = -1;
            if (PursuitVehicleEngineModIndex < -1) PursuitVehicleEngineModIndex = -1;
            // Example: Min 6 and Max 1. Min drops to 4, Max stays 1 through its own bounds, and is
            // then raised to 4 by the comparison below.
            if (MinPassengers < 0)  MinPassengers = 0;
            if (MinPassengers > 4)  MinPassengers = 4;
            if (MaxPassengers < 0)  MaxPassengers = 0;
            if (MaxPassengers > 4)  MaxPassengers = 4;
            if (MaxPassengers < MinPassengers) MaxPassengers = MinPassengers;
            // The backup level is kept between 0 and 3.
            if (BackupResponseLevel < 0) BackupResponseLevel = 0;
            if (BackupResponseLevel > 3) BackupResponseLevel = 3;
            // The cleanup delay is kept between 10 and 300 seconds.
            if (CleanupDelaySeconds < 10)  CleanupDelaySeconds = 10;
            if (CleanupDelaySeconds > 300) CleanupDelaySeconds = 300;
            // StrongEngine needs at least engine level 1
            if (PursuitVehicleStrongEngine && PursuitVehicleEngineModIndex == -1)
                PursuitVehicleEngineModIndex = 0;

            // Every callout chance, 42 in all, is clamped to 0 to 100 with the same helper.
            ClampCalloutChance(ref SuspiciousPersonChance);
            ClampCalloutChance(ref ArmedStoreRobberyChance);
            ClampCalloutChance(ref VehicleAccidentChance);
            ClampCalloutChance(ref BrokenCarChance);
            ClampCalloutChance(ref DomesticDisturbanceChance);
            ClampCalloutChance(ref GangActivityChance);
            ClampCalloutChance(ref TerroristAttackChance);
            ClampCalloutChance(ref FireCarChance);
            ClampCalloutChance(ref WrongParkedVehiclesChance);
            ClampCalloutChance(ref SidewalkFightChance);
            ClampCalloutChance(ref HotPursuitChance);
            ClampCalloutChance(ref IllegalImmigrantsInTruckChance);
            ClampCalloutChance(ref TrafficStopBackupChance);
            ClampCalloutChance(ref PetrolTheftChance);
            ClampCalloutChance(ref StolenPoliceVehicleChance);
            ClampCalloutChance(ref OrganisedStreetRaceChance);
            ClampCalloutChance(ref PersonWithKnifeChance);
            ClampCalloutChance(ref SolicitationChance);
            ClampCalloutChance(ref RecklessDrivingChance);
            ClampCalloutChance(ref StoreRobberyChance);
            ClampCalloutChance(ref ShopliftingChance);
            ClampCalloutChance(ref InjuredPedChance);
            ClampCalloutChance(ref DrugSellerChance);
            ClampCalloutChance(ref StolenBankMoneyVehicleChance);
            ClampCalloutChance(ref OfficerUnderFireChance);
            ClampCalloutChance(ref OfficerNotRespondingChance);
            ClampCalloutChance(ref HostageChance);
            ClampCalloutChance(ref MurderChance);
            ClampCalloutChance(ref InterpolRedNoticeChance);
            ClampCalloutChance(ref CustomPursuitChance);
            ClampCalloutChance(ref VIPConvoyEscortChance);
            ClampCalloutChance(ref TaxiFareDisputeChance);
            ClampCalloutChance(ref RoadRageChance);
            ClampCalloutChance(ref CivilianAssistanceChance);
            ClampCalloutChance(ref SuspiciousHouseWatchChance);
            ClampCalloutChance(ref HelicopterVehicleVerificationChance);
            ClampCalloutChance(ref HelicopterPursuitSupportChance);
            ClampCalloutChance(ref BrushFireChance);
            ClampCalloutChance(ref CoastalCalloutChance);
            ClampCalloutChance(ref StructureFireChance);
            ClampCalloutChance(ref SuspiciousCargoInspectionChance);
            ClampCalloutChance(ref CargoShipResearchChance);
        }

        /// <summary>
        /// The ref parameters alias the static fields, so the results land directly in them without
        /// return values. The chance is clamped at once, so it is in range even before
        /// ValidateConfig runs. Every caller passes true and 100 as defaults.
        /// </summary>
        private static void LoadCalloutSetting(InitializationFile ini, string keyPrefix, bool defaultEnabled, int defaultChance, ref bool enabledField, ref int chanceField)
        {
            // The key name is the prefix plus "Enabled", such as HotPursuitEnabled.
            enabledField = ini.ReadBoolean("Callouts", keyPrefix + "Enabled", defaultEnabled);
            chanceField  = ini.ReadInt32("Callouts", keyPrefix + "Chance", defaultChance);
            ClampCalloutChance(ref chanceField);
        }

        /// <summary>
        /// The chance is taken by value, so clamping changes only the local copy. Example: 150
        /// would be written as "100". All current callers pass 100.
        /// </summary>
        private static void WriteCalloutSetting(InitializationFile ini, string keyPrefix, bool enabled, int chance)
        {
            ClampCalloutChance(ref chance);
            // Writes lowercase "true" or "false", which ReadBoolean reads back.
            ini.Write("Callouts", keyPrefix + "Enabled", enabled ? "true" : "false");
            ini.Write("Callouts", keyPrefix + "Chance",  chance.ToString());
        }

        /// <summary>
        /// Example: -5 becomes 0, 150 becomes 100, and 42 stays 42.
        /// </summary>
        private static void ClampCalloutChance(ref int chance)
        {
            if (chance < 0)   chance = 0;
            if (chance > 100) chance = 100;
        }

        /// <summary>
        /// Returns true with probability percent/100 after clamping, so out-of-range input behaves
        /// like 0 or 100. A chance field, together with its Enabled flag, can be passed in
        /// directly.
        /// </summary>
        public static bool RollChance(int percent)
        {
            ClampCalloutChance(ref percent);
            // Zero, or anything clamped to zero, always returns false, and 100 always returns
            // true, without drawing a number or taking the lock.
            if (percent <= 0) return false;
            if (percent >= 100) return true;
            lock (_rngLock)
            {
                // Next(100) returns 0 through 99. For percent 30, the 30 values 0 to 29 succeed,
                // which gives 30 percent.
                return _rng.Next(100) < percent;
            }
        }

        // ── Fields ────────────────────────────────────────────────────────────

        public static string UpdateVersionUrl = UpdateChecker.VersionUrl;

        // Debug
        public static bool EnableDebugEndKey = true;
        /// <summary>
        /// Controls only the flag itself; the controller fields below are populated regardless.
        /// </summary>
        public static bool EnableControllerBindings = false;

        // Custom pursuit
        public static float PursuitVehicleTopSpeed = 120f;
        /// <summary>
        /// After loading, this is in 300 to 1000; the top speed above is in 20 to 250.
        /// </summary>
        public static float PursuitVehicleEngineHealth = 900f;
        public static bool  PursuitVehicleBulletproofTires = false;
        public static bool  PursuitVehicleStrongEngine = true;
        public static int   PursuitVehicleArmorModIndex = -1;
        /// <summary>
        /// Can read 0 after loading even when the file says -1, because of the StrongEngine rule in
        /// ValidateConfig.
        /// </summary>
        public static int   PursuitVehicleEngineModIndex = -1;
        public static bool  PursuitDriverCanShoot = false;
        public static bool  AllowPassengers = true;
        public static bool  PassengerCanShoot = true;
        public static int   MinPassengers = 0;
        /// <summary>
        /// Never below MinPassengers after ValidateConfig; both are at most 4.
        /// </summary>
        public static int   MaxPassengers = 2;
        public static int   BackupResponseLevel = 2;
        /// <summary>
        /// Seconds, kept in 10 to 300 after loading.
        /// </summary>
        public static int   CleanupDelaySeconds = 45;
        /// <summary>
        /// These deletion flags come from [CustomPursuit] even though they are read after the first
        /// validation pass.
        /// </summary>
        public static bool  DeletePursuitVehicleAfterEnd = true;
        public static bool  DeleteDeadBodiesAfterEnd = true;

        // Callout chances and enable flags
        public static bool SuspiciousPersonEnabled = true;
        /// <summary>
        /// Enabled and Chance are separate, so a callout can be enabled with chance 0. After
        /// LoadOrCreate every Chance field holds 0 to 100. The fields are writable, and values
        /// assigned later skip ValidateConfig.
        /// </summary>
        public static int SuspiciousPersonChance = 100;
        public static bool ArmedStoreRobberyEnabled = true;
        public static int ArmedStoreRobberyChance = 100;
        public static bool VehicleAccidentEnabled = true;
        public static int VehicleAccidentChance = 100;
        public static bool BrokenCarEnabled = true;
        public static int BrokenCarChance = 100;
        public static bool DomesticDisturbanceEnabled = true;
        public static int DomesticDisturbanceChance = 100;
        public static bool GangActivityEnabled = true;
        public static int GangActivityChance = 100;
        public static bool TerroristAttackEnabled = true;
        public static int TerroristAttackChance = 100;
        public static bool FireCarEnabled = true;
        public static int FireCarChance = 100;
        public static bool WrongParkedVehiclesEnabled = true;
        public static int WrongParkedVehiclesChance = 100;
        public static bool SidewalkFightEnabled = true;
        public static int SidewalkFightChance = 100;
        public static bool HotPursuitEnabled = true;
        public static int HotPursuitChance = 100;
        public static bool IllegalImmigrantsInTruckEnabled = true;
        public static int IllegalImmigrantsInTruckChance = 100;
        public static bool TrafficStopBackupEnabled = true;
        public static int TrafficStopBackupChance = 100;
        public static bool PetrolTheftEnabled = true;
        public static int PetrolTheftChance = 100;
        public static bool StolenPoliceVehicleEnabled = true;
        public static int StolenPoliceVehicleChance = 100;
        public static bool OrganisedStreetRaceEnabled = true;
        public static int OrganisedStreetRaceChance = 100;
        public static bool PersonWithKnifeEnabled = true;
        public static int PersonWithKnifeChance = 100;
        public static bool SolicitationEnabled = true;
        public static int SolicitationChance = 100;
        public static bool RecklessDrivingEnabled = true;
        public static int RecklessDrivingChance = 100;
        public static bool StoreRobberyEnabled = true;
        public static int StoreRobberyChance = 100;
        public static bool ShopliftingEnabled = true;
        public static int ShopliftingChance = 100;
        public static bool InjuredPedEnabled = true;
        public static int InjuredPedChance = 100;
        public static bool DrugSellerEnabled = true;
        public static int DrugSellerChance = 100;
        public static bool StolenBankMoneyVehicleEnabled = true;
        public static int StolenBankMoneyVehicleChance = 100;
        public static bool OfficerUnderFireEnabled = true;
        public static int OfficerUnderFireChance = 100;
        public static bool OfficerNotRespondingEnabled = true;
        public static int OfficerNotRespondingChance = 100;
        public static bool HostageEnabled = true;
        public static int HostageChance = 100;
        public static bool MurderEnabled = true;
        public static int MurderChance = 100;
        public static bool InterpolRedNoticeEnabled = true;
        public static int InterpolRedNoticeChance = 100;
        public static bool CustomPursuitEnabled = true;
        /// <summary>
        /// Paired with CustomPursuitEnabled, both read from [Callouts] rather than [CustomPursuit].
        /// </summary>
        public static int CustomPursuitChance = 100;
        public static bool VIPConvoyEscortEnabled = true;
        public static int VIPConvoyEscortChance = 100;
        public static bool TaxiFareDisputeEnabled = true;
        public static int TaxiFareDisputeChance = 100;
        public static bool RoadRageEnabled = true;
        public static int RoadRageChance = 100;
        public static bool CivilianAssistanceEnabled = true;
        public static int CivilianAssistanceChance = 100;
        public static bool SuspiciousHouseWatchEnabled = true;
        public static int SuspiciousHouseWatchChance = 100;
        public static bool HelicopterVehicleVerificationEnabled = true;
        public static int HelicopterVehicleVerificationChance = 100;
        public static bool HelicopterPursuitSupportEnabled = true;
        public static int HelicopterPursuitSupportChance = 100;
        public static bool BrushFireEnabled = true;
        public static int BrushFireChance = 100;
        public static bool CoastalCalloutEnabled  = true;
        /// <summary>
        /// The alignment differs from the neighbouring lines, but the pattern is the same: a bool
        /// flag and an int percent.
        /// </summary>
        public static int  CoastalCalloutChance   = 100;
        public static bool StructureFireEnabled   = true;
        public static int  StructureFireChance    = 100;
        public static bool SuspiciousCargoInspectionEnabled = true;
        public static int SuspiciousCargoInspectionChance = 100;
        public static bool CargoShipResearchEnabled = true;
        /// <summary>
        /// Last pair, matching the last LoadCalloutSetting and ClampCalloutChance calls.
        /// </summary>
        public static int CargoShipResearchChance   = 100;

        // Keys
        public static System.Windows.Forms.Keys MenuKey = Keys.F12;
        /// <summary>
        /// Loaded from [Debug] under DebugEndKey, not from [Keys].
        /// </summary>
        public static System.Windows.Forms.Keys DebugEndKey = Keys.End;
        public static System.Windows.Forms.Keys PursuitKey = Keys.B;
        public static System.Windows.Forms.Keys NegotiateKey = Keys.Y;
        public static System.Windows.Forms.Keys OrderAwayKey = Keys.Y;
        public static System.Windows.Forms.Keys RejectKey = Keys.Y;
        public static System.Windows.Forms.Keys SurrenderKey = Keys.Y;
        public static System.Windows.Forms.Keys RushKey = Keys.X;
        public static System.Windows.Forms.Keys TalkKey = Keys.X;
        public static System.Windows.Forms.Keys AmbulanceRequestKey = Keys.X;
        public static System.Windows.Forms.Keys FireUnitRequestKey = Keys.X;
        public static System.Windows.Forms.Keys CalmKey = Keys.X;
        /// <summary>
        /// Default left Shift, matching the LShiftKey text written to the default file.
        /// </summary>
        public static System.Windows.Forms.Keys TrafficStopKey = Keys.LShiftKey;
        public static System.Windows.Forms.Keys SearchKey = Keys.E;
        /// <summary>
        /// Shares E with SearchKey by default.
        /// </summary>
        public static System.Windows.Forms.Keys SolicitationInterveneKey = Keys.E;

        // Controller
        public static GameControl MenuController = GameControl.ReplayStartStopRecordingSecondary;
        /// <summary>
        /// Loaded from [Debug] under the key DebugEndButton.
        /// </summary>
        public static GameControl DebugEndController = GameControl.MultiplayerInfo;
        public static GameControl PursuitController = GameControl.FrontendAccept;
        public static GameControl NegotiateController = GameControl.Context;
        public static GameControl RushController = GameControl.Reload;
        public static GameControl TalkController = GameControl.Reload;
        public static GameControl OrderAwayController = GameControl.Context;
        /// <summary>
        /// Defaults to the horn control, unlike the other bindings, which use Context, Reload or
        /// FrontendAccept.
        /// </summary>
        public static GameControl TrafficStopController = GameControl.VehicleHorn;
        public static GameControl FireUnitRequestController = GameControl.Reload;
        public static GameControl RejectController = GameControl.Context;
        public static GameControl SearchController = GameControl.Context;
        public static GameControl AmbulanceRequestController = GameControl.Reload;
        public static GameControl CalmController = GameControl.Reload;
        public static GameControl SurrenderController = GameControl.Context;
        /// <summary>
        /// Shares Context with several other controller actions by default.
        /// </summary>
        public static GameControl SolicitationInterveneController = GameControl.Context;
    }
}
