/*
 * Forms the top level of the stored data. It pairs a map from string keys to version strings with
 * the StorageCacheDataModel cache, and both are plain get/set properties that start out null.
 */
using System.Collections.Generic;

namespace AutoUpdate.Model
{
    /// <summary>
    /// 缓存数据模型
    /// </summary>
    internal class StorageModel
    {
        /// <summary>
        /// 第三方版本清单
        /// </summary>
        private Dictionary<string, string> _thirdPartyVersion;
        public Dictionary<string, string> ThirdPartyVersion
        {
            get { return _thirdPartyVersion; }
            set { _thirdPartyVersion = value; }
        }
        /// <summary>
        /// 缓存数据
        /// </summary>
        private StorageCacheDataModel _cacheData;
        public StorageCacheDataModel CacheData
        {
            get { return _cacheData; }
            set { _cacheData = value; }
        }
    }
}
