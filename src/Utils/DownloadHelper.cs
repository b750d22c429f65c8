/*
 * Downloads a remote file over HTTP or HTTPS to a local path, with resume support for large files.
 * HttpDownload first asks GetHttpLength for the expected size. It then writes the body into a temp
 * file whose name ends with that size, and moves the temp to the target only when the byte count
 * matches. Both HTTP calls use GetProxy, which reads the current user's Internet Settings proxy
 * from the registry. One shared instance is exposed through Instance, and no field holds state
 * between calls.
 */
using System;
using System.IO;
using System.Net;
using Microsoft.Win32;

namespace AutoUpdate.Utils
{
    internal class DownloadHelper
    {
        /// <summary>
        /// Http下载类实例
        /// </summary>
        private static DownloadHelper instance = new DownloadHelper();
        public static DownloadHelper Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Http下载方法
        /// 根据远程文件路径和本地文件路径   
        /// 下载到本地文件
        /// </summary>
        /// <param name="remoteFile">远程文件路径</param>
        /// <param name="localFile">本地文件路径</param>
        /// <returns>下载是否成功</returns>
        public bool HttpDownload(string remoteFile, string localFile)
        {
            // -1 marks failure throughout. GetHttpLength also returns -1 when the size is unknown.
            long fileLength = -1;

            if (remoteFile != null
                && remoteFile.Contains("http://"))
            {
                remoteFile = remoteFile.Replace("http://", "https://");

                // 获取下载文件长度
                fileLength = GetHttpLength(remoteFile);

                if (fileLength < 0)
                {
                    remoteFile = remoteFile.Replace("https://", "http://");

                    // 获取下载文件长度
                    fileLength = GetHttpLength(remoteFile);
                }

            }
            else
            {
                fileLength = GetHttpLength(remoteFile);
            }
                                
            // 异常
            if (fileLength < 0)
            {
                return false;
            }

            // An existing target is deleted first so the final File.Move can succeed. If it cannot
            // be deleted, the download is abandoned.
            if (File.Exists(localFile))
            {
                try
                {
                    File.Delete(localFile);
                }
                catch (Exception)
                {
                    return false;
                }
            }
            else
            {
                string strPath = Path.GetDirectoryName(localFile);
                if (!Directory.Exists(strPath))
                {
                    Directory.CreateDirectory(strPath);
                }
            }
            FileStream stream = null;
            Stream httpStream = null;
            long fileCouldUse = 0;
            // Putting the expected length in the name ties partial data to one file size. For a
            // 1,200,000-byte file the temp is name.AutoUpdate.temp.1200000, so if the server's
            // file changes size, the download starts afresh.
            string tempFile = localFile + ".AutoUpdate.temp." + fileLength.ToString();

            // Resuming applies only above 500,000 bytes and only when a temp for this exact size
            // exists. Otherwise every temp for this target, of any size, is removed and a new one
            // is started.
            try
            {
                // 判断是否可以断点续传
                if (fileLength > 500000
                    && File.Exists(tempFile))
                {
                    // 已经下载的文件大小
                    stream = File.OpenWrite(tempFile);
                    fileCouldUse = stream.Length;
                    // OpenWrite starts at position 0, so seeking by the existing length from
                    // Current moves to the end and new bytes are appended. For example, 700,000
                    // bytes already present makes the request below ask from offset 700,000.
                    stream.Seek(fileCouldUse, SeekOrigin.Current);

                    // A temp already at or past the expected size is recreated empty, restarting
                    // from offset 0.
                    if (fileCouldUse >= fileLength)
                    {
                        fileCouldUse = 0;
                        stream.Close();
                        stream = new FileStream(tempFile, FileMode.Create);
                    }
                }
                else
                {
                    string directoryPath = Path.GetDirectoryName(localFile);
                    string fileName = Path.GetFileName(localFile);
                    DirectoryInfo directoryInfo = new DirectoryInfo(directoryPath);//文件夹路径    
                    //通过扩展名搜索文件
                    FileInfo[] fileInfo = directoryInfo.GetFiles(fileName + ".AutoUpdate.temp.*", SearchOption.TopDirectoryOnly);
                    foreach (FileInfo singleFileInfo in fileInfo)
                    {
                        try
                        {
                            // Deletion failures are ignored, so a locked leftover does not stop
                            // the download.
                            File.Delete(singleFileInfo.FullName);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    stream = new FileStream(tempFile, FileMode.Create);
                }

                // 打开网络连接
                HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(remoteFile);
                httpWebRequest.Proxy = GetProxy();

                if (fileCouldUse > 0)
                {
                    // Asks only for the missing tail. The cast limits the offset to the int range.
                    httpWebRequest.AddRange((int)fileCouldUse);
                }

                httpStream = httpWebRequest.GetResponse().GetResponseStream();
                // Each read may block for up to 10 seconds. A timeout throws into the catch below,
                // which leaves the temp file in place for a later resume.
                httpStream.ReadTimeout = 10000;

                // 设置缓冲数据大小为512字节
                byte[] byteBuff = new byte[512];
                int nCount = 0;

                // 读取http数据流
                nCount = httpStream.Read(byteBuff, 0, byteBuff.Length);

                while (nCount > 0)
                {
                    stream.Write(byteBuff, 0, nCount);
                    nCount = httpStream.Read(byteBuff, 0, byteBuff.Length);
                }

                // The final temp size decides success. In the 1,200,000-byte example it must equal
                // 1,200,000 exactly, or the temp stays and false is returned.
                fileCouldUse = stream.Length;
                stream.Close();
                httpStream.Close();
            }
            catch (Exception)
            {
                if (stream != null)
                {
                    stream.Close();
                }
                if (httpStream != null)
                {
                    httpStream.Close();
                }

                return false;
            }

            if (fileCouldUse != fileLength)
            {
                return false;
            }

            File.Move(tempFile, localFile);
            
            return true;
        }

        /// <summary>
        /// 取得文件大小
        /// </summary>
        /// <param name="remoteFile">下载源文件</param>
        public long GetHttpLength(string remoteFile)
        {
            // Returns -1 for a non-200 status, for any exception, and when the server sends no
            // length, since ContentLength is -1 then.
            long httpLength = -1;

            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(remoteFile);
                httpWebRequest.Proxy = GetProxy();

                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();

                if (httpWebResponse.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    httpLength = httpWebResponse.ContentLength;
                }

                httpWebResponse.Close();
            }
            catch (Exception)
            {
            }

            return httpLength;
        }

        /// <summary>
        /// 取得默认代理地址
        /// </summary>
        public WebProxy GetProxy()
        {
            // Null means no proxy is configured, and assigning null to a request's Proxy sends the
            // request directly.
            WebProxy proxy = null;
            try
            {
                RegistryKey registryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings");

                // ProxyEnable goes through Convert.ToString so that a stored 1 compares as the
                // text "1". Registry errors are swallowed and leave the result null.
                if (registryKey != null
                    && "1".Equals(Convert.ToString(registryKey.GetValue("ProxyEnable"))))
                {
                    string proxyAddress = (string)(registryKey.GetValue("ProxyServer"));

                    if (!string.IsNullOrEmpty(proxyAddress))
                    {
                        proxy = new WebProxy(proxyAddress, false);
                    }
                }
                if (registryKey != null)
                {
                    registryKey.Close();
                }
            }
            catch (Exception)
            {
            }

            return proxy;
        }
    }
}
