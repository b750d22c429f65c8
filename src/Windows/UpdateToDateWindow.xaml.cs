/*
 * Shown when the running version is not older than the latest one; its Done button hides the main
 * window and ends the application.
 */
using System.Web;
using System.Windows;
using System.Windows.Controls;
using AutoUpdate.BLL;
using AutoUpdate.Model;
using AutoUpdate.Utils;

namespace AutoUpdate.Windows
{
    /// <summary>
    /// UpdateToDateWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UpdateToDateWindow : UserControl, IOperation
    {
        private Window parent;
        public UpdateToDateWindow(Window _parent)
        {
            parent = _parent;
            InitializeComponent();
        }
        private void DoneButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow parent = (MainWindow)this.parent;
            // Hiding first takes the window off screen before Shutdown closes the application.
            parent.Visibility = Visibility.Hidden;
            App.Current.Shutdown();
        }

        public void Init()
        {
        }
    }
}
