/*
 * Sends Trace output to one log file per process and appid under ConstString.LogPath. Init should
 * run before other code writes through Trace, because it removes all existing listeners.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace AutoUpdate.Utils
{
    public static class LogHelper
    {
        /// <summary>
        /// 初始化
        /// </summary>
        public static void Init(string appid)
        {
            if (!Directory.Exists(ConstString.LogPath))
            {
                Directory.CreateDirectory(ConstString.LogPath);
            }

            //清理旧log文件
            DirectoryInfo directoryInfo = new DirectoryInfo(ConstString.LogPath);//文件夹路径    
            //通过扩展名搜索文件
            string fileName = string.Format(@"autoupdate.{0}.{1}.log", ConstString.CurrentProcessName, appid);
            // Deletes leftover alternates named autoupdate.<process>.<appid>.log.*, which earlier
            // runs created when the base log already existed. Failures to delete are ignored.
            FileInfo[] fileInfo = directoryInfo.GetFiles(fileName.Replace(".log", ".log.*"), SearchOption.TopDirectoryOnly);
            foreach (FileInfo singleFileInfo in fileInfo)
            {
                try
                {
                    File.Delete(singleFileInfo.FullName);
                }
                catch (Exception)
                {
                }
            }

            fileName = Path.Combine(ConstString.LogPath, fileName);

            //如果日志文件被占用，则重新产生日志文件
            if (File.Exists(fileName))
            {
                // Only the file's existence is checked. If it exists, the first eight hex
                // characters of a new GUID are inserted, giving
                // autoupdate.<process>.<appid>.log.<8 hex>.log, which the next Init deletes.
                fileName = fileName.Replace(".log", ".log." + Guid.NewGuid().ToString().Split('-')[0] + ".log");
            }

            TextWriterTraceListener t = new TextWriterTraceListener(fileName);
            Trace.Listeners.Clear();
            Trace.Listeners.Add(t);
            Trace.AutoFlush = true;
            
        }
    }
}
