/*
 * Runs callouts end to end in the simulated game. Each test accepts a callout, plays the player's
 * part with scene commands such as goto, kill, arrest, enter and key presses, then waits for the
 * notifications the callout prints and for the callout to end. The callout's own peds and vehicles
 * are picked through Sim.Get by model and seat, so they are told apart from the player, the patrol
 * car and city life's police cars and ambulances. Where the outcome is rolled at accept, the
 * callout is started again in a capped loop until the wanted branch comes up; an exhausted cap
 * fails the test.
 */
using System;
using System.Linq;
using Rage;
using Xunit;

namespace WestCoastCallouts.Tests
{
    public class CalloutsPart1Tests
    {
        /// <summary>The robbery suspect: the first ped on foot other than the player and the clerk.</summary>
        private static Ped RobberySuspect() => Sim.Get(() => Sim.AllEntities.OfType<Ped>().First(p =>
            p != Game.LocalPlayer.Character && p.Model.Name != "mp_m_shopkeep_01" && p.CurrentVehicle == null));

        /// <summary>
        /// Gives the name the stub's task invoker last recorded for the ped, such as "flee" or
        /// "hands up".
        /// </summary>
        private static string TaskOf(Ped ped) => Sim.Get(() => ped.CurrentTask);

        [Fact]
        public void ArmedStoreRobberyKilledSuspectEndsIt()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Armed Store Robbery");
                Ped suspect = RobberySuspect();
                // The bystanders told to flee leave out the suspect himself.
                Assert.NotEqual("flee", TaskOf(suspect));
                // The suspect is killed before the player goes near the scene. The callout must
                // then show the neutralized notice and the conclusion, in that order, and end.
                scene.Run("kill " + suspect.Id);
                scene.WaitFor("[notification] ~g~Suspect neutralized.", 5);
                scene.WaitFor("[notification] ~b~Armed Store Robbery~s~ concluded.", 5);
                scene.WaitForEnd("Armed Store Robbery", 5);
            }
        }

        [Fact]
        public void ArmedStoreRobberyArrestedSurrenderIsNotReleased()
        {
            // The outcome is rolled at accept, so the callout is started again until the suspect surrenders.
            for (int tries = 1; ; tries++)
            {
                // Eighty starts at most. Failing here means no real surrender was rolled in all of
                // them.
                Assert.True(tries <= 80, "No real surrender rolled");
                using (Scene scene = new Scene())
                {
                    scene.Accept("Armed Store Robbery");
                    scene.Run("goto route", "wait 200");
                    // continue leaves the using block, so this scene is disposed before the next
                    // start.
                    if (!scene.Printed("Suspect is surrendering.")) continue;
                    Ped suspect = RobberySuspect();
                    scene.Run("arrest " + suspect.Id, "wait 2500");
                    // A faked surrender is skipped as well, because only a real one leads to the
                    // checks below.
                    if (scene.Printed("faked surrender")) continue;
                    scene.WaitForEnd("Armed Store Robbery", 5);
                    // Well after the end, the arrested suspect must still be recorded with hands
                    // up and still be persistent, so the callout's end neither released him nor
                    // gave him another task.
                    scene.Run("wait 12500");
                    Assert.Equal("hands up", TaskOf(suspect));
                    Assert.True(Sim.Get(() => suspect.IsPersistent));
                    return;
                }
            }
        }

        [Fact]
        public void BrokenCarDriverGetsInAndTheTowEndsIt()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Broken Car");
                scene.Run("goto route");
                scene.WaitFor("[notification] ~b~Driver is waiting inside the car for tow assistance.", 8);
                // The broken car: neither the patrol car nor city life's police cars and ambulances.
                int car = scene.Find("", e => e is Vehicle && e.Model.Name != "POLICE" && e.Model.Name != "AMBULANCE");
                // The car is deleted rather than towed, and the callout must still conclude once
                // it is gone.
                scene.Run("delete " + car);
                scene.WaitFor("[notification] ~b~Broken Car~s~ concluded.", 5);
                scene.WaitForEnd("Broken Car", 5);
            }
        }

        [Fact]
        public void BrushFireEndsOnceTheFiresAreOut()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Brush Fire");
                // X asks for the fire department, as the notification awaited next confirms.
                scene.Run("goto route", "wait 300", "press X");
                scene.WaitFor("[notification] ~b~Fire department requested.", 5);
                // The fire trucks put nothing out: the callout waits while fires burn in range.
                scene.Run("wait 3500");
                Assert.False(scene.Printed("Callout ended"));
                // Puts out the fires, so the callout's check finds none left burning in range.
                scene.Run("extinguish");
                scene.WaitFor("[notification] ~g~Fire department has contained the brush fire.", 8);
                scene.WaitForEnd("Brush Fire", 5);
            }
        }

        [Fact]
        public void CargoShipResearchCollectedBoxIsReportedAtTheEndKey()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Cargo Ship Research");
                // The number of boxes is rolled at accept, so the test branches on whether any box
                // spawned.
                if (!Sim.Get(() => Sim.AllEntities.Any(e => e.Model.Name == "prop_cs_cardbox_01")))
                {
                    // Zero boxes were rolled: the callout closes by itself.
                    scene.WaitFor("[notification] ~b~The cargo area is clear. No contraband detected.", 5);
                    scene.WaitForEnd("Cargo Ship Research", 5);
                    return;
                }
                int box = scene.Find("prop_cs_cardbox_01");
                // Counted before collection, because with a single box the callout closes without
                // the End key.
                bool onlyBox = Sim.Get(() => Sim.AllEntities.Count(e => e.Model.Name == "prop_cs_cardbox_01")) == 1;
                // The player reaches the scene, walks to the box and presses E to collect it.
                scene.Run("goto route", "wait 200", "goto " + box, "wait 200", "press E");
                scene.WaitFor("[notification] ~g~Evidence secured. +5 secs earned!", 5);
                if (onlyBox)
                {
                    // One box was rolled: with it collected the search is over and the callout closes by itself.
                    scene.WaitFor("[notification] ~g~Recovered 1 evidence item(s).", 5);
                    scene.WaitForEnd("Cargo Ship Research", 5);
                    Assert.False(scene.Printed("Callout closed by officer."));
                    return;
                }
                // Boxes are still left, so End closes the callout. The report still counts the one
                // box collected.
                scene.Run("wait 500", "press End");
                scene.WaitFor("[notification] ~g~Recovered 1 evidence item(s).", 5);
                scene.WaitFor("[notification] ~b~Callout closed by officer.", 5);
                scene.WaitForEnd("Cargo Ship Research", 5);
            }
        }

        [Fact]
        public void CivilianAssistanceEndsWhenTheCivilianDies()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("CivilianAssistance");
                // The civilian is the first ped on foot other than the player, since city life's
                // drivers sit in cars.
                int civilian = scene.Find("", e => e is Ped p && p != Game.LocalPlayer.Character && p.CurrentVehicle == null);
                scene.Run("kill " + civilian);
                scene.WaitFor("[notification] ~g~Civilian Assistance:~s~ Callout concluded.", 5);
                scene.WaitForEnd("CivilianAssistance", 5);
            }
        }

        [Fact]
        public void CivilianAssistanceHeldTalkButtonCountsAsOnePress()
        {
            for (int tries = 1; ; tries++)
            {
                // Twenty starts at most. The out-of-gas variant is skipped and the scene
                // restarted.
                Assert.True(tries <= 20, "Only out-of-gas calls rolled");
                // The ini text turns controller bindings on, so the talk is given through the
                // Reload control.
                using (Scene scene = new Scene("[Debug]\nEnableControllerBindings=true\n"))
                {
                    scene.Accept("CivilianAssistance");
                    if (scene.Printed("Civilian Out of Gas")) continue;
                    int civilian = scene.Find("", e => e is Ped p && p != Game.LocalPlayer.Character && p.CurrentVehicle == null);
                    scene.Run("enter " + scene.Find("POLICE"), "wait 1500", "goto " + civilian, "wait 200");
                    // The talk button is held down through the talk, the answer and past the next prompt.
                    scene.Run("control Reload 18000");
                    scene.WaitFor("Tell me what is going on.", 5);
                    scene.WaitFor("to accept, or", 15);
                    // Y answers the prompt awaited just above.
                    scene.Run("press Y");
                    scene.WaitFor("[notification] Drive the civilian home.", 8);
                    scene.Run("wait 2000");
                    // The control is still held here, so the follow-up prompt must not have fired
                    // from that same hold.
                    Assert.False(scene.Printed("Come with me."));
                    // Released and pressed again, it is a new press.
                    scene.Run("wait 4000", "control Reload");
                    scene.WaitFor("Come with me.", 5);
                    return;
                }
            }
        }

        [Fact]
        public void CoastalCalloutEndsWhenAScenePedDies()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Coastal Callout");
                // The scene peds are on foot or in a boat; city life's drivers sit in police cars and ambulances.
                int ped = scene.Find("", e => e is Ped p && p != Game.LocalPlayer.Character &&
                    (p.CurrentVehicle == null || p.CurrentVehicle.Model.Name == "predator" || p.CurrentVehicle.Model.Name == "dinghy"));
                scene.Run("kill " + ped);
                scene.WaitFor("[notification] ~g~Coastal Callout completed.", 5);
                scene.WaitForEnd("Coastal Callout", 5);
            }
        }

        [Fact]
        public void CoastalStolenBoatSurrendersOnceWhenReachedWhereItMoved()
        {
            for (int tries = 1; ; tries++)
            {
                // Forty starts at most, because the kind of report is rolled.
                Assert.True(tries <= 40, "No stolen boat rolled");
                using (Scene scene = new Scene())
                {
                    scene.Accept("Coastal Callout");
                    // Waits for whichever report line the rolled scene prints, then restarts
                    // unless it is the stolen boat.
                    scene.WaitFor(" reported.", 5);
                    if (!scene.Printed("Stolen police boat reported.")) continue;
                    // The boat ids are sorted, so the lower id is entered by the player and the
                    // higher one is the boat that is chased.
                    int[] boats = Sim.Get(() => Sim.AllEntities.OfType<Vehicle>()
                        .Where(v => v.Model.Name == "predator" || v.Model.Name == "dinghy").Select(v => v.Id).OrderBy(id => id).ToArray());
                    scene.Run("enter " + boats[0], "wait 3000");
                    // First held off at 80 m, where the suspects fight but do not give up, then alongside.
                    Vector3 near = Sim.Get(() => Sim.Find(boats[1]).Position) + new Vector3(80f, 0f, 0f);
                    scene.Run(FormattableString.Invariant($"goto {near.X} {near.Y} {near.Z}"), "wait 500", "goto " + boats[1]);
                    scene.WaitFor("[notification] ~g~Suspects surrendered to marine units.", 10);
                    scene.WaitForEnd("Coastal Callout", 10);
                    // Each message appears exactly once: reaching the boat after the 80 m stop
                    // must not surrender twice or turn the passenger hostile again.
                    Assert.Single(scene.Lines, l => l.Contains("Suspects surrendered to marine units."));
                    Assert.Single(scene.Lines, l => l.Contains("Passenger is hostile."));
                    return;
                }
            }
        }

        [Fact]
        public void CustomPursuitEndsWhenTheDriverIsKilled()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Custom Pursuit");
                // The suspect car is picked by its model. First throws if it did not spawn.
                int driver = Sim.Get(() => Sim.AllEntities.OfType<Vehicle>().First(v => v.Model.Name == "BUFFALO").Driver.Id);
                scene.Run("kill " + driver);
                scene.WaitFor("[notification] ~g~Code 4.~w~ Pursuit concluded.", 5);
                scene.WaitForEnd("Custom Pursuit", 5);
            }
        }

        [Fact]
        public void CustomPursuitEndsWhenItsSuspectsAreArrested()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Custom Pursuit");
                // Driver and passengers alike, so the pursuit ends with the driver alive in cuffs.
                int[] suspects = Sim.Get(() => Sim.AllEntities.OfType<Ped>()
                    .Where(p => p.CurrentVehicle != null && p.CurrentVehicle.Model.Name == "BUFFALO").Select(p => p.Id).ToArray());
                // All the arrests are issued in one Run call.
                scene.Run(suspects.Select(id => "arrest " + id).ToArray());
                scene.WaitFor("[notification] ~g~Code 4.~w~ Pursuit concluded.", 5);
                scene.WaitForEnd("Custom Pursuit", 5);
            }
        }
    }
}
