namespace MelreNix.Properties
{
    /// <summary>
    /// The launcher's user-scoped settings, kept in user.config.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool FirstRun
        {
            get
            {
                return ((bool)(this["FirstRun"]));
            }
            set
            {
                this["FirstRun"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int Version
        {
            get
            {
                return ((int)(this["Version"]));
            }
            set
            {
                this["Version"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public uint GraphCardErrorCounter
        {
            get
            {
                return ((uint)(this["GraphCardErrorCounter"]));
            }
            set
            {
                this["GraphCardErrorCounter"] = value;
            }
        }
    }
}
