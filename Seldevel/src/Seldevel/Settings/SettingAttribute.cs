using System;
using Seldevel.Common;

namespace Seldevel.Settings
{
    /// <summary>
    /// Marks a settings property and gives its default value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SettingAttribute : Attribute
    {
        public SettingAttribute(object defaultValue)
        {
            this.DefaultValue = defaultValue;
        }

        public SettingAttribute(string defaultValue, ProductOS os, bool isSecret)
        {
            this.DefaultValue = defaultValue;
        }

        public object DefaultValue { get; }
    }
}
