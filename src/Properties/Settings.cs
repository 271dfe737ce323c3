using System;
using System.Configuration;

namespace PG_411_Configurator.Properties
{
    /// <summary>
    /// Настройки пользователя
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Date the service password was entered; the default means none.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("01/01/0001 00:00:00")]
        public DateTime datePassword
        {
            get { return (DateTime)this["datePassword"]; }
            set { this["datePassword"] = value; }
        }
    }
}
