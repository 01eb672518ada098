using System;
using System.Reflection;
using System.Threading.Tasks;
using AlertLogs;
using Seldevel.Controller;
using Seldevel.Settings;

namespace Seldevel.Alerts
{
    /// <summary>
    /// A rule watched on one host of a collector. A new condition starts with the defaults of its
    /// [Setting] properties.
    /// </summary>
    public abstract class AlertCondition
    {
        protected AlertCondition()
        {
            foreach (PropertyInfo property in this.GetType().GetProperties())
            {
                SettingAttribute setting = property.GetCustomAttribute<SettingAttribute>();
                if (setting != null) property.SetValue(this, Convert.ChangeType(setting.DefaultValue, property.PropertyType));
            }
        }

        public abstract string TypeID { get; }

        public abstract string TypeName { get; }

        public abstract Task NewSampleAsync(float sample, DateTime timeStamp);

        public Collector Collector { get; internal set; }

        public Category Host { get; internal set; }

        public d.ConditionState CurrentConditionState { get; set; }
    }
}
