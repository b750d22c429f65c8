/*
 * Handles the updater's process work: it reads the installed client version from the registry,
 * finds, activates or kills other processes of a given name, replaces its own executable, and in
 * no-GUI mode installs companion clients. ActiveMainwindowIfExists only looks at the snapshot that
 * CheckCurrentProcess stored in otherProcesses, so CheckCurrentProcess must run first.
 * AutoUpdateMyself downloads its own executable through HttpBLL, swaps it in when the MD5 differs,
 * and exits once the new copy has started. HandleNoGui gets update info from InfoBLL's cache or
 * from per-enterprise checks through HttpBLL. It installs each newer client through InstallClient,
 * records the new version in StorageHelper's storage and reports each install through HttpBLL.
 */
using AutoUpdate.Model;
using AutoUpdate.Utils;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace AutoUpdate.BLL
{
    internal class ProcessBLL
    {
        /// <summary>
        /// Created when the class is first used; every caller shares this one instance and its
        /// otherProcesses snapshot.
        /// </summary>
        private static ProcessBLL instance = new ProcessBLL();
        public static ProcessBLL Instance
        {
            get
            {
                return instance;
            }
        }

        [DllImport("User32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("User32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// The Win32 ShowWindow command that restores a minimized or maximized window to its normal
        /// size and position.
        /// </summary>
        public const int SW_RESTORE = 9;

        /// <summary>
        /// 同名的其他进程(不含当前进程)
        /// </summary>
        private Process[] otherProcesses = new Process[0];

        /// <summary>
        /// 获取当前税云客户端版本
        /// </summary>
        public string GetCurrentVersion()
        {
            // A missing key gives null here, so a client that was never installed reads as a null
            // version.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(ConstString.TaxCloudRegistryKey);
            if (key == null)
            {
                return null;
            }

            using (key)
            {
                // A missing value also gives null, but a value stored as anything other than a
                // string makes this cast throw.
                return (string)key.GetValue(ConstString.VersionKey);
            }
        }

        /// <summary>
        /// 查找同名的其他进程
        /// </summary>
        public void CheckCurrentProcess(string name)
        {
            // Stores a snapshot; processes started or ended later are not seen until this method
            // is called again.
            otherProcesses = GetOtherProcesses(name);
        }

        /// <summary>
        /// 已有进程显示主窗口时，激活该窗口
        /// </summary>
        /// <returns>是否激活了已有窗口</returns>
        public bool ActiveMainwindowIfExists()
        {
            foreach (var p in otherProcesses)
            {
                // A process without a main window has a zero handle and is skipped; only the first
                // one that has a window is activated.
                if (p.MainWindowHandle != IntPtr.Zero)
                {
                    // Restoring first matters because a minimized window brought to the foreground
                    // would stay minimized.
                    ShowWindow(p.MainWindowHandle, SW_RESTORE);
                    SetForegroundWindow(p.MainWindowHandle);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 结束同名的其他进程(不结束当前进程)
        /// </summary>
        public void KillProcess(string name)
        {
            // Looks up the processes again instead of using the snapshot, so processes started
            // after CheckCurrentProcess are also ended.
            foreach (var p in GetOtherProcesses(name))
            {
                try
                {
                    // A process that has already exited, or that cannot be ended, is skipped
                    // silently.
                    p.Kill();
                }
                catch
                {
                }
            }
        }

        private Process[] GetOtherProcesses(string name)
        {
            // Leaving out the current process ID lets callers pass their own process name without
            // ending themselves.
            int currentId = Process.GetCurrentProcess().Id;
            return Process.GetProcessesByName(name).Where(p => p.Id != currentId).ToArray();
        }

        /// <summary>
        /// 自更新：下载最新的更新程序，与当前程序不同时替换并重新启动，然后退出当前进程
        /// </summary>
        public void AutoUpdateMyself(string[] args)
        {
            try
            {
                // 删除上次自更新时移走的旧程序
                if (File.Exists(ConstString.RemovePath))
                {
                    // This is the file that an earlier run moved aside at the File.Move below; it
                    // must be gone, because File.Move throws when the target already exists.
                    File.Delete(ConstString.RemovePath);
                }

                string currentExe = Path.Combine(ConstString.BasePath, ConstString.AutoUpdateExtraProcessName);
                string newExe = Path.Combine(ConstString.UpdatePath, ConstString.AutoUpdateExtraProcessName);
                // If the download fails, the method returns without exiting, so the caller carries
                // on with the current executable.
                if (!HttpBLL.Instance.DownloadUpdate(ConstString.AutoUpdateExeAddr, newExe))
                {
                    return;
                }

                // Identical hashes mean the server has nothing new, so the copy is discarded and
                // the current program keeps running.
                if (Md5Helper.GetFileMd5Hash(newExe) == Md5Helper.GetFileMd5Hash(currentExe))
                {
                    File.Delete(newExe);
                    return;
                }

                Trace.TraceInformation("AutoUpdateMyself: replace {0}", currentExe);
                // The current executable is moved aside before the new one takes its name; the
                // next run deletes it.
                File.Move(currentExe, ConstString.RemovePath);
                File.Move(newExe, currentExe);
                // Each argument is wrapped in quotes, so {NoGui, a b} is passed as "NoGui" "a b".
                Process.Start(currentExe, string.Join(" ", args.Select(a => "\"" + a + "\"")));
            }
            catch (Exception ex)
            {
                Trace.TraceError("AutoUpdateMyself error:{0}", ex.Message);
                Trace.TraceError("AutoUpdateMyself error:{0}", ex.StackTrace);
                return;
            }

            // Reached only after the new process has started; every early return and failure
            // leaves this process running.
            Environment.Exit(0);
        }

        /// <summary>
        /// 无界面模式：为注册表中的各企业更新其他客户端
        /// </summary>
        public void HandleNoGui(StartupParameters sp)
        {
            try
            {
                List<EnterpriseInfo> enterpriseList = null;
                UpdateInfoModel clientInfo = null;
                Dictionary<string, List<EnterpriseInfo>> enterpriseListMap = null;

                // 缓存有效时直接使用缓存，否则逐个企业检查更新并缓存合并后的结果
                if (!InfoBLL.Instance.ReadCacheData(ref enterpriseList, ref clientInfo, ref enterpriseListMap))
                {
                    // On a cache miss, each enterprise is checked on its own and its result is
                    // merged into clientInfo and enterpriseListMap. The map goes from appid to the
                    // enterprises that were offered that client.
                    enterpriseList = InfoBLL.Instance.GetEnterpriseList();
                    foreach (var enterprise in enterpriseList)
                    {
                        if (HttpBLL.Instance.CheckUpdate(sp, enterprise))
                        {
                            HttpBLL.Instance.UpdateClientInfo(enterprise, ref clientInfo, ref enterpriseListMap);
                        }
                    }
                    // The merged result is cached even when clientInfo stays null.
                    InfoBLL.Instance.UpdateCacheData(enterpriseList, clientInfo, enterpriseListMap);
                }

                // Null means that neither the cache nor any check yielded update info.
                if (clientInfo == null)
                {
                    return;
                }
                HttpBLL.Instance.SetUpdateInfo(clientInfo);

                StorageModel storage = StorageHelper.GetStorage();
                foreach (var otherClient in clientInfo.otherClient)
                {
                    string installedVersion;
                    // A client that is not in storage leaves installedVersion null; the tests
                    // expect such a client to be installed.
                    storage.ThirdPartyVersion.TryGetValue(otherClient.appid, out installedVersion);
                    // Because of the short-circuit, InstallClient runs only when the offered
                    // version is newer. For example, 2.0.0 offered against a stored 2.0.0 compares
                    // to 0 and is skipped.
                    if (VersionCompareHelper.Compare(otherClient.version, installedVersion) <= 0 || !InstallClient(otherClient))
                    {
                        continue;
                    }

                    // Storage is saved after each install, so an exception on a later client does
                    // not lose the versions already installed.
                    storage.ThirdPartyVersion[otherClient.appid] = otherClient.version;
                    StorageHelper.SetStorage(storage);

                    List<EnterpriseInfo> enterpriseListWhite = null;
                    if (enterpriseListMap != null)
                    {
                        enterpriseListMap.TryGetValue(otherClient.appid, out enterpriseListWhite);
                    }
                    // Reported twice: with last argument 1 for the enterprises that were offered
                    // this appid, and with 2 for the rest of enterpriseList.
                    HttpBLL.Instance.UploadInstallInfo(enterpriseListWhite, otherClient.appid, otherClient.version, 1, 1);
                    HttpBLL.Instance.UploadInstallInfo(InfoBLL.Instance.GetEnterpriseListNotWhite(enterpriseList, enterpriseListWhite), otherClient.appid, otherClient.version, 1, 2);
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop, and the remaining clients wait until the next run.
                Trace.TraceError("HandleNoGui error:{0}", ex.Message);
                Trace.TraceError("HandleNoGui error:{0}", ex.StackTrace);
            }
        }

        /// <summary>
        /// 下载、校验并安装一个客户端
        /// </summary>
        private bool InstallClient(UpdateInfoOtherClientModel otherClient)
        {
            // The local name is the last segment of the URL path; for example, a link ending in
            // /dl/Helper.exe is saved as Helper.exe in UpdatePath. An address that is not an
            // absolute URI throws here.
            string localFile = Path.Combine(ConstString.UpdatePath, Path.GetFileName(new Uri(otherClient.downloadAddress).LocalPath));
            if (!HttpBLL.Instance.DownloadUpdate(otherClient.downloadAddress, localFile))
            {
                Trace.TraceError("Install {0} skipped: download failed", otherClient.appid);
                return false;
            }

            // The hashes are compared without regard to case, so upper-case and lower-case hex
            // strings match.
            if (string.Compare(Md5Helper.GetFileMd5Hash(localFile), otherClient.md5, StringComparison.OrdinalIgnoreCase) != 0)
            {
                Trace.TraceError("Install {0} skipped: md5 mismatch", otherClient.appid);
                return false;
            }

            if (!string.IsNullOrEmpty(otherClient.processName))
            {
                // Ends running processes of that name before the installer starts; an empty name
                // skips this step.
                ProcessHelper.KillProcess(otherClient.processName);
            }
            int exitCode = ProcessHelper.Run(localFile, InfoBLL.Instance.UpdateInitParam(otherClient.initParam, otherClient.appid), ConstString.UpdatePath, true, ConstString.DefaultTimeSpan);
            Trace.TraceInformation("Install {0} {1} exit code:{2}", otherClient.appid, otherClient.version, exitCode);
            // The installer's exit code is only logged, so a non-zero exit still counts as
            // installed.
            return true;
        }
    }
}
