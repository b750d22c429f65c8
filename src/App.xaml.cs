/*
 * Handles application startup. It sets the working directory, picks a log id and initializes
 * logging, then lets ProcessBLL check for a self-update. After that it takes one of three paths:
 * it runs the no-GUI update and shuts down, it hands off to an already open update window and
 * shuts down, or it shows a new MainWindow. The order of these steps matters.
 */
using System;
using System.Windows;
using AutoUpdate.Utils;
using AutoUpdate.BLL;
using AutoUpdate.Windows;

namespace AutoUpdate
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        private void App_Startup(object sender, StartupEventArgs e)
        {
            // Points the current directory at the executable's folder, so relative paths resolve
            // there however the process was launched.
            Environment.CurrentDirectory = System.AppDomain.CurrentDomain.BaseDirectory;
            // The third argument is the log id unless it is absent or the literal "None". For
            // example, both "a b None" and "a b" give "updateLog".
            string appid = (e.Args.Length >= 3 && !e.Args[2].Equals("None")) ? e.Args[2] : "updateLog";

            // 日志必须第一个初始化
            LogHelper.Init(appid);
            System.Diagnostics.Trace.TraceInformation("方法参数：{0}", string.Join(" ", e.Args));

            // 1.最先判断是否要自更新：在自更新后的新程序会接着走下面的流程； 自更新过程直接退出进程
            ProcessBLL.Instance.AutoUpdateMyself(e.Args);

            StartupParameters sp = new StartupParameters(e.Args);

            // 如果配置自动更新，则直接处理，无界面退出，不会执行后面的代码
            if (sp.NoGui)
            {
                ProcessBLL.Instance.HandleNoGui(sp);
                Shutdown();
                return;
            }

            ProcessBLL.Instance.CheckCurrentProcess(ConstString.AutoUpdateProcessName);
            // 2.开启有界面的自动更新：
            // 是，已经有自动更新进程，新开的自动更新进程应该要先激活已经开启的自动更新界面，然后才结束自身这个进程
            // 否，自动更新进程自己保留
            if (ProcessBLL.Instance.ActiveMainwindowIfExists())
            {
                Shutdown();
                return;
            }

            ProcessBLL.Instance.KillProcess(ConstString.AutoUpdateProcessName);

            MainWindow win = new MainWindow();
            win.Show();
        }
    }
}
