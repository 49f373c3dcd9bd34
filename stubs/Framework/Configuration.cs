// Stand-in for the framework's configuration machinery (Torritix.Asimov.Configuration and its
// Storage and Selector namespaces, ApplicationData of Torritix.Enterprise.Client.Framework.Core):
// typed configuration classes (Config<T> with ConfigItem<T> values and validators), and persistence
// of a configuration class into an XML file that is really read and written.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Torritix.Asimov.Configuration.Selector;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Contract.Settings;
using Torritix.Enterprise.Client.Framework.Settings;

namespace Torritix.Asimov.Configuration
{
    /// <summary>
    /// Base of a configuration class: each static property calls <see cref="Get{TValue}"/>, which
    /// returns the item named after the property, backed by the class's value store.
    /// </summary>
    public abstract class Config<T> where T : Config<T>
    {
        protected static ConfigItem<TValue> Get<TValue>(TValue defaultValue, SettingsMetadata metadata = null,
            ConfigValidator<ConfigValue<TValue>> validator = null, [CallerMemberName] string name = null)
        {
            return new ConfigItem<TValue>(ConfigManager.GetStore(typeof(T)), name, defaultValue, metadata, validator);
        }
    }

    /// <summary>A configuration value with its conversions to and from the plain value.</summary>
    public struct ConfigValue<T> : IConvertible
    {
        public ConfigValue(T value)
        {
            Value = value;
        }

        public T Value { get; }

        public static implicit operator T(ConfigValue<T> value) => value.Value;

        public static implicit operator ConfigValue<T>(T value) => new ConfigValue<T>(value);

        public override string ToString() => ConfigStore.ToText(Value);

        public override bool Equals(object obj)
        {
            return obj is ConfigValue<T> other ? Equals(Value, other.Value) : Equals(Value, obj);
        }

        public override int GetHashCode() => Value == null ? 0 : Value.GetHashCode();

        private object Boxed => Value;

        public TypeCode GetTypeCode() => Convert.GetTypeCode(Boxed);
        public bool ToBoolean(IFormatProvider provider) => Convert.ToBoolean(Boxed, provider);
        public byte ToByte(IFormatProvider provider) => Convert.ToByte(Boxed, provider);
        public char ToChar(IFormatProvider provider) => Convert.ToChar(Boxed, provider);
        public DateTime ToDateTime(IFormatProvider provider) => Convert.ToDateTime(Boxed, provider);
        public decimal ToDecimal(IFormatProvider provider) => Convert.ToDecimal(Boxed, provider);
        public double ToDouble(IFormatProvider provider) => Convert.ToDouble(Boxed, provider);
        public short ToInt16(IFormatProvider provider) => Convert.ToInt16(Boxed, provider);
        public int ToInt32(IFormatProvider provider) => Convert.ToInt32(Boxed, provider);
        public long ToInt64(IFormatProvider provider) => Convert.ToInt64(Boxed, provider);
        public sbyte ToSByte(IFormatProvider provider) => Convert.ToSByte(Boxed, provider);
        public float ToSingle(IFormatProvider provider) => Convert.ToSingle(Boxed, provider);
        public string ToString(IFormatProvider provider) => ToString();
        public object ToType(Type conversionType, IFormatProvider provider) => Convert.ChangeType(Boxed, conversionType, provider);
        public ushort ToUInt16(IFormatProvider provider) => Convert.ToUInt16(Boxed, provider);
        public uint ToUInt32(IFormatProvider provider) => Convert.ToUInt32(Boxed, provider);
        public ulong ToUInt64(IFormatProvider provider) => Convert.ToUInt64(Boxed, provider);
    }

    /// <summary>
    /// Checks a new value: the value is accepted when the check returns an instance of the success
    /// result type given.
    /// </summary>
    public class ConfigValidator<TConfigValue>
    {
        private readonly Type _SuccessType;
        private readonly Func<TConfigValue, Result> _Validate;

        public ConfigValidator(Type successType, Func<TConfigValue, Result> validate)
        {
            _SuccessType = successType;
            _Validate = validate;
        }

        internal Result Validate(TConfigValue value, out bool accepted)
        {
            Result result = _Validate(value);
            accepted = result != null && _SuccessType.IsInstanceOfType(result);
            return result;
        }
    }

    /// <summary>A named item of a configuration class, seen without its value type.</summary>
    public abstract class ConfigItem
    {
        protected ConfigItem(string name, SettingsMetadata metadata)
        {
            Name = name;
            Metadata = metadata;
        }

        public string Name { get; }

        public SettingsMetadata Metadata { get; }

        /// <summary>The current value, as its plain type.</summary>
        public abstract object GetObject();

        /// <summary>Parses <paramref name="text"/> and sets it through the validator (see SetValue).</summary>
        internal abstract Result SetText(string text, out string canonical);
    }

    /// <summary>A named value of a configuration class.</summary>
    public class ConfigItem<T> : ConfigItem
    {
        private readonly ConfigStore _Store;
        private readonly T _Default;

        internal ConfigItem(ConfigStore store, string name, T defaultValue, SettingsMetadata metadata, ConfigValidator<ConfigValue<T>> validator)
            : base(name, metadata)
        {
            _Store = store;
            _Default = defaultValue;
            Validator = validator;
        }

        public ConfigValidator<ConfigValue<T>> Validator { get; }

        /// <summary>Reads the value; setting it stores the value directly, with no validator.</summary>
        public ConfigValue<T> Value
        {
            get { return _Store.Read(Name, _Default); }
            set { _Store.Write(Name, value.Value); }
        }

        public ConfigValue<T> GetValue()
        {
            return Value;
        }

        /// <summary>Runs the validator and stores the value only when it accepts it.</summary>
        public Result SetValue(T value)
        {
            Result result = null;
            if (Validator != null)
            {
                result = Validator.Validate(value, out bool accepted);
                if (!accepted)
                {
                    return result ?? SettingsChangeResult.Fail(FailCode.InvalidValue);
                }
            }
            _Store.Write(Name, value);
            return result ?? SettingsChangeResult.Success();
        }

        public override object GetObject()
        {
            return Value.Value;
        }

        internal override Result SetText(string text, out string canonical)
        {
            canonical = null;
            if (!ConfigStore.TryParse(text, out T value))
            {
                return SettingsChangeResult.Fail(FailCode.InvalidValue, new DisplayableValue<string>($"'{text}' is not a valid value for {Name}."));
            }
            canonical = ConfigStore.ToText(value);
            return SetValue(value);
        }
    }

    /// <summary>Configures where configuration classes are persisted.</summary>
    public static class ConfigManager
    {
        private static readonly Dictionary<Type, ConfigStore> _Stores = new Dictionary<Type, ConfigStore>();

        internal static ConfigStore GetStore(Type type)
        {
            lock (_Stores)
            {
                if (!_Stores.TryGetValue(type, out ConfigStore store))
                {
                    store = new ConfigStore();
                    _Stores[type] = store;
                }
                return store;
            }
        }

        /// <summary>
        /// Persists the configuration class <paramref name="type"/> through the selector: the
        /// stored values are loaded now (a broken file throws), values not read yet come from them,
        /// and every change is written at once (all callers pass <paramref name="autoSave"/> true).
        /// </summary>
        public static void Configure(Type type, IConfigSelector selector, bool autoSave)
        {
            GetStore(type).Attach(selector);
        }

        /// <summary>Writes the stored values of the configuration class now.</summary>
        public static void Flush(Type type)
        {
            GetStore(type).Flush();
        }
    }

    /// <summary>The values of one configuration class, cached in memory over an optional selector.</summary>
    internal sealed class ConfigStore
    {
        private readonly Dictionary<string, object> _Values = new Dictionary<string, object>();
        private IConfigSelector _Selector;

        public void Attach(IConfigSelector selector)
        {
            selector.Load();
            lock (_Values)
            {
                _Values.Clear();
                _Selector = selector;
            }
        }

        public T Read<T>(string name, T defaultValue)
        {
            lock (_Values)
            {
                if (_Values.TryGetValue(name, out object cached))
                {
                    return (T)cached;
                }
                T value = defaultValue;
                if (_Selector != null && _Selector.TryRead(name, out string text) && TryParse(text, out T stored))
                {
                    value = stored;
                }
                _Values[name] = value;
                return value;
            }
        }

        public void Write<T>(string name, T value)
        {
            lock (_Values)
            {
                _Values[name] = value;
                if (_Selector != null)
                {
                    _Selector.Write(name, ToText(value));
                    _Selector.Save();
                }
            }
        }

        public void Flush()
        {
            lock (_Values)
            {
                _Selector?.Save();
            }
        }

        internal static string ToText(object value)
        {
            return value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static bool TryParse<T>(string text, out T value)
        {
            value = default(T);
            try
            {
                Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                if (type.IsEnum)
                {
                    object parsed = Enum.Parse(type, text.Trim(), true);
                    if (!Enum.IsDefined(type, parsed))
                    {
                        return false;
                    }
                    value = (T)parsed;
                }
                else if (type == typeof(string))
                {
                    value = (T)(object)text;
                }
                else
                {
                    value = (T)Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
                }
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidCastException || ex is OverflowException || ex is NullReferenceException)
            {
                return false;
            }
        }
    }
}

namespace Torritix.Asimov.Configuration.Storage
{
    /// <summary>A place where named configuration values are kept as text.</summary>
    public interface IConfigStorage
    {
        void Load();
        bool TryRead(string name, out string value);
        void Write(string name, string value);
        void Save();
    }

    /// <summary>
    /// Keeps configuration values in an XML file:
    /// &lt;configuration&gt;&lt;item name="Name"&gt;value&lt;/item&gt;...&lt;/configuration&gt;.
    /// </summary>
    public class XmlFileStorage : IConfigStorage
    {
        private readonly Dictionary<string, string> _Values = new Dictionary<string, string>();

        public XmlFileStorage(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; }

        public void Load()
        {
            lock (_Values)
            {
                _Values.Clear();
                if (!File.Exists(FilePath))
                {
                    return;
                }
                XElement root = XDocument.Load(FilePath).Root;
                foreach (XElement item in root.Elements("item"))
                {
                    _Values[(string)item.Attribute("name")] = item.Value;
                }
            }
        }

        public bool TryRead(string name, out string value)
        {
            lock (_Values)
            {
                return _Values.TryGetValue(name, out value);
            }
        }

        public void Write(string name, string value)
        {
            lock (_Values)
            {
                _Values[name] = value;
            }
        }

        public void Save()
        {
            lock (_Values)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
                new XDocument(new XElement("configuration",
                    _Values.OrderBy(v => v.Key, StringComparer.Ordinal).Select(v => new XElement("item", new XAttribute("name", v.Key), v.Value))))
                    .Save(FilePath);
            }
        }
    }
}

namespace Torritix.Asimov.Configuration.Selector
{
    using Torritix.Asimov.Configuration.Storage;

    /// <summary>Chooses the storages a configuration class reads from and writes to.</summary>
    public interface IConfigSelector
    {
        void Load();
        bool TryRead(string name, out string value);
        void Write(string name, string value);
        void Save();
    }

    /// <summary>Reads a value from the first storage that has it; writes to the last storage.</summary>
    public class FirstReadLastWriteSelector : IConfigSelector
    {
        private readonly IConfigStorage[] _Storages;

        public FirstReadLastWriteSelector(params IConfigStorage[] storages)
        {
            if (storages == null || storages.Length == 0)
            {
                throw new ArgumentException("At least one storage is needed.", nameof(storages));
            }
            _Storages = storages;
        }

        public void Load()
        {
            foreach (IConfigStorage storage in _Storages)
            {
                storage.Load();
            }
        }

        public bool TryRead(string name, out string value)
        {
            foreach (IConfigStorage storage in _Storages)
            {
                if (storage.TryRead(name, out value))
                {
                    return true;
                }
            }
            value = null;
            return false;
        }

        public void Write(string name, string value)
        {
            _Storages[_Storages.Length - 1].Write(name, value);
        }

        public void Save()
        {
            _Storages[_Storages.Length - 1].Save();
        }
    }
}

namespace Torritix.Enterprise.Client.Framework.Core
{
    /// <summary>Where the plugin's files of this run go: the data folder of the machine.</summary>
    public static class ApplicationData
    {
        public static string GetLocalPathName(string fileName)
        {
            Directory.CreateDirectory(Stubs.Machine.DataFolder);
            return Path.Combine(Stubs.Machine.DataFolder, fileName);
        }
    }
}
