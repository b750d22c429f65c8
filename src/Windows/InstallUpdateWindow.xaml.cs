/*
 * Confirmation step before installing. Install advances MainWindow. Declining stores the
 * not-updated message in the shared ErrorMessage.Content and jumps to the failure page, where that
 * exact text hides the download hint.
 */
using System.Windows;
using System.Windows.Controls;
using AutoUpdate.Utils;
using AutoUpdate.BLL;

namespace AutoUpdate.Windows
{
    /// <summary>
    /// InstallUpdateWindow.xaml 的交互逻辑
    /// </summary>
    public partial class InstallUpdateWindow : IOperation
    {
        private Window parent;
        public InstallUpdateWindow(Window _parent)
        {
            this.parent = _parent;
            InitializeComponent();
        }

        #region IOperation 成员

        /// <summary>
        /// Nothing to prepare. The page depends only on the user's choice.
        /// </summary>
        public void Init()
        {
        }
        #endregion

        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow win = (MainWindow)parent;
            win.NextStep();
        }

        private void NoInstallButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow win = (MainWindow)parent;
            ErrorMessage.Content = ConstString.NotUpdateYet;
            win.SetPhase(MainWindow.UpdatePhase.UpdateFailedPage);
        }
    }
}
