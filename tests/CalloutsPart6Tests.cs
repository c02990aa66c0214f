/*
 * End-to-end tests that drive one callout per test through a Scene: accept it by name, move the
 * player and act with host commands such as goto, press, arrest and kill, then wait for the lines
 * the plug-in prints. Peds are found by exact model name inside Sim.Get. Tests whose callout rolls
 * a random outcome poll with Until and then follow whichever line appeared. Each test ends by
 * waiting for the host's callout-ended line, so a callout that never finishes fails as a timeout.
 */
using System;
using System.Linq;
using System.Threading;
using Rage;
using Xunit;

namespace WestCoastCallouts.Tests
{
    public class CalloutsPart6Tests
    {
        /// <summary>
        /// Returns the ids of every ped whose model name equals the text exactly; the array is
        /// empty when none exist, so the arrest and kill loops built on it then do nothing.
        /// </summary>
        private static int[] All(string model) =>
            Sim.Get(() => Sim.AllEntities.OfType<Ped>().Where(p => p.Model.Name == model).Select(p => p.Id).ToArray());

        /// <summary>
        /// Polls the condition every 100 ms and fails with "timed out" once the deadline passes;
        /// the condition is checked before the clock, so one that is already true returns at once.
        /// </summary>
        private static void Until(Func<bool> done, int seconds)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (!done()) { Assert.True(DateTime.UtcNow < until, "timed out"); Thread.Sleep(100); }
        }

        [Fact]
        public void SuspiciousHouseWatchEndsOnceTheRoutePursuitIsOver()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Suspicious House Watch");
                // North-east of the route's start, where the first entrant spawns: he turns to face
                // the officer (game heading 315) as he spots him.
                scene.Run("goto 1044.79 -433.88 65.74");
                scene.WaitFor("Suspect spotted police and is fleeing.", 10);
                // The lowest id is taken as the first entrant, which relies on ids growing in
                // spawn order; Min throws if no such ped exists yet.
                int first = All("a_m_y_business_01").Min();
                // Allows one degree either side of 315.
                Assert.InRange(Sim.Get(() => Sim.Find(first).Heading), 314f, 316f);
                // Every entrant is arrested, not just the first, before waiting for the pursuit to
                // conclude.
                foreach (int id in All("a_m_y_business_01")) scene.Run("arrest " + id);
                // Each WaitFor scans every line since the scene began, so these three waits check
                // that the lines appeared, not the order they were printed in.
                scene.WaitFor("~b~Dispatch~s~: Pursuit concluded. Code 4.", 15);
                scene.WaitFor("Callout concluded.", 5);
                scene.WaitForEnd("Suspicious House Watch", 5);
            }
        }

        [Fact]
        public void TaxiFareDisputeEndsAfterMediation()
        {
            // Sets the custom pursuit's cleanup delay to ten seconds; Scene puts its update-server
            // line in front of this text.
            using (Scene scene = new Scene("[CustomPursuit]\nCleanupDelaySeconds=10\n"))
            {
                scene.Accept("Taxi Fare Dispute");
                scene.Run("goto route");
                scene.WaitFor("to speak with the driver and passenger.", 15);
                scene.Run("press X");
                // This speaker tag shows the mediation dialogue has started after the X press.
                scene.WaitFor("~y~Police:~s~", 10);
                // The mediation (about 10 s of sleeps inside Process) ends in payment or a fight.
                Until(() => scene.Printed("Callout ended") || scene.Printed("warn them to stop fighting"), 30);
                // After the fight warning and a second X press, the fixed five-second sleep lets
                // the outcome print: a pursuit means the driver and passenger models are both
                // arrested, otherwise the passenger's payment line must follow.
                if (scene.Printed("warn them to stop fighting"))
                {
                    scene.Run("press X");
                    Thread.Sleep(5000);
                    if (scene.Printed("Pursuit procedures are active."))
                        foreach (int id in All("s_m_m_gentransport").Concat(All("a_m_m_bevhills_02"))) scene.Run("arrest " + id);
                    else
                        scene.WaitFor("The passenger decides to pay the fare.", 5);
                }
                // The 30 s end wait covers every path: payment in the first poll, payment after
                // the warning, and the arrests.
                scene.WaitForEnd("Taxi Fare Dispute", 30);
            }
        }

        [Fact]
        public void TerroristAttackEndsWhenEveryAttackerIsDown()
        {
            using (Scene scene = new Scene())
            {
                // The player starts within 30 m of the Mission Row scene, which is then not offered.
                scene.Run("goto 0 0 70");
                scene.Accept("Terrorist Attack");
                scene.Run("goto route");
                scene.WaitFor("~r~Hostiles opened fire!", 10);
                // Every ped of the four attacker models is killed; a model with no spawned peds
                // adds nothing.
                foreach (string model in new[] { "g_m_y_lost_01", "g_m_y_lost_02", "g_m_y_ballaorig_01", "g_m_y_mexgoon_02" })
                    foreach (int id in All(model)) scene.Run("kill " + id);
                scene.WaitFor("~b~Terrorist Attack~s~ concluded.", 5);
                scene.WaitForEnd("Terrorist Attack", 5);
            }
        }

        [Fact]
        public void TrafficStopBackupRollsAnOutcomeAfterTheTalk()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Traffic Stop Backup");
                scene.Run("goto route");
                scene.WaitFor("~y~Officer is waiting for backup.", 10);
                scene.Run("wait 2500");
                // The player talks from north-east of the officer, who turns to face him (game heading 315).
                int officer = All("s_m_y_cop_01").Single();
                // Game X grows east and Y north, so an officer at (100, 200, 30) puts the player
                // at (103, 203, 30).
                Vector3 at = Sim.Get(() => Sim.Find(officer).Position) + new Vector3(3f, 3f, 0f);
                // Invariant formatting keeps a dot as the decimal separator whatever the machine's
                // culture, so the host reads the coordinates the same way everywhere.
                scene.Run(FormattableString.Invariant($"goto {at.X} {at.Y} {at.Z}"), "press X");
                scene.WaitFor("~b~Officer:~s~", 10);
                Assert.InRange(Sim.Get(() => Sim.Find(officer).Heading), 314f, 316f);
                // Each of the four written outcomes can come.
                Until(() => new[] { "complying.", "fleeing!", "resisting!", "speeding off!" }.Any(o => scene.Printed("Driver is " + o)), 25);
                // Every roll ends at once when the suspect driver is down.
                foreach (int id in All("a_m_m_business_01")) scene.Run("kill " + id);
                scene.WaitFor("~b~Traffic Stop Backup~s~ concluded.", 5);
                scene.WaitForEnd("Traffic Stop Backup", 5);
            }
        }

        [Fact]
        public void VehicleAccidentEndsAfterTheConfession()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Vehicle Accident");
                scene.Run("goto route");
                scene.WaitFor("~b~Witnesses:~s~ Please help us figure out who caused the accident.", 10);
                // Talks to each driver-model ped in turn until one confesses or a vehicle
                // explodes.
                foreach (int id in All("a_m_m_business_01"))
                {
                    // Counting driver lines first lets the wait below notice a new reply, even
                    // though earlier drivers' lines are still in Lines.
                    int before = scene.Lines.Count(l => l.Contains("~o~Driver: ~s~"));
                    scene.Run("goto " + id, "press X");
                    Until(() => scene.Lines.Count(l => l.Contains("~o~Driver: ~s~")) > before || scene.Printed("Callout ended"), 10);
                    scene.Run("wait 5500");
                    // Breaking here stops the loop from talking to the remaining drivers after the
                    // callout has already moved on.
                    if (scene.Printed("Confession complete.") || scene.Printed("A vehicle exploded!")) break;
                }
                // A burning wreck may explode first, which ends the callout by itself.
                if (!scene.Printed("A vehicle exploded!")) scene.Run("press End");
                scene.WaitFor("~b~Vehicle Accident~s~ concluded.", 5);
                scene.WaitForEnd("Vehicle Accident", 5);
            }
        }

        [Fact]
        public void VipConvoyDrivesThroughTheWaypointsToTheDestination()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("VIP Convoy Escort");
                scene.Run("goto route", "press X");
                scene.WaitFor("~g~Escort started.", 5);
                // Find matches the model name as a case-insensitive substring and returns the
                // first matching entity's id.
                scene.Run("enter " + scene.Find("TAILGATER"));
                // WP2 lies off the straight line to WP3; the index reaches WP3 only if the car drove to WP2.
                scene.WaitFor("[VIPConvoyEscort] WP 3/13", 30);
                // The rest of the drive takes about two minutes; the player carries the car the rest of the way.
                scene.Run("goto 208.95 -946.04 23.75");
                scene.WaitFor("~b~Dispatch:~s~ Escort complete. You may clear the area.", 5);
                scene.WaitForEnd("VIP Convoy Escort", 5);
            }
        }

        [Fact]
        public void WrongParkedVehiclesEndsAfterTheTow()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Wrong Parked Vehicles");
                scene.Run("goto route");
                scene.WaitFor("Press E / Context key to request tow", 5);
                scene.Run("press E");
                scene.WaitFor("~b~Tow truck requested.", 5);
                scene.WaitFor("~b~Wrong Parked Vehicles~s~ concluded.", 10);
                scene.WaitForEnd("Wrong Parked Vehicles", 5);
            }
        }

        [Fact]
        public void WrongParkedVehiclesEndedBeforeArrivalLeavesNoRoute()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Wrong Parked Vehicles");
                scene.Run("wait 500", "press End");
                scene.WaitForEnd("Wrong Parked Vehicles", 5);
                // A null route target means no route blip was left behind when the callout ended
                // before the player arrived.
                Assert.Null(Sim.Get(() => Sim.RouteTarget));
            }
        }
    }
}
