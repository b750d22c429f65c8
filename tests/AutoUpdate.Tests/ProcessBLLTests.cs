/*
 * Tests ProcessBLL's registry read, process killing, self-update and no-GUI installs against the
 * local update server, with enterprises written to the registry and installers written by TestEnv.
 * Each installer run is recorded as a line in TestEnv.InstallerLog. Installed versions are read
 * back from StorageHelper, and install reports are read back through TestEnv.Reports. The
 * constructor resets the environment before each test.
 */
using AutoUpdate.BLL;
using AutoUpdate.Model;
using AutoUpdate.Utils;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace AutoUpdate.Tests
{
    public class ProcessBLLTests
    {
        /// <summary>
        /// Parameters for the no-GUI mode; the two other arguments are passed as "NoValue".
        /// </summary>
        static readonly StartupParameters NoGui = new StartupParameters(new[] { "NoGui", "NoValue", "NoValue" });

        public ProcessBLLTests()
        {
            TestEnv.Reset();
        }

        /// <summary>The main enterprise TAX1 and, in a sub key, TAX2.</summary>
        static void SetEnterprises()
        {
            // The main key holds TAX1 and its sub key sub1 holds TAX2, so the no-GUI run sees two
            // enterprises.
            using (var key = Registry.LocalMachine.CreateSubKey(ConstString.FwkpRegistryKey))
            {
                key.SetValue(ConstString.FwkpCodeKey, "TAX1");
                key.SetValue(ConstString.FwkpMachineKey, "1");
                key.SetValue(ConstString.FwkpOrgcodeKey, "110000");
                key.SetValue(ConstString.FwkpLog, ConstString.BasePath);
                using (var sub = key.CreateSubKey("sub1"))
                {
                    sub.SetValue(ConstString.FwkpCodeKey, "TAX2");
                    sub.SetValue(ConstString.FwkpMachineKey, "2");
                }
            }
        }

        static object Client(string appid, string version, params string[] taxNos)
        {
            // Each installer is labelled appid-version, and its processName matches no running
            // process, so nothing is killed before the install.
            TestEnv.WriteInstaller(appid, appid + "-" + version);
            return new { appid, appName = appid, version, initParam = "/S {appid}", processName = "NoSuchProcess", package = appid, taxNos };
        }

        static void WriteReleases(params object[] clients)
        {
            TestEnv.WriteReleases(new { lastestVersion = "3.0.0", description = new[] { "x" }, package = "setup.exe", checkTime = "24", otherClient = clients });
        }

        static string[] InstallerRuns()
        {
            return File.Exists(TestEnv.InstallerLog) ? File.ReadAllLines(TestEnv.InstallerLog) : new string[0];
        }

        static string InstalledVersion(string appid)
        {
            string version;
            StorageHelper.GetStorage().ThirdPartyVersion.TryGetValue(appid, out version);
            return version;
        }

        [Fact]
        public void GetCurrentVersionReadsTheClientsRegistryKey()
        {
            // The test writes under HKEY_LOCAL_MACHINE, which normally needs administrator rights.
            using (var key = Registry.LocalMachine.CreateSubKey(ConstString.TaxCloudRegistryKey))
            {
                key.SetValue(ConstString.VersionKey, "2.1.0");
            }

            Assert.Equal("2.1.0", ProcessBLL.Instance.GetCurrentVersion());
        }

        [Fact]
        public void KillProcessEndsOthersButNeverTheCurrentProcess()
        {
            var other = Process.Start("sleep", "30");

            ProcessBLL.Instance.KillProcess("sleep");
            // Passing the test process's own name must not end the test itself.
            ProcessBLL.Instance.KillProcess(Process.GetCurrentProcess().ProcessName);

            Assert.True(other.WaitForExit(5000));
        }

        [Fact]
        public void AutoUpdateMyselfDeletesLeftoverAndGoesOnWhenServedExeIsTheSame()
        {
            string exe = Path.Combine(ConstString.BasePath, ConstString.AutoUpdateExtraProcessName);
            string md5 = Md5Helper.GetFileMd5Hash(exe);
            // Serving a byte-identical copy makes the hashes match. No replacement happens and
            // Environment.Exit is not reached, so the test process survives.
            File.Copy(exe, Path.Combine(TestEnv.ServerDir, ConstString.AutoUpdateExtraProcessName), true);
            Directory.CreateDirectory(ConstString.UpdatePath);
            File.WriteAllText(ConstString.RemovePath, "old exe");

            ProcessBLL.Instance.AutoUpdateMyself(new string[0]);

            Assert.False(File.Exists(ConstString.RemovePath));
            Assert.False(File.Exists(Path.Combine(ConstString.UpdatePath, ConstString.AutoUpdateExtraProcessName)));
            Assert.Equal(md5, Md5Helper.GetFileMd5Hash(exe));
        }

        [Fact]
        public void HandleNoGuiInstallsNewerClientsAndLeavesAloneOnesAtTheirVersion()
        {
            SetEnterprises();
            WriteReleases(Client("Helper.exe", "1.2.0", "TAX1"), Client("Tool.exe", "2.0.0", "all"));
            var storage = StorageHelper.GetStorage();
            // Tool.exe is already stored at the offered 2.0.0, so it must not be installed again.
            storage.ThirdPartyVersion["Tool.exe"] = "2.0.0";
            StorageHelper.SetStorage(storage);

            ProcessBLL.Instance.HandleNoGui(NoGui);

            // The initParam "/S {appid}" reaches the installer as "/S --appid=Helper.exe".
            Assert.Equal(new[] { "Helper.exe-1.2.0 /S --appid=Helper.exe" }, InstallerRuns());
            Assert.Equal("1.2.0", InstalledVersion("Helper.exe"));
            var reports = TestEnv.Reports().Select(r => new JavaScriptSerializer().Deserialize<InstallInfoModel>(r)).ToList();
            Assert.Equal(2, reports.Count);
            Assert.All(reports, r => Assert.Equal(Tuple.Create("Helper.exe", "1.2.0", 1), Tuple.Create(r.appid, r.version, r.status)));
            Assert.Equal("TAX1", reports.Single(r => r.whiteFlag == 1).enterpriseList.Single().taxNo);
            // TAX1, which was offered Helper.exe, gets whiteFlag 1; TAX2 from the sub key gets
            // whiteFlag 2.
            Assert.Equal("TAX2", reports.Single(r => r.whiteFlag == 2).enterpriseList.Single().taxNo);
        }

        [Fact]
        public void HandleNoGuiSkipsClientWhoseMd5DoesNotMatch()
        {
            TestEnv.WriteInstaller("Helper.exe", "helper");
            var enterprises = new List<EnterpriseInfo> { new EnterpriseInfo { taxNo = "TAX1" } };
            var storage = StorageHelper.GetStorage();
            // A cache that expires an hour from now makes HandleNoGui skip the server check and
            // use this client info as it stands.
            storage.CacheData.ExpireTime = DateTime.Now.AddHours(1).ToString("yyyy-MM-dd HH:mm:ss");
            storage.CacheData.EnterpriseList = enterprises;
            storage.CacheData.EnterpriseListMap = new Dictionary<string, List<EnterpriseInfo>> { { "Helper.exe", enterprises } };
            storage.CacheData.ClientInfo = new UpdateInfoModel
            {
                otherClient = new List<UpdateInfoOtherClientModel>
                {
                    new UpdateInfoOtherClientModel { appid = "Helper.exe", version = "1.2.0", initParam = "{appid}", downloadAddress = TestEnv.ServerUrl + "Helper.exe", md5 = "00000000000000000000000000000000" }
                }
            };
            StorageHelper.SetStorage(storage);

            ProcessBLL.Instance.HandleNoGui(NoGui);

            // The download stays in UpdatePath, but the failed MD5 check leaves no installer run,
            // no stored version and no report.
            Assert.True(File.Exists(Path.Combine(ConstString.UpdatePath, "Helper.exe")));
            Assert.Empty(InstallerRuns());
            Assert.Null(InstalledVersion("Helper.exe"));
            Assert.Empty(TestEnv.Reports());
        }

        [Fact]
        public void HandleNoGuiAnswersFromTheCacheOnASecondRun()
        {
            SetEnterprises();
            WriteReleases(Client("Helper.exe", "1.2.0", "all"));
            ProcessBLL.Instance.HandleNoGui(NoGui);
            // The server now offers 1.3.0, but the cache from the first run is still valid, so the
            // second run never sees it.
            WriteReleases(Client("Helper.exe", "1.3.0", "all"));

            ProcessBLL.Instance.HandleNoGui(NoGui);

            Assert.Equal(new[] { "Helper.exe-1.2.0 /S --appid=Helper.exe" }, InstallerRuns());
            Assert.Equal("1.2.0", InstalledVersion("Helper.exe"));
        }
    }
}
