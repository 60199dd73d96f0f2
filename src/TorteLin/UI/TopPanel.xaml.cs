/*
 * Loads the control's XAML layout and keeps the application's main window, cast to MainWindow.
 */
using System.Windows;
using System.Windows.Controls;

namespace TorteLin.UI
{
    public partial class TopPanel : UserControl
    {
        private MainWindow mainWindow;
        public TopPanel()
        {
            InitializeComponent();
            this.mainWindow = (MainWindow)System.Windows.Application.Current.MainWindow;
        }
    }
}
