/*
 * Shows the checking page while a background call asks HttpBLL for update information, and polls
 * for the answer once a second on the UI thread. A result whose latest version is not newer than
 * the running one leads to the up-to-date page, a newer one to the next phase, and no result after
 * about thirty ticks to the failure page. The timer starts in the constructor, while Init starts
 * the request and resets the tick counter.
 */
using System;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using AutoUpdate.BLL;
using AutoUpdate.Model;
using AutoUpdate.Utils;
using System.ComponentModel;
using System.Windows.Threading;

namespace AutoUpdate.Windows
{
    /// <summary>
    /// CheckingWindow.xaml 的交互逻辑
    /// </summary>
    public partial class CheckingWindow : UserControl, IOperation
    {
        private readonly Window parent;
        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread, so the handler can change the parent's
        /// phase directly.
        /// </summary>
        DispatcherTimer timer = new DispatcherTimer();
        int counter = 0;

        public CheckingWindow(Window _parent)
        {
            parent = _parent;
            InitializeComponent();
            timer.Tick += new EventHandler(delegate (object sender, EventArgs args)
            {
                MainWindow parent = (MainWindow)this.parent;
                // Ticks 1 to 30 only count up; the 31st tick, about 31 seconds after the last
                // reset, finds counter at 30 and reports the failure.
                if (counter >= 30)
                {
                    timer.Stop();
                    ErrorMessage.Content = ConstString.CheckingError;
                    parent.SetPhase(MainWindow.UpdatePhase.UpdateFailedPage);
                    return;
                }
                counter++;
                // A null UpdateInfo means no answer has arrived yet, so the handler waits for the
                // next tick.
                if (HttpBLL.Instance.UpdateInfo == null)
                {
                    return;
                }
                // The timer is stopped before the phase changes so it cannot fire again on a page
                // that has moved on.
                timer.Stop();
                // Equal versions count as up to date, for example "1.2.3" against "1.2.3" gives 0.
                if (VersionCompareHelper.Compare(ProcessBLL.Instance.GetCurrentVersion(), HttpBLL.Instance.UpdateInfo.lastestVersion) >= 0)
                {
                    parent.SetPhase(MainWindow.UpdatePhase.UpdateToDatePage);
                }
                else
                {
                    parent.NextStep();
                }
            });
            timer.Interval = new TimeSpan(0,0,1);
            timer.Start();
        }

        public void Init()
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate(object s, DoWorkEventArgs args)
            {
                HttpBLL.Instance.CheckUpdate(null,null);
            };
            worker.RunWorkerAsync();
            // The timer already runs from the constructor, so resetting the counter here gives the
            // new request a full tick budget.
            counter = 0;
        }
    }
}
