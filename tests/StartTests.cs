/*
 * Loads the plug-in through a Scene and checks what going on duty starts: callout registration
 * honouring the settings, the LSPDFR version line, the city-life loop and the utility menu. City
 * life is observed through the call count of the ped-density native recorded in
 * NativeFunction.Calls.
 */
using System.Threading;
using LSPD_First_Response;
using Rage.Native;
using Xunit;

namespace WestCoastCallouts.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Reads the count under a lock on the shared dictionary; a native never called counts as
        /// 0.
        /// </summary>
        private static int DensityCalls()
        {
            lock (NativeFunction.Calls)
                return NativeFunction.Calls.TryGetValue("SETPEDDENSITYMULTIPLIERTHISFRAME", out int n) ? n : 0;
        }

        [Fact]
        public void DutyOnRegistersEnabledCalloutsAndLeavesOutDisabledOne()
        {
            using (Scene scene = new Scene("[Callouts]\nHotPursuitEnabled=false\n"))
            {
                scene.Run("duty on");
                scene.WaitFor("Player is now on duty");
                // Only the callout disabled in the settings is missing from the 42.
                Assert.Equal(41, Lspdfr.RegisteredCallouts.Length);
                Assert.DoesNotContain("Hot Pursuit", Lspdfr.RegisteredCallouts);
                scene.WaitFor("Detected LSPDFR Version: 0.4.9000.0");
                Assert.False(scene.Printed("Compatibility warning"));
            }
        }

        [Fact]
        public void CityLifeRunsWhileOnDutyOnly()
        {
            using (Scene scene = new Scene())
            {
                int before = DensityCalls();
                scene.Run("duty on", "wait 300");
                // The count must grow while on duty and stay fixed after the stop line, across the
                // same 300 ms wait.
                Assert.True(DensityCalls() > before);
                scene.Run("duty off");
                scene.WaitFor("City life stopped");
                int stopped = DensityCalls();
                scene.Run("wait 300");
                Assert.Equal(stopped, DensityCalls());
            }
        }

        [Fact]
        public void MenuKeyOpensTheMenuAndItsCheckboxStopsCityLife()
        {
            using (Scene scene = new Scene())
            {
                scene.Run("duty on", "press F12");
                // The menu opens with City life checked; Return unticks it, which stops the loop.
                scene.WaitFor("[menu] West Coast Callouts: Utility menu: > [x] City life", 5);
                scene.Run("press Return");
                scene.WaitFor("[menu] [ ] City life", 5);
                scene.WaitFor("City life stopped", 5);
            }
        }

        [Fact]
        public void AcceptedCalloutShowsItsNotification()
        {
            using (Scene scene = new Scene())
            {
                scene.Accept("Hot Pursuit");
                scene.WaitFor("[notification] ~b~Dispatch:~s~ Suspect vehicle is fleeing. Respond.", 5);
            }
        }
    }
}
