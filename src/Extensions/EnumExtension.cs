using System;
using System.ComponentModel;
using System.Reflection;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Extensions
{
    /// <summary>
    /// Enum helpers.
    /// </summary>
    internal static class EnumExtension
    {
        /// <summary>
        /// Gets the text of the value's [Description] attribute, or the value's name when it has
        /// none.
        /// </summary>
        internal static string GetDescription(this Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            DescriptionAttribute attribute = field?.GetCustomAttribute<DescriptionAttribute>();
            return attribute?.Description ?? value.ToString();
        }
    }
}
