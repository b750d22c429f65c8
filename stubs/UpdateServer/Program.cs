// Stand-in for the update server (UpdateCheck, DownloadProcess and package downloads), for runs and tests on this machine.
// Usage: UpdateServer.exe <port> <folder>. It listens on 127.0.0.1:<port> and serves <folder>, which holds
// releases.json (read anew on every check) and the package files; installation reports are appended to installs.log there.
using AutoUpdate.Model;
using AutoUpdate.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace UpdateServer
{
    /// <summary>releases.json: the main client's release and the companion clients.</summary>
    class Release
    {
        public string lastestVersion { get; set; }
        public string publishDate { get; set; }
        public string alias { get; set; }
        public List<string> description { get; set; } = new List<string>();
        public long silent { get; set; }
        public string checkTime { get; set; }
        public string package { get; set; }
        public List<ClientRelease> otherClient { get; set; } = new List<ClientRelease>();
    }

    class ClientRelease
    {
        public string appid { get; set; }
        public string appName { get; set; }
        public string version { get; set; }
        public string initParam { get; set; }
        public string processName { get; set; }
        public string package { get; set; }
        /// <summary>tax numbers the client is offered to; "all" for every one</summary>
        public List<string> taxNos { get; set; } = new List<string>();
    }

    class Program
    {
        static string folder;
        static string baseUrl;
        static readonly object logLock = new object();

        static void Main(string[] args)
        {
            folder = Path.GetFullPath(args[1]);
            baseUrl = "http://127.0.0.1:" + args[0] + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            Console.WriteLine("UpdateServer listening on {0}, serving {1}", baseUrl, folder);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        static void Handle(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                if (context.Request.HttpMethod == "POST")
                {
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    RequestModel request = JsonHelper.Deserialize<RequestModel>(body);
                    ResponseModel response = path.Contains("DownloadProcess") ? Report(request) : Check(request);
                    Write(context.Response, Encoding.UTF8.GetBytes(JsonHelper.Serialize(response)), "application/json");
                }
                else
                {
                    SendFile(context, Path.Combine(folder, Uri.UnescapeDataString(path.TrimStart('/'))));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("UpdateServer: {0}", ex.Message);
            }
            finally
            {
                try { context.Response.Close(); } catch { }
            }
        }

        static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        static ResponseModel Error(string message)
        {
            return new ResponseModel { code = "1", message = message };
        }

        static ResponseModel Check(RequestModel request)
        {
            RequestContentModel content = request == null ? null
                : JsonHelper.Deserialize<RequestContentModel>(Sm4Helper.Decrypt(request.content ?? "", ConstString.ClientSecret));
            if (content == null)
            {
                return Error("request content does not decrypt or parse");
            }

            Release release = JsonHelper.Deserialize<Release>(File.ReadAllText(Path.Combine(folder, "releases.json"), Encoding.UTF8));
            UpdateInfoModel info = new UpdateInfoModel
            {
                lastestVersion = release.lastestVersion,
                publishDate = release.publishDate,
                alias = release.alias,
                silent = release.silent,
                checkTime = release.checkTime,
                description = Base64(string.Join("|", release.description)),
                downloadAddress = Base64(baseUrl + release.package),
                md5 = Md5(release.package),
                size = Size(release.package),
                otherClient = release.otherClient
                    .Where(c => c.taxNos.Contains("all") || c.taxNos.Contains(content.cTaxNo))
                    .Where(c => content.cAppName == null || content.cAppName.Count == 0 || content.cAppName.Contains(c.appid))
                    .Select(c => new UpdateInfoOtherClientModel
                    {
                        appid = c.appid,
                        appName = c.appName,
                        version = c.version,
                        initParam = c.initParam,
                        processName = c.processName,
                        downloadAddress = Base64(baseUrl + c.package),
                        md5 = Md5(c.package)
                    }).ToList()
            };
            return new ResponseModel
            {
                code = "0",
                message = "success",
                content = Sm4Helper.Encrypt(JsonHelper.Serialize(info), ConstString.ServerSecret)
            };
        }

        static ResponseModel Report(RequestModel request)
        {
            string json = request == null ? "" : Sm4Helper.Decrypt(request.content ?? "", ConstString.UploadInfoSecret);
            if (JsonHelper.Deserialize<InstallInfoModel>(json) == null)
            {
                return Error("install info does not decrypt or parse");
            }
            lock (logLock)
            {
                File.AppendAllText(Path.Combine(folder, "installs.log"), json + Environment.NewLine, Encoding.UTF8);
            }
            return new ResponseModel { code = "0", message = "success" };
        }

        static string Md5(string package)
        {
            string file = Path.Combine(folder, package ?? "");
            return File.Exists(file) ? Md5Helper.GetFileMd5Hash(file) : "";
        }

        static long Size(string package)
        {
            string file = Path.Combine(folder, package ?? "");
            return File.Exists(file) ? new FileInfo(file).Length : 0;
        }

        /// <summary>GET of a package file; "Range: bytes=N-" answers the rest from N.</summary>
        static void SendFile(HttpListenerContext context, string file)
        {
            if (!File.Exists(file))
            {
                context.Response.StatusCode = 404;
                return;
            }
            byte[] data = File.ReadAllBytes(file);
            long from = 0;
            string range = context.Request.Headers["Range"];
            if (range != null && range.StartsWith("bytes=") && long.TryParse(range.Substring(6).TrimEnd('-'), out from) && from < data.Length)
            {
                context.Response.StatusCode = 206;
                context.Response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", from, data.Length - 1, data.Length));
            }
            else
            {
                from = 0;
            }
            Write(context.Response, data.Skip((int)from).ToArray(), "application/octet-stream");
        }

        static void Write(HttpListenerResponse response, byte[] data, string contentType)
        {
            response.ContentType = contentType;
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
        }
    }
}
