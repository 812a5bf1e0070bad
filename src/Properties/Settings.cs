/*
 * Gives typed access to the program's settings through one synchronized shared instance.
 * TerminalAddress is per user and writable, and CloudServer is application-wide and read-only.
 * Each falls back to its DefaultSettingValue when it is not configured.
 */
using System.Configuration;

namespace WindDataVisual.Properties
{
    /// <summary>
    /// 程序设置（见 App.config）
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// 上次加载的设备编号
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string TerminalAddress
        {
            get { return (string)this["TerminalAddress"]; }
            // A new value stays in memory only until Save is called on the settings.
            set { this["TerminalAddress"] = value; }
        }

        /// <summary>
        /// 云端服务地址
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("Cloud")]
        public string CloudServer
        {
            get { return (string)this["CloudServer"]; }
        }
    }
}
