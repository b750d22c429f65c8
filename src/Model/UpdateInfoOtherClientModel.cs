/*
 * Describes one update package for a module: its id, name and version, where to download it, the
 * package's expected MD5, an initialization parameter and the name of its running process. All
 * seven members are plain string get/set properties with no checks.
 */
namespace AutoUpdate.Model
{
    /// <summary>
    /// 更新包信息
    /// </summary>
    internal class UpdateInfoOtherClientModel
    {
        /// <summary>
        /// 模块标识
        /// </summary>
        private string _appid;
        public string appid
        {
            get
            {
                return _appid;
            }
            set
            {
                _appid = value;
            }
        }
        /// <summary>
        /// 模块名称
        /// </summary>
        private string _appName;
        public string appName
        {
            get
            {
                return _appName;
            }
            set
            {
                _appName = value;
            }
        }
        /// <summary>
        /// 版本号
        /// </summary>
        private string _version;
        public string version
        {
            get
            {
                return _version;
            }
            set
            {
                _version = value;
            }
        }
        /// <summary>
        /// 更新包下载地址
        /// </summary>
        private string _downloadAddress;
        public string downloadAddress
        {
            get
            {
                return _downloadAddress;
            }
            set
            {
                _downloadAddress = value;
            }
        }
        /// <summary>
        /// 更新包md5
        /// </summary>
        private string _md5;
        /// <summary>
        /// Md5Helper produces uppercase hex, but its Verify methods ignore case, so a lowercase
        /// value here still matches.
        /// </summary>
        public string md5
        {
            get
            {
                return _md5;
            }
            set
            {
                _md5 = value;
            }
        }
        /// <summary>
        /// 更新初始化参数
        /// </summary>
        private string _initParam;
        public string initParam
        {
            get
            {
                return _initParam;
            }
            set
            {
                _initParam = value;
            }
        }
        /// <summary>
        /// 运行中进程名
        /// </summary>
        private string _processName;
        /// <summary>
        /// Process.GetProcessesByName, which ProcessHelper.KillProcess uses, expects a name without
        /// the .exe extension.
        /// </summary>
        public string processName
        {
            get { return _processName; }
            set { _processName = value; }
        }
    }
}
