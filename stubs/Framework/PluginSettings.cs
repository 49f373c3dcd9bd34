// Stand-in for the framework's plugin settings machinery (Torritix.Enterprise.Client.Framework.Settings,
// Torritix.Enterprise.Client.Framework.Configuration): the settings a plugin offers through its handlers
// (static ConfigItem settings and proxy settings with a setter and a getter), the settings requests
// with their ValueChanging/ValueChanged and MetadataChanging/MetadataChanged events, and the
// plugin's configuration handler.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Torritix.Asimov.Configuration;
using Torritix.Asimov.Configuration.Selector;
using Torritix.Asimov.Configuration.Storage;
using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Configuration;
using Torritix.Enterprise.Client.Framework.Contract.Settings;
using Torritix.Enterprise.Client.Framework.Core;
using Torritix.Enterprise.Client.Framework.Request;

namespace Torritix.Enterprise.Client.Framework.Settings
{
    /// <summary>The declared metadata of a setting.</summary>
    public class SettingsMetadata : SettingsItemMetadata
    {
        public SettingsMetadata(string description, string[] values = null, bool isReadOnly = false, bool hidden = false, bool isLocked = false)
            : base(description, values, isReadOnly, hidden, isLocked)
        {
        }
    }

    /// <summary>Serves a group of a plugin's settings.</summary>
    public abstract class SettingsRequestHandler
    {
        internal abstract IEnumerable<string> Names { get; }

        internal abstract SettingsItemMetadata GetMetadata(string name);

        internal abstract object GetValue(string name);

        /// <summary>Checks and applies a new value given as text; <paramref name="canonical"/> is the value as stored.</summary>
        internal abstract Result SetValue(string name, string value, out string canonical);
    }

    /// <summary>Serves the static ConfigItem properties of the configuration class <typeparamref name="T"/>.</summary>
    public class StaticSettingsHandler<T> : SettingsRequestHandler
    {
        private readonly Dictionary<string, PropertyInfo> _Properties;

        /// <param name="persist">Whether the values are kept in the data folder across runs (the stand-in always keeps them: its caller passes true).</param>
        public StaticSettingsHandler(bool persist)
        {
            _Properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => typeof(ConfigItem).IsAssignableFrom(p.PropertyType))
                .ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
            new ConfigurationHandler<T>().Configure();
        }

        private ConfigItem Item(string name) => (ConfigItem)_Properties[name].GetValue(null);

        internal override IEnumerable<string> Names => _Properties.Keys;

        internal override SettingsItemMetadata GetMetadata(string name) => Item(name).Metadata;

        internal override object GetValue(string name) => Item(name).GetObject();

        internal override Result SetValue(string name, string value, out string canonical) => Item(name).SetText(value, out canonical);
    }

    /// <summary>A setting whose value lives elsewhere: set through a setter, read through a getter.</summary>
    public class ProxySettingsItem
    {
        public ProxySettingsItem(SettingsName name, Func<object, Result> setter, Func<object> getter, SettingsMetadata metadata)
        {
            Name = name;
            Setter = setter;
            Getter = getter;
            Metadata = metadata;
        }

        public SettingsName Name { get; }
        public Func<object, Result> Setter { get; }
        public Func<object> Getter { get; }
        public SettingsMetadata Metadata { get; }
    }

    /// <summary>Serves proxy settings.</summary>
    public class ProxySettingsHandler : SettingsRequestHandler
    {
        private readonly Dictionary<string, ProxySettingsItem> _Items;

        /// <param name="items">The settings.</param>
        /// <param name="isAvailable">Not used by the stand-in: its caller passes null (always available).</param>
        public ProxySettingsHandler(ProxySettingsItem[] items, Func<bool> isAvailable)
        {
            _Items = items.ToDictionary(i => i.Name.ToString(), StringComparer.OrdinalIgnoreCase);
        }

        internal override IEnumerable<string> Names => _Items.Keys;

        internal override SettingsItemMetadata GetMetadata(string name) => _Items[name].Metadata;

        internal override object GetValue(string name) => _Items[name].Getter();

        internal override Result SetValue(string name, string value, out string canonical)
        {
            canonical = value;
            return _Items[name].Setter(value) ?? SettingsChangeResult.Fail(FailCode.Failed);
        }
    }

    public class ValueChangingEventArgs : CancelEventArgs
    {
        public ValueChangingEventArgs(SettingsName name, SettingsValue valueFrom, string valueTo)
        {
            Name = name;
            ValueFrom = valueFrom;
            ValueTo = valueTo;
        }

        public SettingsName Name { get; }
        public SettingsValue ValueFrom { get; }
        public string ValueTo { get; }
    }

    public class ValueChangedEventArgs : EventArgs
    {
        public ValueChangedEventArgs(SettingsName name, SettingsValue valueFrom, string valueTo)
        {
            Name = name;
            ValueFrom = valueFrom;
            ValueTo = valueTo;
        }

        public SettingsName Name { get; }
        public SettingsValue ValueFrom { get; }
        public string ValueTo { get; }
    }

    public class MetadataChangingEventArgs : EventArgs
    {
        public MetadataChangingEventArgs(SettingsName name, SettingsBaseItemMetadata metadata)
        {
            Name = name;
            Metadata = metadata;
        }

        public SettingsName Name { get; }
        public SettingsBaseItemMetadata Metadata { get; }
    }

    public class MetadataChangedEventArgs : EventArgs
    {
        public MetadataChangedEventArgs(SettingsName name, SettingsBaseItemMetadata metadata)
        {
            Name = name;
            Metadata = metadata;
        }

        public SettingsName Name { get; }
        public SettingsBaseItemMetadata Metadata { get; }
    }

    /// <summary>
    /// The settings of a plugin, as the agent and the plugin itself request them. A value change
    /// raises ValueChanging (a handler may cancel), then runs the item's validator (static item) or
    /// setter (proxy item), which stores the value only when it succeeds, then raises ValueChanged.
    /// A metadata change raises MetadataChanging (a throw vetoes) and MetadataChanged. External
    /// requests to a locked or read-only setting fail.
    /// </summary>
    public sealed class PluginSettings
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(PluginSettings));

        private readonly SettingsRequestHandler[] _Handlers;
        private readonly Dictionary<string, SettingsBaseItemMetadata> _MetadataChanges = new Dictionary<string, SettingsBaseItemMetadata>(StringComparer.OrdinalIgnoreCase);

        internal PluginSettings(SettingsRequestHandler[] handlers)
        {
            _Handlers = handlers ?? new SettingsRequestHandler[0];
        }

        public event EventHandler<ValueChangingEventArgs> ValueChanging;
        public event EventHandler<ValueChangedEventArgs> ValueChanged;
        public event EventHandler<MetadataChangingEventArgs> MetadataChanging;
        public event EventHandler<MetadataChangedEventArgs> MetadataChanged;

        /// <summary>The names of all settings, in handler order.</summary>
        public IEnumerable<string> Names => _Handlers.SelectMany(h => h.Names);

        private bool TryFind(SettingsName name, out SettingsRequestHandler handler, out string localName)
        {
            foreach (string candidate in new[] { name.ToString(), name.LastPart })
            {
                handler = _Handlers.FirstOrDefault(h => h.Names.Contains(candidate, StringComparer.OrdinalIgnoreCase));
                if (handler != null)
                {
                    localName = handler.Names.First(n => string.Equals(n, candidate, StringComparison.OrdinalIgnoreCase));
                    return true;
                }
            }
            handler = null;
            localName = null;
            return false;
        }

        private SettingsItemMetadata Metadata(SettingsRequestHandler handler, string name)
        {
            SettingsItemMetadata metadata = handler.GetMetadata(name) ?? new SettingsItemMetadata(string.Empty, null, false, false, false);
            lock (_MetadataChanges)
            {
                return _MetadataChanges.TryGetValue(name, out SettingsBaseItemMetadata change) ? metadata.With(change) : metadata;
            }
        }

        private static SettingsValue ReadValue(SettingsRequestHandler handler, string name)
        {
            try
            {
                string text = ConfigStore.ToText(handler.GetValue(name));
                return new SettingsValue(text, text);
            }
            catch (Exception ex)
            {
                _Logger.Warn($"Reading setting {name} failed.", ex);
                return new SettingsValue(string.Empty, string.Empty);
            }
        }

        /// <summary>The current value of the setting (its plain type), or null when there is none.</summary>
        public object GetValue(SettingsName name)
        {
            return TryFind(name, out SettingsRequestHandler handler, out string local) ? handler.GetValue(local) : null;
        }

        /// <summary>The setting with its value and metadata, or null when there is none.</summary>
        public SettingsItem GetItem(SettingsName name)
        {
            if (!TryFind(name, out SettingsRequestHandler handler, out string local))
            {
                return null;
            }
            return new SettingsItem(local, ReadValue(handler, local), Metadata(handler, local));
        }

        /// <summary>All settings with value and metadata.</summary>
        public IList<SettingsItem> GetItems()
        {
            return Names.Select(n => GetItem(n)).ToList();
        }

        public Result SetValue(SettingsName name, object value)
        {
            if (!TryFind(name, out SettingsRequestHandler handler, out string local))
            {
                return NoSuchSetting(name);
            }
            SettingsItemMetadata metadata = Metadata(handler, local);
            if (RequestContext.IsExternal(out ExternalRequestContext context) && (metadata.IsLocked || metadata.IsReadOnly))
            {
                return SettingsChangeResult.Fail(FailCode.NotApplicable,
                    new DisplayableValue<string>($"Setting {local} is {(metadata.IsLocked ? "locked" : "read-only")}."));
            }

            string valueTo = value is bool b ? (b ? bool.TrueString : bool.FalseString) : ConfigStore.ToText(value);
            SettingsValue valueFrom = ReadValue(handler, local);
            SettingsName settingName = local;
            try
            {
                var changing = new ValueChangingEventArgs(settingName, valueFrom, valueTo);
                ValueChanging?.Invoke(this, changing);
                if (changing.Cancel)
                {
                    return SettingsChangeResult.Cancelled();
                }

                Result result = handler.SetValue(local, valueTo, out string canonical);
                if (!result.IsSucceeded())
                {
                    return result;
                }
                Stubs.Output.Print("setting", $"{local}: {valueFrom} -> {canonical ?? valueTo}");
                try
                {
                    ValueChanged?.Invoke(this, new ValueChangedEventArgs(settingName, valueFrom, canonical ?? valueTo));
                }
                catch (Exception ex)
                {
                    _Logger.Error($"A ValueChanged handler of {local} failed.", ex);
                }
                return result;
            }
            catch (Exception ex)
            {
                _Logger.Error($"Changing setting {local} failed.", ex);
                return SettingsChangeResult.Fail(FailCode.Exception, new DisplayableValue<string>(ex.Message));
            }
        }

        public Result SetMetadata(SettingsName name, SettingsBaseItemMetadata metadata)
        {
            if (!TryFind(name, out SettingsRequestHandler handler, out string local))
            {
                return NoSuchSetting(name);
            }
            SettingsName settingName = local;
            try
            {
                MetadataChanging?.Invoke(this, new MetadataChangingEventArgs(settingName, metadata));
            }
            catch (Exception ex)
            {
                _Logger.Info($"Metadata change of {local} was refused: {ex.Message}");
                return SettingsChangeResult.Fail(FailCode.Failed, new DisplayableValue<string>(ex.Message));
            }

            lock (_MetadataChanges)
            {
                _MetadataChanges[local] = _MetadataChanges.TryGetValue(local, out SettingsBaseItemMetadata earlier)
                    ? Merge(earlier, metadata)
                    : metadata;
            }
            Stubs.Output.Print("setting", $"{local} metadata: {Metadata(handler, local)}");
            try
            {
                MetadataChanged?.Invoke(this, new MetadataChangedEventArgs(settingName, metadata));
            }
            catch (Exception ex)
            {
                _Logger.Error($"A MetadataChanged handler of {local} failed.", ex);
            }
            return SettingsChangeResult.Success();
        }

        internal static Result NoSuchSetting(SettingsName name)
        {
            return SettingsChangeResult.Fail(FailCode.SettingNotAvailable, new DisplayableValue<string>($"There is no setting {name}."));
        }

        private static SettingsBaseItemMetadata Merge(SettingsBaseItemMetadata earlier, SettingsBaseItemMetadata later)
        {
            return new SettingsBaseItemMetadata(later.Description.Or(earlier.Description), later.Values.Or(earlier.Values),
                later.IsReadOnly.Or(earlier.IsReadOnly), later.IsHidden.Or(earlier.IsHidden), later.IsLocked.Or(earlier.IsLocked));
        }
    }
}

namespace Torritix.Enterprise.Client.Framework.Configuration
{
    /// <summary>Handles a plugin's own configuration class.</summary>
    public interface IConfigurationHandler
    {
        /// <summary>Keeps the configuration class in the data folder across runs.</summary>
        void Configure();
    }

    public class ConfigurationHandler<T> : IConfigurationHandler
    {
        public void Configure()
        {
            string file = ApplicationData.GetLocalPathName(typeof(T).FullName + ".cfg");
            ConfigManager.Configure(typeof(T), new FirstReadLastWriteSelector(new XmlFileStorage(file)), true);
        }
    }
}
