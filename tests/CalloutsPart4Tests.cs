/*
 * Runs further callouts through Scene, driving them with scripted commands and waiting for their
 * printed messages. SceneDrivers collects the ids of peds seated in non-emergency cars, and
 * several tests use those ids to pick whom to arrest or kill. TaskOf reads a ped's current task
 * string so that the AI behaviour can be compared with expected literals. One test passes a
 * settings string to Scene to turn the debug End key off. Another starts fresh scenes in a loop
 * until a random scenario comes up.
 */
using System;
using System.Linq;
using System.Threading;
using Rage;
using Xunit;

namespace WestCoastCallouts.Tests
{
    public class CalloutsPart4Tests
    {
        /// <summary>Ids of the peds seated in a car that is not city-life emergency traffic.</summary>
        private static int[] SceneDrivers() =>
            Sim.Get(() => Sim.AllEntities.OfType<Ped>()
                .Where(p => p.CurrentVehicle != null && p.CurrentVehicle.Model.Name != "POLICE" && p.CurrentVehicle.Model.Name != "AMBULANCE")
                .Select(p => p.Id).ToArray());

        /// <summary>
        /// Casts to Ped, so the id must be a ped. The returned string is compared against literals
        /// such as "fight #" followed by an id.
        /// </summary>
        private static string TaskOf(int id) => Sim.Get(() => ((Ped)Sim.Find(id)).CurrentTask);

        [Fact]
        public void RoadRageEndsOnceBothDriversAreDownAndNotOnAnEndKeyTurnedOff()
        {
            // The settings text turns the debug End key off, so the End press below must leave the
            // callout running.
            using (Scene scene = new Scene("[Debug]\nEnableDebugEndKey=false\n"))
            {
                scene.Accept("Road Rage");
                scene.WaitFor("Road rage reported.", 5);
                int[] drivers = SceneDrivers();
                // Exactly two civilian drivers must be seated for this callout.
                Assert.Equal(2, drivers.Length);
                scene.Run("goto route");
                scene.WaitFor("~o~Driver 1:~s~", 5);
                // End is pressed and one driver is killed. With the other driver still up, the
                // callout must not have ended, which shows that neither the key nor a single
                // casualty closes it.
                scene.Run("press End", "wait 400", "kill " + drivers[0], "wait 400");
                Assert.False(scene.Printed("Callout ended: Road Rage"));
                // Arresting the second driver leaves both down, which is the end condition.
                scene.Run("arrest " + drivers[1]);
                scene.WaitFor("~g~Road Rage callout ended.", 5);
                scene.WaitForEnd("Road Rage", 5);
            }
        }

        [Fact]
        public void RoadRageWarningOutcomeKeepsTheDriversOnTheirTarget()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Road Rage");
                scene.WaitFor("Road rage reported.", 5);
                int[] drivers = SceneDrivers();
                scene.Run("goto route");
                scene.WaitFor("[help] ~y~Talk X", 15);
                // Each dialogue stage is opened with Mark and then an X press, and the next line
                // or prompt is awaited before going on.
                scene.Mark();
                scene.Run("press X");
                scene.WaitFor("~o~Driver 1:~s~ ", 5);
                scene.Mark();
                scene.Run("wait 800", "press X");
                scene.WaitFor("~o~Driver 2:~s~ ", 5);
                scene.WaitFor("[help] ~y~Stop Fight X", 5);
                scene.Mark();
                scene.Run("press X");
                scene.WaitFor("[help] ~y~Pursuit B", 5);
                // Whether Driver 2 spoke again after the stop-fight press decides the outcome
                // under test, and with it the task driver 1 should end up with.
                bool turnedOnPolice = scene.Printed("~o~Driver 2:~s~ ");
                scene.Run("wait 1500");
                // If Driver 2 turned on the police, driver 1 should fight hated targets. Otherwise
                // he keeps fighting driver 2: for example, if drivers[1] is 17, the expected task
                // is "fight #17".
                string expected = turnedOnPolice ? "fight hated targets" : "fight #" + drivers[1];
                Assert.Equal(expected, TaskOf(drivers[0]));
                // With default settings, End closes the callout here.
                scene.Run("press End");
                scene.WaitForEnd("Road Rage", 5);
            }
        }

        [Fact]
        public void RecklessDrivingPursuitEndsWithTheArrest()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Reckless Driving");
                int car = scene.Find("SULTAN");
                // Single throws unless exactly one civilian driver is seated, so this also checks
                // that the reckless car carries one occupant.
                int driver = SceneDrivers().Single();
                // The player reaches the SULTAN and presses B, which starts the pursuit.
                scene.Run("goto " + car, "press B");
                scene.WaitFor("~r~Pursuit started.", 5);
                scene.Run("arrest " + driver);
                scene.WaitFor("~g~Suspect neutralized.", 5);
                scene.WaitFor("~b~Reckless Driving~s~ ended.", 5);
                scene.WaitForEnd("Reckless Driving", 5);
            }
        }

        [Fact]
        public void OrganisedStreetRaceEndsWhenEveryRacerIsArrested()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Organised Street Race");
                scene.WaitFor("Multiple vehicles racing.", 5);
                int[] drivers = SceneDrivers();
                // The race spawns between two and four civilian drivers.
                Assert.InRange(drivers.Length, 2, 4);
                scene.Run("goto route");
                scene.WaitFor("~y~Street race spotted.", 5);
                scene.WaitFor("~r~Pursuit initiated.", 5);
                // Every racer is arrested in one Run call, and only then is the conclusion
                // awaited.
                scene.Run(drivers.Select(d => "arrest " + d).ToArray());
                scene.WaitFor("~b~Organised Street Race~s~ concluded.", 5);
                scene.WaitForEnd("Organised Street Race", 5);
            }
        }

        [Fact]
        public void PersonWithKnifeOrderedToPutTheKnifeDownIsArrestedOrKilled()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Person With Knife");
                scene.WaitFor("attacking civilians with a knife.", 5);
                Vector3 spot = Scene.RouteTarget();
                // The suspect is found by the "a_" model text and must be a ped standing within a
                // metre of the route target.
                int suspect = scene.Find("a_", e => e is Ped && e.Position.DistanceTo(spot) < 1f);
                scene.Run("goto route");
                scene.WaitFor("~r~Suspect attacking nearby civilians!", 5);
                // Y orders the suspect to put the knife down. His reply line comes first, and the
                // outcome follows it.
                scene.Run("press Y");
                scene.WaitFor("~o~Suspect:~s~ ", 5);
                // The short sleep lets the outcome line be printed before Printed checks for it.
                Thread.Sleep(200);
                if (scene.Printed("~g~Suspect complied."))
                {
                    scene.Run("arrest " + suspect);
                    scene.WaitFor("~g~Situation under control.", 5);
                }
                else
                {
                    // If the suspect did not comply, he must be attacking the officer; no third
                    // outcome is accepted.
                    Assert.True(scene.Printed("~r~Suspect attacking officer!"));
                    scene.Run("kill " + suspect);
                    scene.WaitFor("~b~Suspect neutralized.", 5);
                }
                scene.WaitFor("~b~Person With Knife~s~ concluded.", 5);
                scene.WaitForEnd("Person With Knife", 5);
            }
        }

        [Fact]
        public void PetrolTheftEndsWhenTheDriverIsKilled()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Petrol Theft");
                scene.WaitFor("Possible fuel theft", 5);
                // Exactly one civilian driver, the petrol thief, must be seated when the theft is
                // reported.
                int driver = SceneDrivers().Single();
                scene.Run("goto route");
                scene.WaitFor("~y~Shopkeeper spotted you.", 5);
                scene.Run("kill " + driver);
                scene.WaitFor("~b~Petrol Theft~s~ concluded.", 5);
                scene.WaitForEnd("Petrol Theft", 5);
            }
        }

        [Fact]
        public void ShopliftingEndsWhenTheOffenderIsKilled()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Shoplifting");
                scene.WaitFor("Shoplifting reported at", 5);
                // The offender is the business-model ped who is on foot.
                int offender = scene.Find("a_m_m_business_01", e => ((Ped)e).CurrentVehicle == null);
                scene.Run("goto route");
                scene.WaitFor("~y~Shoplifting scene located.", 5);
                scene.Run("kill " + offender);
                scene.WaitFor("~b~Shoplifting~s~ concluded.", 5);
                scene.WaitForEnd("Shoplifting", 5);
            }
        }

        [Fact]
        public void SidewalkFightEndsAfterTheOfficerStepsIn()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Sidewalk Fight");
                scene.WaitFor("Callout accepted: Sidewalk Fight", 5);
                // The short wait comes before the player moves to the scene.
                scene.Run("wait 300", "goto route");
                scene.WaitFor("~o~Person B:~s~ ", 5);
                // The E prompt has to appear before the key is pressed, otherwise the press would
                // be missed.
                scene.WaitFor("~y~E~s~ ", 5);
                scene.Run("press E");
                scene.WaitFor("~b~Sidewalk Fight~s~ concluded.", 10);
                scene.WaitForEnd("Sidewalk Fight", 5);
            }
        }

        [Fact]
        public void SidewalkFightStoppedBeforeItsTimerIsNotStartedAgain()
        {
            // Collects the tasks of every on-foot ped other than the player, which tells whether
            // the fighters are animating or fighting.
            string[] FighterTasks() => Sim.Get(() => Sim.AllEntities.OfType<Ped>()
                .Where(p => p.CurrentVehicle == null && p != Game.LocalPlayer.Character).Select(p => p.CurrentTask).ToArray());

            // Only the "fight already started" scenario, one of four rolled on accept, has the 4 to
            // 8 s fight timer; the others play animations at the start or answer the key otherwise.
            for (int attempt = 0; attempt < 30; attempt++)
                using (Scene scene = new Scene())
                {
                    scene.Accept("Sidewalk Fight");
                    // The accept time marks the start of the fight timer's window.
                    DateTime accepted = DateTime.UtcNow;
                    // An animation task right after accept means one of the scenarios without the
                    // timer came up, so this attempt is skipped. Continue inside the using still
                    // disposes the scene.
                    if (FighterTasks().Any(t => t.StartsWith("animation"))) continue;
                    scene.Run("goto route");
                    scene.WaitFor("~o~Person B:~s~ ", 5);
                    scene.Run("press E");
                    // Only a clean stop counts; a knife or a flight belongs to another scenario.
                    if (scene.WaitForAny(5, "~g~Fight stopped.", "~r~Knife pulled!", "~o~Suspect fled on foot!") != "~g~Fight stopped.") continue;
                    scene.WaitForEnd("Sidewalk Fight", 10);
                    // Sleeps until 8.5 s after accept, past the timer's upper end of 8 s. For
                    // example, after 3000 ms elapsed it sleeps 5500 ms. Math.Max stops a negative
                    // value when more than 8.5 s have already passed.
                    Thread.Sleep(Math.Max(0, 8500 - (int)(DateTime.UtcNow - accepted).TotalMilliseconds));
                    // Had the stopped fight's timer started again, a fighter would now hold a
                    // fight task.
                    Assert.DoesNotContain(FighterTasks(), t => t.StartsWith("fight"));
                    return;
                }
            // Reached only when none of the 30 attempts produced a clean stop in the timer
            // scenario.
            Assert.Fail("The scenario with the fight timer never came up.");
        }
    }
}
