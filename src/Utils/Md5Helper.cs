/*
 * Computes MD5 digests as 32-character uppercase hex strings for strings, byte arrays and files,
 * and checks data against an expected hash. Each digest is formatted by BitConverter.ToString,
 * after which the dashes are removed and the letters upper-cased. The Verify methods reuse
 * GetMd5Hash and compare without regard to case. Invalid arguments throw, while file read errors
 * are logged and return an empty string.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AutoUpdate.Utils
{
    internal class Md5Helper
    {
        /// <summary>
        /// 返回MD5字符串，大写字母
        /// </summary>
        /// <param name="str">字符串</param>
        /// <returns>MD5字符串</returns>
        public static string GetMd5Hash(string str)
        {
            // An empty string is rejected too, with ArgumentNullException.
            if (String.IsNullOrEmpty(str))
            {
                throw new ArgumentNullException("str");
            }

            using (MD5 md5 = MD5.Create())
            {
                // Encoding.Default is the machine's ANSI code page, so the hash of non-ASCII text
                // depends on the system locale.
                return BitConverter.ToString(md5.ComputeHash(Encoding.Default.GetBytes(str))).Replace("-", "").ToUpper();
            }
        }

        /// <summary>
        /// 返回MD5字符串，大写字母
        /// </summary>
        /// <param name="data">比特流</param>
        /// <returns>MD5字符串</returns>
        public static string GetMd5Hash(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            using (MD5 md5 = MD5.Create())
            {
                // The 16 digest bytes render as pairs like "AB-CD-..." joined by 15 dashes, and
                // removing the dashes leaves 32 characters.
                return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToUpper();
            }
        }

        /// <summary>
        /// 依据文件内容，返回MD5字符串，大写字母
        /// </summary>
        /// <param name="fileName">文件名</param>
        /// <returns>MD5字符串</returns>
        public static string GetFileMd5Hash(string fileName)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                // Throws ArgumentException, not ArgumentNullException, for a null or empty name.
                throw new ArgumentException("fileName");
            }

            try
            {
                using (MD5 md5 = MD5.Create())
                {
                    // FileShare.Read lets other readers open the file while it is hashed but
                    // blocks writers.
                    using (FileStream fs = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        string hash = BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToUpper();
                        Trace.TraceInformation("GetFileMd5Hash success, return the result:{0}",hash);
                        return hash;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("GetFileMd5Hash error:{0}", e.Message);
                Trace.TraceError("Stack trace:{0}", e.StackTrace);
                // Callers must treat an empty result as failure. It can never equal a real
                // 32-character hash.
                return String.Empty;
            }
        }

        /// <summary>
        /// 验证比特流的MD5值，返回值代表该字符串md5值与指定md5值是否一致
        /// </summary>
        /// <param name="input">比特流</param>
        /// <param name="hash">验证用的MD5值</param>
        /// <returns>字符串md5值与指定md5值是否一致</returns>
        public static bool Verify(byte[] input, string hash)
        {
            // An empty array throws as well, even though its hash is well defined.
            if (input == null || input.Length <= 0)
            {
                throw new ArgumentNullException("input");
            }
            if (String.IsNullOrEmpty(hash))
            {
                throw new ArgumentNullException("hash");
            }

            var hashOfInput = GetMd5Hash(input);
            var c = StringComparer.OrdinalIgnoreCase;
            // An ordinal case-insensitive comparison lets a lowercase expected hash match the
            // uppercase result.
            return c.Compare(hashOfInput, hash) == 0;
        }

        /// <summary>
        /// 验证字符串的MD5值，返回值代表该字符串md5值与指定md5值是否一致
        /// </summary>
        /// <param name="input">字符串</param>
        /// <param name="hash">验证用的MD5值</param>
        /// <returns>字符串md5值与指定md5值是否一致</returns>
        public static bool Verify(string input, string hash)
        {
            if (String.IsNullOrEmpty(input))
            {
                throw new ArgumentNullException("input");
            }
            if (String.IsNullOrEmpty(hash))
            {
                throw new ArgumentNullException("hash");
            }

            // Depends on the same code page as GetMd5Hash, so the expected hash must come from the
            // same encoding of the text.
            var hashOfInput = GetMd5Hash(input);
            var c = StringComparer.OrdinalIgnoreCase;
            return c.Compare(hashOfInput, hash) == 0;
        }
    }
}
