namespace Launcher.Properties
{
    /// <summary>
    /// Application settings of the launcher: the Windows service it waits for, and how long it
    /// waits (a TimeSpan string, read with TimeSpan.Parse). Overridable in Launcher.exe.config.
    /// </summary>
    internal sealed class Settings : System.Configuration.ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("CalneVoInterviewerLauncherService")]
        public string ServiceName
        {
            get { return (string)this["ServiceName"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("00:02:00")]
        public string ServicesStartTimeout
        {
            get { return (string)this["ServicesStartTimeout"]; }
        }
    }
}
