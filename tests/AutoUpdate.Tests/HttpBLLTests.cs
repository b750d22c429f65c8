/*
 * Tests HttpBLL checks, downloads and install reports, DownloadHelper's resumable download,
 * InfoBLL's cache and StorageHelper against the local update server that serves TestEnv.ServerDir.
 * The constructor calls TestEnv.Reset, and xUnit builds a new instance for every test, so each
 * test starts from reset state. Tests that change the config URL or the proxy settings put them
 * back in finally blocks, so later tests still reach the server. Two helper servers run on fixed
 * local ports through Serve.
 */
using AutoUpdate.BLL;
using AutoUpdate.Model;
using AutoUpdate.Utils;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace AutoUpdate.Tests
{
    public class HttpBLLTests
    {
        public HttpBLLTests()
        {
            TestEnv.Reset();
        }

        static void WriteReleases(params object[] clients)
        {
            // The package holds 300000 bytes, large enough for a download that reports progress
            // more than once.
            File.WriteAllBytes(Path.Combine(TestEnv.ServerDir, "setup.exe"), Enumerable.Repeat((byte)7, 300000).ToArray());
            TestEnv.WriteReleases(new
            {
                lastestVersion = "3.0.0",
                alias = "税云",
                description = new[] { "修复问题", "提升速度" },
                package = "setup.exe",
                checkTime = "24",
                otherClient = clients
            });
        }

        static object Client(string appid, params string[] taxNos)
        {
            // initParam carries the {appid} placeholder, and processName equals the appid.
            return new { appid, appName = appid, version = "1.0.0", initParam = "{appid}", processName = appid, package = appid, taxNos };
        }

        /// <summary>A server on its own thread that answers every request with the body that answer gives.</summary>
        static HttpListener Serve(string prefix, Func<HttpListenerRequest, byte[]> answer)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                // After Stop, GetContext throws; the catch swallows it and this check then ends
                // the thread.
                while (listener.IsListening)
                {
                    try
                    {
                        var context = listener.GetContext();
                        byte[] body = answer(context.Request);
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        [Fact]
        public void CheckUpdateForTheWindowDecodesAddressAndDescription()
        {
            WriteReleases();

            // Null startup parameters and a null enterprise make this the check for the main
            // client's own window.
            Assert.True(HttpBLL.Instance.CheckUpdate(null, null));

            var info = HttpBLL.Instance.UpdateInfo;
            Assert.Equal("3.0.0", info.lastestVersion);
            // The server sends the address Base64-encoded, so this asserts that it was decoded.
            Assert.Equal(TestEnv.ServerUrl + "setup.exe", info.downloadAddress);
            // The server joins the lines with "|"; the test expects each line back followed by a
            // newline.
            Assert.Equal("修复问题" + Environment.NewLine + "提升速度" + Environment.NewLine, info.description);
            Assert.Empty(info.otherClient);
        }

        [Fact]
        public void CheckUpdateForAnEnterpriseGetsTheClientsOfferedToItsTaxNoAndAppid()
        {
            WriteReleases(Client("Helper.exe", "TAX1"), Client("Tool.exe", "all"));
            // The third argument lists Helper.exe, so Tool.exe is filtered out even though it is
            // offered to every tax number.
            var sp = new StartupParameters(new[] { "NoGui", "NoValue", "Helper.exe" });

            Assert.True(HttpBLL.Instance.CheckUpdate(sp, new EnterpriseInfo { taxNo = "TAX1" }));
            var client = HttpBLL.Instance.UpdateInfo.otherClient.Single();
            Assert.Equal("Helper.exe", client.appid);
            Assert.Equal(TestEnv.ServerUrl + "Helper.exe", client.downloadAddress);

            Assert.True(HttpBLL.Instance.CheckUpdate(sp, new EnterpriseInfo { taxNo = "TAX2" }));
            // TAX2 gets neither client: Helper.exe is offered only to TAX1, and Tool.exe is
            // excluded by appid.
            Assert.Empty(HttpBLL.Instance.UpdateInfo.otherClient);
        }

        [Theory]
        [InlineData("api/DownloadProcess")] // answers code "1": the content is not an install report
        [InlineData(null)]                  // nothing listens there
        public void CheckUpdateFailsOnAnErrorAnswerOrNoServer(string path)
        {
            WriteReleases();
            // With a path, the check goes to the report endpoint, which cannot read the request
            // and answers code "1". Port 1 has nothing listening.
            TestEnv.WriteConfig(path == null ? "http://127.0.0.1:1/api/UpdateCheck" : TestEnv.ServerUrl + path);
            try
            {
                Assert.False(HttpBLL.Instance.CheckUpdate(null, null));
                // A failed check must also clear any info kept from an earlier check.
                Assert.Null(HttpBLL.Instance.UpdateInfo);
            }
            finally
            {
                TestEnv.WriteConfig(TestEnv.ServerUrl + "api/UpdateCheck");
            }
        }

        [Fact]
        public void DownloadUpdateReportsProgressAndCompletesWithMatchingMd5()
        {
            WriteReleases();
            Assert.True(HttpBLL.Instance.CheckUpdate(null, null));
            int progress = 0;
            var completed = new ManualResetEvent(false);

            HttpBLL.Instance.DownloadUpdate((s, e) => progress++, (s, e) => completed.Set());

            Assert.True(completed.WaitOne(10000));
            // The progress count is polled for up to 5 seconds rather than asserted at once.
            Assert.True(SpinWait.SpinUntil(() => progress > 0, 5000));
            Assert.Equal(HttpBLL.Instance.UpdateInfo.md5, Md5Helper.GetFileMd5Hash(ConstString.SetupFileName));
        }

        [Fact]
        public void HttpDownloadResumesFromAPartialTempFile()
        {
            // The values run from 1 to 251, so any zero byte in the result can only come from the
            // temp file.
            byte[] data = Enumerable.Range(0, 600000).Select(i => (byte)(i % 251 + 1)).ToArray();
            File.WriteAllBytes(Path.Combine(TestEnv.ServerDir, "big.bin"), data);
            string local = Path.Combine(ConstString.UpdatePath, "big.bin");
            Directory.CreateDirectory(ConstString.UpdatePath);
            // The temp file name is the local name plus ".AutoUpdate.temp." plus the full length,
            // here big.bin.AutoUpdate.temp.600000, and it holds 1000 bytes.
            File.WriteAllBytes(local + ".AutoUpdate.temp." + data.Length, new byte[1000]);

            Assert.True(DownloadHelper.Instance.HttpDownload(TestEnv.ServerUrl + "big.bin", local));

            // the zero bytes kept from the temp file show that only the rest was asked for
            Assert.Equal(new byte[1000].Concat(data.Skip(1000)), File.ReadAllBytes(local));
        }

        [Fact]
        public void HttpDownloadFailsWhenTheLengthDoesNotMatch()
        {
            // a server whose file shrinks between the length query and the download
            int requests = 0;
            // The first request gets 2000 bytes and every later one gets 1000.
            var listener = Serve("http://127.0.0.1:18799/", request => new byte[++requests == 1 ? 2000 : 1000]);
            try
            {
                string local = Path.Combine(ConstString.UpdatePath, "shrinking.bin");

                Assert.False(DownloadHelper.Instance.HttpDownload("http://127.0.0.1:18799/shrinking.bin", local));
                // A failed download must leave no file under the target name.
                Assert.False(File.Exists(local));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void ChecksAndDownloadsGoThroughTheProxyOfTheInternetSettings()
        {
            // a proxy that sends every request, whatever its host, on to the update server stand-in
            var proxy = Serve("http://*:18798/", request =>
            {
                using (var client = new WebClient { Proxy = null })
                {
                    // Proxy is null so that the forwarding client does not route back through this
                    // same proxy.
                    string url = TestEnv.ServerUrl + request.Url.PathAndQuery.TrimStart('/');
                    return request.HttpMethod == "POST"
                        ? client.UploadData(url, new BinaryReader(request.InputStream).ReadBytes((int)request.ContentLength64))
                        : client.DownloadData(url);
                }
            });
            // Sets the current user's Internet Settings proxy to the helper server. The config
            // points at an .invalid host, which never resolves, so the check and the download can
            // only succeed through the proxy.
            var settings = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
            settings.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
            settings.SetValue("ProxyServer", "127.0.0.1:18798");
            WriteReleases();
            TestEnv.WriteConfig("http://updates.invalid/api/UpdateCheck");
            try
            {
                Assert.True(HttpBLL.Instance.CheckUpdate(null, null));
                string local = Path.Combine(ConstString.UpdatePath, "setup.exe");
                Assert.True(DownloadHelper.Instance.HttpDownload("http://updates.invalid/setup.exe", local));
                Assert.Equal(HttpBLL.Instance.UpdateInfo.md5, Md5Helper.GetFileMd5Hash(local));
            }
            finally
            {
                settings.DeleteValue("ProxyEnable");
                TestEnv.WriteConfig(TestEnv.ServerUrl + "api/UpdateCheck");
                proxy.Stop();
            }
        }

        [Fact]
        public void UploadInstallInfoSendsPostsOf500AndAppliesTheOnlyRule()
        {
            // 1001 enterprises are expected to be posted in batches of 500, 500 and 1.
            var enterprises = Enumerable.Range(0, 1001).Select(i => new EnterpriseInfo { taxNo = "TAX" + i }).ToList();

            HttpBLL.Instance.UploadInstallInfo(enterprises, "#*Helper.exe", "1.0.0", 2, 1);
            // An empty list is expected to post nothing, which leaves three reports in total.
            HttpBLL.Instance.UploadInstallInfo(new List<EnterpriseInfo>(), "Tool.exe", "1.0.0", 1, 1);

            var reports = TestEnv.Reports().Select(r => new JavaScriptSerializer().Deserialize<InstallInfoModel>(r)).ToList();
            Assert.Equal(new[] { 500, 500, 1 }, reports.Select(r => r.enterpriseList.Count));
            // The test expects the appid "#*Helper.exe" to be reported as just "#*".
            Assert.All(reports, r => Assert.Equal("#*", r.appid));
            Assert.Equal("TAX1000", reports[2].enterpriseList[0].taxNo);
        }

        [Fact]
        public void CacheDataIsReadBackUntilItExpires()
        {
            var enterprises = new List<EnterpriseInfo> { new EnterpriseInfo { taxNo = "TAX1" } };
            var clientInfo = new UpdateInfoModel { lastestVersion = "3.0.0", checkTime = "24", otherClient = new List<UpdateInfoOtherClientModel>() };
            InfoBLL.Instance.UpdateCacheData(enterprises, clientInfo, new Dictionary<string, List<EnterpriseInfo>>());

            List<EnterpriseInfo> cachedEnterprises = null;
            UpdateInfoModel cachedInfo = null;
            Dictionary<string, List<EnterpriseInfo>> cachedMap = null;
            Assert.True(InfoBLL.Instance.ReadCacheData(ref cachedEnterprises, ref cachedInfo, ref cachedMap));
            Assert.Equal("TAX1", cachedEnterprises.Single().taxNo);
            Assert.Equal("3.0.0", cachedInfo.lastestVersion);

            var storage = StorageHelper.GetStorage();
            // Setting the expiry one minute in the past, in the storage's own date format, makes
            // the cache unusable.
            storage.CacheData.ExpireTime = DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-dd HH:mm:ss");
            StorageHelper.SetStorage(storage);
            Assert.False(InfoBLL.Instance.ReadCacheData(ref cachedEnterprises, ref cachedInfo, ref cachedMap));
        }

        [Fact]
        public void StorageIsWrittenEncryptedAndReadBack()
        {
            var storage = StorageHelper.GetStorage();
            storage.ThirdPartyVersion["Helper.exe"] = "1.2.0";

            StorageHelper.SetStorage(storage);

            // The appid must not appear as plain text in the storage file.
            Assert.DoesNotContain("Helper.exe", File.ReadAllText(ConstString.StorageFileName));
            Assert.Equal("1.2.0", StorageHelper.GetStorage().ThirdPartyVersion["Helper.exe"]);
        }
    }
}
