/*
 * Tests of the debug trace log driven by a registry value, using only the sandbox's registry and
 * trace-log access. Each starts an active sandbox, changes the watched key or its value, then
 * polls the trace log for the started or stopped line, since the plugin reacts to registry changes
 * asynchronously.
 */
using System.Threading;
using Xunit;

namespace ProximitySensor.Tests
{
    /// <summary>
    /// Debug tracing: the plugin watches HKLM\SOFTWARE\TorritixOptimizer\Logs (created when it
    /// becomes active) and runs the debug log while its UpdTracing value is "1".
    /// </summary>
    public class DebugTracingTests
    {
        private const string Started = "Debug tracing started to";
        private const string Stopped = "Debug tracing stopped.";

        [Fact]
        public void UpdTracingOfOneStartsTheDebugLogAndStopDeletesIt()
        {
            using (var sandbox = Sandbox.Active(Machines.CometLake))
            {
                Assert.True(sandbox.RegistryKeyExists(Sandbox.LogsKey));
                Assert.Null(sandbox.TraceLog);

                sandbox.SetRegistry(Sandbox.LogsKey, "UpdTracing", "1");
                // WaitForTrace polls for the line; the current log is passed as the failure
                // message so a miss shows what was written.
                Assert.True(sandbox.WaitForTrace(Started), sandbox.TraceLog);
                sandbox.Set("WalkAwayLock", "False");
                Assert.Contains("Attempting to change the value of WalkAwayLock", sandbox.TraceLog);

                // Stopping the plugin deletes the trace log, so TraceLog is null again.
                sandbox.Stop();
                Assert.Null(sandbox.TraceLog);
            }
        }

        [Fact]
        public void StoredOneTracesFromActivationAndAnyOtherValueStopsTracing()
        {
            string seeded = $"<registry key='{Sandbox.LogsKey}' name='UpdTracing' value='1' />";
            // The registry entry is inserted just before the closing machine tag, so the value
            // exists before activation.
            using (var sandbox = Sandbox.Active(Machines.CometLake.Replace("</machine>", seeded + "</machine>")))
            {
                // The handler runs once as the watch starts, so the stored value applies at once.
                Assert.Contains(Started, sandbox.TraceLog);

                sandbox.SetRegistry(Sandbox.LogsKey, "UpdTracing", "yes");
                Assert.True(sandbox.WaitForTrace(Stopped), sandbox.TraceLog);
                sandbox.Set("WalkAwayLock", "False");
                // After the pause the log must still end with the stopped line, showing the later
                // setting change was not traced.
                Thread.Sleep(300);
                Assert.EndsWith(Stopped, sandbox.TraceLog.TrimEnd());
            }
        }

        [Fact]
        public void DeletingTheLogsKeyMakesTheWatchStartOver()
        {
            using (var sandbox = Sandbox.Active(Machines.CometLake))
            {
                sandbox.DeleteRegistryKey(Sandbox.LogsKey);
                // The key is polled every 50 ms for up to 3000 ms until the plugin recreates it.
                for (int waited = 0; waited < 3000 && !sandbox.RegistryKeyExists(Sandbox.LogsKey); waited += 50)
                {
                    Thread.Sleep(50);
                }
                Assert.True(sandbox.RegistryKeyExists(Sandbox.LogsKey));

                // The new watch follows the recreated key.
                sandbox.SetRegistry(Sandbox.LogsKey, "UpdTracing", "1");
                Assert.True(sandbox.WaitForTrace(Started), sandbox.TraceLog);
            }
        }
    }
}
