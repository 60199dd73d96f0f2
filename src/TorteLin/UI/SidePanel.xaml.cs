/*
 * Collects calibration settings from the side panel, validates them and hands them to the
 * MainProcedure given to SetMainProcedure, which has to be set before any handler that calls into
 * it. UserControl_Loaded ticks both role boxes, fills txtDutName from the clock and fills the
 * numeric boxes from the BKConfig that LoadConfig reads from Config\config.xml; SaveConfig writes
 * the same fields back to that file. The per-box handlers pair a PreviewTextInput filter, which
 * blocks characters outside each box's set, with a TextChanged handler that clamps parsed values
 * into range or clears unparsable text, except txtCalCount, which only has the filter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;

namespace TorteLin.UI
{
    public partial class SidePanel : UserControl
    {
        /// <summary>
        /// Starts with every field 0; LoadConfig replaces it only when Config\config.xml
        /// deserializes, so a missing or broken file leaves the numeric boxes showing 0.
        /// </summary>
        private BKConfig config = new BKConfig();
        /// <summary>
        /// Null until SetMainProcedure runs; handlers that call into it throw
        /// NullReferenceException before then, except ScanVisa, whose try block catches and logs
        /// it.
        /// </summary>
        private MainProcedure mainProc;
        private MainWindow mainWindow;
        public SidePanel()
        {
            InitializeComponent();
            // The cast throws InvalidCastException if the application's main window is not a
            // MainWindow; btnReadPhase_Click and btnTest_Click reach reportPanel through this
            // field.
            this.mainWindow = (MainWindow)System.Windows.Application.Current.MainWindow;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.chkMain.IsChecked = true;
            this.chkRedundancy.IsChecked = true;

            // Two-digit year followed by the month as one hexadecimal digit, so October gives A
            // and December gives C, three characters in all.
            string time = System.DateTime.Now.ToString("yy") + System.DateTime.Now.Month.ToString("X");
            this.txtDutName.Text = time;

            if (this.LoadConfig())
            {
                // Bit 0x1 maps to Role.Main and 0x2 to Role.Redundancy, so a stored role of 3
                // ticks both boxes and 2 ticks only redundancy; without a loaded file both stay
                // ticked from above.
                this.chkMain.IsChecked = (this.config.role & 0x1) == 0x1;
                this.chkRedundancy.IsChecked = (this.config.role & 0x2) == 0x2;
            }

            txtAverageCount.Text = this.config.aveCount.ToString();
            txtDelay.Text = this.config.delay.ToString();
            txtCalCount.Text = this.config.calibrationCount.ToString();
            txtTargetRange.Text = this.config.targetRange.ToString();
            txtMargin.Text = this.config.margin.ToString();
        }

        /// <summary>
        /// Stores the procedure first because ScanVisa immediately asks it for the resource list.
        /// </summary>
        public void SetMainProcedure(MainProcedure proc)
        {
            this.mainProc = proc;
            ScanVisa();
        }

        private void btnRefreshSerial_Click(object sender, RoutedEventArgs e)
        {
            this.RefreshSerialportList();
        }

        private void btnRefreshResource_Click(object sender, RoutedEventArgs e)
        {
            ScanVisa();
        }

        public void RefreshSerialportList()
        {
            // The combo box is cleared and rebuilt, so any earlier selection is lost and OnStart's
            // SelectedIndex check fails until a port is picked again.
            string[] ports = SerialPort.GetPortNames();
            this.cmbCommPort.Items.Clear();

            foreach (string port in ports)
            {
                this.cmbCommPort.Items.Add(port);
            }
        }

        void ScanVisa()
        {
            // Invoke runs the delegate synchronously on the UI thread, so this may be called from
            // a worker thread and returns only after the list is rebuilt; the scan itself also
            // runs on the UI thread.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                // Cleared before scanning, so a null result or a caught exception leaves the list
                // empty rather than stale.
                this.cmbResourceName.Items.Clear();
                try
                {
                    List<string> resources =  this.mainProc.ScanAvailableResources();
                    if( resources != null )
                    {
                        foreach (string item in resources)
                        {
                            this.cmbResourceName.Items.Add(item);
                        }
                    }
                }
                catch (Exception ex)
                {
                    BKA.Common.Logger.Logger.Instance.Warning(ex.Message);
                }
            }));
        }

        public void OnStart()
        {
            // Role flags accumulate with OR: both boxes ticked gives Main | Redundancy, value 3.
            Role role = 0;
            if (this.chkMain.IsChecked.Value == true)
            {
                role |= Role.Main;
            }

            if (this.chkRedundancy.IsChecked.Value == true)
            {
                role |= Role.Redundancy;
            }

            if( this.chkMain.IsChecked.Value == false && this.chkRedundancy.IsChecked.Value == false )
            {
                BKA.Common.Logger.Logger.Instance.Warning("필수 입력값이 비어있습니다!");
                return;
            }

            // Every text box, including txtTarget, must be non-empty and both combo boxes need a
            // selection; whitespace-only text passes this check and is left to the parsing below.
            if( txtDutName.Text == string.Empty || txtAverageCount.Text == string.Empty || txtDelay.Text == string.Empty || txtCalCount.Text == string.Empty ||
                txtTargetRange.Text == string.Empty || txtMargin.Text == string.Empty || txtTarget.Text == string.Empty ||
                cmbCommPort.SelectedIndex < 0 || cmbResourceName.SelectedIndex < 0 )
            {
                BKA.Common.Logger.Logger.Instance.Warning("필수 입력값이 비어있습니다!");
                return;
            }

            // Integer parse failures are ignored and leave 0; with digit-only filters this mostly
            // happens on overflow, e.g. "99999999999" exceeds Int32 and becomes 0.
            _ = Int32.TryParse(this.txtAverageCount.Text, out int aveCount);
            _ = Int32.TryParse(this.txtDelay.Text, out int delay);
            _ = Int32.TryParse(this.txtCalCount.Text, out int calCount);
            // Unlike the integers, unparsable doubles fall back to logged defaults: range 7.5,
            // margin 0.5, target 0.
            if (Double.TryParse(this.txtTargetRange.Text, out double range) == false)
            {
                range = 7.5;
                BKA.Common.Logger.Logger.Instance.Warning($"Failed to parse, Range will be set to {range}!");
            }
            if (Double.TryParse(this.txtMargin.Text, out double margin) == false)
            {
                margin = 0.5;
                BKA.Common.Logger.Logger.Instance.Warning($"Failed to parse, Margin will be set to {margin}!");
            }
            if(Double.TryParse(this.txtTarget.Text, out double target) == false)
            {
                target = 0;
                BKA.Common.Logger.Logger.Instance.Warning($"Failed to parse, Target will set to {target}!");
            }
            string dutName = this.txtDutName.Text;
            // The combo boxes' Text is the selected item's string, so resource and port names are
            // passed as displayed.
            this.mainProc.StartCalibration(this.cmbResourceName.Text, this.cmbCommPort.Text, role , aveCount, delay, calCount, target, range, margin, dutName);
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            OnStart();
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            this.mainProc.StopCalibration();
        }

        private void btnPause_Click(object sender, RoutedEventArgs e)
        {
            // Compares Content by reference, so the toggle works only while FindResource returns
            // the same object that was assigned earlier; if Content starts as PausePng, the first
            // click pauses.
            if (this.btnPause.Content == this.FindResource("PausePng"))
            {
                this.mainProc.PauseTest( true );

                this.btnPause.Content = this.FindResource("ResumePng");

                // Stop is disabled while paused, so a paused run has to be resumed before it can
                // be stopped.
                this.btnStop.IsEnabled = false;
            }
            else
            {
                this.mainProc.PauseTest( false );

                this.btnPause.Content = this.FindResource("PausePng");

                this.btnStop.IsEnabled = true;
            }
        }

        /// <summary>
        /// XmlSerializer needs this type public with a parameterless constructor; it writes the
        /// public fields as elements, and any element missing on load leaves its field at 0.
        /// </summary>
        public class BKConfig
        {
            public int role;
            public int aveCount;
            public int delay;
            public int calibrationCount;
            public double targetRange;
            public double margin;
        }

        public void SaveConfig()
        {
            // Builds a fresh object from the current UI instead of updating the config field,
            // which keeps the values LoadConfig read.
            BKConfig config = new BKConfig();
            if (this.chkMain.IsChecked.Value == true)
            {
                config.role |= 0x1;
            }

            if (this.chkRedundancy.IsChecked.Value == true)
            {
                config.role |= 0x2;
            }

            // Failed parses are not reported: the field keeps 0 and that 0 is written to the file.
            _ = Int32.TryParse(this.txtAverageCount.Text, out config.aveCount);
            _ = Int32.TryParse(this.txtDelay.Text, out config.delay);
            _ = Int32.TryParse(this.txtCalCount.Text, out config.calibrationCount);
            _ = Double.TryParse(this.txtTargetRange.Text, out config.targetRange);
            _ = Double.TryParse(this.txtMargin.Text, out config.margin);

            // Resolved against the current working directory, not the executable's folder;
            // CreateDirectory does nothing if the folder exists, and StreamWriter overwrites any
            // earlier config.xml.
            string path = Directory.GetCurrentDirectory() + "\\Config";
            Directory.CreateDirectory(path);
            using (StreamWriter outputFile = new StreamWriter(Path.Combine(path, "config.xml")))
            {
                XmlSerializer format = new XmlSerializer(typeof(BKConfig));
                format.Serialize(outputFile, config);
            }
        }

        public bool LoadConfig()
        {
            // Same file SaveConfig writes, so both depend on the working directory at call time.
            string readPath = Path.Combine(Directory.GetCurrentDirectory(), "Config\\config.xml");
            if (File.Exists(readPath))
            {
                try
                {
                    using (StreamReader inputFile = new StreamReader(readPath))
                    {
                        XmlSerializer format = new XmlSerializer(typeof(BKConfig));
                        // The field is replaced only after Deserialize succeeds; on an exception
                        // it keeps its previous value and false is returned.
                        config = (BKConfig)format.Deserialize(inputFile);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    BKA.Common.Logger.Logger.Instance.Error(System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                }
            }
            else
            {
                BKA.Common.Logger.Logger.Instance.Warning("Config file not found!");
            }
            return false;
        }

        /// <summary>
        /// Applies the same role and blank-field checks as OnStart except that txtTarget may be
        /// empty; only resource, port, role, average count and delay reach
        /// MainProcedure.MeasurePhase.
        /// </summary>
        public void MeasurePhase()
        {
            Role role = 0;
            if (this.chkMain.IsChecked.Value == true)
            {
                role |= Role.Main;
            }

            if (this.chkRedundancy.IsChecked.Value == true)
            {
                role |= Role.Redundancy;
            }

            if (this.chkMain.IsChecked.Value == false && this.chkRedundancy.IsChecked.Value == false)
            {
                BKA.Common.Logger.Logger.Instance.Warning("필수 입력값이 비어있습니다!");
                return;
            }

            if (txtDutName.Text == string.Empty || txtAverageCount.Text == string.Empty || txtDelay.Text == string.Empty || txtCalCount.Text == string.Empty ||
                txtTargetRange.Text == string.Empty || txtMargin.Text == string.Empty ||
                cmbCommPort.SelectedIndex < 0 || cmbResourceName.SelectedIndex < 0)
            {
                BKA.Common.Logger.Logger.Instance.Warning("필수 입력값이 비어있습니다!");
                return;
            }

            _ = Int32.TryParse(this.txtAverageCount.Text, out int aveCount);
            _ = Int32.TryParse(this.txtDelay.Text, out int delay);
            _ = Int32.TryParse(this.txtCalCount.Text, out int calCount);
            _ = Double.TryParse(this.txtTargetRange.Text, out double range);
            _ = Double.TryParse(this.txtMargin.Text, out double margin);
            // A zero range or margin, including one left by a failed parse, becomes 7.5 or 0.5.
            if (range == 0.0)
            {
                range = 7.5;
            }

            if (margin == 0.0)
            {
                margin = 0.5;
            }

            this.mainProc.MeasurePhase(this.cmbResourceName.Text, this.cmbCommPort.Text, role, aveCount, delay);
        }

        private void btnDutPowerOn_Click(object sender, RoutedEventArgs e)
        {
            // DutPowerOn gets 3 here and 1 in the off handler; the two buttons then swap
            // visibility, a step skipped if the call throws.
            short state = 3;
            this.mainProc.DutPowerOn(this.cmbCommPort.Text, state);
            this.btnDutPowerOff.Visibility = Visibility.Visible;
            this.btnDutPowerOn.Visibility = Visibility.Hidden;
        }

        private void btnDutPowerOff_Click(object sender, RoutedEventArgs e)
        {
            short state = 1;
            this.mainProc.DutPowerOn(this.cmbCommPort.Text, state);
            this.btnDutPowerOff.Visibility = Visibility.Hidden;
            this.btnDutPowerOn.Visibility = Visibility.Visible;
        }

        private void btnReadPhase_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing without a selected port; unlike OnStart, a role of 0 is still passed on
            // when neither box is ticked.
            if( this.cmbCommPort.SelectedIndex < 0)
            {
                return;
            }
            string port = this.cmbCommPort.Text;
            Role role = 0;
            if( this.chkMain.IsChecked.Value == true)
            {
                role = Role.Main;
            }

            if( this.chkRedundancy.IsChecked.Value == true)
            {
                role |= Role.Redundancy;
            }

            // Clears both reports and both titles before reading, whatever role is ticked, so
            // results for an unticked role do not stay on screen.
            this.mainWindow.reportPanel.RemoveReportList( Role.Main | Role.Redundancy );
            this.mainWindow.reportPanel.SetMainTitle("");
            this.mainWindow.reportPanel.SetRedundancyTitle("");
            this.mainProc.ReadPhase(port, role);
        }

        private void btnSavePhase_Click(object sender, RoutedEventArgs e)
        {
            // txtDutName is passed as it stands and may be empty.
            this.mainProc.SaveCurrentPhaseToFile(this.txtDutName.Text);
        }

        private void txtAverageCount_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // e.Text holds one composed input, so a multi-character composition is rejected as a
            // whole; setting Handled keeps it out of the box. Pasted text does not raise this
            // event, so TextChanged validates as well.
            if (!System.Text.RegularExpressions.Regex.IsMatch(e.Text, "^[0-9]$"))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Setting Text re-raises TextChanged, but the clamped value is in range, so the second
        /// pass returns at once; the caret is moved to the end because replacing Text resets it.
        /// </summary>
        private void txtAverageCount_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (Double.TryParse(textBox.Text, out Double num))
            {
                // Clamps to 3..512 on every keystroke: a first digit of 1 or 2 becomes 3 at once,
                // so values from 10 to 29 cannot be typed left to right.
                if (num < 3)
                {
                    textBox.Text = "3";
                    textBox.CaretIndex = textBox.Text.Length;
                }
                else
                {
                    if (num > 512)
                    {
                        textBox.Text = "512";
                        textBox.CaretIndex = textBox.Text.Length;
                    }
                    else
                    {
                        return;
                    }
                }
            }
            else
            {
                // Unparsable text such as pasted letters is cleared; the empty text then re-enters
                // this handler and stops here.
                if (!string.IsNullOrEmpty(textBox.Text))
                {
                    textBox.Text = "";
                }
            }
        }

        private void txtDelay_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            if (!System.Text.RegularExpressions.Regex.IsMatch(e.Text, "^[0-9]$"))
            {
                e.Handled = true;
            }
        }

        private void txtDelay_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (Double.TryParse(textBox.Text, out Double num))
            {
                // Clamps to 0..3000; a negative value can only arrive by pasting, since the filter
                // admits digits only.
                if (num < 0)
                {
                    textBox.Text = "0";
                    textBox.CaretIndex = textBox.Text.Length;
                }
                else
                {
                    if (num > 3000)
                    {
                        textBox.Text = "3000";
                        textBox.CaretIndex = textBox.Text.Length;
                    }
                    else
                    {
                        return;
                    }
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(textBox.Text))
                {
                    textBox.Text = "";
                }
            }
        }

        private void txtTargetRange_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            if (!System.Text.RegularExpressions.Regex.IsMatch(e.Text, "^[0-9.]$"))
            {
                e.Handled = true;
            }
        }

        private void txtTargetRange_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            // Clamps to 0..30; a lone dot or a second dot fails to parse and clears the box, so a
            // value like .5 has to be entered as 0.5.
            if (Double.TryParse(textBox.Text, out Double num))
            {
                if (num < 0.0)
                {
                    textBox.Text = "0.0";
                    textBox.CaretIndex = textBox.Text.Length;
                }
                else
                {
                    if (num > 30.0)
                    {
                        textBox.Text = "30.0";
                        textBox.CaretIndex = textBox.Text.Length;
                    }
                    else
                    {
                        return;
                    }
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(textBox.Text))
                {
                    textBox.Text = "";
                }
            }
        }

        private void txtMargin_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            if (!System.Text.RegularExpressions.Regex.IsMatch(e.Text, "^[0-9.]$"))
            {
                e.Handled = true;
            }
        }

        private void txtMargin_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (Double.TryParse(textBox.Text, out Double num))
            {
                // Only the upper bound of 1.0 is enforced; a negative value can only arrive by
                // pasting, and decimals start with 0 as in the range box.
                if (num > 1.0)
                {
                    textBox.Text = "1.0";
                    textBox.CaretIndex = textBox.Text.Length;
                }
                else
                {
                    return;
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(textBox.Text))
                {
                    textBox.Text = "";
                }
            }
        }

        private void txtCalCount_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Only digits are filtered; no TextChanged clamp follows, so the count is bounded only
            // by Int32 parsing in OnStart.
            if (!System.Text.RegularExpressions.Regex.IsMatch(e.Text, "^[0-9]$"))
            {
                e.Handled = true;
            }
        }

        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            // Builds three fixed phase series of 50 points each (8.1, 6 and 9) with every
            // frequency 0, without touching MainProcedure.
            double[][] phases = new double[3][];
            double[] frequencies = new double[50];
            for( int i = 0; i < 3; i++)
            {
                phases[i] = new double[50];
            }

            for (int i = 0; i < 50; i++)
            {
                phases[0][i] = 8.1;
                phases[1][i] = 6;
                phases[2][i] = 9;
            }
            double maxRange = 6;
            // The panel's own converter, if its resources hold one, gets limit 6; the report panel
            // gets a new instance with limit 12 under the same key, and bindings that resolved the
            // old one through StaticResource keep the old instance.
            RangeToBrushConverter converter = this.Resources["RangeToBrushConverter"] as RangeToBrushConverter;
            if (converter != null)
            {
                converter.Limit = maxRange;
            }

            RangeToBrushConverter converter2 = new RangeToBrushConverter() { Limit = 12 };
            this.mainWindow.reportPanel.Resources["RangeToBrushConverter"] = converter2;
            
            this.mainWindow.reportPanel.AddMainReport(frequencies, null, phases);
        }

        private void txtTarget_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            if (!System.Text.RegularExpressions.Regex.IsMatch(e.Text, "^[0-9.-]$"))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Clamps to -180..180; a lone "-" is kept so a negative number can be started, while other
        /// unparsable text such as "4-" is cleared.
        /// </summary>
        private void txtTarget_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if( Double.TryParse(textBox.Text, out Double target ) )
            {
                if( target < -180)
                {
                    textBox.Text = "-180";
                    textBox.CaretIndex = textBox.Text.Length;
                }
                else
                {
                    if (target > 180.0)
                    {
                        textBox.Text = "180";
                        textBox.CaretIndex = textBox.Text.Length;
                    }
                    else
                    {
                        return;
                    }
                }
            }
            else
            {
                if( !string.IsNullOrEmpty(textBox.Text) && textBox.Text != "-" )
                {
                    textBox.Text = "";
                }
            }
        }
    }
}
