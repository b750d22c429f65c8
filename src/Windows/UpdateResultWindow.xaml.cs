/*
 * Final page after an update: its button starts the program found at ConstString.BasePath joined
 * with ConstString.TaxCloudProcessName and then shuts the updater down, whether or not the start
 * succeeded.
 */
using System;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using AutoUpdate.BLL;
using AutoUpdate.Model;
using AutoUpdate.Utils;
using System.Diagnostics;

namespace AutoUpdate.Windows
{
    /// <summary>
    /// UpdateResultWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UpdateResultWindow : UserControl, IOperation
    {
        private Window parent;
        public UpdateResultWindow(Window _parent)
        {
            parent = _parent;
            InitializeComponent();
        }

        /// <summary>
        /// The page needs no preparation when it is shown.
        /// </summary>
        public void Init()
        {
        }

        private void RestartButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                //重新启动发行端
                var taxCloudPath = ConstString.BasePath + ConstString.TaxCloudProcessName;
                // WorkingDirectory makes the started program run with BasePath as its current
                // directory rather than the updater's.
                ProcessStartInfo info = new ProcessStartInfo()
                {
                    FileName = taxCloudPath,
                    WorkingDirectory = ConstString.BasePath
                };
                Process.Start(info);
            }
            catch(Exception ex) {
                // A failed start is only traced; the user sees no message before the updater
                // closes.
                Trace.TraceError("restart taxcloud error, message: {0}", ex.Message);
                Trace.TraceError("restart taxcloud error, ex: {0}", ex.StackTrace);
            }
            finally
            {
                // Being in finally, the shutdown happens after both a successful and a failed
                // start.
                App.Current.Shutdown();
            }
        }
    }
}
