/*
 * Shows a live, scrollable log list that stays at the bottom while new entries arrive, unless the
 * user has scrolled up. It zooms with Ctrl+mouse wheel and copies the selected entries to the
 * clipboard. The constructor creates the bound collection once and hands it to the shared logger.
 * Copy requests from the context menu and from the copy command both run one routine, which keeps
 * the copied lines in log order.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BKA.Common.Logger;

namespace TorteLin.UI
{
    public partial class LogPanel : UserControl
    {
        public ObservableCollection<LogEntry> LogEntries { get; set; }

        /// <summary>
        /// True while the view sits at the bottom. It is recomputed only on scroll events where the
        /// content height did not change, that is, when the user moved the view.
        /// </summary>
        private bool AutoScroll = true;
        /// <summary>
        /// Running scale factors for the item list. Each Ctrl+wheel step multiplies them, so one
        /// step up and then one step down gives 1.1 × 0.9 = 0.99, not 1.
        /// </summary>
        private double ZoomLevelX = 1;
        private double ZoomLevelY = 1;

        public LogPanel()
        {
            InitializeComponent();

            LogEntries = new ObservableCollection<LogEntry>();
            DataContext = this;

            // Registered after DataContext is set, so the logger gets the same instance the view
            // binds to. Assigning a new collection to LogEntries later would not register that new
            // collection.
            Logger.Instance.RegisterLogCollection(LogEntries);
        }

        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // extenthight 즉 컨텐츠의 크이가 변한 상태가 아닌 경우에만 오토스크롤 여부반영
            if (e.ExtentHeightChange == 0)
            {
                if ((e.Source as ScrollViewer).VerticalOffset == (e.Source as ScrollViewer).ScrollableHeight)
                {
                    AutoScroll = true;
                }
                else
                {
                    AutoScroll = false;
                }
            }

            // The content grew and the user was at the bottom, so scroll to the new end.
            if (AutoScroll && e.ExtentHeightChange != 0)
            {
                (e.Source as ScrollViewer).ScrollToVerticalOffset((e.Source as ScrollViewer).ExtentHeight);
            }
        }

        private void ItemsControl_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Unless Ctrl is the only modifier held, the event is left unhandled and the wheel
            // scrolls normally.
            if (Keyboard.Modifiers != ModifierKeys.Control)
            {
                return;
            }

            if (e.Delta > 0) // Ctrl + 마우스 휠 위로
            {
                ZoomLevelX *= +1.1; // 10% 확대
                ZoomLevelY *= +1.1; // 10% 확대
                LogItemControl.LayoutTransform = new ScaleTransform(ZoomLevelX, ZoomLevelY);
            }
            else if (e.Delta < 0) // Ctrl + 마우스 휠 아래로
            {
                ZoomLevelX *= 0.9;  // 10% 축소
                ZoomLevelY *= 0.9;  // 10% 축소
                LogItemControl.LayoutTransform = new ScaleTransform(ZoomLevelX, ZoomLevelY);
            }
        }

        private void btnClearLog_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            LogEntries.Clear();
        }

        private void MenuCopy_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Copy();
        }

        private async void Copy()
        {
            // The selection goes into a set for lookups, then LogEntries is filtered, so copied
            // lines follow log order rather than the order in which items were selected.
            var selectedItems = LogItemControl.SelectedItems.Cast<LogEntry>().ToHashSet();

            var selectedEntries = LogEntries.Where(entry => selectedItems.Contains(entry));

            if (selectedItems.Any())
            {
                System.Windows.Clipboard.SetText(string.Join(Environment.NewLine, selectedEntries.Select(x => x.Time + " " + x.Level + " " + x.Message)));

                StatusTextBlock.Text = "복사됨";
                // Async void, so the status text clears two seconds later without blocking the UI
                // thread.
                await Task.Delay(2000);
                StatusTextBlock.Text = "";
            }

        }

        private void MenuSelectAll_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            LogItemControl.SelectAll();
        }

        private void CopyCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Copies only when something is selected; Copy also checks for an empty selection
            // itself.
            if (LogItemControl.SelectedItem != null)
            {
                Copy();
            }
        }
    }
}
