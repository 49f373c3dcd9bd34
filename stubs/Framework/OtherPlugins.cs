// Stand-ins for the other plugins the command router hands out: toast, telemetry, network, privacy,
// the settings service (cross-plugin settings), the client annunciator and the UWP annunciator. They
// work over Stubs.Machine and print what reaches them (prefixes of shared/HOST.md).
using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.Asimov.Configuration;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Contract.ClientAnnunciator;
using Torritix.Enterprise.Client.Framework.Contract.Common;
using Torritix.Enterprise.Client.Framework.Contract.Network;
using Torritix.Enterprise.Client.Framework.Contract.Notification;
using Torritix.Enterprise.Client.Framework.Contract.Privacy;
using Torritix.Enterprise.Client.Framework.Contract.Settings;
using Torritix.Enterprise.Client.Framework.Contract.Telemetry;
using Torritix.Enterprise.Client.Framework.Contract.Toast;
using Torritix.Enterprise.Client.Framework.Contract.UwpClientAnnunciator;
using Torritix.Enterprise.Client.Framework.Plugin;
using Torritix.Enterprise.Client.Framework.Request.Contract;
using Torritix.Enterprise.Client.Framework.Settings;

namespace Stubs
{
    /// <summary>The other plugins by contract.</summary>
    public static class OtherPlugins
    {
        public static ToastPlugin Toast { get; } = new ToastPlugin();
        public static TelemetryPlugin Telemetry { get; } = new TelemetryPlugin();
        public static NetworkPlugin Network { get; } = new NetworkPlugin();
        public static PrivacyPlugin Privacy { get; } = new PrivacyPlugin();
        public static SettingsService Settings { get; } = new SettingsService();
        public static ClientAnnunciatorPlugin ClientAnnunciator { get; } = new ClientAnnunciatorPlugin();
        public static UwpAnnunciatorPlugin UwpAnnunciator { get; } = new UwpAnnunciatorPlugin();

        private static IEnumerable<object> All => new object[] { Toast, Telemetry, Network, Privacy, Settings, ClientAnnunciator, UwpAnnunciator };

        internal static object Get(Type contract)
        {
            return All.FirstOrDefault(contract.IsInstanceOfType);
        }

        internal static void Notify(Type contract, Guid eventId, string eventType, List<NotificationArgument> args)
        {
            if (contract == typeof(IUwpClientAnnunciator))
            {
                UwpAnnunciator.OnNotification(eventId, eventType, args);
                return;
            }
            if (Get(contract) == null)
            {
                throw new InvalidOperationException($"No plugin implements {contract.Name}.");
            }
            Output.Print("notify", $"{contract.Name} {eventType}{Arguments(args)}");
        }

        internal static void NotifyAll(Guid eventId, string eventType, List<NotificationArgument> args)
        {
            Output.Print("notify", $"all {eventType}{Arguments(args)}");
        }

        /// <summary>Whether the machine setting <paramref name="name"/> is "True" or "False" as <paramref name="value"/> says.</summary>
        internal static bool SettingIs(string name, bool value)
        {
            return string.Equals(Machine.GetSetting(name), value.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        internal static string Arguments(IEnumerable<NotificationArgument> args)
        {
            return args == null || !args.Any() ? string.Empty : " " + string.Join(" ", args);
        }

        /// <summary>The prefix under which a cross-plugin setting is printed.</summary>
        internal static string PrefixOf(string settingName)
        {
            if (settingName.StartsWith("IPrivacy.", StringComparison.OrdinalIgnoreCase)) return "privacy";
            if (settingName.StartsWith("IBiosAttributes.", StringComparison.OrdinalIgnoreCase)) return "bios";
            if (settingName.StartsWith("INetwork.", StringComparison.OrdinalIgnoreCase)) return "network";
            return "setting";
        }
    }

    /// <summary>
    /// Shows toasts and overlays; keeps those shown by friendly name. While the machine setting
    /// IToast.State is False the toast plugin is off and adding fails.
    /// </summary>
    public sealed class ToastPlugin : IToast
    {
        private readonly Dictionary<string, Toast> _Shown = new Dictionary<string, Toast>(StringComparer.OrdinalIgnoreCase);

        public ToastAddRemoveResult Add(Toast toast)
        {
            if (OtherPlugins.SettingIs("IToast.State", false))
            {
                Output.Print("toast", $"add {toast.FriendlyName} failed: the toast plugin is off");
                return ToastAddRemoveResult.Failed;
            }
            lock (_Shown)
            {
                _Shown[toast.FriendlyName] = toast;
            }
            Output.Print("toast", "add " + toast);
            return ToastAddRemoveResult.Succeeded;
        }

        public ToastAddRemoveResult RemoveToastFromActionCenterByFriendlyName(string friendlyName)
        {
            bool removed;
            lock (_Shown)
            {
                removed = _Shown.Remove(friendlyName);
            }
            Output.Print("toast", removed ? $"remove {friendlyName}" : $"remove {friendlyName} (not shown)");
            return ToastAddRemoveResult.Succeeded;
        }

        /// <summary>The user pressed <paramref name="action"/>: a button closes its toast, a toggle does not.</summary>
        internal void Pressed(string friendlyName, string action)
        {
            lock (_Shown)
            {
                if (!_Shown.TryGetValue(friendlyName, out Toast toast) || !toast.Buttons.Any(b => b.Action == action))
                {
                    return;
                }
                _Shown.Remove(friendlyName);
            }
            Output.Print("toast", $"closed {friendlyName} by {action}");
        }
    }

    public sealed class TelemetryPlugin : ITelemetry
    {
        public bool Send(ComplexEvent complexEvent)
        {
            Output.Print("telemetry", complexEvent.ToString());
            return true;
        }
    }

    /// <summary>The network plugin: active when the machine setting INetwork.State is True; networks of the machine.</summary>
    public sealed class NetworkPlugin : INetwork
    {
        public PluginStateInfo GetPluginState()
        {
            bool enabled = OtherPlugins.SettingIs("INetwork.State", true);
            var state = new PluginStateInfo(enabled ? PluginState.Active : PluginState.Disabled);
            Output.Print("network", $"plugin state {state}");
            return state;
        }

        public List<NetworkContext> GetConnectedNetworks()
        {
            List<NetworkContext> networks;
            lock (Machine.Sync)
            {
                networks = Machine.Networks.Select(n => new NetworkContext(n)).ToList();
            }
            Output.Print("network", "connected networks: " + (networks.Count == 0 ? "none" : string.Join(", ", networks)));
            return networks;
        }
    }

    /// <summary>The privacy plugin: safe screen is supported when the machine setting IPrivacy.SetSafeScreenSupported is True.</summary>
    public sealed class PrivacyPlugin : IPrivacy
    {
        public bool IsSetSafeScreenSupported()
        {
            bool supported = OtherPlugins.SettingIs("IPrivacy.SetSafeScreenSupported", true);
            Output.Print("privacy", $"IsSetSafeScreenSupported: {supported}");
            return supported;
        }
    }

    /// <summary>
    /// The settings service: "IProximitySensor.X" goes to the loaded plugin of that contract, in the
    /// caller's request context (made while an agent request runs, it counts as external); any
    /// other name is another plugin's setting kept in Machine.Settings, which must exist there, and
    /// not be read-only, to be set.
    /// </summary>
    public sealed class SettingsService : ISettings
    {
        private static bool TryPlugin(SettingsName name, out PluginBase plugin)
        {
            string contract = name.FirstPart;
            plugin = contract == null ? null : Agent.Loaded.FirstOrDefault(p => ContractManager.GetImplementedContract(p)?.Name == contract);
            return plugin != null;
        }

        public object GetValue(SettingsName name)
        {
            if (TryPlugin(name, out PluginBase plugin))
            {
                return plugin.PluginSettings.GetValue(name.LastPart);
            }
            string value = Machine.GetSetting(name.ToString());
            Output.Print(OtherPlugins.PrefixOf(name.ToString()), $"get {name}: {value ?? "(none)"}");
            return value;
        }

        public Result SetValue(SettingsName name, object value)
        {
            if (TryPlugin(name, out PluginBase plugin))
            {
                return plugin.PluginSettings.SetValue(name.LastPart, value);
            }
            string fullName = name.ToString();
            string prefix = OtherPlugins.PrefixOf(fullName);
            string text = ConfigStore.ToText(value);
            if (Machine.GetSetting(fullName) == null)
            {
                Output.Print(prefix, $"set {name} = {text}: no such setting");
                return PluginSettings.NoSuchSetting(name);
            }
            if (Machine.IsReadOnlySetting(fullName))
            {
                Output.Print(prefix, $"set {name} = {text}: refused, read-only");
                return SettingsChangeResult.Fail(FailCode.Failed, new DisplayableValue<string>($"The setting {name} is read-only."));
            }
            Machine.SetSetting(fullName, text);
            Output.Print(prefix, $"set {name} = {text}");
            return SettingsChangeResult.Success();
        }
    }

    public sealed class ClientAnnunciatorPlugin : IClientAnnunciator
    {
        public SendMessageResult SendMessage(SettingsChangedMessage message)
        {
            Output.Print("annunciator", message.ToString());
            return SendMessageResult.OK;
        }
    }

    public sealed class UwpAnnunciatorPlugin : IUwpClientAnnunciator
    {
        internal void OnNotification(Guid eventId, string eventType, List<NotificationArgument> args)
        {
            Output.Print("uwp", eventType + OtherPlugins.Arguments(args));
        }
    }
}
