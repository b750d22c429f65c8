/*
 * Checks a remote update service and downloads updates through one shared instance that keeps the
 * last decoded update result. CheckUpdate builds a request from registry values and startup
 * parameters, encrypts it through Sm4Helper, posts it, then decrypts and Base64-decodes the reply
 * into UpdateInfo. UpdateClientInfo and the asynchronous DownloadUpdate read that stored result,
 * so CheckUpdate or SetUpdateInfo must run before them. UploadInstallInfo reports install status
 * in encrypted batches. GetNetworkTime asks NTP servers over UDP for a clock that InfoBLL uses for
 * cache expiry.
 */
using AutoUpdate.Model;
using AutoUpdate.Utils;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
namespace AutoUpdate.BLL
{
    internal class HttpBLL
    {
        /// <summary>
        /// Created once when the type is first used, so every caller shares this object and with it
        /// the same updateInfo and requestContent.
        /// </summary>
        private static HttpBLL instance = new HttpBLL();
        public static HttpBLL Instance
        {
            get
            {
                return instance;
            }
        }
        /// <summary>
        /// Holds the result of the last CheckUpdate with its addresses and description already
        /// decoded; it is set to null when the post returns nothing or the response code is not
        /// success, and SetUpdateInfo replaces it wholesale.
        /// </summary>
        private UpdateInfoModel updateInfo;
        public UpdateInfoModel UpdateInfo
        {
            get
            {
                return this.updateInfo;
            }
        }
        /// <summary>
        /// 获取网络时间
        /// </summary>
        /// <returns></returns>
        public DateTime GetNetworkTime()
        {
            // ntp服务器
            string configuredNtpServer = ConstString.NtpServer;
            // A configured server replaces the built-in list entirely; otherwise three fallback
            // servers are tried in order and the first that answers wins.
            string[] ntpServerList = configuredNtpServer != null ? new string[] { configuredNtpServer } : new string[]
                                     {
                                         "210.72.145.44" /* 国家授时中心 */
                                         , "ntp1.aliyun.com"
                                         , "ntp.ntsc.ac.cn" /* 中国科学院国家授时中心 */
                                     };

            // 查询3次不同ntp服务器的时间
            foreach (string ntpServer in ntpServerList)
            {
                // Any exception while resolving, sending or receiving drops this server, including
                // the receive timeout, and the loop moves on to the next one.
                try
                {
                    // The same 48-byte buffer also receives the reply, so the request bytes are
                    // overwritten once Receive returns.
                    byte[] buffer = new byte[48];
                    buffer[0] = 0x1B; // LI = 0, VN = 3, Mode = 3(Client)

                    IPAddress[] addrs = Dns.GetHostEntry(ntpServer).AddressList;
                    // Port 123 is the NTP port, and only the first resolved address is tried.
                    IPEndPoint endPoint = new IPEndPoint(addrs[0], 123);
                    using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                    {
                        socket.Connect(endPoint);
                        // The timeout is set before Receive, which is the call that waits, so a
                        // silent server costs about three seconds before the catch moves on.
                        socket.ReceiveTimeout = 3000;
                        socket.Send(buffer);
                        socket.Receive(buffer);
                        socket.Close();
                    }

                    // Bytes 40 to 47 hold the transmit timestamp: a big-endian 32-bit count of
                    // seconds since 1900-01-01 UTC, followed by a 32-bit fraction of a second.
                    ulong intPart = (ulong)buffer[40] << 24 | (ulong)buffer[41] << 16 | (ulong)buffer[42] << 8 | (ulong)buffer[43];
                    ulong fractPart = (ulong)buffer[44] << 24 | (ulong)buffer[45] << 16 | (ulong)buffer[46] << 8 | (ulong)buffer[47];
                    // The fraction becomes milliseconds by scaling with 1000/2^32; for example,
                    // fractPart 0x80000000 gives 500 ms, so intPart 3,900,000,000 with that
                    // fraction yields 3,900,000,000,500 ms.
                    var milliseconds = intPart * 1000 + fractPart * 1000 / 0x100000000L;
                    //指定某年某月某日起始的日期和时间
                    DateTime ntpTime = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds((long)(milliseconds));
                    // The time is converted to the local zone so it compares directly with the
                    // local expiry text that InfoBLL stores and parses.
                    DateTime localTime = ntpTime.ToLocalTime();

                    return localTime;
                }
                catch
                {
                    continue;
                }
            }

            Trace.TraceError(ConstString.NtpError);
            // default(DateTime), which has year 1, is the failure signal, and callers test Year !=
            // 1 instead of catching an exception.
            return new DateTime();
        }

        /// <summary>
        /// The request body is built once and cached in requestContent, so param is read only on
        /// the first call. A non-null enterprise overwrites the tax number and area code on that
        /// cached body, and they stay there for later calls. Returns true only for a success code
        /// with a decodable body.
        /// </summary>
        public bool CheckUpdate(StartupParameters param = null, EnterpriseInfo enterprise = null)
        {
            if (requestContent == null)
            {
                requestContent = this.GetRequestContent(param);
            }
            if (enterprise != null)
            {
                requestContent.cTaxNo = enterprise.taxNo;
                requestContent.cAreaCode = enterprise.areaCode;
                Trace.TraceInformation(ConstString.CheckUpdateFwkpCode, requestContent.cTaxNo);
            }
            string jsonStr = JsonHelper.Serialize(requestContent);
            RequestModel request = new RequestModel();
            // The inner JSON is encrypted with the client secret and wrapped as the content field
            // of an outer JSON object.
            request.content = Sm4Helper.Encrypt(jsonStr, ConstString.ClientSecret);
            Trace.TraceInformation(ConstString.CheckUpdateRequestJson, request.content);
            string requestJson = JsonHelper.Serialize(request);

            // A null reply counts as a network failure and clears any previous result.
            string responseJson = HttpHelper.Post(ConstString.UpdateCheckApi, requestJson);

            if (responseJson == null)
            {
                this.updateInfo = null;
                return false;
            }

            ResponseModel response = JsonHelper.Deserialize<ResponseModel>(responseJson);
            // A non-success code and an empty content both count as failure.
            if (response.code != ConstString.ResponseCodeSuccess || string.IsNullOrWhiteSpace(response.content))
            {
                Trace.TraceError(ConstString.ResponseError, response.code, response.message);
                this.updateInfo = null;
                return false;
            }

            // The reply is decrypted with the server secret, a different key from the one used for
            // the request.
            string updateInfoStr = Sm4Helper.Decrypt(response.content, ConstString.ServerSecret);
            this.updateInfo = JsonHelper.Deserialize<UpdateInfoModel>(updateInfoStr);
            if (this.updateInfo == null)
            {
                Trace.TraceError(ConstString.ResponseNullError, response.code, response.message);
                return false;
            }

            // downloadAddress arrives as Base64 of UTF-8 text; a malformed value makes
            // Convert.FromBase64String throw FormatException out of this method instead of
            // returning false.
            this.updateInfo.downloadAddress = Encoding.UTF8.GetString(Convert.FromBase64String(this.updateInfo.downloadAddress));

            // Each other-client address is decoded in place. A missing list is replaced by an
            // empty one, so UpdateClientInfo can iterate it without a null check.
            if (this.updateInfo.otherClient != null)
            {
                foreach (var otherClient in this.updateInfo.otherClient)
                {
                    if (otherClient == null)
                    {
                        Trace.TraceError(ConstString.ResponseOtherClientNullError);
                        return false;
                    }
                    otherClient.downloadAddress = Encoding.UTF8.GetString(Convert.FromBase64String(otherClient.downloadAddress));
                }
            }
            else
            {
                this.updateInfo.otherClient = new List<UpdateInfoOtherClientModel>();
            }

            // The description is Base64 UTF-8 text with '|' separating lines. For example, "a|b"
            // becomes "a", newline, "b", newline, because AppendLine adds a newline after every
            // part, including the last.
            string description = Encoding.UTF8.GetString(Convert.FromBase64String(this.updateInfo.description));
            string[] descriptionArray = description.Split('|');
            StringBuilder sb = new StringBuilder();
            foreach (var item in descriptionArray)
            {
                sb.AppendLine(item);
            }
            this.updateInfo.description = sb.ToString();

            // The version, address and checksum are logged only when the method is called without
            // startup parameters.
            if (param == null)
            {
                Trace.TraceInformation(ConstString.CheckUpdateInfo, this.updateInfo.lastestVersion, this.updateInfo.downloadAddress, this.updateInfo.md5);
            }

            return true;
        }

        /// <summary>
        /// GetRequestContent builds this on the first CheckUpdate, and it is then reused for the
        /// life of the shared instance.
        /// </summary>
        RequestContentModel requestContent;
        /// <summary>
        /// Fills the request from the registry first, then lets a startup tax number override it.
        /// The app list comes from param.Appid or, failing that, from the names of the .exe files
        /// at the top level of the update folder. With a null param, the app list stays empty and
        /// no version is set.
        /// </summary>
        private RequestContentModel GetRequestContent(StartupParameters param)
        {
            RequestContentModel requestContent = new RequestContentModel();

            // 从注册表获取税号、区划代码
            RegistryKey key = Registry.LocalMachine.OpenSubKey(ConstString.FwkpRegistryKey);
            if (key != null)
            {
                requestContent.cTaxNo = (string)key.GetValue(ConstString.FwkpCodeKey);
                requestContent.cAreaCode = (string)key.GetValue(ConstString.FwkpOrgcodeKey);
                key.Close();
            }

            if (param != null && param.TaxNo != null)
            {
                requestContent.cTaxNo = param.TaxNo;
            }


            // 机器码
            requestContent.iMachineNo = 0;
            // 客户端唯一标识
            requestContent.cAppName = new List<string>();


            // 客户端自己传递的appid
            if (param != null && param.Appid != null)
            {

                requestContent.cAppName.Add(param.Appid);
            }
            else if(param!=null)
            {
                // The folder is created if it is absent, so the scan that follows finds zero files
                // instead of throwing.
                if (!Directory.Exists(ConstString.UpdatePath))
                {
                    Directory.CreateDirectory(ConstString.UpdatePath);
                }

                DirectoryInfo upgradeDir = new DirectoryInfo(ConstString.UpdatePath);
                FileInfo[] upgradeFiles = upgradeDir.GetFiles("*.exe", SearchOption.TopDirectoryOnly);
                foreach (var upgradeFile in upgradeFiles)
                {
                    // 文件是客户端唯一标识
                    requestContent.cAppName.Add(upgradeFile.Name);
                }
            }

            // 客户端版本
            if(param!=null)
                requestContent.cVersion = ProcessBLL.Instance.GetCurrentVersion();

            return requestContent;
        }

        /// <summary>
        /// 从多个新版本中得到最大版本号，更新为新的参数
        /// </summary>
        public void UpdateClientInfo(EnterpriseInfo enterprise, ref UpdateInfoModel clientInfo, ref Dictionary<string, List<EnterpriseInfo>> enterpriseListMap)
        {
            // Merges the current updateInfo, returned for one enterprise, into a clientInfo
            // combined across enterprises. The first call seeds clientInfo as a copy with no other
            // clients. Each call records the enterprise under every other-client appid in
            // enterpriseListMap and keeps only the highest version per appid. The main fields come
            // from whichever response has the highest lastestVersion.
            if(clientInfo == null)
            {
                clientInfo = new UpdateInfoModel();
                clientInfo.lastestVersion = updateInfo.lastestVersion;
                clientInfo.downloadAddress = updateInfo.downloadAddress;
                clientInfo.publishDate = updateInfo.publishDate;
                clientInfo.size = updateInfo.size;
                clientInfo.silent = updateInfo.silent;
                clientInfo.md5 = updateInfo.md5;
                clientInfo.alias = updateInfo.alias;
                clientInfo.description = updateInfo.description;
                clientInfo.checkTime = updateInfo.checkTime;
                clientInfo.otherClient = new List<UpdateInfoOtherClientModel>();
            }
            if(enterpriseListMap == null)
            {
                enterpriseListMap = new Dictionary<string, List<EnterpriseInfo>>();
            }

            foreach (var otherClient in updateInfo.otherClient)
            {
                // The map is keyed by the raw appid before the "#*" rewrite below, so appids
                // starting with "#*" keep their own separate keys here.
                if (!enterpriseListMap.ContainsKey(otherClient.appid))
                {
                    enterpriseListMap[otherClient.appid] = new List<EnterpriseInfo>();
                }
                enterpriseListMap[otherClient.appid].Add(enterprise);

                // Appids starting with "#*" are blanked, so all such clients merge into one entry
                // with an empty appid. This changes the object inside updateInfo too, because
                // clientInfo holds the same references.
                otherClient.appid = otherClient.appid.StartsWith("#*") ? "" : otherClient.appid;
                UpdateInfoOtherClientModel infoModel = clientInfo.otherClient.Find(x => x.appid == otherClient.appid);
                // An incoming entry replaces the stored one only when VersionCompareHelper ranks
                // it strictly higher; an equal or lower version keeps the entry already stored.
                if (infoModel != null && VersionCompareHelper.Compare(otherClient.version, infoModel.version) > 0)
                {
                    clientInfo.otherClient.Remove(infoModel);
                    clientInfo.otherClient.Add(otherClient);
                }
                else if (infoModel == null)
                {
                    clientInfo.otherClient.Add(otherClient);
                }
            }

            // On the first call the seeded copy equals updateInfo, so this branch only changes
            // something on later calls that bring a newer main version.
            if (VersionCompareHelper.Compare(updateInfo.lastestVersion, clientInfo.lastestVersion) > 0)
            {
                clientInfo.lastestVersion = updateInfo.lastestVersion;
                clientInfo.downloadAddress = updateInfo.downloadAddress;
                clientInfo.publishDate = updateInfo.publishDate;
                clientInfo.size = updateInfo.size;
                clientInfo.silent = updateInfo.silent;
                clientInfo.md5 = updateInfo.md5;
                clientInfo.alias = updateInfo.alias;
                clientInfo.description = updateInfo.description;
                clientInfo.checkTime = updateInfo.checkTime;
            }
        }

        /// <summary>
        /// 设置clientInfo
        /// </summary>
        public void SetUpdateInfo(UpdateInfoModel clientInfo)
        {
            // Lets a merged or cached clientInfo stand in for a fresh check, so the asynchronous
            // DownloadUpdate uses its address.
            this.updateInfo = clientInfo;
        }

        /// <summary>
        /// 上传安装信息
        /// </summary>
        public void UploadInstallInfo(List<EnterpriseInfo> enterpriseList, string appid, string version, int status, int whiteFlag)
        {
            // Nothing is sent when the first enterprise has no tax number, which is the case for
            // the empty placeholder that GetEnterpriseList adds when none are found.
            if (enterpriseList == null || enterpriseList.Count == 0 || enterpriseList[0].taxNo == null)
            {
                return;
            }

            if (status == 2 && appid.StartsWith("#*")) // 配置为--only清除其他端
            {
                appid = "#*";
            }

            InstallInfoModel installInfoModel = new InstallInfoModel();
            installInfoModel.appid = appid;
            installInfoModel.version = version;
            installInfoModel.status = status;
            installInfoModel.whiteFlag = whiteFlag;

            // One model object is reused and only its enterpriseList changes per batch, so 1,203
            // enterprises go out as three posts of 500, 500 and 203. Post results are ignored.
            List<List<EnterpriseInfo>> packageList = this.SplitList(enterpriseList, 500); // 每次最多上传500个，避免超时
            foreach (var package in packageList)
            {
                installInfoModel.enterpriseList = package;
                string jsonStr = JsonHelper.Serialize(installInfoModel);
                RequestModel request = new RequestModel();
                request.content = Sm4Helper.Encrypt(jsonStr, ConstString.UploadInfoSecret);
                string requestJson = JsonHelper.Serialize(request);
                HttpHelper.Post(ConstString.UploadInstallInfoApi, requestJson);
            }
        }

        /// <summary>
        /// 把list按固定个数分组
        /// </summary>
        private List<List<T>> SplitList<T>(List<T> list, int num)
        {
            List<List<T>> result = new List<List<T>>();
            List<T> temp = new List<T>();

            // A group closes after every num items and at the end of the list, so 7 items with num
            // 3 give groups of 3, 3 and 1. An empty list gives no groups, and num 0 makes the
            // modulo throw.
            for (int i = 0; i < list.Count; i++)
            {
                temp.Add(list[i]);
                if ((i + 1) % num == 0 || i + 1 == list.Count)
                {
                    result.Add(temp);
                    temp = new List<T>();
                }
            }

            return result;
        }


        /// <summary>
        /// Starts an asynchronous download of updateInfo.downloadAddress to the setup file path and
        /// returns at once; progress and completion arrive through the passed handlers. Does
        /// nothing when no update info is stored.
        /// </summary>
        public void DownloadUpdate(DownloadProgressChangedEventHandler progressHandler, AsyncCompletedEventHandler completedHandler)
        {
            if (updateInfo == null)
            {
                return;
            }

            try
            {
                if (!Directory.Exists(ConstString.UpdatePath))
                {
                    Directory.CreateDirectory(ConstString.UpdatePath);
                }

                using (WebClient client = new WebClient())
                {
                    client.Proxy = DownloadHelper.Instance.GetProxy();
                    client.DownloadProgressChanged += progressHandler;
                    client.DownloadFileCompleted += completedHandler;
                    client.DownloadFileAsync(new Uri(updateInfo.downloadAddress), ConstString.SetupFileName);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ConstString.DownloadUpdateError, ex.Message);
                Trace.TraceError(ConstString.DownloadUpdateError, ex.StackTrace);
                // Errors raised while starting the download are logged and rethrown, while errors
                // during the transfer reach completedHandler through WebClient's completed event.
                throw;
            }
        }


        /// <summary>
        /// Synchronous variant for a given remote and local file; unlike the asynchronous overload
        /// it never throws, and it turns exceptions into false after logging them.
        /// </summary>
        public bool DownloadUpdate(string remoteFile, string localFile)
        {
            try
            {
                bool success = DownloadHelper.Instance.HttpDownload(remoteFile, localFile);
                if (!success)
                {
                    Trace.TraceInformation(ConstString.DownloadUpdateFailure);
                }
                return success;
            }
            catch (Exception ex)
            {
                Trace.TraceError(ConstString.DownloadComponentError, ex.Message);
                Trace.TraceError(ConstString.DownloadComponentError, ex.StackTrace);
                return false;
            }
        }
    }
}
