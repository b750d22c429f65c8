/*
 * Failure page of the update wizard. Init copies the shared ErrorMessage.Content into its text and
 * shows the download hint unless that text is exactly ConstString.NotUpdateYet. Quit shuts down
 * the application and hides the parent window. The hyperlink handler passes the link to
 * Process.Start.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using AutoUpdate.Utils;
using System.Diagnostics;

namespace AutoUpdate.Windows
{
    /// <summary>
    /// UpdateErrorWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UpdateErrorWindow :IOperation
    {
        private Window parent;
        public UpdateErrorWindow(Window _parent)
        {
            this.parent = _parent;
            InitializeComponent();
        }

        #region IOperation 成员

        public void Init()
        {
            GeneralMessage.Text = ErrorMessage.Content;
            // Exact string equality, so the text set by the caller must match NotUpdateYet
            // character for character for the hint to be hidden.
            DownloadMessage.Visibility = GeneralMessage.Text.Equals(
                ConstString.NotUpdateYet) ? Visibility.Hidden : Visibility.Visible;
        }


        #endregion

        private void Quit_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();

            MainWindow win = (MainWindow)parent;
            win.Visibility = Visibility.Hidden;
        }

        private void Hyperlink_RequestNavigate(object sender,
                        System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marks the navigation handled so the hyperlink does not also try to navigate by
            // itself.
            e.Handled = true;
        }
    }
}
