/*
 * Checks network-based privacy on an ADL vision machine. The plugin keeps an onlooker choice and a
 * look-away-dim choice per network, and a False choice for the current network pauses that feature
 * without changing the user's setting. Overlay toasts on new or changed networks let the user set
 * the choices. Both classes start from ActiveOnHome, which returns an active sandbox on Home for
 * the caller to dispose. Tests compare exact ordered runs of telemetry, sensing, annunciator and
 * toast lines, with NBCPActiveSettings records filtered out, and read stored choices back through
 * NetworkChoices as comma-separated name=value lists.
 */
using System.Linq;
using Xunit;

namespace ProximitySensor.Tests
{
    /// <summary>
    /// Network-based privacy on an ADL vision machine with the network plugin on and "Home"
    /// connected: per-network pause of onlooker detection and look-away dim, the network
    /// overlays and their toggles, the network plugin going off and on, persistence.
    /// </summary>
    public class NetworkPrivacyTests
    {
        /// <summary>
        /// Toggle ids as they appear inside an overlay record; a test appends =True or =False for
        /// the state the toggle starts in.
        /// </summary>
        internal const string OdToggle = "Overlay_NBCP_ToggleButton_OD:OnlookerNBCPActiveState";
        internal const string LadToggle = "Overlay_NBCP_ToggleButton_LAD:AdaptiveDimmingNBCPActiveState";

        /// <summary>Activated on Home, network-based privacy available, the features the user wants enabled.</summary>
        internal static Sandbox ActiveOnHome(bool onlooker = true, bool lookAway = true, string dataFolder = null)
        {
            // The machine has the network plugin on with Home connected, and a data folder may be
            // passed in to test persistence.
            var sandbox = Sandbox.Create(Machines.AdlOnlooker(network: "Home"), dataFolder: dataFolder);
            sandbox.Start();
            sandbox.Activate();
            // Features are turned on only after network-based privacy is available, and each Set
            // must succeed or the setup fails.
            Assert.True(sandbox.WaitForNetworkPrivacy());
            if (onlooker)
            {
                Assert.Equal("succeeded", sandbox.Set("OnlookerDetection", "True"));
            }
            if (lookAway)
            {
                Assert.Equal("succeeded", sandbox.Set("LookAwayDetect", "True"));
            }
            return sandbox;
        }

        /// <summary>
        /// Builds the expected overlay record; the doubled braces give a literal {%value%} token.
        /// For example, Overlay("NewNetworkOSD", "Library", OdToggle + "=True") yields
        /// toggles=[Overlay_NBCP_ToggleButton_OD:OnlookerNBCPActiveState=True] with
        /// tokens=[{%value%}=Library] and data=[ssid=Library].
        /// </summary>
        internal static string Overlay(string name, string network, params string[] toggles) =>
            $"[toast] add overlay {name} title=Overlay_NBCP_Title toggles=[{string.Join(", ", toggles)}] keys=[Overlay_Esc:Esc] tokens=[{{%value%}}={network}] data=[ssid={network}]";

        [Fact]
        public void ActivationWaitsForTheNetworkPluginAndMarksTheConnectedNetworkActive()
        {
            using (var sandbox = ActiveOnHome(onlooker: false, lookAway: false))
            {
                // Apart from get requests, the network channel holds only the plugin state and the
                // connected networks, and Home is stored as True in both choice lists.
                Assert.Equal(new[] { "[network] plugin state Active", "[network] connected networks: Home" },
                    sandbox.Lines("network").Where(l => !l.StartsWith("[network] get")));
                Assert.Equal("Home=True", sandbox.NetworkChoices("GetOnlookerNBCPActiveSettings"));
                Assert.Equal("Home=True", sandbox.NetworkChoices("GetAdaptiveDimmingNBCPActiveSettings"));
            }
        }

        [Fact]
        public void NewNetworkShowsAToggleForEachFeatureThatLooksEnabled()
        {
            using (var sandbox = ActiveOnHome(onlooker: false, lookAway: false))
            {
                int mark = sandbox.Mark;
                sandbox.Network("Cafe");
                // With neither feature on, a new network shows no overlay.
                Assert.Empty(sandbox.Since(mark, "toast"));

                Assert.Equal("succeeded", sandbox.Set("OnlookerDetection", "True"));
                mark = sandbox.Mark;
                sandbox.Network("Library");
                // Only enabled features get a toggle, in OD then LAD order, each starting True.
                Assert.Equal(new[] { Overlay("NewNetworkOSD", "Library", OdToggle + "=True") }, sandbox.Since(mark, "toast"));

                Assert.Equal("succeeded", sandbox.Set("LookAwayDetect", "True"));
                mark = sandbox.Mark;
                sandbox.Network("Airport");
                Assert.Equal(new[] { Overlay("NewNetworkOSD", "Airport", OdToggle + "=True", LadToggle + "=True") }, sandbox.Since(mark, "toast"));

                // Every network seen is stored as True in both lists, including Cafe, which showed
                // no overlay.
                Assert.Equal("Home=True,Cafe=True,Library=True,Airport=True", sandbox.NetworkChoices("GetOnlookerNBCPActiveSettings"));
                Assert.Equal("Home=True,Cafe=True,Library=True,Airport=True", sandbox.NetworkChoices("GetAdaptiveDimmingNBCPActiveSettings"));
            }
        }

        [Fact]
        public void OverlayTogglesPauseEachFeatureOnThatNetwork()
        {
            using (var sandbox = ActiveOnHome())
            {
                sandbox.Network("Cafe");
                int mark = sandbox.Mark;
                // Choosing Cafe=False on the overlay gives, in order: the surfaced telemetry, the
                // global feature turned off, the pause announcement, and the update telemetry with
                // DefaultState=Paused from NewNetworkOSD.
                sandbox.Action("NewNetworkOSD", "OnlookerNBCPActiveState", "Cafe=False");
                Assert.Equal(new[]
                {
                    "[telemetry] DO-Toast-NewNetworkOSD FriendlyName=NewNetworkOSD State=Surfaced Action=OnlookerNBCPActiveState",
                    "[sensing] ICST set Global Onlooker.FeatureEnabled = False",
                    "[annunciator] IProximitySensor: IProximitySensor.IsOnlookerPaused: False -> True",
                    "[telemetry] UPD-NBCP-OD DefaultState=Paused ClientName=NewNetworkOSD",
                }, sandbox.Since(mark, "telemetry", "sensing", "annunciator").Where(l => !l.Contains("NBCPActiveSettings")));
                Assert.Equal("True", sandbox.Call("IsOnlookerPaused"));
                // The pause leaves the user's OnlookerDetection setting at True.
                Assert.Equal("True", sandbox.Get("OnlookerDetection"));

                mark = sandbox.Mark;
                sandbox.Action("NewNetworkOSD", "AdaptiveDimmingNBCPActiveState", "Cafe=False");
                Assert.Equal(new[]
                {
                    "[telemetry] DO-Toast-NewNetworkOSD FriendlyName=NewNetworkOSD State=Surfaced Action=AdaptiveDimmingNBCPActiveState",
                    "[sensing] ICST set Global AdaptiveDimming.FeatureEnabled = False",
                    "[annunciator] IProximitySensor: IProximitySensor.IsAdaptiveDimmingPaused: False -> True",
                    "[telemetry] UPD-NBCP-LAD DefaultState=Paused ClientName=NewNetworkOSD",
                }, sandbox.Since(mark, "telemetry", "sensing", "annunciator").Where(l => !l.Contains("NBCPActiveSettings")));
                Assert.Equal("True", sandbox.Call("IsAdaptiveDimmingPaused"));
                // Only the onlooker list is read here; it holds Cafe=False beside Home=True.
                Assert.Equal("Home=True,Cafe=False", sandbox.NetworkChoices("GetOnlookerNBCPActiveSettings"));
            }
        }

        [Fact]
        public void KnownNetworkResumesAndIsAskedAgainOnlyOnEveryConnectionChange()
        {
            // The test starts on Cafe with the onlooker choice False, so the feature is paused
            // before the return to Home.
            using (var sandbox = ActiveOnHome(lookAway: false))
            {
                sandbox.Network("Cafe");
                sandbox.Action("NewNetworkOSD", "OnlookerNBCPActiveState", "Cafe=False");

                int mark = sandbox.Mark;
                // Returning to Home, which is stored as True, resumes onlooker detection and, with
                // the default timing, shows no toast.
                sandbox.Network("Home");
                Assert.Equal(new[]
                {
                    "[sensing] ICST set Global Onlooker.FeatureEnabled = True",
                    "[annunciator] IProximitySensor: IProximitySensor.IsOnlookerPaused: True -> False",
                }, sandbox.Since(mark, "sensing", "annunciator", "toast"));

                // With the timing set to every connection change, coming back to Cafe pauses again
                // and shows ExistingNetworkOSD with the stored False.
                Assert.Equal("succeeded", sandbox.Set("ODNetworkNotificationTiming", "OnConnectionChange"));
                mark = sandbox.Mark;
                sandbox.Network("Cafe");
                Assert.Equal(new[]
                {
                    "[sensing] ICST set Global Onlooker.FeatureEnabled = False",
                    "[annunciator] IProximitySensor: IProximitySensor.IsOnlookerPaused: False -> True",
                    Overlay("ExistingNetworkOSD", "Cafe", OdToggle + "=False"),
                }, sandbox.Since(mark, "sensing", "annunciator", "toast"));
            }
        }

        [Fact]
        public void GuiUpdateOfANetworkChoiceSendsTelemetryFromGui()
        {
            using (var sandbox = ActiveOnHome(lookAway: false))
            {
                sandbox.Network("Cafe");
                // The GUI update returns True, and the pause follows at once, Cafe being the
                // current network.
                Assert.Equal("True", sandbox.Call("UpdateOnlookerNBCPActiveSetting", "Cafe", "False"));
                Assert.Equal("True", sandbox.Call("IsOnlookerPaused"));

                int mark = sandbox.Mark;
                Assert.Equal("True", sandbox.Call("UpdateOnlookerNBCPActiveSetting", "Cafe", "True"));
                // Setting the choice back to True resumes the feature, and the telemetry names GUI
                // as the client with DefaultState=Active.
                Assert.Equal(new[]
                {
                    "[sensing] ICST set Global Onlooker.FeatureEnabled = True",
                    "[annunciator] IProximitySensor: IProximitySensor.IsOnlookerPaused: True -> False",
                    "[telemetry] UPD-NBCP-OD DefaultState=Active ClientName=GUI",
                }, sandbox.Since(mark, "telemetry", "sensing", "annunciator").Where(l => !l.Contains("NBCPActiveSettings")));
                Assert.Equal("Home=True,Cafe=True", sandbox.NetworkChoices("GetOnlookerNBCPActiveSettings"));
            }
        }

        [Fact]
        public void NetworkPluginOffResumesPausedFeaturesAndOnPausesThemAgain()
        {
            using (var sandbox = ActiveOnHome(lookAway: false))
            {
                sandbox.Network("Cafe");
                sandbox.Action("NewNetworkOSD", "OnlookerNBCPActiveState", "Cafe=False");

                int mark = sandbox.Mark;
                // Turning the network plugin off resumes the paused feature and makes the
                // notification setting refuse, naming the plugin as the missing dependency.
                sandbox.Notify("INetwork.State", "False");
                Assert.True(sandbox.WaitFor(mark, "[annunciator] IProximitySensor: IProximitySensor.IsOnlookerPaused: True -> False", 10000));
                Assert.Contains("[sensing] ICST set Global Onlooker.FeatureEnabled = True", sandbox.Since(mark, "sensing"));
                Assert.Equal("False", sandbox.Call("IsOnlookerPaused"));
                Assert.Equal("failed Failed: The Network Plugin must be enabled for this setting to be available.", sandbox.Set("ODNetworkNotification", "False"));

                mark = sandbox.Mark;
                // Turning the plugin on again restores the pause from the stored Cafe=False, and
                // the setting becomes writable.
                sandbox.Notify("INetwork.State", "True");
                Assert.True(sandbox.WaitFor(mark, "[annunciator] IProximitySensor: IProximitySensor.IsOnlookerPaused: False -> True", 10000));
                Assert.Equal("True", sandbox.Call("IsOnlookerPaused"));
                Assert.Equal("succeeded", sandbox.Set("ODNetworkNotification", "False"));
            }
        }

        [Fact]
        public void NetworkChoicesAreReadBackAfterANewStart()
        {
            string dataFolder;
            using (var sandbox = ActiveOnHome(lookAway: false))
            {
                sandbox.Network("Cafe");
                sandbox.Action("NewNetworkOSD", "OnlookerNBCPActiveState", "Cafe=False");
                // Stopping first lets the second sandbox start on the same data folder.
                sandbox.Stop();
                dataFolder = sandbox.DataFolder;
            }

            using (var sandbox = Sandbox.Create(Machines.AdlOnlooker(network: "Home"), dataFolder: dataFolder))
            {
                // Start alone reads the choices back; the look-away list shows Cafe=True because
                // only the onlooker choice was changed.
                sandbox.Start();
                Assert.Equal("Home=True,Cafe=False", sandbox.NetworkChoices("GetOnlookerNBCPActiveSettings"));
                Assert.Equal("Home=True,Cafe=True", sandbox.NetworkChoices("GetAdaptiveDimmingNBCPActiveSettings"));
            }
        }
    }

    /// <summary>The rules network-based privacy rests on (a class of their own so they run beside the jobs).</summary>
    public class NetworkPrivacyRuleTests
    {
        [Fact]
        public void NetworkSettingsNameTheFirstUnavailableDependency()
        {
            using (var sandbox = NetworkPrivacyTests.ActiveOnHome(onlooker: false, lookAway: false))
            {
                // Each message names the first missing dependency: with onlooker detection off,
                // both OD settings name it, and the LAD timing names look-away dim.
                Assert.Equal("failed Failed: Onlooker Detection must be enabled for this setting to be available.", sandbox.Set("ODNetworkNotification", "False"));
                Assert.Equal("failed Failed: Onlooker Detection must be enabled for this setting to be available.", sandbox.Set("ODNetworkNotificationTiming", "OnConnectionChange"));
                Assert.Equal("failed Failed: Look Away Dim must be enabled for this setting to be available.", sandbox.Set("LADNetworkNotificationTiming", "OnConnectionChange"));

                Assert.Equal("succeeded", sandbox.Set("OnlookerDetection", "True"));
                Assert.Equal("succeeded", sandbox.Set("ODNetworkNotification", "False"));
                // With onlooker detection on but the notification off, the timing setting names
                // the network-based privacy preferences instead.
                Assert.Equal("failed Failed: Network Based Privacy preferences must be on for this setting to be available.", sandbox.Set("ODNetworkNotificationTiming", "OnConnectionChange"));

                // Without the notification no overlay is shown for a new network.
                int mark = sandbox.Mark;
                sandbox.Network("Cafe");
                Assert.Empty(sandbox.Since(mark, "toast"));
            }
        }

        [Fact]
        public void PauseNeedsTheUsersFeatureNoSnoozeStateOnAndACurrentNetworkChoosingFalse()
        {
            using (var sandbox = NetworkPrivacyTests.ActiveOnHome())
            {
                sandbox.Network("Cafe");
                sandbox.Action("NewNetworkOSD", "OnlookerNBCPActiveState", "Cafe=False");
                // Both features are now paused on Cafe.
                sandbox.Action("NewNetworkOSD", "AdaptiveDimmingNBCPActiveState", "Cafe=False");

                // While paused, onlooker events show nothing.
                Assert.Equal("succeeded", sandbox.Set("ODPrompt", "True"));
                int mark = sandbox.Mark;
                sandbox.Service("onlooker");
                Assert.Empty(sandbox.Since(mark, "toast"));

                // A snooze lifts the onlooker pause only.
                Assert.Equal("True", sandbox.Call("StartODSnooze"));
                Assert.Equal("False", sandbox.Call("IsOnlookerPaused"));
                Assert.Equal("True", sandbox.Call("IsAdaptiveDimmingPaused"));
                sandbox.Call("StopODSnooze");
                // Stopping the snooze brings the onlooker pause back at once.
                Assert.Equal("True", sandbox.Call("IsOnlookerPaused"));

                // No current network: nothing is paused.
                sandbox.Network(null);
                Assert.Equal("False", sandbox.Call("IsOnlookerPaused"));
                Assert.Equal("False", sandbox.Call("IsAdaptiveDimmingPaused"));
                sandbox.Network("Cafe");
                Assert.Equal("True", sandbox.Call("IsOnlookerPaused"));

                // The feature the user turned off is not paused; neither is anything with State off.
                Assert.Equal("succeeded", sandbox.Set("OnlookerDetection", "False"));
                Assert.Equal("False", sandbox.Call("IsOnlookerPaused"));
                Assert.Equal("True", sandbox.Call("IsAdaptiveDimmingPaused"));
                // State off lifts the look-away-dim pause as well.
                Assert.Equal("succeeded", sandbox.Set("State", "False"));
                Assert.Equal("False", sandbox.Call("IsAdaptiveDimmingPaused"));
            }
        }

        [Fact]
        public void PauseNeedsTheInternalCategoryWithoutExternalSelectionAndANewNetworkIsNotPaused()
        {
            using (var sandbox = NetworkPrivacyTests.ActiveOnHome(lookAway: false))
            {
                sandbox.Network("Cafe");
                sandbox.Action("NewNetworkOSD", "OnlookerNBCPActiveState", "Cafe=False");
                Assert.Equal("True", sandbox.Call("IsOnlookerPaused"));

                // A network without an entry is not paused (it is stored as active).
                sandbox.Network("Library");
                Assert.Equal("False", sandbox.Call("IsOnlookerPaused"));
                sandbox.Network("Cafe");

                // An external sensor attached while State is off: the category alone (Hybrid, no
                // user selection kept aside) stops the pause once State is on again.
                sandbox.Set("State", "False");
                int mark = sandbox.Mark;
                sandbox.AttachSensor("ext");
                Assert.True(sandbox.WaitFor(mark, "[annunciator] IProximitySensor: IProximitySensor.SensorCategory: Internal -> Hybrid", 10000));
                Assert.Equal("succeeded", sandbox.Set("State", "True"));
                Assert.Equal("Hybrid", sandbox.Call("GetSensorCategory"));
                Assert.Equal("False", sandbox.Call("IsOnlookerPaused"));

                mark = sandbox.Mark;
                sandbox.DetachSensor("ext");
                Assert.True(sandbox.WaitFor(mark, "[annunciator] IProximitySensor: IProximitySensor.SensorCategory: Hybrid -> Internal", 10000));
                // Back at Internal, the stored Cafe=False pauses onlooker detection again.
                Assert.Equal("True", sandbox.Call("IsOnlookerPaused"));

                // Attached while State is on, the user's onlooker choice is kept aside as well.
                mark = sandbox.Mark;
                sandbox.AttachSensor("ext");
                Assert.True(sandbox.WaitFor(mark, "[annunciator] IProximitySensor: IProximitySensor.SensorCategory: Internal -> Hybrid", 10000));
                Assert.Equal("False", sandbox.Call("IsOnlookerPaused"));
            }
        }
    }
}
