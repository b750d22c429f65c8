/*
 * Download step of the update wizard hosted by MainWindow. Init reuses an already downloaded setup
 * file whose MD5 matches the expected hash in HttpBLL.Instance.UpdateInfo; otherwise it deletes
 * that file and starts the download on a BackgroundWorker. Progress and completion callbacks reach
 * the controls only through Dispatcher.Invoke. NextStep checks the MD5 again, then either advances
 * MainWindow or switches it to the failure page with a message.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using AutoUpdate.BLL;
using System.Net;
using AutoUpdate.Utils;

namespace AutoUpdate.Windows
{
    /// <summary>
    /// DownloadingWindow.xaml 的交互逻辑
    /// </summary>
    public partial class DownloadingWindow : IOperation
    {
        private Window parent;
        public DownloadingWindow(Window _parent)
        {
            this.parent = _parent;
            InitializeComponent();
        }

        /// <summary>
        /// The hash comparison ignores case, so upper- and lower-case hex digests match. On a
        /// mismatch, the shared ErrorMessage.Content is set before the phase changes, because
        /// UpdateErrorWindow.Init copies it when the failure page opens.
        /// </summary>
        private void NextStep()
        {
            MainWindow win = (MainWindow)parent;
            var newMd5Hash = Md5Helper.GetFileMd5Hash(ConstString.SetupFileName);

            if (string.Compare(newMd5Hash, HttpBLL.Instance.UpdateInfo.md5, StringComparison.OrdinalIgnoreCase) != 0)
            {
                ErrorMessage.Content = ConstString.DownloadFileError;
                win.SetPhase(MainWindow.UpdatePhase.UpdateFailedPage);

                return;
            }

            win.NextStep();
        }

        #region IOperation 成员

        public void Init()
        {
            // Cancel stays disabled for this whole step; nothing in this class re-enables it.
            CancelButton.IsEnabled = false;

            string strPath = ConstString.UpdatePath;

            // UpdatePath must exist before the setup file is checked or downloaded into it.
            if (!System.IO.Directory.Exists(strPath))
            {
                System.IO.Directory.CreateDirectory(strPath);
            }

            // 已经存在下载的安装包，做个后续检查
            if (System.IO.File.Exists(ConstString.SetupFileName))
            {
                var oldMd5Hash = Md5Helper.GetFileMd5Hash(ConstString.SetupFileName);

                if (string.Compare(oldMd5Hash, HttpBLL.Instance.UpdateInfo.md5, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    this.NextStep();

                    return;
                }

                // 有老版本下载文件，删除
                System.IO.File.Delete(ConstString.SetupFileName);
            }

            // The worker only starts the download. Completion is reported through the HttpBLL
            // callback, not through RunWorkerCompleted.
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler(worker_DoWork);
            worker.RunWorkerAsync();
        }

        void worker_DoWork(object sender, DoWorkEventArgs args)
        {
            HttpBLL.Instance.DownloadUpdate(OnDownloadProgressChanged,
                 HttpBLL_DownloadCompleteEvent);
        }
        /// <summary>
        /// 下载中产生的后台事件
        /// </summary>
        private void OnDownloadProgressChanged(object o, DownloadProgressChangedEventArgs eventArgs)
        {
            this.Dispatcher.Invoke(new Action(delegate { DownloadProgressBar.Value = eventArgs.ProgressPercentage;
                                                        ProgressTextBlock.Text = eventArgs.ProgressPercentage + "%"; }));

        }

        private void HttpBLL_DownloadCompleteEvent(object o,
            AsyncCompletedEventArgs eventArgs)
        {
            // Invoke blocks the calling thread until NextStep has finished on the UI thread.
            this.Dispatcher.Invoke(new Action(NextStep));
        }
        #endregion
    }
}
