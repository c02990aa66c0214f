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
                scene.Run("press LShiftKey", "wait 1000");
                if (!scene.Printed("[notification] ~g~Vehicle is stopping."))
                {
                    // 25% of stops: the driver flees; arresting both ends the pursuit.
                    int car = scene.Find("", e => e is Vehicle v && v.Driver != null && v.Model.Name != "POLICE" && v.Model.Name != "AMBULANCE");
                    foreach (int ped in Sim.Get(() => Sim.AllEntities.OfType<Ped>().Where(p => p.CurrentVehicle != null && p.CurrentVehicle.Id == car).Select(p => p.Id).ToArray()))
                        scene.Run("arrest " + ped);
                    scene.WaitFor("[notification] ~g~Pursuit ended.", 5);
                }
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
                scene.Run("press End");
                scene.WaitForEnd("DrugSeller", 5);
                scene.Run("wait 500");
                Assert.False(scene.Printed("ended by exception"));
            }
        }

        [Fact]
        public void FireCarFireUnitPutsItOut()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Fire Car");
                int car = scene.Find("", e => e is Vehicle v && v.IsOnFire);
                scene.Run("press X");
                scene.WaitFor("[notification] ~b~Fire unit responding.", 5);
                scene.WaitFor("[notification] ~b~Fire Car~s~ concluded.", 45);
                scene.WaitForEnd("Fire Car", 5);
                Assert.False(Sim.Get(() => ((Vehicle)Sim.Find(car)).IsDead));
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
                scene.Run("press Y");
                scene.WaitFor("[notification] ~r~Gang members are attacking!", 5);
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
                scene.WaitFor("Heli successfully spawned", 5);
                scene.Run("enter " + scene.Find("POLMAV"));
                scene.WaitFor("[notification] ~y~Air Support En-Route~s~", 5);
                scene.Run("goto route");
                scene.WaitFor("[notification] ~g~Visual Contact Confirmed~s~", 5);
                int driver = scene.Find("", e => e is Ped p && p.CurrentVehicle != null && p.CurrentVehicle.Model.Name != "POLICE"
                    && p.CurrentVehicle.Model.Name != "AMBULANCE" && p.CurrentVehicle.Model.Name != "POLMAV");
                scene.Run("kill " + driver);
                scene.WaitFor("[notification] ~g~Dispatch:~s~ Ground units have successfully apprehended the target!", 5);
                scene.WaitFor("Return the helicopter to the base to conclude the shift.", 15);
                scene.Run("goto route");
                scene.WaitFor("[notification] ~g~Dispatch:~s~ You are back at base. Great job today!", 5);
                scene.WaitFor("[notification] Helicopter Pursuit Support ~r~Concluded.:~s~", 5);
                scene.WaitForEnd("Helicopter Pursuit Support", 5);
            }
        }

        [Fact]
        public void HelicopterPursuitSupportIsOfferedByItsOwnSettings()
        {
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
                scene.Run("press E", "wait 200");
                Assert.False(scene.Printed("Camera controls"));
                scene.Run("press Q");
                scene.WaitFor("[notification] ~g~Dispatch: Confirmed. Air Unit has identified the target vehicle.", 5);
                scene.WaitFor("[notification] ~b~Units are on scene.", 15);
                scene.Run("press Capital");
                scene.WaitFor("[notification] ~b~Return to the helicopter base.", 5);
                scene.Run("goto 442.89 -1018.79 28.41");
                scene.WaitFor("[notification] ~g~Callout ended.", 5);
                scene.WaitForEnd("Helicopter Vehicle Verification", 5);
            }
        }

        [Fact]
        public void HostageNegotiationEndsOnceTheSuspectIsDown()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Hostage");
                int suspect = OnFoot(scene, "a_m_m_business_01");
                scene.Run("goto route");
                scene.WaitFor("[notification] ~y~Hostage scene located.", 5);
                scene.Run("press X");
                scene.WaitFor("[subtitle] ~b~Officer:~s~ ", 5);
                scene.WaitFor("[subtitle] ~r~Suspect:~s~ ", 10);
                scene.Run("wait 3000", "kill " + suspect);
                Assert.True(new[] { "is firing!", "taken his own life.", "killed the hostage and himself.", "is running!", "is surrendering." }
                    .Count(scene.Printed) == 1);
                scene.WaitFor("[notification] ~b~Hostage~s~ concluded.", 5);
                scene.WaitForEnd("Hostage", 5);
            }
        }
    }
}
