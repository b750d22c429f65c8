/*
 * Receives the HTTP response envelope: a result code, a message, two flags about the content, and
 * the content itself. All five members are strings with plain get/set properties, so the code and
 * both flags stay text and must be compared as strings, not as numbers or booleans.
 */
using System;

namespace AutoUpdate.Model
{
    /// <summary>
    /// Http响应报文
    /// </summary>
    internal class ResponseModel
    {
        /// <summary>
        /// 响应代码 ：0正常,1其他错误
        /// </summary>
        private String _code;
        /// <summary>
        /// Stays null when the response JSON omits this key, so check for null before comparing it.
        /// </summary>
        public String code
        {
            get
            {
                return _code;
            }
            set
            {
                _code = value;
            }
        }
        /// <summary>
        /// 响应提示
        /// </summary>
        private String _message;
        public String message
        {
            get
            {
                return _message;
            }
            set
            {
                _message = value;
            }
        }
        /// <summary>
        /// content是否压缩  默认为false否
        /// </summary>
        private String _zipCode;
        public String zipCode
        {
            get
            {
                return _zipCode;
            }
            set
            {
                _zipCode = value;
            }
        }
        /// <summary>
        /// content是否加密 默认为false否
        /// </summary>
        private String _encryptCode;
        public String encryptCode
        {
            get
            {
                return _encryptCode;
            }
            set
            {
                _encryptCode = value;
            }
        }
        /// <summary>
        /// 响应内容
        /// </summary>
        private String _content;
        /// <summary>
        /// Holds the payload as text. zipCode and encryptCode tell whether it must first be
        /// unzipped or decrypted.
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
