/*
 * Holds one enterprise's identity: a tax number string, an integer machine number and an area code
 * string, each a plain get/set property over a private field.
 */
namespace AutoUpdate.Model
{
    /// <summary>
    /// 企业像息模型
    /// </summary>
    internal class EnterpriseInfo
    {
        /// <summary>
        /// 納稅人識別號
        /// </summary>
        private string _taxNo;
        /// <summary>
        /// Lowercase property names become the JSON keys when JsonHelper.Serialize writes this
        /// type.
        /// </summary>
        public string taxNo
        {
            get { return _taxNo; }
            set { _taxNo = value; }
        }
        /// <summary>
        /// 机器编号
        /// </summary>
        private int _machineNo;
        public int machineNo
        {
            get { return _machineNo; }
            set { _machineNo = value; }
        }
        /// <summary>
        /// 地区编号
        /// </summary>
        private string _areaCode;
        public string areaCode
        {
            get { return _areaCode; }
            set { _areaCode = value; }
        }
    }
}
