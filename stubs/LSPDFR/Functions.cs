// Stand-in for LSPDFR's API functions: duty event, callout registration, scanner audio, pursuits,
// arrests and backup.
using System;
using System.Collections.Generic;
using LSPD_First_Response.Engine.Scripting.Entities;
using Rage;

namespace LSPD_First_Response.Mod.API
{
    public delegate void OnOnDutyStateChangedEventHandler(bool onDuty);

    public sealed class LHandle
    {
        internal LHandle(Pursuit pursuit) { Pursuit = pursuit; }

        internal Pursuit Pursuit { get; }
    }

    public static class Functions
    {
        public static event OnOnDutyStateChangedEventHandler OnOnDutyStateChanged;

        internal static readonly List<Type> RegisteredCallouts = new List<Type>();

        internal static void RaiseOnDutyStateChanged(bool onDuty) => OnOnDutyStateChanged?.Invoke(onDuty);

        public static void RegisterCallout(Type calloutType)
        {
            lock (RegisteredCallouts)
                if (!RegisteredCallouts.Contains(calloutType)) RegisteredCallouts.Add(calloutType);
            Sim.Print("lspdfr", "Registered callout " + Lspdfr.NameOf(calloutType));
        }

        /// <summary>
        /// Only prints the sound names in this stub; LSPDFR plays them as police scanner audio.
        /// </summary>
        public static void PlayScannerAudio(string sound) => Sim.Print("scanner", sound);

        public static void PlayScannerAudioUsingPosition(string sound, Vector3 position) =>
            Sim.Print("scanner", $"{sound} at {position.X:0} {position.Y:0} {position.Z:0}");

        public static LHandle CreatePursuit()
        {
            Sim.Print("lspdfr", "Pursuit started");
            return new LHandle(new Pursuit());
        }

        public static void AddPedToPursuit(LHandle pursuit, Ped ped)
        {
            if (pursuit != null && ped != null) pursuit.Pursuit.Peds.Add(ped);
        }

        /// <summary>
        /// Does nothing in this stub; in LSPDFR it sets whether the player takes part in the
        /// pursuit.
        /// </summary>
        public static void SetPursuitIsActiveForPlayer(LHandle pursuit, bool active) { }

        public static bool IsPursuitStillRunning(LHandle pursuit) => pursuit != null && pursuit.Pursuit.IsRunning;

        public static void ForceEndPursuit(LHandle pursuit)
        {
            if (pursuit == null) return;
            pursuit.Pursuit.Forced = true;
            bool unused = pursuit.Pursuit.IsRunning;
        }

        public static bool IsPedArrested(Ped ped) => ped != null && ped.IsCuffed;

        public static void SetPedAsArrested(Ped ped, bool arrested, bool placeInCustody)
        {
            if (ped != null && arrested) Sim.Arrest(ped);
        }

        public static bool IsPedACop(Ped ped)
        {
            if (ped == null) return false;
            if (ped == Game.LocalPlayer.Character) return true;
            string model = ped.Model.Name.ToLowerInvariant();
            return model.Contains("cop") || model.Contains("sheriff") || model.Contains("swat");
        }

        /// <summary>Spawns a unit of the asked type with a driver near the place; it drives there.</summary>
        public static Vehicle RequestBackup(Vector3 position, EBackupResponseType responseType, EBackupUnitType unitType)
        {
            string model = unitType == EBackupUnitType.AirUnit ? "POLMAV" : unitType == EBackupUnitType.Firetruck ? "FIRETRUK" : "POLICE";
            string crew = unitType == EBackupUnitType.Firetruck ? "s_m_y_fireman_01" : unitType == EBackupUnitType.AirUnit ? "s_m_y_pilot_01" : "s_m_y_cop_01";
            Vehicle unit = new Vehicle(model, World.GetNextPositionOnStreet(position.Around(40f)), 0f) { IsSirenOn = responseType != EBackupResponseType.Code2 };
            Ped driver = new Ped(crew, unit.Position, 0f);
            driver.WarpIntoVehicle(unit, -1);
            driver.Tasks.DriveToPosition(position, 20f, VehicleDrivingFlags.Emergency);
            Sim.Print("lspdfr", $"Backup {unitType} ({responseType}) #{unit.Id} responding to {position.X:0} {position.Y:0} {position.Z:0}");
            return unit;
        }
    }
}
