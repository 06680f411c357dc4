using System.Configuration;

namespace Prinetix.GelLady.UI.Properties
{
    /// <summary>
    /// The edition's user settings: the EULA's "Do not show this again".
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool IsDoNotShowEULA
        {
            get { return (bool)this["IsDoNotShowEULA"]; }
            set { this["IsDoNotShowEULA"] = value; }
        }
    }
}
