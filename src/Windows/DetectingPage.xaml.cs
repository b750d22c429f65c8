/*
 * Waits until no process named ConstString.TaxCloudProcessName is running, then advances the main
 * window to the next phase. Init moves on at once if the process is absent, otherwise it starts a
 * one-second timer whose handler keeps checking; once the process is gone the handler posts
 * WM_CLOSE to a window with a fixed title, if one exists, stops the timer and advances. The
 * Continue button lets the user kill the running processes after confirming, after which the next
 * tick sees them gone and moves on.
 */
using System;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using AutoUpdate.BLL;
using AutoUpdate.Model;
using AutoUpdate.Utils;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Diagnostics;

namespace AutoUpdate.Windows
{
    /// <summary>
    /// DetectingPage.xaml 的交互逻辑
    /// </summary>
    public partial class DetectingPage : UserControl, IOperation
    {
        private Window parent;
        [DllImport("User32.dll", EntryPoint = "FindWindow", CharSet = CharSet.Auto)]
        private static extern IntPtr FindWindow(String lpClassName, String lpWindowName);

        [DllImport("User32.dll", EntryPoint = "PostMessage", CharSet = CharSet.Auto)]
        public static extern int PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);


        /// <summary>
        /// Standard Win32 message id that asks a window to close.
        /// </summary>
        public const int WM_CLOSE = 0x0010;
        DispatcherTimer timer = new DispatcherTimer();
        
        public DetectingPage(Window _parent)
        {
            parent = _parent;
            InitializeComponent();
        }

        bool DetectProcess(string processName)
        {
            // GetProcessesByName matches the process name without its file extension.
            return Process.GetProcessesByName(processName).Length > 0;
        }

        /// <summary>
        /// There is no timeout: the page keeps waiting for as long as the process runs.
        /// </summary>
        private void Timer_tick(object sender, EventArgs e)
        {
            if (DetectProcess(ConstString.TaxCloudProcessName))
            {
                return;
            }
            // FindWindow matches the window title exactly; PostMessage queues the close request
            // and returns without waiting for the window to handle it.
            IntPtr handle = FindWindow(null, "发票管理系统 -- 单位端 v9.4");
            if (handle != IntPtr.Zero)
            {
                PostMessage(handle, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            }
            // Stopping before NextStep keeps the handler from advancing the phase a second time.
            timer.Stop();
            MainWindow parent = (MainWindow)this.parent;
            parent.NextStep();
        }

        public void Init()
        {
            //防止在启动更新程序时，发行端已经退出，造成一直的检测
            if (DetectProcess(ConstString.TaxCloudProcessName))
            {
                timer.Interval = new TimeSpan(0, 0, 1);
                timer.Tick += new EventHandler(Timer_tick);
                timer.Start();
                return;
            }
            // The process is already gone, so the page moves on without starting the timer.
            MainWindow parent = (MainWindow)this.parent;
            parent.NextStep();
        }

        private void Continue_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("发票管理系统正在运行，请在关闭发行端后重新检查更新。\r\n\r\n如果要继续升级，将结束发票管理系统可能带来数据丢失的风险。继续升级吗？",
                "发行端正在运行", MessageBoxButton.OKCancel);
            // Only OK kills the processes; this handler never advances the phase itself, the
            // running timer does that on its next tick.
            if (result == MessageBoxResult.OK)
            {
                var processes = Process.GetProcessesByName(ConstString.TaxCloudProcessName);
                if (processes.Length > 0)
                {
                    foreach (var p in processes)
                    {
                        try
                        {
                            // Kill failures are ignored; a process that survives keeps the timer
                            // waiting.
                            p.Kill();
                        }
                        catch { }
                    }
                }
            }
        }
    }
}
