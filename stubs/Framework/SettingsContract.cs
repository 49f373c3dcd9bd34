// Stand-in for the framework's settings contract (Torritix.Enterprise.Client.Framework.Contract.Settings):
// setting names, values, items and metadata, metadata change requests, the cross-plugin settings
// interface and the settings notification id.
using System;
using System.Linq;

namespace Torritix.Enterprise.Client.Framework.Contract.Settings
{
    /// <summary>A setting name, e.g. "State" or "IPrivacy.SafeScreen"; compared without case.</summary>
    public sealed class SettingsName : IEquatable<SettingsName>
    {
        private readonly string _Name;

        public SettingsName(string name)
        {
            _Name = name ?? throw new ArgumentNullException(nameof(name));
        }

        /// <summary>The part after the last dot ("SafeScreen" of "IPrivacy.SafeScreen").</summary>
        public string LastPart => _Name.Substring(_Name.LastIndexOf('.') + 1);

        /// <summary>The part before the first dot, or null for a plain name.</summary>
        public string FirstPart => _Name.Contains('.') ? _Name.Substring(0, _Name.IndexOf('.')) : null;

        public static implicit operator SettingsName(string name) => name == null ? null : new SettingsName(name);

        public bool Equals(SettingsName other) => !(other is null) && string.Equals(_Name, other._Name, StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) => Equals(obj as SettingsName);

        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(_Name);

        public override string ToString() => _Name;
    }

    /// <summary>A setting value in its invariant and localized text forms.</summary>
    public sealed class SettingsValue
    {
        public SettingsValue(string invariant, string localized)
        {
            Invariant = invariant;
            Localized = localized;
        }

        public string Invariant { get; }

        public string Localized { get; }

        public override string ToString() => Invariant;
    }

    /// <summary>What is known about a setting: its description, offered values and flags.</summary>
    public class SettingsItemMetadata
    {
        public SettingsItemMetadata(string description, string[] values, bool isReadOnly, bool isHidden, bool isLocked)
        {
            Description = description;
            Values = values ?? new string[0];
            IsReadOnly = isReadOnly;
            IsHidden = isHidden;
            IsLocked = isLocked;
        }

        public string Description { get; }
        public string[] Values { get; }
        public bool IsReadOnly { get; }
        public bool IsHidden { get; }
        public bool IsLocked { get; }

        /// <summary>This metadata with the fields that <paramref name="change"/> carries replaced.</summary>
        public SettingsItemMetadata With(SettingsBaseItemMetadata change)
        {
            return new SettingsItemMetadata(change.Description.Or(Description), change.Values.Or(Values),
                change.IsReadOnly.Or(IsReadOnly), change.IsHidden.Or(IsHidden), change.IsLocked.Or(IsLocked));
        }

        public override string ToString()
        {
            return $"{(IsLocked ? "locked" : "unlocked")} {(IsReadOnly ? "readonly" : "writable")}{(IsHidden ? " hidden" : "")} values=[{string.Join(",", Values)}]";
        }
    }

    /// <summary>A metadata change request: only the fields given are changed.</summary>
    public class SettingsBaseItemMetadata
    {
        public SettingsBaseItemMetadata(Optional<string> description = default, Optional<string[]> values = default,
            Optional<bool> isReadOnly = default, Optional<bool> isHidden = default, Optional<bool> isLocked = default)
        {
            Description = description;
            Values = values;
            IsReadOnly = isReadOnly;
            IsHidden = isHidden;
            IsLocked = isLocked;
        }

        public Optional<string> Description { get; }
        public Optional<string[]> Values { get; }
        public Optional<bool> IsReadOnly { get; }
        public Optional<bool> IsHidden { get; }
        public Optional<bool> IsLocked { get; }

        public override string ToString()
        {
            var parts = new[]
            {
                IsLocked.HasValue ? (IsLocked.Value ? "locked" : "unlocked") : null,
                IsReadOnly.HasValue ? (IsReadOnly.Value ? "readonly" : "writable") : null,
                IsHidden.HasValue ? (IsHidden.Value ? "hidden" : "shown") : null,
                Values.HasValue ? "values=[" + string.Join(",", Values.Value ?? new string[0]) + "]" : null,
            };
            return string.Join(" ", parts.Where(p => p != null));
        }
    }

    /// <summary>A value that may be absent.</summary>
    public struct Optional<T>
    {
        public Optional(T value)
        {
            Value = value;
            HasValue = true;
        }

        public bool HasValue { get; }

        public T Value { get; }

        public static implicit operator Optional<T>(T value) => new Optional<T>(value);

        /// <summary>The value when there is one, else <paramref name="fallback"/>.</summary>
        internal T Or(T fallback) => HasValue ? Value : fallback;

        /// <summary>This when it has a value, else <paramref name="fallback"/>.</summary>
        internal Optional<T> Or(Optional<T> fallback) => HasValue ? this : fallback;

        public override string ToString() => HasValue ? Convert.ToString(Value) : string.Empty;
    }

    /// <summary>A setting of a plugin with its current value and metadata.</summary>
    public class SettingsItem
    {
        public SettingsItem(SettingsName name, SettingsValue value, SettingsItemMetadata metadata)
        {
            Name = name;
            Value = value;
            Metadata = metadata;
        }

        public SettingsName Name { get; }
        public SettingsValue Value { get; }
        public SettingsItemMetadata Metadata { get; }

        public override string ToString() => $"{Name} = {Value} ({Metadata})";
    }

    /// <summary>The settings service: any plugin's setting by its full name ("IPrivacy.SafeScreen").</summary>
    public interface ISettings : IContract
    {
        object GetValue(SettingsName name);
        Result SetValue(SettingsName name, object value);
    }

    /// <summary>Notification ids of the settings service.</summary>
    public static class SettingsNotification
    {
        /// <summary>Another plugin's setting changed; the arguments carry name and new value.</summary>
        public static readonly Guid ValueChanged = new Guid("0E7C55D4-2B19-4C7A-8E23-51A0D5C7B6F2");
    }
}
