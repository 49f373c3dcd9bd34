// Stand-in for the contracts of the other plugins the presence plugin talks to
// (Torritix.Enterprise.Client.Framework.Contract.Telemetry, .Network, .Privacy, .BiosAlert,
// .ClientAnnunciator, .UwpClientAnnunciator, .Notification): interfaces, notification ids and data.
using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.Enterprise.Client.Framework.Contract.Common;
using Torritix.Enterprise.Client.Framework.Contract.Settings;

namespace Torritix.Enterprise.Client.Framework.Contract.Notification
{
    /// <summary>A named argument of a notification.</summary>
    public sealed class NotificationArgument
    {
        public NotificationArgument(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }

        public override string ToString() => $"{Name}={Value}";
    }
}

namespace Torritix.Enterprise.Client.Framework.Contract.Telemetry
{
    public sealed class EventTag
    {
        public EventTag(string tag)
        {
            Tag = tag;
        }

        public string Tag { get; }

        public override string ToString() => Tag;
    }

    /// <summary>A telemetry event: a tag and name/value pairs.</summary>
    public sealed class ComplexEvent
    {
        public ComplexEvent(EventTag tag, List<KeyValuePair<string, string>> values)
        {
            Tag = tag;
            Values = values ?? new List<KeyValuePair<string, string>>();
        }

        public EventTag Tag { get; }
        public List<KeyValuePair<string, string>> Values { get; }

        public override string ToString() => Tag + " " + string.Join(" ", Values.Select(v => $"{v.Key}={v.Value}"));
    }

    public interface ITelemetry : IContract
    {
        bool Send(ComplexEvent complexEvent);
    }
}

namespace Torritix.Enterprise.Client.Framework.Contract.Network
{
    /// <summary>A network connection.</summary>
    public sealed class NetworkContext
    {
        public NetworkContext(string networkId)
        {
            NetworkID = networkId;
        }

        public string NetworkID { get; }

        public override string ToString() => NetworkID;
    }

    /// <summary>The value of the "NetworkContext" argument of the NetworkChanged notification.</summary>
    public sealed class NetworkContextEventArgs : EventArgs
    {
        public NetworkContextEventArgs(NetworkContext currentNetworkContext)
        {
            CurrentNetworkContext = currentNetworkContext;
        }

        /// <summary>The network now connected, or null.</summary>
        public NetworkContext CurrentNetworkContext { get; }

        public override string ToString() => CurrentNetworkContext?.NetworkID ?? "none";
    }

    public static class NetworkContextEvent
    {
        public static readonly Guid NetworkChanged = new Guid("7A3F2C91-0D4B-4E6A-B8C5-93E1F0A6D247");
    }

    public interface INetwork : IContract
    {
        PluginStateInfo GetPluginState();
        List<NetworkContext> GetConnectedNetworks();
    }
}

namespace Torritix.Enterprise.Client.Framework.Contract.Privacy
{
    public interface IPrivacy : IContract
    {
        bool IsSetSafeScreenSupported();
    }
}

namespace Torritix.Enterprise.Client.Framework.Contract.BiosAlert
{
    public static class BiosAlertEvent
    {
        /// <summary>A BIOS alert; the event type names it (e.g. "Privacy_SafeScreenOn").</summary>
        public static readonly Guid OnEvent = new Guid("2D9E64B7-5C13-4F08-A1E2-6B7C8D9F0A15");
    }
}

namespace Torritix.Enterprise.Client.Framework.Contract.ClientAnnunciator
{
    public enum SendMessageResult
    {
        OK,
        NoMessageListeners,
        TransmissionFailure,
        DispatchFailure,
    }

    public sealed class ChangedSettings
    {
        public ChangedSettings(SettingsName name, object oldValue, object newValue)
        {
            Name = name;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public SettingsName Name { get; }
        public object OldValue { get; }
        public object NewValue { get; }

        public override string ToString() => $"{Name}: {OldValue} -> {NewValue}";
    }

    /// <summary>Tells the GUI that settings of a contract changed.</summary>
    public sealed class SettingsChangedMessage
    {
        public SettingsChangedMessage(Type contract, List<ChangedSettings> changedSettings)
        {
            Contract = contract;
            ChangedSettings = changedSettings ?? new List<ChangedSettings>();
        }

        public Type Contract { get; }
        public List<ChangedSettings> ChangedSettings { get; }

        public override string ToString() => $"{Contract?.Name}: " + string.Join("; ", ChangedSettings);
    }

    /// <summary>The GUI messenger.</summary>
    public interface IClientAnnunciator : IContract
    {
        SendMessageResult SendMessage(SettingsChangedMessage message);
    }
}

namespace Torritix.Enterprise.Client.Framework.Contract.UwpClientAnnunciator
{
    /// <summary>The store-app GUI messenger; it receives notifications.</summary>
    public interface IUwpClientAnnunciator : IContract
    {
    }
}
