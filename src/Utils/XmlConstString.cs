/*
 * Holds the key names (the ...Value properties) and default values (the ...Def properties) for
 * settings read from the updater's .config file, which sits next to its executable.
 */
using System.IO;

namespace AutoUpdate.Utils
{
    /// <summary>
    /// 配置文件(EvletiaUpdate.exe.config)中的键名及默认值
    /// </summary>
    class XmlConstString
    {
        public static string ExeConfigFilePath
        {
            get
            {
                // Follows the .NET convention for an application config file: the executable's
                // file name with ".config" added.
                return Path.Combine(ConstString.BasePath, ConstString.AutoUpdateExtraProcessName + ".config");
            }
        }

        public static string UpdateCheckApiValue
        {
            get { return "UpdateCheckApi"; }
        }

        public static string GatewayProxyBaseUrlValue
        {
            get { return "GatewayProxyBaseUrl"; }
        }

        public static string UpdateCheckApiDefValue
        {
            get { return "https://updates.example/api/UpdateCheck"; }
        }

        public static string UpdatePathValue
        {
            get { return "UpdatePath"; }
        }

        public static string UpdatePathDef
        {
            // The folder name is relative, unlike the full paths built from BasePath elsewhere.
            get { return "Update"; }
        }

        public static string LogPathValue
        {
            get { return "LogPath"; }
        }

        public static string LogPathDef
        {
            get { return "Log"; }
        }

        public static string AutoUpdateExeAddrValue
        {
            get { return "AutoUpdateExeAddr"; }
        }

        public static string AutoUpdateExeAddrDef
        {
            get { return "http://updates.example/download/EvletiaUpdate.exe"; }
        }

        public static string Enable51GuideValue
        {
            get { return "Enable51Guide"; }
        }

        public static string Enable51GuideDef
        {
            // The default is the string "0", not a number or a bool.
            get { return "0"; }
        }

        /// <summary>
        /// No default value is defined here for this setting, nor for GatewayProxyBaseUrlValue.
        /// </summary>
        public static string NtpServerValue
        {
            get { return "NtpServer"; }
        }
    }
}
