using Xunit;

namespace ProximitySensor.Tests
{
    /// <summary>The user's stop of the sensing service excuses its ServiceUnavailable error once.</summary>
    public class UserStopErrorTests
    {
        [Fact]
        public void UserStopExcusesOnlyTheNextServiceUnavailable()
        {
            using (var sandbox = Sandbox.Create(Machines.CometLake))
            {
                sandbox.Start();
                sandbox.Activate();
                int mark = sandbox.Mark;
                Assert.Equal("succeeded", sandbox.Set("State", "False"));
                Assert.Contains("[sensing] IUAS error ServiceUnavailable: InstantgoService is Stopped", sandbox.Since(mark, "sensing"));
                Assert.Equal("Active", sandbox.State);

                // Turning State off also closed the link: a further error reaches no listener.
                mark = sandbox.Mark;
                sandbox.Service("error", "ServiceUnavailable");
                Assert.Empty(sandbox.Since(mark, "sensing"));

                // The excuse was used up: on the new link the same error is a soft failure.
                Assert.Equal("succeeded", sandbox.Set("State", "True"));
                sandbox.Service("error", "ServiceUnavailable");
                Assert.Equal("SoftDependencyFailure(ContextSensingServiceUnavailable)", sandbox.State);
            }
        }
    }
}
