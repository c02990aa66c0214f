/*
 * Runs a configurable pursuit callout. Before the callout is shown, it picks a street point near
 * the player and may decline based on config or a chance roll. On acceptance, it spawns a tuned
 * suspect car with a driver and optional passengers, hands them to an LSPDFR pursuit, and polls
 * the outcome on a separate fiber. The calloutRunning flag is shared by that loop, EndPursuit and
 * End, so whichever ends the callout first stops the loop. End schedules a delayed cleanup that
 * releases or deletes the spawned entities.
 */
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;
using System;
using System.Collections.Generic;

namespace WestCoastCallouts.Callouts
{
    [CalloutInfo("Custom Pursuit", CalloutProbability.Medium)]
    public class CustomPursuit : Callout
    {
        private Vehicle suspectVehicle;
        private Ped suspectDriver;
        /// <summary>
        /// Holds only passengers that spawned and were seated. CleanupEntities clears it after
        /// releasing their persistence.
        /// </summary>
        private readonly List<Ped> suspectPassengers = new List<Ped>();

        private LHandle pursuit;
        /// <summary>
        /// MainLoop uses this as its run condition. It is set on acceptance and cleared by End or
        /// EndPursuit, which is how the loop learns the callout is over.
        /// </summary>
        private bool calloutRunning;
        /// <summary>
        /// Set only once StartPursuit has finished, so MainLoop skips its end checks until the
        /// pursuit handle is valid.
        /// </summary>
        private bool pursuitCreated;
        private Vector3 spawnPoint;

        public override bool OnBeforeCalloutDisplayed()
        {
            // Returning false keeps the callout from being offered. The chance roll only happens
            // when the callout is enabled.
            if (!PluginConfig.CustomPursuitEnabled) return false;
            if (!PluginConfig.RollChance(PluginConfig.CustomPursuitChance)) return false;

            // Picks a random point up to 500 units from the player and snaps it to a street
            // position so the car spawns on a road.
            spawnPoint = World.GetNextPositionOnStreet(Game.LocalPlayer.Character.Position.Around(500f));

            ShowCalloutAreaBlipBeforeAccepting(spawnPoint, 40f);
            AddMinimumDistanceCheck(30f, spawnPoint);

            CalloutMessage = "Custom Pursuit";
            CalloutPosition = spawnPoint;

            Functions.PlayScannerAudioUsingPosition("WE_HAVE CRIME_RESIST_ARREST IN_OR_ON_POSITION", spawnPoint);
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            calloutRunning = true;

            // On a failed spawn, End still runs so its delayed cleanup handles whatever was
            // already created, and returning false rejects the callout.
            if (!SpawnSuspects())
            {
                End();
                return false;
            }

            StartPursuit();

            Game.DisplayNotification("~b~West Coast Callouts~w~\nCustom pursuit started.");
            // The loop runs on its own fiber so acceptance returns at once.
            GameFiber.StartNew(MainLoop);

            return base.OnCalloutAccepted();
        }

        private bool SpawnSuspects()
        {
            suspectVehicle = new Vehicle("BUFFALO", spawnPoint);
            if (suspectVehicle == null || !suspectVehicle.Exists()) return false;

            suspectVehicle.IsPersistent = true;
            suspectVehicle.TopSpeed = PluginConfig.PursuitVehicleTopSpeed;
            suspectVehicle.EngineHealth = PluginConfig.PursuitVehicleEngineHealth;
            suspectVehicle.CanTiresBurst = !PluginConfig.PursuitVehicleBulletproofTires;

            if (PluginConfig.PursuitVehicleStrongEngine)
            {
                // The mod kit is installed before the engine mod count is read.
                suspectVehicle.Mods.InstallModKit();
                if (suspectVehicle.Mods.EngineModCount > 0)
                {
                    // Clamps the configured engine index into the available range. With 4 engine
                    // mods, 7 becomes 3 and -2 becomes 0.
                    int maxEngineIndex = suspectVehicle.Mods.EngineModCount - 1;
                    int engineIndex = PluginConfig.PursuitVehicleEngineModIndex;
                    if (engineIndex < 0) engineIndex = 0;
                    if (engineIndex > maxEngineIndex) engineIndex = maxEngineIndex;
                    suspectVehicle.Mods.EngineModIndex = engineIndex;
                }
            }

            // A negative armor index turns armor off, so only the upper bound needs clamping. With
            // 5 armor mods, 9 becomes 4.
            if (PluginConfig.PursuitVehicleArmorModIndex >= 0)
            {
                suspectVehicle.Mods.InstallModKit();
                if (suspectVehicle.Mods.ArmorModCount > 0)
                {
                    int maxArmorIndex = suspectVehicle.Mods.ArmorModCount - 1;
                    int armorIndex = PluginConfig.PursuitVehicleArmorModIndex;
                    if (armorIndex > maxArmorIndex) armorIndex = maxArmorIndex;
                    suspectVehicle.Mods.ArmorModIndex = armorIndex;
                }
            }

            suspectDriver = suspectVehicle.CreateRandomDriver();
            if (suspectDriver == null || !suspectDriver.Exists()) return false;

            suspectDriver.IsPersistent = true;
            // Keeps the driver's tasks from being overridden by ambient reactions.
            suspectDriver.BlockPermanentEvents = true;

            if (PluginConfig.PursuitDriverCanShoot)
            {
                suspectDriver.Inventory.GiveNewWeapon("WEAPON_PISTOL", 200, true);
            }

            if (PluginConfig.AllowPassengers)
            {
                // The upper bound of Next is exclusive, hence the +1. Min 1 and Max 3 yield 1 to
                // 3, and the result is then capped at four and at the seats actually free.
                int passengerCount = new Random().Next(PluginConfig.MinPassengers, PluginConfig.MaxPassengers + 1);
                passengerCount = Math.Min(passengerCount, 4);
                passengerCount = Math.Min(passengerCount, suspectVehicle.FreePassengerSeatsCount);

                for (int i = 0; i < passengerCount; i++)
                {
                    // The free seat is looked up anew on each pass because every warp fills one. A
                    // null or negative index means no seat remains and stops the loop.
                    int? seatNullable = suspectVehicle.GetFreePassengerSeatIndex();
                    if (seatNullable == null) break;

                    int seat = seatNullable.Value;
                    if (seat < 0) break;

                    Ped passenger = new Ped(spawnPoint);
                    // A failed spawn skips only that passenger, so fewer may board than were
                    // counted.
                    if (passenger == null || !passenger.Exists()) continue;

                    passenger.IsPersistent = true;
                    passenger.BlockPermanentEvents = true;
                    passenger.WarpIntoVehicle(suspectVehicle, seat);

                    if (PluginConfig.PassengerCanShoot)
                    {
                        passenger.Inventory.GiveNewWeapon("WEAPON_MICROSMG", 300, true);
                    }

                    suspectPassengers.Add(passenger);
                }
            }

            return true;
        }

        private void StartPursuit()
        {
            pursuit = Functions.CreatePursuit();
            // The driver needs no existence check here because SpawnSuspects already returned
            // false without him.
            Functions.AddPedToPursuit(pursuit, suspectDriver);

            foreach (Ped passenger in suspectPassengers)
            {
                if (passenger != null && passenger.Exists())
                {
                    Functions.AddPedToPursuit(pursuit, passenger);
                }
            }

            Functions.SetPursuitIsActiveForPlayer(pursuit, true);

            // Any level above zero requests one local pursuit unit at the car's position. The
            // level's size is not otherwise used here.
            if (PluginConfig.BackupResponseLevel > 0)
            {
                Functions.RequestBackup(suspectVehicle.Position, LSPD_First_Response.EBackupResponseType.Pursuit, LSPD_First_Response.EBackupUnitType.LocalUnit);
            }

            pursuitCreated = true;
        }

        private void MainLoop()
        {
            while (calloutRunning)
            {
                GameFiber.Wait(250);

                if (PluginConfig.EnableDebugEndKey)
                {
                    // This check runs before the pursuit checks, so the key works even before
                    // pursuitCreated is set. End clears calloutRunning, so the EndPursuit after
                    // the loop shows no Code 4 notice.
                    if (Game.IsKeyDownRightNow(PluginConfig.DebugEndKey) ||
                        (PluginConfig.EnableControllerBindings && Game.IsControlPressed(0, PluginConfig.DebugEndController)))
                    {
                        Game.DisplayNotification("~y~Callout ended manually.");
                        End();
                        break;
                    }
                }

                if (!pursuitCreated) continue;

                // While the pursuit runs the loop stops only when the driver is gone or dead; once
                // it has ended, also when he is arrested. Leaving the loop always leads to EndPursuit.
                if (Functions.IsPursuitStillRunning(pursuit))
                {
                    if (suspectDriver == null || !suspectDriver.Exists())
                    {
                        break;
                    }

                    if (suspectDriver.IsDead)
                    {
                        break;
                    }
                }
                else
                {
                    if (suspectDriver == null || !suspectDriver.Exists())
                    {
                        break;
                    }

                    if (suspectDriver.IsDead || Functions.IsPedArrested(suspectDriver))
                    {
                        break;
                    }
                }
            }

            EndPursuit();
        }

        private void CleanupEntities()
        {
            // Only dead suspects are deleted here. Living ones stay in the world.
            if (PluginConfig.DeleteDeadBodiesAfterEnd)
            {
                if (suspectDriver != null && suspectDriver.Exists() && suspectDriver.IsDead)
                {
                    suspectDriver.Delete();
                }

                foreach (Ped passenger in suspectPassengers)
                {
                    if (passenger != null && passenger.Exists() && passenger.IsDead)
                    {
                        passenger.Delete();
                    }
                }
            }

            // Suspects still present are released from persistence so the game may despawn them in
            // its normal way.
            foreach (Ped passenger in suspectPassengers)
            {
                if (passenger != null && passenger.Exists())
                {
                    passenger.IsPersistent = false;
                }
            }

            if (suspectDriver != null && suspectDriver.Exists())
            {
                suspectDriver.IsPersistent = false;
            }

            // Cleared after both loops, so a repeated cleanup finds no passengers to touch.
            suspectPassengers.Clear();

            // The car is either deleted or, like the peds, only released from persistence.
            if (PluginConfig.DeletePursuitVehicleAfterEnd)
            {
                if (suspectVehicle != null && suspectVehicle.Exists())
                {
                    suspectVehicle.Delete();
                }
            }
            else
            {
                if (suspectVehicle != null && suspectVehicle.Exists())
                {
                    suspectVehicle.IsPersistent = false;
                }
            }
        }

        private void EndPursuit()
        {
            // This guard makes EndPursuit do nothing after a manual or external End, so the Code 4
            // notice appears only when the loop itself ends the callout.
            if (!calloutRunning) return;
            calloutRunning = false;

            Game.DisplayNotification("~g~Code 4.~w~ Pursuit concluded.");
            End();
        }

        public override void End()
        {
            // Clearing the flag here stops MainLoop at its next 250 ms check, whichever path
            // called End.
            calloutRunning = false;

            // Cleanup waits on a separate fiber so End returns at once. A setting of 10 seconds
            // waits 10000 ms before any entity is touched.
            GameFiber.StartNew(delegate
            {
                GameFiber.Wait(PluginConfig.CleanupDelaySeconds * 1000);
                CleanupEntities();
            });

            base.End();
        }
    }
}
