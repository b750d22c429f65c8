/*
 * Forms the outer HTTP request envelope. appid, zipCode and encryptCode are read-only and return
 * ConstString values on every read, while content carries the request body set by the caller.
 */
using System;
using AutoUpdate.Utils;

namespace AutoUpdate.Model
{
    /// <summary>
    /// Http请求报文
    /// </summary>
    internal class RequestModel
    {
        public String appid
        {
            get
            {
                return ConstString.AppId;
            }
        }
        /// <summary>
        /// 是否压缩
        /// </summary>
        public String zipCode
        {
            get
            {
                return ConstString.ZipCode;
            }
        }
        /// <summary>
        /// 是否加密
        /// </summary>
        public String encryptCode
        {
            get
            {
                return ConstString.EncryptCode;
            }
        }
        /// <summary>
        /// 请求内容
        /// </summary>
        private String _content;
        /// <summary>
        /// This is the only settable member, so deserializing into this type can fill nothing else.
        /// </summary>
        public String content
        {
            get
            {
                return _content;
            }
            set
            {
                _content = value;
            }
        }
    }
}
