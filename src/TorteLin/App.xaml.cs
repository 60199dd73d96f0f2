/*
 * Starts the WPF application as a single instance and sends unhandled exceptions to the shared
 * logger. The constructor registers both exception handlers before startup runs. At startup, if
 * another process with the same name is found, that process's window is brought forward and this
 * process exits. Otherwise the main window is created and shown.
 */
using BKA.Common.Logger;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace TorteLin
{
    /// <summary>
    /// App.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class App : Application
    {
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool SetForegroundWindow(IntPtr handle);
        [DllImport("User32.dll")]
        private static extern int ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        private static extern void BringWindowToTop(IntPtr hWnd);


        public App()
        {
            this.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        }


        /// <summary>
        /// Logs the full exception and shows its message, then marks it handled so the dispatcher
        /// keeps running and the application does not end.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Logger.Instance.Error($"[UI] Unhandled Exception: {e.Exception.ToString()}");

            MessageBox.Show($"Unhandled UI Exception:\n{e.Exception.Message}");
            e.Handled = true;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; in that case ex is null and the log line
            // has an empty detail.
            var ex = e.ExceptionObject as Exception;
            Logger.Instance.Error($"[Domain] Fatal Exception: {ex?.ToString()}");
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Process[] processes = Process.GetProcessesByName("TorteLin");
            if (processes.Length > 1)
            {
                MessageBox.Show("Application is already running!");

                for (int i = 0; i < processes.Length; i++)
                {
                    // Skips the current process, so only the other instances' main windows are
                    // restored and brought to the front.
                    if (!(processes[i].Id == Process.GetCurrentProcess().Id))
                    {
                        ShowWindow(processes[i].MainWindowHandle, 5);
                        SetForegroundWindow(processes[i].MainWindowHandle);
                        BringWindowToTop(processes[i].MainWindowHandle);
                    }
                }
                Environment.Exit(0);
            }
            else
            {
                MainWindow mw = new MainWindow();
                mw.Show();
            }
        }
    }
}
