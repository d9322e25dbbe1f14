using System.Configuration;

namespace ADReportingCLI.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [ApplicationScopedSetting, DefaultSettingValue("en-US")]
        public string DefaultLanguage
        {
            get { return (string)this["DefaultLanguage"]; }
        }

        [ApplicationScopedSetting, DefaultSettingValue(";")]
        public char OUsSplitCharacter
        {
            get { return (char)this["OUsSplitCharacter"]; }
        }

        [ApplicationScopedSetting, DefaultSettingValue("ADReporting")]
        public string LogPath
        {
            get { return (string)this["LogPath"]; }
        }

        [ApplicationScopedSetting, DefaultSettingValue("ADReportingCLI.log")]
        public string LogFileName
        {
            get { return (string)this["LogFileName"]; }
        }

        [ApplicationScopedSetting, DefaultSettingValue("ColumnsSettings.xml")]
        public string ColumnsSettingsFilePath
        {
            get { return (string)this["ColumnsSettingsFilePath"]; }
        }

        [ApplicationScopedSetting, DefaultSettingValue("SchedulerSettings.xml")]
        public string SchedulerSettingsFilePath
        {
            get { return (string)this["SchedulerSettingsFilePath"]; }
        }
    }
}
