/*
 * Carries the install result for one application: its id and version, a numeric status and
 * white-list flag, and the EnterpriseInfo entries tied to it. Every member is a plain get/set
 * property over a private field with no checks, so any value is stored as given, including null
 * for the strings and the list.
 */
using System;
using System.Collections.Generic;

namespace AutoUpdate.Model
{
    /// <summary>
    /// 安装模型
    /// </summary>
    internal class InstallInfoModel
    {
        /// <summary>
        /// 软件唯一标识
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
        /// 软件版本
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
        ///  1 成功 
        ///  2 企业标识已存在
        /// </summary>
        private Int32 _status;
        /// <summary>
        /// Starts at 0, which is neither of the two codes listed above, until it is set.
        /// </summary>
        public Int32 status
        {
            get
            {
                return _status;
            }
            set
            {
                _status = value;
            }
        }
        /// <summary>
        ///   是不是白名单 1 白名单 2 非白名单
        /// </summary>
        private Int32 _whiteFlag;
        public Int32 whiteFlag
        {
            get
            {
                return _whiteFlag;
            }
            set
            {
                _whiteFlag = value;
            }
        }
        //企业信息列表
        private List<EnterpriseInfo> _enterpriseList;
        /// <summary>
        /// Null until assigned, so callers must create the list before adding entries.
        /// </summary>
        public List<EnterpriseInfo> enterpriseList
        {
            get { return _enterpriseList; }
            set { _enterpriseList = value; }
        }
    }
}
