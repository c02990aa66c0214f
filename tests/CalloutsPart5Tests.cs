/*
 * Covers more callouts, each run in a fresh Scene. Some tests restart the callout in a loop until
 * a random outcome comes up, and a cap on tries fails the test. PedAt and Occupants turn positions
 * and vehicles into the ped ids that the scripted goto, arrest, kill and delete commands take.
 * Besides the end messages, tests check what a callout leaves behind: whether peds, vehicles and
 * bodies stay persistent or are removed, and whether the player's patrol car is kept.
 */
using System;
using System.Linq;
using System.Threading;
using Rage;
using Xunit;

namespace WestCoastCallouts.Tests
{
    public class CalloutsPart5Tests
    {
        /// <summary>The id of the ped standing (not seated) within a metre of the spot, the player left out.</summary>
        private static int PedAt(Scene scene, Vector3 spot, float within = 1f) =>
            scene.Find("", e => e is Ped p && p != Sim.Player.Character && p.CurrentVehicle == null && p.DistanceTo(spot) < within);

        /// <summary>The ids of the peds seated in the vehicle, driver first.</summary>
        private static int[] Occupants(int vehicle) =>
            Sim.Get(() => Sim.AllEntities.OfType<Ped>().Where(p => p.CurrentVehicle == Sim.Find(vehicle)).OrderBy(p => p.SeatIndex).Select(p => p.Id).ToArray());

        [Fact]
        public void SolicitationOrderAwayEndsAfterTheDialogue()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Solicitation");
                // The hooker is the on-foot ped at the route target.
                int hooker = PedAt(scene, Scene.RouteTarget());
                // Y orders her away, which should lead to the fixed dialogue and a conclusion
                // without any failure.
                scene.Run("goto " + hooker, "press Y");
                scene.WaitFor("~b~Officer:~s~ Move along. Do not cause trouble here.", 5);
                scene.WaitFor("~o~Hooker:~s~ Fine officer.", 5);
                scene.WaitFor("~b~Solicitation~s~ concluded.", 10);
                scene.WaitForEnd("Solicitation", 5);
                Assert.False(scene.Printed("~r~Solicitation~s~ failed."));
            }
        }

        [Fact]
        public void SolicitationTalkDoesNotUseUpTheLoiterGrace()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Solicitation");
                int hooker = PedAt(scene, Scene.RouteTarget());
                // X starts a talk instead, and either of the two outcomes that follow is accepted.
                scene.Run("goto " + hooker, "press X");
                scene.WaitFor("~o~Hooker:~s~ ", 5);
                scene.WaitForAny(5, "~y~The girl is going to the car.", "~g~Girl is waiting for another car.");
                // Five seconds of dialogue later, the countdown goes on from where it stood.
                scene.Run("wait 1200");
                // Reads the most recent countdown line. A value of 7 or 6 allows for timing jitter
                // around the wait.
                string countdown = scene.Lines.Last(l => l.Contains("Leave the area: ~y~"));
                Assert.True(countdown.Contains("~y~7~s~") || countdown.Contains("~y~6~s~"), countdown);
                // Moves the player to a fixed point and presses End. The manual end must not count
                // as a failure either.
                scene.Run("goto 425 -980 30", "press End");
                scene.WaitFor("~y~Callout ended manually.", 5);
                scene.WaitForEnd("Solicitation", 5);
                Assert.False(scene.Printed("~r~Solicitation~s~ failed."));
            }
        }

        [Fact]
        public void SolicitationReleasesADeclinedCarWhenTheNextOneComes()
        {
            // She accepts about one car in three, so the callout is started again until she declines.
            for (int tries = 1; ; tries++)
            {
                // Twelve tries are the cap on restarting before the test fails.
                Assert.True(tries <= 12, "She never declined a car");
                using (Scene scene = new Scene())
                {
                    scene.Accept("Solicitation");
                    // The client car is a vehicle with a driver. Its driver's id is taken through
                    // Occupants before the girl decides.
                    int car = scene.Find("", e => e is Vehicle v && v.Driver != null);
                    int driver = Occupants(car)[0];
                    scene.WaitFor("~y~Client vehicle stopped near the girl.", 20);
                    // An accepted ride skips to the next try, and the scene is disposed on the
                    // way.
                    if (scene.WaitForAny(5, "~y~Girl declined. Waiting for another car.", "~g~Girl accepted the ride.") != "~y~Girl declined. Waiting for another car.") continue;
                    // Once the next client car has spawned, the declined car and its driver must
                    // no longer be persistent.
                    scene.Mark();
                    scene.WaitFor("SpawnClientVehicle done", 10);
                    Assert.False(Sim.Get(() => Sim.Find(car).IsPersistent || Sim.Find(driver).IsPersistent));
                    scene.Run("press End");
                    scene.WaitForEnd("Solicitation", 5);
                    return;
                }
            }
        }

        [Fact]
        public void StolenBankMoneyVehicleEndsWhenTheDriverDies()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Stolen Bank Money Vehicle");
                // The driver is the first occupant of the STOCKADE.
                int driver = Occupants(scene.Find("STOCKADE"))[0];
                scene.Run("goto route");
                scene.WaitFor("~y~Stolen bank money vehicle in sight.", 5);
                scene.WaitFor("~r~Pursuit initiated.", 5);
                scene.Run("kill " + driver);
                scene.WaitFor("~b~Stolen Bank Money Vehicle~s~ concluded.", 5);
                scene.WaitForEnd("Stolen Bank Money Vehicle", 5);
            }
        }

        [Fact]
        public void StolenPoliceVehicleEndsWhenTheArrestsEndThePursuit()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Stolen Police Vehicle");
                Vector3 spot = Scene.RouteTarget();
                // The stolen car is the vehicle within a metre of the route target, and all its
                // occupants count as suspects.
                int[] suspects = Occupants(scene.Find("", e => e is Vehicle && e.DistanceTo(spot) < 1f));
                scene.Run("goto route");
                scene.WaitFor("~y~Stolen police vehicle in sight.", 5);
                scene.WaitFor("~r~Pursuit initiated.", 5);
                scene.Run(suspects.Select(id => "arrest " + id).ToArray());
                // Arresting every occupant ends the pursuit before the callout concludes.
                scene.WaitFor("[lspdfr] Pursuit ended", 5);
                scene.WaitFor("~b~Stolen Police Vehicle~s~ concluded.", 5);
                scene.WaitForEnd("Stolen Police Vehicle", 5);
            }
        }

        [Fact]
        public void StoreRobberyEndsWhenTheRobberDiesAndHisBodyIsRemovedLater()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Store Robbery");
                Vector3 spot = Scene.RouteTarget();
                // The robber stands within 5 of the spot and is the one business-model ped who is
                // not cowering.
                int robber = scene.Find("a_m_m_business_01", e => e.DistanceTo(spot) < 5f && ((Ped)e).CurrentTask != "cower");
                scene.Run("goto route");
                scene.WaitFor("~y~Stop the robbery.", 5);
                scene.Run("kill " + robber);
                scene.WaitFor("~r~One of the involved people is dead.", 5);
                scene.WaitFor("~b~Store Robbery~s~ concluded.", 5);
                scene.WaitForEnd("Store Robbery", 5);
                // The body must still exist just after the end and be gone after the longer wait.
                Assert.True(Sim.Get(() => Sim.Find(robber) != null));
                scene.Run("wait 10500");
                Assert.True(Sim.Get(() => Sim.Find(robber) == null));
            }
        }

        [Fact]
        public void StoreRobberyVehicleEscapeLeavesThePlayersCar()
        {
            // The talk outcome is rolled among four, so the callout is started again until the
            // robber goes for a vehicle.
            for (int tries = 1; ; tries++)
            {
                // After 25 tries without a vehicle escape the test fails.
                Assert.True(tries <= 25, "No vehicle escape rolled");
                using (Scene scene = new Scene())
                {
                    scene.Accept("Store Robbery");
                    int patrolCar = scene.Find("POLICE");
                    // The player drives the patrol car to the scene and gets out, leaving it
                    // parked there.
                    scene.Run("enter " + patrolCar, "goto route", "exit");
                    scene.WaitFor("~y~Stop the robbery.", 5);
                    scene.Run("press X");
                    string outcome = scene.WaitForAny(15, "~g~Robber is surrendering.", "~r~Robber is engaging officers!", "~r~Robber is fleeing on foot!",
                        "~r~Robber is trying to escape in a vehicle!", "~r~No vehicle available. Robber fleeing on foot.");
                    // Outcomes without the word vehicle are retried. A vehicle outcome must be the
                    // no-vehicle one, so the robber does not take the player's car.
                    if (!outcome.Contains("vehicle")) continue;
                    Assert.Equal("~r~No vehicle available. Robber fleeing on foot.", outcome);
                    scene.Run("press End");
                    scene.WaitForEnd("Store Robbery", 5);
                    // The player's patrol car stays persistent after the end.
                    Assert.True(Sim.Get(() => Sim.Find(patrolCar).IsPersistent));
                    return;
                }
            }
        }

        [Fact]
        public void StructureFireEndsOnceTheLastVictimReachesTheAmbulanceAfterTheFireIsOut()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Structure Fire");
                Vector3 centre = Scene.RouteTarget();
                // Victims are the business-model peds within 30 of the fire centre.
                int[] victims = Sim.Get(() => Sim.AllEntities.OfType<Ped>().Where(p => p.Model.Name == "a_m_y_business_01" && p.DistanceTo(centre) < 30f).Select(p => p.Id).ToArray());
                // Time of arrival at the scene, used below to time the extinguish.
                DateTime arrived = DateTime.UtcNow;
                foreach (int victim in victims)
                {
                    scene.Mark();
                    scene.Run("goto " + victim, "press X");
                    scene.WaitFor("~b~You:~s~ I've got you. Head to the ambulance right over there.", 5);
                    // The wait gives each rescued victim time to start walking before the next one
                    // is reached.
                    scene.Run("wait 4500");
                }
                // Spreading stops 12 s after the player first came near; the fire goes out well
                // before the victims, walking, reach the ambulance.
                scene.Run($"goto {centre.X} {centre.Y} {centre.Z}", "wait " + Math.Max(0, (int)(arrived.AddSeconds(13) - DateTime.UtcNow).TotalMilliseconds), "extinguish");
                // The rescue count must reach the number of victims found at the start.
                scene.WaitFor($"~g~Victim Rescued!~s~ ({victims.Length}/{victims.Length})", 60);
                scene.WaitFor("~g~Scene Secure:~s~ Fire is out and all victims are safe.", 5);
                scene.WaitForEnd("Structure Fire", 5);
                // The fire trucks, police cars, ambulance and their crews are released.
                Assert.False(Sim.Get(() => Sim.AllEntities.Any(e => e != Sim.Player.Character && e.DistanceTo(centre) < 150f && e.IsPersistent)));
            }
        }

        [Fact]
        public void SuspiciousCargoInspectionEndsWhenTheDriverIsInCustody()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Suspicious Cargo Inspection");
                int truck = scene.Find("phantom");
                int driver = scene.Find("s_m_m_trucker_01");
                scene.Run("goto " + truck, "press X");
                // The walk-around prompt is allowed longer than most messages to appear after X is
                // pressed at the truck.
                scene.WaitFor("~y~Walk around the trailer and inspect the cargo area.", 20);
                scene.Run("press E");
                scene.WaitFor("Inspecting cargo...", 5);
                // Inspection ends either in a pursuit prompt, which needs the driver arrested, or
                // straight in completion.
                if (scene.WaitForAny(20, "~s~ to start pursuit, or wait.", "Suspicious Cargo Inspection completed.") != "Suspicious Cargo Inspection completed.")
                {
                    scene.Run("arrest " + driver);
                    scene.WaitFor("~b~Dispatch:~s~ Suspect is in custody.", 5);
                }
                scene.WaitFor("Suspicious Cargo Inspection completed.", 5);
                scene.WaitForEnd("Suspicious Cargo Inspection", 5);
            }
        }

        [Fact]
        public void SuspiciousCargoInspectionEndsOnTheDebugKeyAndOnALostTrailer()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Suspicious Cargo Inspection");
                scene.Run("wait 200", "press End");
                scene.WaitFor("Suspicious Cargo Inspection ended by debug.", 5);
                scene.WaitForEnd("Suspicious Cargo Inspection", 5);
                // The debug End key ends the callout and removes the truck.
                Assert.False(Sim.Get(() => Sim.AllEntities.Any(e => e.Model.Name == "phantom")));
            }
            using (Scene scene = new Scene())
            {
                scene.Accept("Suspicious Cargo Inspection");
                // Deleting the trailer ends the callout, and both the truck and its driver must
                // then be gone.
                scene.Run("wait 200", "delete " + scene.Find("trailers"));
                scene.WaitForEnd("Suspicious Cargo Inspection", 5);
                Assert.False(Sim.Get(() => Sim.AllEntities.Any(e => e.Model.Name == "phantom" || e.Model.Name == "s_m_m_trucker_01")));
            }
        }

        [Fact]
        public void SuspiciousPersonEndsWhenTheSuspectDiesOrIsArrested()
        {
            // Killing and arresting are each checked in a fresh scene.
            foreach (string deed in new[] { "kill ", "arrest " })
            {
                using (Scene scene = new Scene())
                {
                    scene.Accept("Suspicious Person");
                    int suspect = PedAt(scene, Scene.RouteTarget());
                    scene.Run("goto route");
                    scene.WaitFor("~b~Officer: ~s~", 5);
                    scene.Run(deed + suspect);
                    scene.WaitFor("~b~Suspicious Person~s~ concluded.", 5);
                    scene.WaitForEnd("Suspicious Person", 5);
                    // Neither deed may start a pursuit.
                    Assert.False(scene.Printed("Pursuit started"));
                }
            }
        }
    }
}
