/*
 * Ends or starts external processes. KillProcess kills each process with a given name, and Run
 * launches a file, optionally waits for it, and reports its exit code.
 */
using System;
using System.Diagnostics;

namespace AutoUpdate.Utils
{
    /// <summary>
    /// 进程辅助类
    /// </summary>
    internal class ProcessHelper
    {
        /// <summary>
        /// 杀死所有指定名进程
        /// </summary>
        /// <param name="name">进程名</param>
        public static void KillProcess(string name)
        {
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            // Kill failures, such as a process that has already exited, are ignored, and nothing
            // waits for the processes to end.
            var pList = Process.GetProcessesByName(name);
            foreach (var p in pList)
            {
                try
                {
                    p.Kill();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// 运行进程
        /// </summary>
        /// <param name="fileName">文件名</param>
        /// <param name="args">参数</param>
        /// <param name="workingDir">工作目录</param>
        /// <param name="waitForExit">是否等待</param>
        /// <param name="timeout">超时时间(单位毫秒）</param>
        public static int Run(string fileName, string args, string workingDir, bool waitForExit, int timeout,bool asAdmin = false)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("fileName");
            }
            if (args == null)
            {
                args = String.Empty;
            }
            if (workingDir == null)
            {
                // A null directory falls back to the application's base folder, while an empty
                // string is passed through unchanged.
                workingDir = AppDomain.CurrentDomain.BaseDirectory;
            }
            var psi = new ProcessStartInfo();
            psi.FileName = fileName;
            psi.Arguments = args;
            psi.WorkingDirectory = workingDir;
            if (asAdmin)
            {
                // The runas verb asks the shell to start the program elevated, which relies on
                // UseShellExecute keeping its default.
                psi.Verb = "runas";
            }
            using (Process p = Process.Start(psi))
            {
                if (!waitForExit)
                {
                    // Returns -1 without waiting. On timeout -2 is returned and the child keeps
                    // running; otherwise the child's exit code is returned.
                    return -1;
                }
                var isSuccess = p.WaitForExit(timeout);
                if (!isSuccess)
                {
                    return -2;
                }
                return p.ExitCode;
            }
        }
    }
}
