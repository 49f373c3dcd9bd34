// Stand-in for the voice-call applications (softphones and meeting applications) that walk-away
// mute talks to: which of them are installed and which have a call in progress come from the
// machine file (<voip app=".."/>, <call app=".."/>); a mute request is printed with the prefix
// "voip" and kept, so the same call is not muted twice.
using System;
using System.Collections.Generic;
using System.Linq;
using Stubs;

namespace Voip
{
    /// <summary>A connection to the voice-call applications of the machine.</summary>
    public sealed class VoipClient : IDisposable
    {
        private readonly HashSet<string> _Muted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool _Connected;

        /// <summary>The voice-call applications installed on the machine.</summary>
        public static IReadOnlyList<string> InstalledApplications
        {
            get { lock (Machine.Sync) { return Machine.VoipApplications.ToList(); } }
        }

        /// <summary>Connects to the installed applications.</summary>
        public void Connect()
        {
            if (InstalledApplications.Count == 0)
            {
                throw new InvalidOperationException("No voice-call application is installed.");
            }
            _Connected = true;
        }

        /// <summary>The applications that have a call in progress.</summary>
        public IReadOnlyList<string> ActiveCalls
        {
            get
            {
                EnsureConnected();
                lock (Machine.Sync) { return Machine.Calls.ToList(); }
            }
        }

        /// <summary>
        /// Mutes the microphone of the application's call in progress. False when the
        /// application has no call or the call is already muted.
        /// </summary>
        public bool Mute(string application)
        {
            EnsureConnected();
            lock (Machine.Sync)
            {
                // A call that ended is forgotten, so the application's next call can be muted.
                _Muted.RemoveWhere(a => !Machine.Calls.Contains(a, StringComparer.OrdinalIgnoreCase));
                if (!Machine.Calls.Contains(application, StringComparer.OrdinalIgnoreCase) || !_Muted.Add(application))
                {
                    return false;
                }
            }
            Output.Print("voip", $"{application} call muted");
            return true;
        }

        public void Dispose()
        {
            _Connected = false;
            _Muted.Clear();
        }

        private void EnsureConnected()
        {
            if (!_Connected)
            {
                throw new InvalidOperationException("Not connected to the voice-call applications.");
            }
        }
    }
}
