/*
 * Shows the latest version and description from HttpBLL.Instance.UpdateInfo when Init runs, and
 * advances MainWindow when the user clicks next.
 */
using System.Windows;
using System.Windows.Controls;
using AutoUpdate.BLL;

namespace AutoUpdate.Windows
{
    /// <summary>
    /// UpdateListWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UpdateListWindow : IOperation
    {
        private Window parent;
        public UpdateListWindow(Window _parent)
        {
            this.parent = _parent;
            InitializeComponent();
        }

        #region IOperation 成员

        public void Init()
        {
            // Requires UpdateInfo to be filled in before this page is initialized.
            LastestVersion.Text = "最新版本：" + HttpBLL.Instance.UpdateInfo.lastestVersion;
            Description.Text = HttpBLL.Instance.UpdateInfo.description;
        }

        #endregion

        private void NextStep_Click(object sender, RoutedEventArgs e)
        {
            MainWindow win = (MainWindow)parent;
            win.NextStep();
        }
    }
}
