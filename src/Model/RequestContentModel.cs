/*
 * Holds the body of an HTTP request: the enterprise's tax number, machine number and area code,
 * the names of the applications being asked about, and a version string. It is a plain data holder
 * with get/set properties only. JsonHelper.Serialize turns its public property names, type
 * prefixes included, into the JSON keys.
 */
using System;
using System.Collections.Generic;

namespace AutoUpdate.Model
{
    /// <summary>
    /// Http请求报文内容
    /// </summary>
    internal class RequestContentModel
    {
        /// <summary>
        /// 纳税人识别号
        /// </summary>
        private String _cTaxNo;
        public String cTaxNo
        {
            get
            {
                return _cTaxNo;
            }
            set
            {
                _cTaxNo = value;
            }
        }
        /// <summary>
        /// 机器编号
        /// </summary>
        private Int32 _iMachineNo;
        public Int32 iMachineNo
        {
            get
            {
                return _iMachineNo;
            }
            set
            {
                _iMachineNo = value;
            }
        }
        /// <summary>
        ///  地区编码
        /// </summary>
        private String _cAreaCode;
        public String cAreaCode
        {
            get
            {
                return _cAreaCode;
            }
            set
            {
                _cAreaCode = value;
            }
        }
        /// <summary>
        /// 软件名称 
        /// </summary>
        private List<String> _cAppName;
        /// <summary>
        /// One request can ask about several application names at once. The list is null until
        /// assigned, and JsonHelper.Serialize then writes it as JSON null.
        /// </summary>
        public List<String> cAppName
        {
            get
            {
                return _cAppName;
            }
            set
            {
                _cAppName = value;
            }
        }
        /// <summary>
        /// 最新的版本号
        /// </summary>
        private String _cVersion;
        public String cVersion
        {
            get
            {
                return _cVersion;
            }
            set
            {
                _cVersion = value;
            }
        }
    }
}
