using System.IO;
using System.Threading;

namespace ProximitySensor.Tests
{
    /// <summary>Sandbox additions for the debug tracing tests: the sandbox's registry and trace file.</summary>
    public sealed partial class Sandbox
    {
        internal const string LogsKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\TorritixOptimizer\Logs";

        public void SetRegistry(string key, string name, string value) => Microsoft.Win32.Registry.SetValue(key, name, value);

        public void DeleteRegistryKey(string key) =>
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(key.Substring(key.IndexOf('\\') + 1), false);

        public bool RegistryKeyExists(string key)
        {
            using (var found = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key.Substring(key.IndexOf('\\') + 1)))
            {
                return found != null;
            }
        }

        /// <summary>The debug trace file's text, or null when there is none.</summary>
        public string TraceLog
        {
            get
            {
                string file = Path.Combine(DataFolder, "Logs", "debug-trace.log");
                return File.Exists(file) ? File.ReadAllText(file) : null;
            }
        }

        /// <summary>Waits up to 3 s until the trace file holds the text.</summary>
        public bool WaitForTrace(string text) => WaitUntil(() => TraceLog?.Contains(text) == true, 3000);
    }
}
