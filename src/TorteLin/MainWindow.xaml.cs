/*
 * Hosts the main window. It creates the MainProcedure when the window loads, hands it to the side
 * menu panel, and on close shuts it down and saves the panel's configuration. The remaining
 * handlers drive the custom title bar (drag, double-click and caption commands). EnableStartButton
 * switches the side-menu buttons between their idle and running states from any thread.
 */
using BKA.Common.Logger;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace TorteLin
{
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainProcedure mainProc { get; set; }


        /// <summary>
        /// Runs synchronously on the UI thread through the dispatcher, so it can be called from any
        /// thread. bEnabled true enables the start, power, read and save buttons and disables Stop;
        /// false does the reverse.
        /// </summary>
        public void EnableStartButton(bool bEnabled)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)delegate ()
            {
                this.sideMenuPanel.btnStart.IsEnabled = bEnabled;

                this.sideMenuPanel.btnDutPowerOn.IsEnabled = bEnabled;
                this.sideMenuPanel.btnDutPowerOff.IsEnabled = bEnabled;
                this.sideMenuPanel.btnReadPhase.IsEnabled = bEnabled;

                this.sideMenuPanel.btnSavePhase.IsEnabled = bEnabled;

                this.sideMenuPanel.btnStop.IsEnabled = !bEnabled;
            });
        }


        short[] calTable = new short[50];

        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Version ver = Assembly.GetExecutingAssembly().GetName().Version;
            this.titleLabel.Content = " L-SAM Automation   ver " + ver.ToString();

            Logger.Instance.Trace($"--- L-SAM Automation {ver.ToString()} 프로그램을 시작합니다 ---");


            // mainProc stays null until this runs, so handlers that use it depend on Loaded having
            // fired.
            mainProc = new MainProcedure();

            this.sideMenuPanel.SetMainProcedure(this.mainProc);
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Runs after the first render, by which time the panel has already received mainProc
            // in Window_Loaded.
            this.sideMenuPanel.RefreshSerialportList();
        }



        private void btnSetNA_Click(object sender, RoutedEventArgs e)
        {
            mainProc.SetNetworkAnalyzer("GPIB0::17::INSTR", "S21", 50, 100);
        }

        private void btnConnectDUT_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnWriteControl_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnResetPhase_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnWritePhase_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnCalPhase_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnMeasurePhase_Click(object sender, RoutedEventArgs e)
        {
            this.sideMenuPanel.MeasurePhase();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // StopCalibration runs before Close, and SaveConfig runs last, after the procedure has
            // been shut down.
            mainProc.StopCalibration();
            mainProc.Close();

            this.sideMenuPanel.SaveConfig();
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Maximized) { btnMaximizeWindow.Content = "2"; }
            else { btnMaximizeWindow.Content = "1"; }
        }

        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CommandBinding_Minimize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        private void CommandBinding_MaximizeRestore(object sender, ExecutedRoutedEventArgs e)
        {
            if (WindowState == WindowState.Maximized) { SystemCommands.RestoreWindow(this); }
            else { SystemCommands.MaximizeWindow(this); }
        }

        private void CommandBinding_Close(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        private void titleLabel_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only the left button toggles the state, and only between Normal and Maximized; a
            // minimized window is left unchanged.
            if (e.ChangedButton == MouseButton.Left)
            {
                if (WindowState == WindowState.Maximized) {
                    WindowState = WindowState.Normal;
                }
                else if (WindowState == WindowState.Normal)
                {
                    WindowState = WindowState.Maximized;
                }
            }
        }

        private void Label_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is down, hence the check; it lets the
            // label move the window.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }
    }
}
