/*
 * Runs the downloaded setup program on a background worker, deletes it, and then advances the main
 * window to the next phase. The close button is hidden for the whole run. If the worker throws,
 * the completion handler fills ErrorMessage and switches to the failure page instead.
 */
using System;
using System.IO;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using AutoUpdate.BLL;
using AutoUpdate.Model;
using AutoUpdate.Utils;
using System.ComponentModel;

namespace AutoUpdate.Windows
{
    /// <summary>
    /// UpdatingWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UpdatingWindow : UserControl, IOperation
    {
        private readonly Window parent;

        public UpdatingWindow(Window _parent)
        {
            parent = _parent;
            InitializeComponent();
        }

        private void NextStep()
        {
            MainWindow parent = (MainWindow)this.parent;
            parent.NextStep();
        }

        public void Init()
        {
            MainWindow parent = (MainWindow)this.parent;
            // The window offers no close button while the installer is running.
            parent.ShowCloseButton(false);
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate(object sender,DoWorkEventArgs args)
            {
                // With no setup file present the install step is skipped and the page advances
                // anyway.
                if (File.Exists(ConstString.SetupFileName))
                {
                    // The setup program gets "/nogui baseExe=" followed by the base path as its
                    // arguments.
                    ProcessHelper.Run(ConstString.SetupFileName, string.Format("/nogui baseExe={0}",ConstString.BasePath), null, true, 300000, true);
                    // Deleting the installer after the run means a later run finds no file and
                    // skips installation.
                    File.Delete(ConstString.SetupFileName);
                }
                // NextStep touches UI objects, so it is marshalled onto the UI thread; Invoke
                // blocks the worker until it has run.
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, (Action)NextStep);
            };
            // RunWorkerCompleted runs on the thread that started the worker, here the UI thread,
            // and Error holds any exception DoWork threw, in which case NextStep was never
            // reached.
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs args)
            {
                if (args.Error != null)
                {
                    ErrorMessage.Content = ConstString.NotUpdateYet;
                    parent.SetPhase(MainWindow.UpdatePhase.UpdateFailedPage);
                }
            };
            worker.RunWorkerAsync();
        }
    }
}
