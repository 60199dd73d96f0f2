/*
 * Code-behind whose constructor loads the control's XAML-defined layout; it adds no further logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace TorteLin.UI
{
    public partial class StatusBarPanel : UserControl
    {
        public StatusBarPanel()
        {
            InitializeComponent();
        }
    }
}
