/*
 * Hosts the updater's wizard pages in one window and switches between them. The constructor maps
 * each UpdatePhase to a page control, each given a reference back to this window, and shows the
 * checking page. If building the pages throws, only the error page is registered and shown. Pages
 * then drive the flow by calling NextStep, which advances to the following enum value, or
 * SetPhase, which jumps to a named one; both replace the single child of UserInterface and call
 * that page's Init. The constructor also downloads two images through the shared proxy, and the
 * close button asks for confirmation before shutting the application down.
 */
using AutoUpdate.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Media;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using System.Web.Script.Serialization;

namespace AutoUpdate.Windows
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The numeric values matter: NextStep adds one to the current value, so the order here is
        /// the order pages follow when advanced step by step.
        /// </summary>
        public enum UpdatePhase
        {
            WelcomePage = 0,          //暂未使用
            ListLocalPage = 1,
            CheckingPage = 2,         //每个页面初始化的时候需要初始化，需要操作的页面均需要在此声明
            ListUpdatePage = 3,
            DownloadingPage = 4,
            InstallUpdatePage = 5,
            DetectingPage = 6,
            UpdatingPage = 7,
            UpdateResultPage = 8,
            UpdateToDatePage = 9,
            UpdateFailedPage = 10
        }
        /// <summary>
        /// Holds one page instance per phase for the window's lifetime, so returning to a phase
        /// shows the same control again, with Init called anew.
        /// </summary>
        readonly Dictionary<UpdatePhase, System.Windows.Controls.UserControl> phaseDict;
        UpdatePhase currentPhase;
        public MainWindow()
        {
            try
            {
                phaseDict = new Dictionary<UpdatePhase, System.Windows.Controls.UserControl>();
                phaseDict.Add(UpdatePhase.CheckingPage, new CheckingWindow(this));
                phaseDict.Add(UpdatePhase.ListUpdatePage, new UpdateListWindow(this));
                phaseDict.Add(UpdatePhase.DownloadingPage, new DownloadingWindow(this));
                phaseDict.Add(UpdatePhase.InstallUpdatePage, new InstallUpdateWindow(this));
                phaseDict.Add(UpdatePhase.DetectingPage, new DetectingPage(this));
                phaseDict.Add(UpdatePhase.UpdatingPage, new UpdatingWindow(this));
                phaseDict.Add(UpdatePhase.UpdateResultPage, new UpdateResultWindow(this));
                phaseDict.Add(UpdatePhase.UpdateToDatePage, new UpdateToDateWindow(this));
                phaseDict.Add(UpdatePhase.UpdateFailedPage, new UpdateErrorWindow(this));
                currentPhase = UpdatePhase.CheckingPage;
            }
            catch (Exception ex) 
            {
                Trace.TraceError("AutoUpdate Trace: Get error. Ex.Message = {0}", ex.Message);
                Trace.TraceError("AutoUpdate Trace: Get error. Ex.StackTrace = {0}", ex.StackTrace);
                // The map is rebuilt with only the error page so that the SetPhase call below
                // still has a page to show when a page constructor threw.
                phaseDict = new Dictionary<UpdatePhase, System.Windows.Controls.UserControl>();
                phaseDict.Add(UpdatePhase.UpdateFailedPage, new UpdateErrorWindow(this));
                currentPhase = UpdatePhase.UpdateFailedPage;
            }
            // InitializeComponent must run before SetPhase and the image code, since it creates
            // UserInterface, CloseImage and LeftImage.
            InitializeComponent();  
            SetPhase(currentPhase);

            // A failure to fetch or decode either image is swallowed and leaves that image
            // unchanged; if the first one fails, the second is not attempted.
            try
            {
                string closeImgURL = "http://updates.example/download/closeWindow.png";
                string coltitleURL = "http://updates.example/download/COLTitle.png";

                var byteArray = GetImageFromResponse(closeImgURL);
                var stream = new MemoryStream(byteArray);
                CloseImage.Source = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.Default);

                byteArray = GetImageFromResponse(coltitleURL);
                stream = new MemoryStream(byteArray);
                LeftImage.Source = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.Default);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the whole response body into a byte array, using the proxy from DownloadHelper and
        /// sending the cookie header only when the cookie is not blank.
        /// </summary>
        private byte[] GetImageFromResponse(string url, string cookie = null)
        {
            // Only a WebException whose message matches this exact localized text is retried, at
            // most twice. Every other error, and the third such one, goes to the caller.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    var request = System.Net.WebRequest.Create(url);
                    request.Proxy = DownloadHelper.Instance.GetProxy();

                    if (!string.IsNullOrWhiteSpace(cookie))
                    {
                        request.Headers[HttpRequestHeader.Cookie] = cookie;
                    }

                    var response = request.GetResponse();
                    using (var stream = response.GetResponseStream())
                    {
                        using (var memoryStream = new MemoryStream())
                        {
                            byte[] buffer = new byte[1024];
                            int count = 0;
                            do
                            {
                                // On the first pass count is 0, so nothing is written; each later
                                // pass writes the bytes read on the previous pass, and the loop
                                // ends when Read returns 0 at the end of the stream.
                                memoryStream.Write(buffer, 0, count);
                                count = stream.Read(buffer, 0, buffer.Length);
                            } while (count != 0);

                            return memoryStream.ToArray();
                        }
                    }
                }
                catch (WebException ex)
                {
                    if (ex.Message == "服务器提交了协议冲突。 Section=ResponseStatusLine" && attempt < 3)
                    {
                        continue;
                    }
                    throw;
                }
            }
        }
        /// <summary>
        /// 切换下一个页面
        /// </summary>
        public void NextStep()  //启动下一个页面
        {
            // This moves to the next enum value, for example DownloadingPage (4) to
            // InstallUpdatePage (5). UpdateFailedPage (10) is the last page: no page calls NextStep
            // once it is shown.
            currentPhase = currentPhase + 1;  //进入下一个页面
            UserInterface.Children.Clear();
            // The next enum value must have a page in phaseDict, or the indexer throws
            // KeyNotFoundException; after the constructor's failure path only UpdateFailedPage is
            // registered.
            UserInterface.Children.Add(phaseDict[currentPhase]);
            (phaseDict[currentPhase] as IOperation).Init();
        }
        /// <summary>
        /// 切换到指定的页面
        /// </summary>
        public void SetPhase(UpdatePhase phase)
        {
            currentPhase = phase;
            // Only one page is shown at a time. Each page must implement IOperation, because the
            // as cast yields null otherwise and the Init call then throws NullReferenceException.
            UserInterface.Children.Clear();
            UserInterface.Children.Add(phaseDict[currentPhase]);
            (phaseDict[currentPhase] as IOperation).Init();
           
        }

        /// <summary>
        /// 是否显示关闭按钮
        /// </summary>
        public void ShowCloseButton(bool bShow)
        {
            // Hidden rather than Collapsed keeps the button's layout space, so the surrounding
            // layout does not shift when the button is toggled.
            CloseButton.Visibility = (bShow ? Visibility.Visible : Visibility.Hidden);
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is down, so this check lets a left-button
            // press anywhere that raises this handler move the window.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void CloseButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("确定取消更新吗？", "确认", MessageBoxButton.OKCancel);
            // Any answer other than OK, including closing the dialog, leaves the update running.
            if (result != MessageBoxResult.OK)
            {
                return;
            }
            Trace.TraceInformation("AutoUpdate Trace: Clicked Cancel button. And shutdown all services.");
            //确定退出
           
            App.Current.Shutdown();
        }
    }
}
