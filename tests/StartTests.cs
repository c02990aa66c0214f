using Xunit;

namespace WestCoastCallouts.Tests
{
    public class StartTests
    {
        [Fact]
        public void DutyOnRegistersEnabledCalloutsAndLeavesOutDisabledOne()
        {
            using (Scene scene = new Scene("[Callouts]\nHotPursuitEnabled=false\n"))
            {
                scene.Run("duty on");
                scene.WaitFor("Player is now on duty");
                Assert.Equal(41, LSPD_First_Response.Lspdfr.RegisteredCallouts.Length);
                Assert.DoesNotContain("Hot Pursuit", LSPD_First_Response.Lspdfr.RegisteredCallouts);
            }
        }
    }
}
