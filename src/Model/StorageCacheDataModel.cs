/*
 * Holds the cached data: an expiry time kept as a string, a single enterprise list, the
 * UpdateInfoModel for the business platform, and a map from string keys to enterprise lists for
 * several groups at once. All four are plain get/set properties and stay null until assigned.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

namespace AutoUpdate.Model
{
    /// <summary>
    /// 缓存中数据模型
    /// </summary>
    internal class StorageCacheDataModel
    {
        /// <summary>
        /// 到期时间
        /// </summary>
        private string _expireTime;
        /// <summary>
        /// Kept as text, so comparing it with the current time needs parsing first.
        /// </summary>
        public string ExpireTime
        {
            get { return _expireTime; }
            set { _expireTime = value; }
        }
        /// <summary>
        /// 企业列表
        /// </summary>
        private List<EnterpriseInfo> _enterpriseList;
        public List<EnterpriseInfo> EnterpriseList
        {
            get { return _enterpriseList; }
            set { _enterpriseList = value; }
        }
        /// <summary>
        /// 业务平台
        /// </summary>
        private UpdateInfoModel _clientInfo;
        public UpdateInfoModel ClientInfo
        {
            get { return _clientInfo; }
            set { _clientInfo = value; }
        }
        //多个企业信息列表Map
        private Dictionary<string,List<EnterpriseInfo>> _enterpriseListMap;
        public Dictionary<string, List<EnterpriseInfo>> EnterpriseListMap
        {
            get { return _enterpriseListMap; }
            set { _enterpriseListMap = value; }
        }
    }
}
