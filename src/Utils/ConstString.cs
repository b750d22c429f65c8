/*
 * Central source of paths, process names, registry keys, user messages, log format strings and key
 * strings for the updater. Configurable values come from the appSettings section of the file at
 * XmlConstString.ExeConfigFilePath, which is reopened on every property read. When a key is
 * absent, these values fall back to built-in defaults. All other members return fixed literals.
 * Derived paths chain from one another: UpdatePath sits under BasePath, UnzipPath under UpdatePath
 * and DeleteFiles under UnzipPath. Only UploadInstallInfoApi caches its result.
 */
using System;
using System.Configuration;

namespace AutoUpdate.Utils
{
    class ConstString
    {
        /// <summary>
        /// Cache for UploadInstallInfoApi. It is null until the first read, so a later change to
        /// the configured check API is not reflected after that.
        /// </summary>
        private static string uploadInstallInfoApi;

        /// <summary>
        /// Tries the dedicated check-API setting first, then the gateway base URL setting, then the
        /// built-in default. Only a missing key, which yields null, moves on to the next source.
        /// </summary>
        public static string UpdateCheckApi
        {
            get
            {
                return GetValue(
                    XmlConstString.ExeConfigFilePath,
                    XmlConstString.UpdateCheckApiValue) ??
                        GetValue(
                        XmlConstString.ExeConfigFilePath,
                        XmlConstString.GatewayProxyBaseUrlValue) ??
                        XmlConstString.UpdateCheckApiDefValue;
            }
        }

        public static string UploadInstallInfoApi
        {
            get
            {
                if (uploadInstallInfoApi == null)
                {
                    // Replaces every occurrence of "UpdateCheck" in the check URL with
                    // "DownloadProcess", so a URL path ending in /UpdateCheck ends in
                    // /DownloadProcess. If the substring is absent, the result equals
                    // UpdateCheckApi.
                    uploadInstallInfoApi = UpdateCheckApi.Replace("UpdateCheck", "DownloadProcess");
                }

                return uploadInstallInfoApi;
            }
        }

        /// <summary>
        /// Path.Combine returns its second argument unchanged when that argument is rooted. So an
        /// absolute path configured here replaces the base directory instead of being nested under
        /// it.
        /// </summary>
        public static string UpdatePath
        {
            get
            {
                return System.IO.Path.Combine(
                    BasePath,
                    GetValue(
                        XmlConstString.ExeConfigFilePath,
                        XmlConstString.UpdatePathValue) ?? XmlConstString.UpdatePathDef);
            }
        }

        /// <summary>
        /// Same combining rule as UpdatePath: a relative configured log path lands under BasePath,
        /// and an absolute one is used as is.
        /// </summary>
        public static string LogPath
        {
            get
            {
                return System.IO.Path.Combine(
                    BasePath,
                    GetValue(
                        XmlConstString.ExeConfigFilePath,
                        XmlConstString.LogPathValue) ?? XmlConstString.LogPathDef);
            }
        }

        /// <summary>
        /// Returned as raw text with no validation or path combining.
        /// </summary>
        public static string AutoUpdateExeAddr
        {
            get
            {
                return GetValue(
                    XmlConstString.ExeConfigFilePath,
                    XmlConstString.AutoUpdateExeAddrValue) ?? XmlConstString.AutoUpdateExeAddrDef;
            }
        }

        /// <summary>
        /// Returned as a string, not parsed, so callers compare or convert the text themselves.
        /// </summary>
        public static string Enable51Guide
        {
            get
            {
                return GetValue(
                    XmlConstString.ExeConfigFilePath,
                    XmlConstString.Enable51GuideValue) ?? XmlConstString.Enable51GuideDef;
            }
        }

        /// <summary>
        /// The Temp folder inside UpdatePath. Because it follows UpdatePath, a change to the
        /// configured update path moves it too.
        /// </summary>
        public static string UnzipPath
        {
            get
            {
                return System.IO.Path.Combine(
                    UpdatePath,
                    "Temp");
            }
        }

        public static string DeleteFiles
        {
            // XML file expected inside the unpacked Temp folder.
            get { return System.IO.Path.Combine(UnzipPath, "deletefiles.xml"); }
        }

        public static string RemovePath
        {
            get { return System.IO.Path.Combine(UpdatePath, "Evletia.tmp"); }
        }

        /// <summary>
        /// Target of the downloaded installer. DownloadingWindow checks this file's MD5 against the
        /// expected hash both before and after downloading.
        /// </summary>
        public static string SetupFileName
        {
            get { return System.IO.Path.Combine(UpdatePath, "setup.exe"); }
        }

        public static string HandlingFlagPath
        {
            get
            {
                return System.IO.Path.Combine(UpdatePath, "ImFlag");
            }
        }

        /// <summary>
        /// UpdateErrorWindow compares its shown text to this value by exact equality to decide
        /// whether to hide the download hint, so this text also acts as a flag.
        /// </summary>
        public static string NotUpdateYet
        {
            get
            {
                return "您目前并未更新，请重启税云处手工更新";
            }
        }

        public static string BasePath
        {
            get
            {
                // Same directory that App_Startup sets as the current directory.
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }

        public static string StorageFileName
        {
            get
            {
                return System.IO.Path.Combine(BasePath, "storage.xml");
            }
        }

        /// <summary>
        /// Process names without an extension, in the form used for process lookup. App_Startup
        /// passes AutoUpdateProcessName to CheckCurrentProcess and KillProcess.
        /// </summary>
        public static string TaxCloudProcessName
        {
            get
            {
                return "TaxCloud";
            }
        }

        public static string AutoUpdateProcessName
        {
            get
            {
                return "EvletiaUpdate";
            }
        }

        /// <summary>
        /// Same name as AutoUpdateProcessName but with the .exe extension, for uses that need the
        /// file name.
        /// </summary>
        public static string AutoUpdateExtraProcessName
        {
            get
            {
                return "EvletiaUpdate.exe";
            }
        }

        public static string CurrentProcessName
        {
            get
            {
                // Reads the running process's main module file name and strips its extension.
                return System.IO.Path.GetFileNameWithoutExtension(
                    System.Diagnostics.Process.GetCurrentProcess().MainModule.ModuleName);
            }
        }

        public static int DefaultTimeSpan
        {
            get
            {
                return 600000;
            }
        }

        public static string CheckingError
        {
            get
            {
                return "检查是否需要更新时发生错误";
            }
        }

        public static string DownloadFileError
        {
            get
            {
                return "下载更新包失败，请重试（若依然失败，请重启税云处重试）";
            }
        }

        /// <summary>
        /// Registry subkey paths under the Wow6432Node branch, where 32-bit application entries
        /// appear on 64-bit Windows. NameKey and VersionKey name values to read under them.
        /// </summary>
        public static string TaxCloudRegistryKey
        {
            get
            {
                return "Software\\Wow6432Node\\税云电脑端";
            }
        }

        public static string NameKey
        {
            get
            {
                return "Name";
            }
        }

        public static string VersionKey
        {
            get
            {
                return "Version";
            }
        }
        public static string FwkpRegistryKey
        {
            get
            {
                // Subkey whose value names are given by the Fwkp key properties below and by
                // FwkpLog.
                return "Software\\Wow6432Node\\Fwkp";
            }
        }
        public static string FwkpCodeKey
        {
            get
            {
                return "Code";
            }
        }
        public static string FwkpMachineKey
        {
            get
            {
                return "MachineId";
            }
        }
        public static string FwkpOrgcodeKey
        {
            get
            {
                return "OrgCode";
            }
        }

        public static string AppId
        {
            get
            {
                return "AutoUpdate";
            }
        }

        /// <summary>
        /// 是否压缩：否
        /// </summary>
        public static string ZipCode
        {
            // Returned as the text "false" rather than a bool, so callers send or compare the
            // string form.
            get
            {
                return "false";
            }
        }

        /// <summary>
        /// 是否加密：是
        /// </summary>
        public static string EncryptCode
        {
            // Returned as the text "true" rather than a bool, for the same reason as ZipCode.
            get
            {
                return "true";
            }
        }

        /// <summary>
        /// 响应代码：0正常
        /// </summary>
        public static string ResponseCodeSuccess
        {
            get
            {
                // Response codes are compared as strings, so "0" matches but a numeric 0 converted
                // differently, such as "00", would not.
                return "0";
            }
        }

        /// <summary>
        /// 请求内容SM4密钥(读取前16字节)
        /// </summary>
        public static string ClientSecret
        {
            get
            {
                // Fixed literal, not read from the configuration file like the API and path
                // settings.
                return "SM4_CLIENT_KEY_PLACEHOLDER";
            }
        }

        /// <summary>
        /// 响应内容SM4密钥(读取前16字节)
        /// </summary>
        public static string ServerSecret
        {
            get
            {
                return "SM4_SERVER_KEY_PLACEHOLDER";
            }
        }

        /// <summary>
        /// 安装信息SM4密钥(读取前16字节)
        /// </summary>
        public static string UploadInfoSecret
        {
            get
            {
                return "SM4_UPLOAD_KEY_PLACEHOLDER";
            }
        }

        /// <summary>
        /// Fwkp注册表中客户端日志目录
        /// </summary>
        public static string FwkpLog
        {
            get
            {
                return "LogPath";
            }
        }

        /// <summary>
        /// 安装参数中appid前缀
        /// </summary>
        public static string SilentInstallParam
        {
            get
            {
                return "--appid=";
            }
        }

        public static string CheckUpdateFwkpCode
        {
            // These log texts are composite format strings. Ones with {n} slots need at least n+1
            // arguments when passed to string.Format, which throws FormatException otherwise.
            get
            {
                return "CheckUpdate taxNo:{0}";
            }
        }

        public static string CheckUpdateRequestJson
        {
            get
            {
                return "CheckUpdate request content:{0}";
            }
        }

        public static string ResponseError
        {
            get
            {
                return "CheckUpdate response error, code:{0}, message:{1}";
            }
        }

        public static string ResponseNullError
        {
            get
            {
                return "CheckUpdate response content is null, code:{0}, message:{1}";
            }
        }

        public static string ResponseOtherClientNullError
        {
            get
            {
                return "CheckUpdate response otherClient contains null";
            }
        }

        public static string CheckUpdateInfo
        {
            get
            {
                return "CheckUpdate success, lastestVersion:{0}, downloadAddress:{1}, md5:{2}";
            }
        }

        public static string DownloadUpdateError
        {
            get
            {
                return "DownloadUpdate error:{0}";
            }
        }

        public static string DownloadUpdateFailure
        {
            get
            {
                return "DownloadUpdate failure";
            }
        }

        public static string DownloadComponentError
        {
            get
            {
                return "Download component error:{0}";
            }
        }

        public static string NtpError
        {
            get
            {
                return "GetNetworkTime error, no ntp server answered";
            }
        }

        public static string ReadCacheDataSuccess
        {
            get
            {
                return "ReadCacheData success";
            }
        }

        public static string ReadCacheDataFailure
        {
            get
            {
                return "ReadCacheData failure, cache is empty or expired";
            }
        }

        public static string UpdateCacheDataSuccess
        {
            get
            {
                return "UpdateCacheData success";
            }
        }

        public static string GetEnterpriseListSuccess
        {
            get
            {
                return "GetEnterpriseList success, count:{0}";
            }
        }

        /// <summary>
        /// 配置的ntp服务器，未配置时为null
        /// </summary>
        public static string NtpServer
        {
            get
            {
                // Unlike the other settings, this has no default and returns null when the key is
                // missing.
                return GetValue(
                    XmlConstString.ExeConfigFilePath,
                    XmlConstString.NtpServerValue);
            }
        }

        /// <summary>
        /// Opens the given file as a mapped exe configuration on each call, so edits are seen on
        /// the next read without a restart. Returns the appSettings value for the key, or null when
        /// the key is absent.
        /// </summary>
        private static string GetValue(string path, string key)
        {
            Configuration configuration;
            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
            fileMap.ExeConfigFilename = path;
            configuration = ConfigurationManager.OpenMappedExeConfiguration(
                fileMap,
                ConfigurationUserLevel.None);

            // The settings indexer returns null for a missing key, so this check prevents a
            // NullReferenceException on .Value.
            if (configuration.AppSettings.Settings[key] != null)
            {
                return configuration.AppSettings.Settings[key].Value;
            }
            else
            {
                return null;
            }
        }
    }
}
