/*
 * Exposes the CLI's application-scoped settings through one shared instance. Each property reads
 * its value by key from the settings store and falls back to the default in its attribute. None
 * can be set at run time.
 */
using System.Configuration;

namespace ADReportingCLI.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that threads can share it through Default.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting, DefaultSettingValue("en-US")]
        public string DefaultLanguage => (string)this["DefaultLanguage"];

        [ApplicationScopedSetting, DefaultSettingValue(";")]
        public char OUsSplitCharacter => (char)this["OUsSplitCharacter"];

        [ApplicationScopedSetting, DefaultSettingValue("ADReporting")]
        public string LogPath => (string)this["LogPath"];

        [ApplicationScopedSetting, DefaultSettingValue("ADReportingCLI.log")]
        public string LogFileName => (string)this["LogFileName"];

        [ApplicationScopedSetting, DefaultSettingValue("ColumnsSettings.xml")]
        public string ColumnsSettingsFilePath => (string)this["ColumnsSettingsFilePath"];

        [ApplicationScopedSetting, DefaultSettingValue("SchedulerSettings.xml")]
        public string SchedulerSettingsFilePath => (string)this["SchedulerSettingsFilePath"];
    }
}
