/*
 * Runs further callouts through the simulated scene. Each test accepts a callout, plays the
 * player's part with scene commands, and checks the notifications it prints and that it ends.
 * Several tests check more than the plain path: an End pressed while a ped is mid-action must
 * leave no fiber ending by exception, a held key must count as one press, and callouts with a
 * rolled outcome are started again until each branch under test has been seen.
 */
using System.Linq;
using Rage;
using Xunit;

namespace WestCoastCallouts.Tests
{
    public class CalloutsPart2Tests
    {
        /// <summary>The first ped on foot with this model (city-life traffic sits in cars).</summary>
        private static int OnFoot(Scene scene, string model) =>
            scene.Find(model, e => e is Ped p && p.CurrentVehicle == null && p != Game.LocalPlayer.Character);

        [Fact]
        public void DomesticDisturbanceArrestedSuspectEndsIt()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Domestic Disturbance");
                scene.Run("goto route");
                scene.WaitFor("[notification] ~y~Dispatch:~s~ You hear shouting nearby.", 5);
                // The suspect is the business-suit ped on foot, arrested once the shouting notice
                // has shown.
                scene.Run("arrest " + OnFoot(scene, "a_m_m_business_01"));
                scene.WaitFor("[notification] ~g~Suspect arrested.", 5);
                scene.WaitFor("[notification] ~b~Domestic disturbance concluded.", 5);
                scene.WaitForEnd("Domestic Disturbance", 5);
            }
        }

        [Fact]
        public void DrugSellerOrderedAwayEndsIt()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("DrugSeller");
                scene.Run("goto route");
                scene.WaitFor("[notification] ~y~Suspicious vehicle incoming.", 5);
                // The loop sleeps a second after the buyer car spawns, so the key is held longer.
                scene.Run("press Y 1500");
                // Holding Y makes the suspect disperse, and the drug deal then concludes by
                // itself.
                scene.WaitFor("[notification] ~g~Suspect is dispersing.", 5);
                scene.WaitFor("[notification] ~b~Drug deal~s~ concluded.", 10);
                scene.WaitForEnd("DrugSeller", 5);
            }
        }

        [Fact]
        public void DrugSellerTrafficStopEndsOnTheEndKeyAlsoAfterThePursuit()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("DrugSeller");
                scene.Run("goto route");
                scene.WaitFor("[notification] ~b~Seller entered the car.", 30);
                // Shift starts the traffic stop. One second later the stopping notice shows which
                // branch was rolled.
                scene.Run("press LShiftKey", "wait 1000");
                if (!scene.Printed("[notification] ~g~Vehicle is stopping."))
                {
                    // 25% of stops: the driver flees; arresting both ends the pursuit.
                    int car = scene.Find("", e => e is Vehicle v && v.Driver != null && v.Model.Name != "POLICE" && v.Model.Name != "AMBULANCE");
                    // Every ped seated in that car is arrested, so the pursuit ends.
                    foreach (int ped in Sim.Get(() => Sim.AllEntities.OfType<Ped>().Where(p => p.CurrentVehicle != null && p.CurrentVehicle.Id == car).Select(p => p.Id).ToArray()))
                        scene.Run("arrest " + ped);
                    scene.WaitFor("[notification] ~g~Pursuit ended.", 5);
                }
                // End must close the callout on both branches, including after the pursuit.
                scene.Run("press End");
                scene.WaitFor("[notification] ~y~Callout ended manually.", 5);
                scene.WaitForEnd("DrugSeller", 5);
            }
        }

        [Fact]
        public void DrugSellerEndedWhileTheSellerBoardsLeavesNoFiberFailing()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("DrugSeller");
                scene.Run("goto route");
                scene.WaitFor("[notification] ~g~Seller is entering the vehicle.", 30);
                // End is pressed while the seller is still entering the car.
                scene.Run("press End");
                scene.WaitForEnd("DrugSeller", 5);
                scene.Run("wait 500");
                // The wait gives any fiber still running time to print how it ended; none may
                // report ending by exception.
                Assert.False(scene.Printed("ended by exception"));
            }
        }

        [Fact]
        public void FireCarFireUnitPutsItOut()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Fire Car");
                // The burning car's id is kept so that its state can be read after the callout
                // ends.
                int car = scene.Find("", e => e is Vehicle v && v.IsOnFire);
                scene.Run("press X");
                scene.WaitFor("[notification] ~b~Fire unit responding.", 5);
                scene.WaitFor("[notification] ~b~Fire Car~s~ concluded.", 45);
                scene.WaitForEnd("Fire Car", 5);
                // The crew must put the car out without destroying it.
                Assert.False(Sim.Get(() => ((Vehicle)Sim.Find(car)).IsDead));
                // The car the crew put out does not catch fire again before the End.
                Assert.False(Sim.Get(() => ((Vehicle)Sim.Find(car)).IsOnFire));
            }
        }

        [Fact]
        public void GangActivityRejectedGangEndsOnceAllAreDown()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Gang Activity");
                scene.Run("goto route");
                scene.WaitFor("[help] ~y~Talk X / Reload ~s~   ~y~Reject Y / Context ~s~", 5);
                // Y rejects the gang, as the help line lists, and the gang attacks.
                scene.Run("press Y");
                scene.WaitFor("[notification] ~r~Gang members are attacking!", 5);
                // Every entity whose model starts with the gang prefix is killed, wherever it
                // stands.
                foreach (int ped in Sim.Get(() => Sim.AllEntities.Where(e => e.Model.Name.StartsWith("g_m_y_")).Select(e => e.Id).ToArray()))
                    scene.Run("kill " + ped);
                scene.WaitFor("[notification] ~b~Gang Activity~s~ concluded.", 5);
                scene.WaitForEnd("Gang Activity", 5);
            }
        }

        [Fact]
        public void HelicopterPursuitSupportKilledSuspectLeadsBackToBase()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Helicopter Pursuit Support");
                // The heli spawns after accept, and the player boards it before the route is
                // followed.
                scene.WaitFor("Heli successfully spawned", 5);
                scene.Run("enter " + scene.Find("POLMAV"));
                scene.WaitFor("[notification] ~y~Air Support En-Route~s~", 5);
                scene.Run("goto route");
                scene.WaitFor("[notification] ~g~Visual Contact Confirmed~s~", 5);
                // The target driver is a ped in a vehicle that is neither a police car, an
                // ambulance nor the heli.
                int driver = scene.Find("", e => e is Ped p && p.CurrentVehicle != null && p.CurrentVehicle.Model.Name != "POLICE"
                    && p.CurrentVehicle.Model.Name != "AMBULANCE" && p.CurrentVehicle.Model.Name != "POLMAV");
                scene.Run("kill " + driver);
                scene.WaitFor("[notification] ~g~Dispatch:~s~ Ground units have successfully apprehended the target!", 5);
                scene.WaitFor("Return the helicopter to the base to conclude the shift.", 15);
                // The route is followed again after the notice to return, and arriving ends the
                // shift.
                scene.Run("goto route");
                scene.WaitFor("[notification] ~g~Dispatch:~s~ You are back at base. Great job today!", 5);
                scene.WaitFor("[notification] Helicopter Pursuit Support ~r~Concluded.:~s~", 5);
                scene.WaitForEnd("Helicopter Pursuit Support", 5);
            }
        }

        [Fact]
        public void HelicopterPursuitSupportIsOfferedByItsOwnSettings()
        {
            // Each heli callout has its own setting. Turning the verification callout off still
            // lets this one be accepted, while its own chance of 0 keeps it from being displayed.
            using (Scene scene = new Scene("[Callouts]\nHelicopterVehicleVerificationEnabled=false\n"))
                scene.Accept("Helicopter Pursuit Support");
            using (Scene scene = new Scene("[Callouts]\nHelicopterPursuitSupportChance=0\n"))
            {
                scene.Run("duty on", "callout Helicopter Pursuit Support");
                scene.WaitFor("[lspdfr] Callout not displayed: Helicopter Pursuit Support", 5);
            }
        }

        [Fact]
        public void HelicopterVehicleVerificationConfirmedTargetEndsBackAtBase()
        {
            // A search key other than E, as the settings allow.
            using (Scene scene = new Scene("[Keys]\nSearchKey=Q\n"))
            {
                scene.Accept("Helicopter Vehicle Verification");
                scene.Run("enter " + scene.Find("POLMAV"));
                scene.WaitFor("[notification] ~b~Search area marked.", 5);
                // 50 m back from the SUV along the heli's heading, 5 m under it: the camera looks at it.
                scene.Run("goto 948.04 -1828.97 25.37");
                scene.WaitFor("[notification] ~y~Press Q to activate camera.", 5);
                // E is not the search key in this scene, so pressing it must not open the camera.
                scene.Run("press E", "wait 200");
                Assert.False(scene.Printed("Camera controls"));
                // One press opens the camera, the next verifies.
                scene.Run("press Q");
                scene.WaitFor("Camera controls", 5);
                scene.Run("wait 500", "press Q");
                scene.WaitFor("[notification] ~g~Dispatch: Confirmed. Air Unit has identified the target vehicle.", 5);
                scene.WaitFor("[notification] ~b~Units are on scene.", 15);
                // Caps Lock, named Capital here, moves the callout on to the return leg.
                scene.Run("press Capital");
                scene.WaitFor("[notification] ~b~Return to the helicopter base.", 5);
                // A point near the helicopter base, where reaching it ends the callout.
                scene.Run("goto 442.89 -1018.79 28.41");
                scene.WaitFor("[notification] ~g~Callout ended.", 5);
                scene.WaitForEnd("Helicopter Vehicle Verification", 5);
            }
        }

        [Fact]
        public void HelicopterVehicleVerificationCameraChecksOncePerPressTheNearestVehicleButTheHeli()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Helicopter Vehicle Verification");
                scene.Run("enter " + scene.Find("POLMAV"));
                scene.WaitFor("[notification] ~b~Search area marked.", 5);
                // 50 m back from the SUV along the heli's heading, 1 m under it: the camera, 5 m
                // above the heli, looks 4 m over the SUV and sees no vehicle.
                scene.Run("goto 948.04 -1828.97 29.37");
                scene.WaitFor("[notification] ~y~Press E to activate camera.", 5);
                scene.Run("press E");
                scene.WaitFor("Camera controls", 5);
                // E is held for a second, with the camera already open, and the scene then waits
                // past the release.
                scene.Run("wait 500", "press E 1000", "wait 1300");
                // Neither the press that opened the camera nor the held key checks again.
                Assert.Equal(1, scene.Lines.Count(l => l.Contains("[notification] ~y~Dispatch: No vehicle detected.")));
                // Lowered 1.6 to 4.8 m, the camera's line runs through the SUV and just over the heli.
                scene.Run("press F 40", "wait 300", "press E");
                scene.WaitFor("[notification] ~g~Dispatch: Confirmed. Air Unit has identified the target vehicle.", 5);
                // No negative answer either: the heli just under the line is not taken as the
                // vehicle checked.
                Assert.False(scene.Printed("[notification] ~r~Dispatch: Negative."));
            }
        }

        [Fact]
        public void HostageNegotiationEndsOnceTheSuspectIsDown()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Hostage");
                // The suspect's id is kept before the approach so that he can be killed later.
                int suspect = OnFoot(scene, "a_m_m_business_01");
                scene.Run("goto route");
                scene.WaitFor("[notification] ~y~Hostage scene located.", 5);
                scene.Run("press X");
                scene.WaitFor("[subtitle] ~b~Officer:~s~ ", 5);
                scene.WaitFor("[subtitle] ~r~Suspect:~s~ ", 10);
                // The suspect is killed three seconds after his first line. By then exactly one of
                // the five outcome lines must have been printed.
                scene.Run("wait 3000", "kill " + suspect);
                Assert.True(new[] { "is firing!", "taken his own life.", "killed the hostage and himself.", "is running!", "is surrendering." }
                    .Count(scene.Printed) == 1);
                scene.WaitFor("[notification] ~b~Hostage~s~ concluded.", 5);
                scene.WaitForEnd("Hostage", 5);
            }
        }

        /// <summary>
        /// The outcome is rolled, so scenes are run until the flee outcome and one of the self-kill,
        /// kill-both or surrender outcomes have been seen.
        /// </summary>
        [Fact]
        public void HostageOutcomesEndOnceAndLeaveAnArrestedSuspectAlone()
        {
            bool fled = false, endedEarly = false;
            // Sixteen scenes at most. The loop stops as soon as both cases are seen, and the
            // assert after it fails if they are not.
            for (int attempt = 0; attempt < 16 && !(fled && endedEarly); attempt++)
            {
                using (Scene scene = new Scene())
                {
                    scene.Accept("Hostage");
                    int suspect = OnFoot(scene, "a_m_m_business_01");
                    scene.Run("goto route");
                    scene.WaitFor("[notification] ~y~Hostage scene located.", 5);
                    scene.Run("press X");
                    // Gives the first of the five outcome lines seen within the wait.
                    string outcome = scene.WaitForAny(15, "is firing!", "taken his own life.", "killed the hostage and himself.", "is running!", "is surrendering.");
                    Ped ped = Sim.Get(() => (Ped)Sim.Find(suspect));
                    if (outcome == "is running!")
                    {
                        // The arrest ends the pursuit and the callout; the arrested suspect keeps his state.
                        fled = true;
                        scene.Run("arrest " + suspect);
                        scene.WaitForEnd("Hostage", 5);
                        Assert.True(Sim.Get(() => ped.IsCuffed));
                        Assert.NotEqual("wander", Sim.Get(() => ped.CurrentTask));
                    }
                    else if (outcome == "is surrendering." && !endedEarly)
                    {
                        // Ended before the delayed arrest: the fiber leaves the suspect alone.
                        endedEarly = true;
                        // The surrender waits half a second on the loop's fiber, so the key is held longer.
                        scene.Run("press End 1000");
                        scene.WaitForEnd("Hostage", 5);
                        scene.Run("wait 5500");
                        Assert.False(Sim.Get(() => ped.IsCuffed));
                    }
                    else if (outcome != "is firing!" && !endedEarly)
                    {
                        // The dead suspect ends the callout at once; the delayed End adds nothing.
                        endedEarly = true;
                        scene.WaitForEnd("Hostage", 5);
                        scene.Run("wait 6000");
                        Assert.Equal(1, scene.Lines.Count(l => l.Contains("[notification] ~b~Hostage~s~ concluded.")));
                    }
                }
            }
            Assert.True(fled && endedEarly);
        }
    }
}
