using System.Collections.Generic;

namespace AutoUpdate.Model
{
    /// <summary>
    /// Update description held by HttpBLL.Instance.UpdateInfo. CheckingWindow compares
    /// lastestVersion with the running version using VersionCompareHelper. Equal or newer shows the
    /// up-to-date page, and only an older running version continues to the update.
    /// </summary>
    class UpdateInfoModel
    {
        /// <summary>
        /// 最新版本
        /// </summary>
        public string lastestVersion { get; set; }
        /// <summary>
        /// 下载地址
        /// </summary>
        public string downloadAddress { get; set; }
        /// <summary>
        /// 发布日期
        /// </summary>
        public string publishDate { get; set; }
        /// <summary>
        /// 数据大小
        /// </summary>
        public long size { get; set; }
        /// <summary>
        /// 是否静默升级，值为数字，1：静默，其他值为强制升级
        /// </summary>
        public long silent { get; set; }
        /// <summary>
        /// md5值
        /// </summary>
        public string md5 { get; set; }
        /// <summary>
        /// 别名，XX安全服务工具箱
        /// </summary>
        public string alias { get; set; }
        /// <summary>
        /// 描述
        /// </summary>
        public string description { get; set; }
        /// <summary>
        /// 其他客户端
        /// </summary>
        public List<UpdateInfoOtherClientModel> otherClient { get; set; }
        /// <summary>
        /// 服务器时间
        /// </summary>
        public string checkTime { get; set; }
    }
}
