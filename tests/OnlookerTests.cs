/*
 * Tests the plugin's onlooker handling on a simulated ADL onlooker machine. Each test starts and
 * activates a sandbox, turns on OnlookerDetection, then chooses the screen effect, notification
 * and prompt settings. It then raises service events, overlay actions or BIOS alerts and compares
 * the toast, privacy, sensing or BIOS log lines that followed with expected strings. Expected
 * overlay lines are built from the constants below. Each step reads lines from a Mark onward, so
 * one step's output never mixes with the next.
 */
using System.Linq;
using Xunit;

namespace ProximitySensor.Tests
{
    /// <summary>
    /// Onlooker detection on an ADL vision machine: the service's onlooker events become the
    /// overlays of their scenario, the safe screen goes through the privacy plugin, the overlay
    /// buttons, the onlooker settings and the BIOS alerts.
    /// </summary>
    public class OnlookerTests
    {
        /// <summary>
        /// Expected overlay lines join an overlay prefix, a title, an optional buttons part and
        /// this keys suffix in that order. For example, Texturize + AskTitle + CloseApply + Esc
        /// expects one line naming the texturize overlay, the ask title, Close and Yes buttons,
        /// then the Esc key.
        /// </summary>
        private const string Esc = " keys=[Overlay_Esc:Esc]";
        private const string Texturize = "[toast] add overlay PresenceDetectionTexturizeOverlayNotification";
        /// <summary>
        /// Begins with the full Texturize text, so a texturize line can only be matched by
        /// comparing the whole string, never by prefix.
        /// </summary>
        private const string TexturizeApply = "[toast] add overlay PresenceDetectionTexturizeOverlayNotification_Apply";
        private const string SafeScreen = "[toast] add overlay PresenceDetectionSafeScreenOverlayNotification";
        private const string Inform = "[toast] add overlay PresenceDetectionOverlayNotification";
        private const string SingleTitle = " title=Overlay_Detecting_Onlooker_Title";
        private const string AskTitle = " title=Overlay_Detecting_Onlooker_Enable_Screen_Effect_Title";
        private const string FrequentTitle = " title=Overlay_Detecting_Frequent_Onlooker_Keep_Detection_Title";
        private const string CloseApply = " buttons=[Overlay_Close_Button:Close, Overlay_Yes_Button:ApplyScreenEffect]";
        private const string CloseOnly = " buttons=[Overlay_Close_Button:Close]";
        /// <summary>
        /// The plugin's writes of the safe screen through the privacy plugin. Reads of it are
        /// filtered out by Raise.
        /// </summary>
        private const string SafeScreenOn = "[privacy] set IPrivacy.SafeScreen = True";
        private const string SafeScreenOff = "[privacy] set IPrivacy.SafeScreen = False";

        /// <summary>
        /// Start, Activate and enabling OnlookerDetection must come in this order. Every other OD
        /// setting is refused while OnlookerDetection is false (see the settings test). A null
        /// machine means the default ADL onlooker machine.
        /// </summary>
        private static Sandbox ActiveWithOnlooker(string machine = null)
        {
            var sandbox = Sandbox.Create(machine ?? Machines.AdlOnlooker());
            sandbox.Start();
            sandbox.Activate();
            Assert.Equal("succeeded", sandbox.Set("OnlookerDetection", "True"));
            return sandbox;
        }

        /// <summary>
        /// bool.ToString yields "True" or "False", the same text the settings accept elsewhere in
        /// these tests.
        /// </summary>
        private static void Choose(Sandbox sandbox, string effect, bool notification, bool prompt)
        {
            Assert.Equal("succeeded", sandbox.Set("ODScreenEffect", effect));
            Assert.Equal("succeeded", sandbox.Set("ODNotification", notification.ToString()));
            Assert.Equal("succeeded", sandbox.Set("ODPrompt", prompt.ToString()));
        }

        /// <summary>Raises the service event and returns the overlays and safe-screen writes it caused.</summary>
        private static string[] Raise(Sandbox sandbox, string serviceEvent)
        {
            // Taking the mark before the event limits the result to lines the event caused.
            int mark = sandbox.Mark;
            sandbox.Service(serviceEvent);
            // Privacy "get" lines are dropped so only overlays and safe-screen writes are
            // compared, in the order they were logged.
            return sandbox.Since(mark, "toast", "privacy").Where(l => !l.StartsWith("[privacy] get")).ToArray();
        }

        [Fact]
        public void SingleOnlookerShowsTheOverlayOfItsScenario()
        {
            // Each case is (screen effect, notification, prompt, expected lines). For example,
            // ("SafeScreen", true, false) expects the safe-screen write before its overlay.
            // ("NoEffect", true, false) expects nothing. ("Off", false, false) expects only the
            // texturize apply overlay with an empty title and no buttons or keys.
            var cases = new[]
            {
                ("NoEffect", true, false, new string[0]),
                ("NoEffect", true, true, new[] { Inform + SingleTitle + Esc }),
                ("Off", true, true, new[] { Texturize + AskTitle + CloseApply + Esc }),
                ("Off", true, false, new[] { TexturizeApply + SingleTitle + CloseOnly + Esc }),
                ("Off", false, true, new[] { Texturize + AskTitle + CloseApply + Esc }),
                ("Off", false, false, new[] { TexturizeApply + " title=" }),
                ("SafeScreen", true, true, new[] { SafeScreen + AskTitle + CloseApply + Esc }),
                ("SafeScreen", true, false, new[] { SafeScreenOn, SafeScreen + SingleTitle + CloseOnly + Esc }),
                ("SafeScreen", false, true, new[] { SafeScreen + AskTitle + CloseApply + Esc }),
                ("SafeScreen", false, false, new[] { SafeScreenOn }),
            };
            using (var sandbox = ActiveWithOnlooker())
            {
                foreach (var (effect, notification, prompt, expected) in cases)
                {
                    // Resets the safe screen to off before each case. Otherwise a previous case's
                    // write would count as already on, and the plugin would then neither offer nor
                    // write it.
                    sandbox.Notify("IPrivacy.SafeScreen", "False");
                    Choose(sandbox, effect, notification, prompt);
                    // Assert.Equal on sequences compares element by element, so order and count
                    // both matter.
                    Assert.Equal(expected, Raise(sandbox, "onlooker"));
                }
            }
        }

        [Fact]
        public void FrequentOnlookersOfferSnoozeAndSnoozeSilencesDetection()
        {
            using (var sandbox = ActiveWithOnlooker())
            {
                // With notification on and prompt off, the frequent overlay applies the effect
                // directly. Its Yes button is only Close.
                Choose(sandbox, "Off", true, false);
                Assert.Equal(new[] { TexturizeApply + FrequentTitle + " buttons=[Overlay_Snooze_Button:Snooze, Overlay_Yes_Button:Close]" + Esc },
                    Raise(sandbox, "onlooker-frequent"));

                // With the prompt on, the Yes button offers ApplyScreenEffect instead.
                Choose(sandbox, "SafeScreen", true, true);
                Assert.Equal(new[] { SafeScreen + FrequentTitle + " buttons=[Overlay_Snooze_Button:Snooze, Overlay_Yes_Button:ApplyScreenEffect]" + Esc },
                    Raise(sandbox, "onlooker-frequent"));

                // Turning ODNotificationFrequent off silences the frequent overlay even with
                // notification and prompt on. It is turned back on so the next frequent case shows
                // again.
                Assert.Equal("succeeded", sandbox.Set("ODNotificationFrequent", "False"));
                Assert.Empty(Raise(sandbox, "onlooker-frequent"));
                Assert.Equal("succeeded", sandbox.Set("ODNotificationFrequent", "True"));

                // With NoEffect, the Yes button becomes KeepDetection.
                Choose(sandbox, "NoEffect", true, true);
                Assert.Equal(new[] { Inform + FrequentTitle + " buttons=[Overlay_Snooze_Button:Snooze, Overlay_Yes_Button:KeepDetection]" + Esc },
                    Raise(sandbox, "onlooker-frequent"));

                int mark = sandbox.Mark;
                // Snooze disables the global onlooker feature in the sensing service. After that,
                // an ordinary onlooker event produces no overlay or write.
                sandbox.Action("PresenceDetectionOverlayNotification", "Snooze");
                Assert.Contains("[sensing] ICST set Global Onlooker.FeatureEnabled = False", sandbox.Since(mark, "sensing"));
                Assert.Equal("True", sandbox.Call("IsODSnoozeEnabled"));
                Assert.Empty(Raise(sandbox, "onlooker"));
            }
        }

        [Fact]
        public void OnlookerLeavingRestoresTheScreenAsItWas()
        {
            using (var sandbox = ActiveWithOnlooker())
            {
                // Without a safe screen effect only the screen-effect overlay is removed.
                Choose(sandbox, "NoEffect", true, true);
                // The first overlay's output is discarded. It only sets up the state the
                // onlooker-left event undoes.
                Raise(sandbox, "onlooker");
                Assert.Equal(new[] { "[toast] add overlay PresenceDetectionScreenEffect_Remove title=" }, Raise(sandbox, "onlooker-left"));

                // The plugin turned the safe screen on, so it turns it off again.
                Choose(sandbox, "SafeScreen", true, false);
                // Index 0 is the write, which precedes the overlay line.
                Assert.Equal(SafeScreenOn, Raise(sandbox, "onlooker")[0]);
                Assert.Equal(new[] { SafeScreenOff }, Raise(sandbox, "onlooker-left"));

                // The user had it on before the onlooker came: it stays on.
                sandbox.Notify("IPrivacy.SafeScreen", "True");
                // Safe screen already on: no write, and the overlay only offers Close.
                Assert.Equal(new[] { SafeScreen + SingleTitle + CloseOnly + Esc }, Raise(sandbox, "onlooker"));
                Assert.Empty(Raise(sandbox, "onlooker-left"));
            }
        }

        [Fact]
        public void OverlayButtonsApplyOrRemoveTheSafeScreen()
        {
            using (var sandbox = ActiveWithOnlooker())
            {
                Choose(sandbox, "SafeScreen", true, true);
                Raise(sandbox, "onlooker");
                int mark = sandbox.Mark;
                // ApplyScreenEffect closes the overlay and writes the safe screen on.
                sandbox.Action("PresenceDetectionSafeScreenOverlayNotification", "ApplyScreenEffect");
                Assert.Equal(new[] { "[toast] closed PresenceDetectionSafeScreenOverlayNotification by ApplyScreenEffect", "[privacy] set IPrivacy.SafeScreen = True" },
                    sandbox.Since(mark, "toast", "privacy").Where(l => !l.StartsWith("[privacy] get")));

                // Gear removes the safe screen only while the prompt is off.
                mark = sandbox.Mark;
                // With the prompt still on, Gear causes no privacy line.
                sandbox.Action("PresenceDetectionSafeScreenOverlayNotification", "Gear");
                Assert.Empty(sandbox.Since(mark, "privacy"));
                Assert.Equal("succeeded", sandbox.Set("ODPrompt", "False"));
                sandbox.Action("PresenceDetectionSafeScreenOverlayNotification", "Gear");
                // The mark covers both Gear actions, so this single off write also shows that the
                // first Gear wrote nothing.
                Assert.Equal(new[] { SafeScreenOff }, sandbox.Since(mark, "privacy").Where(l => !l.StartsWith("[privacy] get")));

                // Close, KeepDetection and an unknown action leave the screen alone; so does
                // ApplyScreenEffect when the effect is not the safe screen.
                Choose(sandbox, "Off", true, true);
                Raise(sandbox, "onlooker");
                mark = sandbox.Mark;
                // Bogus and KeepDetection add no lines. ApplyScreenEffect only logs the close,
                // because the effect is Off.
                sandbox.Action("PresenceDetectionTexturizeOverlayNotification", "Bogus");
                sandbox.Action("PresenceDetectionTexturizeOverlayNotification", "KeepDetection");
                sandbox.Action("PresenceDetectionTexturizeOverlayNotification", "ApplyScreenEffect");
                // Shows the overlay again so Close has an open overlay to close.
                Raise(sandbox, "onlooker");
                sandbox.Action("PresenceDetectionTexturizeOverlayNotification", "Close");
                // Privacy lines are not filtered here, so the expected list also shows no privacy
                // read or write happened.
                Assert.Equal(new[]
                {
                    "[toast] closed PresenceDetectionTexturizeOverlayNotification by ApplyScreenEffect",
                    Texturize + AskTitle + CloseApply + Esc,
                    "[toast] closed PresenceDetectionTexturizeOverlayNotification by Close",
                }, sandbox.Since(mark, "toast", "privacy"));
            }
        }

        [Fact]
        public void SafeScreenAlreadyOnIsNeitherOfferedNorWritten()
        {
            using (var sandbox = ActiveWithOnlooker())
            {
                // Set before Choose, so the plugin already sees the safe screen as on when the
                // event comes.
                sandbox.Notify("IPrivacy.SafeScreen", "True");
                Choose(sandbox, "SafeScreen", true, true);
                Assert.Equal(new[] { SafeScreen + SingleTitle + CloseOnly + Esc }, Raise(sandbox, "onlooker"));
                Assert.Equal(new[] { SafeScreen + FrequentTitle + " buttons=[Overlay_Snooze_Button:Snooze, Overlay_Yes_Button:Close]" + Esc },
                    Raise(sandbox, "onlooker-frequent"));
                // Compared with the last case-table row, which writes the safe screen: already on,
                // nothing at all is logged.
                Choose(sandbox, "SafeScreen", false, false);
                Assert.Empty(Raise(sandbox, "onlooker"));
            }
        }

        [Fact]
        public void OnlookerSettingsNeedOnlookerDetectionAndScreenEffectSetsPromptMetadata()
        {
            // Built by hand rather than with ActiveWithOnlooker, so the settings can be tried
            // before OnlookerDetection is enabled.
            using (var sandbox = Sandbox.Create(Machines.AdlOnlooker()))
            {
                sandbox.Start();
                sandbox.Activate();
                // Waits, with a 10000 timeout, until the setting metadata is published, so
                // SettingLine finds the line.
                Assert.True(sandbox.WaitFor(0, "[setting] ODScreenEffect metadata", 10000));
                Assert.Contains("values=[Off,SafeScreen,NoEffect]", sandbox.SettingLine("ODScreenEffect"));

                // Every OD setting fails with the same message while OnlookerDetection is false.
                foreach (var (name, value) in new[] { ("ODSnoozeTimer", "60"), ("ODScreenEffect", "SafeScreen"), ("ODNotification", "False"), ("ODPrompt", "True"), ("ODNotificationFrequent", "False") })
                {
                    Assert.Equal("failed Failed: Cannot change setting when Onlooker Detection is false", sandbox.Set(name, value));
                }

                Assert.Equal("succeeded", sandbox.Set("OnlookerDetection", "True"));
                // PauseVideo is accepted here and leaves ODPrompt hidden, as the next wait checks.
                Assert.Equal("succeeded", sandbox.Set("ODScreenEffect", "PauseVideo"));
                Assert.True(sandbox.WaitFor(0, "[setting] ODPrompt metadata: unlocked writable hidden", 10000));
                int mark = sandbox.Mark;
                // Switching to SafeScreen unhides ODPrompt.
                Assert.Equal("succeeded", sandbox.Set("ODScreenEffect", "SafeScreen"));
                // The GUI's ODPrompt refresh comes after the new metadata, so it shows the prompt.
                Assert.Equal(new[] { "[setting] ODPrompt metadata: unlocked writable values=[True,False]", "[annunciator] IProximitySensor: IProximitySensor.ODPrompt:  -> " },
                    sandbox.Since(mark).Where(l => l.Contains("ODPrompt")));
                // ODPrompt's value is False after the switch.
                Assert.Equal("ODPrompt = False (unlocked writable values=[True,False])", sandbox.SettingLine("ODPrompt"));
            }
        }

        [Fact]
        public void UnsupportedSafeScreenIsNotOfferedAndRefused()
        {
            // A machine without safe screen support drops SafeScreen from the offered values and
            // defaults to NoEffect.
            using (var sandbox = ActiveWithOnlooker(Machines.AdlOnlooker(safeScreenSupported: false)))
            {
                Assert.True(sandbox.WaitFor(0, "[setting] ODScreenEffect metadata", 10000));
                Assert.Equal("ODScreenEffect = NoEffect (unlocked writable values=[Off,NoEffect])", sandbox.SettingLine("ODScreenEffect"));
                // The refusal leaves the value unchanged, as the next line checks.
                Assert.Equal("failed Failed: Cannot enable OD SafeScreen screen effect when BIOS parameter is not equal to 'Enabled'", sandbox.Set("ODScreenEffect", "SafeScreen"));
                Assert.Equal("NoEffect", sandbox.Get("ODScreenEffect"));
            }
        }

        [Fact]
        public void BiosSafeScreenAlertsRecordTheUsersSafeScreenUntilThePluginTurnsIt()
        {
            using (var sandbox = ActiveWithOnlooker())
            {
                // Only the screen effect is set here. Notification and prompt keep their current
                // values.
                Assert.Equal("succeeded", sandbox.Set("ODScreenEffect", "SafeScreen"));
                sandbox.Notify("IPrivacy.SafeScreen", "True");

                // On: the safe screen was the user's, so the onlooker leaving keeps it.
                sandbox.BiosAlert("Privacy_SafeScreenOn");
                // The On alert marks the safe screen as the user's, so the onlooker leaving writes
                // nothing.
                Assert.Empty(Raise(sandbox, "onlooker-left"));

                // Off: the onlooker leaving turns it off; from then on the plugin has turned it.
                sandbox.BiosAlert("Privacy_SafeScreenOff");
                // After the Off alert, leaving turns the safe screen off.
                Assert.Equal(new[] { SafeScreenOff }, Raise(sandbox, "onlooker-left"));

                sandbox.Notify("IPrivacy.SafeScreen", "True");
                sandbox.BiosAlert("Privacy_SafeScreenOn");
                // A later On alert does not give ownership back to the user. Leaving still turns
                // the screen off.
                Assert.Equal(new[] { SafeScreenOff }, Raise(sandbox, "onlooker-left"));
            }
        }

        [Fact]
        public void ActivationBringsBiosCameraVisionSensingInLineWithPrivacy()
        {
            // With CameraVisionSensing disabled, activation writes Enabled to the BIOS, and
            // camera-based detection reads True.
            using (var sandbox = Sandbox.Create(Machines.AdlOnlooker(cameraVisionSensing: "Disabled")))
            {
                sandbox.Start();
                sandbox.Activate();
                Assert.Contains("[bios] set IBiosAttributes.Settings.CameraVisionSensing = Enabled", sandbox.Lines("bios"));
                Assert.Equal("True", sandbox.Get("CameraBasedDetection"));
            }

            // The BIOS refuses the write: camera based detection follows the BIOS instead.
            using (var sandbox = Sandbox.Create(Machines.AdlOnlooker(cameraVisionSensing: "Disabled", biosReadOnly: true)))
            {
                sandbox.Start();
                sandbox.Activate();
                // A read-only BIOS refuses the write.
                Assert.Contains("[bios] set IBiosAttributes.Settings.CameraVisionSensing = Enabled: refused, read-only", sandbox.Lines("bios"));
                // Last picks the final PrivacyEnabled write, so any earlier write does not affect
                // the check. Camera-based detection then follows the BIOS and reads False.
                Assert.Equal("[sensing] ICST set Global Application.PrivacyEnabled = False", sandbox.Lines("sensing").Last(l => l.Contains("PrivacyEnabled")));
                Assert.Equal("False", sandbox.Get("CameraBasedDetection"));
            }
        }
    }
}
