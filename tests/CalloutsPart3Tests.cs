/*
 * Drives callouts end to end, each in a fresh Scene. A test accepts a callout, waits for its
 * printed messages, and issues scripted commands such as goto, press, arrest or kill through
 * Scene.Run. It then waits for the callout's conclusion line and its end. Entities are handled as
 * integer ids from Scene.Find, and lookups of live entities are wrapped in Sim.Get. Several tests
 * finish by checking that the peds and vehicles the callout held are no longer persistent.
 */
using System;
using System.Linq;
using System.Threading;
using Rage;
using Xunit;

namespace WestCoastCallouts.Tests
{
    public class CalloutsPart3Tests
    {
        /// <summary>
        /// Fetches the entity inside Sim.Get and casts it to Ped, so the id must belong to a ped.
        /// Callers read the returned ped afterwards, sometimes outside Sim.Get, as with CurrentTask
        /// in the Officer Under Fire test.
        /// </summary>
        private static Ped PedOf(int id) => Sim.Get(() => (Ped)Sim.Find(id));

        [Fact]
        public void HotPursuitEndsWhenTheArrestEndsThePursuit()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Hot Pursuit");
                scene.WaitFor("~r~Pursuit initiated.");
                Vector3 car = Scene.RouteTarget();
                // The driver is the seated ped within a metre of the route target, so the fleeing
                // car is expected to sit on the waypoint when the pursuit begins.
                int driver = scene.Find("", e => e is Ped p && p.CurrentVehicle != null && p.DistanceTo(car) < 1f);
                // A wait with no arrest must end neither the pursuit nor the callout, so the
                // callout cannot finish on its own before the suspect is dealt with.
                scene.Run("wait 300");
                Assert.False(scene.Printed("Pursuit ended"));
                Assert.False(scene.Printed("Callout ended"));
                // Arresting the only driver is what ends the pursuit, and the LSPDFR pursuit-ended
                // line is expected before the callout's own conclusion.
                scene.Run("arrest " + driver);
                scene.WaitFor("[lspdfr] Pursuit ended", 5);
                scene.WaitFor("~b~Hot Pursuit~s~ concluded.", 5);
                scene.WaitForEnd("Hot Pursuit", 5);
            }
        }

        [Fact]
        public void IllegalImmigrantsSpeakPromptWaitsForArrivalAndTheSearchEndsIt()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Illegal Immigrants in Truck");
                // Without moving, the player waits and no speak prompt may appear, which ties the
                // prompt to arrival rather than to acceptance.
                scene.Run("wait 500");
                Assert.False(scene.Printed("Speak to driver"));
                scene.Run("goto route");
                scene.WaitFor("~y~Suspicious truck located.", 5);
                scene.WaitFor("~s~ Speak to driver", 5);
                // Among the migrant-model peds in vehicles, SeatIndex -1 picks the one in the
                // driver's seat and leaves the passengers out.
                int driver = scene.Find("migrant", e => e is Ped p && p.CurrentVehicle != null && p.SeatIndex == -1);
                scene.Run("press E");
                // The talk outcome is random. Only the flee branch needs an arrest; the cooperate
                // branch must reach the conclusion with no further input.
                if (scene.WaitForAny(8, "~r~Driver flees!", "~g~Driver cooperates.") == "~r~Driver flees!")
                {
                    scene.WaitFor("~r~Pursuit initiated.", 5);
                    scene.Run("arrest " + driver);
                }
                scene.WaitFor("~b~Illegal Immigrants in Truck~s~ concluded.", 10);
                scene.WaitForEnd("Illegal Immigrants in Truck", 5);
            }
        }

        [Fact]
        public void InjuredPedAmbulanceDrivesToThePatientAndTheCrewResolvesAndReleasesTheScene()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Injured Ped");
                int patient = scene.Find("a_m_y_business_03");
                // The patient's position is captured before the ambulance is called and anchors
                // both finding the ambulance and checking where it stopped.
                Vector3 spot = PedOf(patient).Position;
                scene.Run("press X");
                scene.WaitFor("~b~Ambulance responding.", 5);
                scene.WaitFor("CheckAmbulanceArrival started.", 5);
                // Only an ambulance within 150 of the patient counts, so other ambulances in the
                // world are not mistaken for the responding one.
                int ambulance = scene.Find("AMBULANCE", e => e.DistanceTo(spot) < 150f);
                scene.WaitFor("Ambulance confirmed stopped.", 20);
                // The stopped ambulance must be no further than 28.5 from the patient.
                Assert.True(Sim.Get(() => Sim.Find(ambulance).DistanceTo(spot)) <= 28.5f);
                scene.WaitFor("Doctors are on scene", 20);
                // Patient condition is rolled; only the unstable branch adds the transport line
                // before the conclusion.
                string result = scene.WaitForAny(15, "~g~Patient is stable.", "~o~Patient is unstable.");
                if (result == "~o~Patient is unstable.") scene.WaitFor("Ambulance transporting now.", 5);
                scene.WaitFor("~b~Injured Ped~s~ concluded.", 10);
                scene.WaitForEnd("Injured Ped", 5);
                // The patient, the ambulance and its driver are handed back to the game.
                Ped driver = Sim.Get(() => ((Vehicle)Sim.Find(ambulance)).Driver);
                Assert.False(Sim.Get(() => PedOf(patient).IsPersistent || Sim.Find(ambulance).IsPersistent || driver.IsPersistent));
            }
        }

        [Fact]
        public void InterpolRedNoticeEndsWithTheLeaderDeadAndTheGroupStopsFightingAndIsReleased()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Interpol Red Notice");
                scene.Run("goto route");
                scene.WaitFor("~y~Target location reached.", 5);
                scene.WaitFor("~r~Members:~s~ Get him!", 5);
                // The leader shares the salvagoon model with the members and is singled out by
                // standing within a metre of a fixed coordinate.
                int leader = scene.Find("salvagoon", e => e.DistanceTo(new Vector3(-1804.84f, 438.10f, 128.71f)) < 1f);
                // The wait lets the members start their attack before the leader is killed.
                scene.Run("wait 2500", "kill " + leader);
                scene.WaitFor("~b~Interpol Red Notice~s~ concluded.", 5);
                scene.WaitForEnd("Interpol Red Notice", 5);
                // After a further wait, no salvagoon ped may hold a task starting with "fight". In
                // the check below, dead members are excluded and no living one may remain
                // persistent.
                scene.Run("wait 2500");
                Assert.DoesNotContain(Sim.Get(() => Sim.AllEntities.OfType<Ped>().Where(p => p.Model.Name.Contains("salvagoon")).Select(p => p.CurrentTask).ToArray()),
                    task => task.StartsWith("fight"));
                Assert.DoesNotContain(Sim.Get(() => Sim.AllEntities.OfType<Ped>().Where(p => p.Model.Name.Contains("salvagoon") && !p.IsDead).Select(p => p.IsPersistent).ToArray()), persistent => persistent);
            }
        }

        [Fact]
        public void MurderTipLeadsToTheSuspectAndEndsWhenHeDiesAndReleasesBodyAndSuspect()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Murder");
                // The body is found by model right after accept. The suspect shares that model and
                // is told apart later by being alive and on foot.
                int body = scene.Find("a_m_m_business_01");
                scene.Run("wait 100", "goto route");
                scene.WaitFor("[help] Request a coroner unit.", 5);
                // The CCTV lead is allowed far longer than the other messages to appear.
                scene.WaitFor("CCTV shows a suspicious person nearby.", 55);
                // The route is followed a second time after the tip, this time to reach the
                // suspect.
                scene.Run("goto route");
                scene.WaitFor("~y~Suspicious person located.", 5);
                scene.WaitFor("~r~Pursuit initiated.", 5);
                int suspect = scene.Find("a_m_m_business_01", e => !e.IsDead && ((Ped)e).CurrentVehicle == null);
                scene.Run("kill " + suspect);
                scene.WaitFor("~b~Murder~s~ concluded.", 5);
                scene.WaitForEnd("Murder", 5);
                Assert.False(Sim.Get(() => PedOf(body).IsPersistent || PedOf(suspect).IsPersistent));
            }
        }

        [Fact]
        public void OfficerNotRespondingEndsWhenTheFoundCarIsGone()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Officer Not Responding");
                Vector3 spot = Scene.RouteTarget();
                // The missing patrol car is the POLICE vehicle within a metre of the route target.
                int car = scene.Find("POLICE", e => e.DistanceTo(spot) < 1f);
                scene.Run("goto " + car);
                scene.WaitFor("~y~You entered the search area.", 5);
                // Either player line may be printed on finding the car; the test accepts both.
                scene.WaitForAny(5, "~b~You:~s~ Hey officer", "~b~You:~s~ Dispatch, I found the patrol vehicle.");
                // Deleting the found car is what ends this callout.
                scene.Run("delete " + car);
                scene.WaitFor("~b~Officer Not Responding~s~ concluded.", 5);
                scene.WaitForEnd("Officer Not Responding", 5);
            }
        }

        [Fact]
        public void OfficerUnderFireSuspectKeepsFleeingInThePursuitUntilArrestedAndThePedsAreReleased()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Officer Under Fire");
                scene.Run("goto route");
                scene.WaitFor("~y~Officer under fire.", 5);
                scene.WaitFor("~r~Pursuit initiated.", 5);
                int suspect = scene.Find("a_m_m_business_01", e => ((Ped)e).CurrentVehicle == null);
                scene.Run("wait 300");
                // Once the pursuit has begun, the on-foot suspect must still have the flee task.
                Assert.Equal("flee", PedOf(suspect).CurrentTask);
                scene.Run("arrest " + suspect);
                scene.WaitFor("~b~Officer Under Fire~s~ concluded.", 5);
                scene.WaitForEnd("Officer Under Fire", 5);
                // The officer is looked up by the cop model only after the end, and must be
                // released together with the suspect.
                int officer = scene.Find("s_m_y_cop_01");
                Assert.False(Sim.Get(() => PedOf(officer).IsPersistent || PedOf(suspect).IsPersistent));
            }
        }
    }
}
