/*
 * Sends a JSON string by HTTP POST and returns the response body, or null when the request fails.
 * Post sets process-wide TLS protocols and a certificate callback on ServicePointManager on each
 * call, so they also apply to other connections the process opens later. The proxy comes from the
 * current user's Internet Settings registry values, read the same way as in
 * DownloadHelper.GetProxy.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Win32;

namespace AutoUpdate.Utils
{
    internal class HttpHelper
    {
        /// <summary>
        /// Https安全验证
        /// </summary>
        private static RemoteCertificateValidationCallback remoteCallback;

        /// <summary>
        /// Http post请求
        /// </summary>
        /// <param name="request">请求字符串</param>
        /// <returns>响应字符串</returns>
        public static string Post(String url, String request)
        {
            String resJson = null;

            using (var client = new WebClient())
            {
                client.Proxy = GetProxy();

                if (remoteCallback == null)
                {

                    remoteCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
                }
                ServicePointManager.ServerCertificateValidationCallback = remoteCallback;
                try
                {
                    // Setting protocols the runtime does not support throws. That is ignored, and
                    // the previous protocol setting stays.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                catch (Exception)
                {
                }

                client.Headers.Add("Content-Type", "application/json;charset=UTF-8");
                // A fixed header sent with every POST, alongside the JSON content type.
                client.Headers.Add("platformId", "PUBTAX_UPDATE_OAM");
                client.Encoding = Encoding.UTF8;
                try
                {
                    // Any failure is logged and leaves resJson null, including a non-success HTTP
                    // status, which WebClient raises as an exception.
                    resJson = client.UploadString(url, "POST", request);
                }
                catch (Exception ex)
                {
                    Trace.TraceError("request tpass-gw-bapi error:{0}", ex.Message);
                }

            }

            return resJson;
        }

        /// <summary>
        /// 获取代理url
        /// </summary>
        /// <returns>代理网址</returns>
        private static WebProxy GetProxy()
        {
            WebProxy proxy = null;
            try
            {
                RegistryKey registryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings");

                if (registryKey != null
                    && "1".Equals(Convert.ToString(registryKey.GetValue("ProxyEnable"))))
                {
                    String proxyAddress = (String)(registryKey.GetValue("ProxyServer"));

                    if (!String.IsNullOrEmpty(proxyAddress))
                    {
                        proxy = new WebProxy(proxyAddress,false);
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

        /// <summary>
        /// 安全验证回调
        /// </summary>
        /// <param name="sender">引用验证回调方法的对象</param>
        /// <param name="certificate">用来验证</param>
        /// <param name="chain">用于验证的证书链</param>
        /// <param name="sslPolicyErrors">与证书关联的错误</param>
        /// <returns>验证结果</returns>
        private static bool CheckValidationResult(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Accepts a certificate only when the platform reports no policy errors, so the
            // default validation outcome is kept.
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}
