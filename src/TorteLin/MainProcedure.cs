/*
 * Runs phase calibration and phase measurement of a device that is driven over a serial port and
 * measured with a network analyzer, then reports the results to the main window, CSV files and an
 * Excel workbook. A UI call such as StartCalibration or MeasurePhase resets the stop and pause
 * events and starts a worker thread. That thread connects the device and the analyzer, sets a
 * 50-point sweep and checks the returned frequency list. For each requested role and each of three
 * S-parameter paths, it steps the device through every frequency with control packets, reads the
 * phase and, when calibrating, corrects per-frequency step codes and writes them back. All of this
 * shares the two cal tables, the frequency list and the stop/pause events with the public packet
 * helpers.
 */
using BKA.Common.Logger;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
namespace TorteLin
{
    public class MainProcedure
    {
        private E5071C e5071C;
        private string DUTPort;
        private const int DUTBaudrate = 921600;
        /// <summary>
        /// Sweep limits in Hz (3.004 GHz to 3.396 GHz), passed to the analyzer together with points
        /// in RunTest, MeasurePhaseProc and SetNetworkAnalyzer.
        /// </summary>
        private const double StartFreq = 3.004E09;
        private const double EndFreq = 3.396E09;
        /// <summary>
        /// Number of sweep points, which is also the number of device frequency indices (1..50) and
        /// the length of each cal table and phase row; every frequency list from the analyzer must
        /// have exactly this many entries.
        /// </summary>
        private const int points = 50;

        /// <summary>
        /// StopEvent is polled with WaitOne(0), so setting it makes the loops and packet helpers
        /// return at their next check; it stays set until an entry point resets it.
        /// </summary>
        private ManualResetEvent StopEvent = new ManualResetEvent(false);
        /// <summary>
        /// PauseEvent set means running; while it is reset, every WaitOne(Timeout.Infinite) on it
        /// blocks the worker until PauseTest(false) sets it again.
        /// </summary>
        private ManualResetEvent PauseEvent = new ManualResetEvent(false);
        private string UserStoppedTestMsg = " User Stopped Test ";

        private SerialComm dutControl = new SerialComm();
        private PhaseCalibrator phaseCalibrator = new PhaseCalibrator();

        /// <summary>
        /// One step code per frequency for each role, in units of 5.625 degrees (64 steps make 360
        /// degrees). Calibration keeps each adjusted entry in 0..63; ReadPhase and MeasurePhaseProc
        /// fill them from device responses.
        /// </summary>
        private short[] mainCalTable = new short[points];
        private short[] redundancyCalTable = new short[points];
        private MainWindow mainWindow;
        private Microsoft.Office.Interop.Excel.Application xApp;
        private string DutSerialNumber;
        /// <summary>
        /// Frequencies read back from the analyzer in RunTest; MeasureAllFrequency indexes it by
        /// freq - 1, so it must be filled before that method runs.
        /// </summary>
        private double[] frequencyList;


        /// <summary>
        /// Creates the Excel application used later by SaveCalibrationResult, and hands the shared
        /// pause/stop events to e5071C. It reads Application.Current.MainWindow, so it must run
        /// after the WPF main window exists.
        /// </summary>
        public MainProcedure()
        {
            xApp = new Microsoft.Office.Interop.Excel.Application();

            // Starts in the running, not-stopped state so the first operation is not blocked or
            // aborted.
            PauseEvent.Set();
            StopEvent.Reset();

            this.mainWindow = (MainWindow)System.Windows.Application.Current.MainWindow;
            this.e5071C = new E5071C(PauseEvent, StopEvent);
        }

        public List<String> ScanAvailableResources()
        {
            return e5071C.ScanVisaResources();
        }

        /// <summary>
        /// Stores the port and DUT name, sets the phase target on phaseCalibrator before the worker
        /// starts, then returns at once while RunTest does the work on its own thread.
        /// </summary>
        public void StartCalibration(string naResourceName, string dutPort, Role role, int aveCount, int delay, int calibrationCount, double targetPoint, double targetRange, double margin, string dutName)
        {
            DUTPort = dutPort;

            PauseEvent.Set();
            StopEvent.Reset();

            phaseCalibrator.SetTarget(targetPoint, targetRange, margin);

            DutSerialNumber = dutName;
            // The lambda captures DUTPort and the other arguments as they are now; DutSerialNumber
            // is read later from the field by RunTest when it saves results.
            Thread calThread = new Thread(() => RunTest(naResourceName, DUTPort, role, aveCount, delay, calibrationCount, targetRange));
            // STA apartment is the COM threading model, and this thread reaches Excel interop
            // through SaveCalibrationResult.
            calThread.SetApartmentState(ApartmentState.STA);
            calThread.Start();
        }

        /// <summary>
        /// Connects the port, then sends one control packet with frequency index 1 and channel 0 in
        /// the given power mode. The Connect result is not checked, so a failed connection only
        /// shows up as a failed control packet.
        /// </summary>
        public void DutPowerOn(string dutPort, short powerMode)
        {
            short freq = 1;
            short channel = 0;
            string error = string.Empty;

            PauseEvent.Set();
            StopEvent.Reset();

            // powerMode is passed straight through to the packet builder.
            dutControl.Connect(dutPort, DUTBaudrate, ref error);
            if (!this.WriteControlPacket(freq, channel, powerMode))
            {
                Logger.Instance.Error("Failed to write Control packet!");
            }
        }

        /// <summary>
        /// Reads the stored step codes for each role flagged in role and shows them in the report
        /// panel. It returns true only when every requested read succeeded: both roles requested
        /// with Main read but Redundancy failing gives false, and Main failing with Redundancy read
        /// gives false || false = false.
        /// </summary>
        public bool ReadPhase(string dutPort, Role role)
        {
            bool bReadPass = false;
            string error = string.Empty;
            DUTPort = dutPort;

            PauseEvent.Set();
            StopEvent.Reset();

            dutControl.Connect(DUTPort, DUTBaudrate, ref error);

            if ((role & Role.Main) == Role.Main)
            {
                var strReceived = ReadPhasePacket(0);
                if (strReceived != null)
                {
                    var i = 0;
                    // Response bytes 8..57 are the 50 step codes; ReadPhasePacket only returns a
                    // buffer of 60 received bytes, so these indices are in range. Each byte widens
                    // to short without sign, giving 0..255.
                    for (var j = 8; j < 58; j++)
                    {
                        mainCalTable[i] = strReceived[j];
                        i++;
                    }

                    mainWindow.reportPanel.AddMainCalData(mainCalTable);
                    bReadPass = true;
                }
            }

            if ((role & Role.Redundancy) == Role.Redundancy)
            {
                var strReceived = ReadPhasePacket(1);
                if (strReceived == null)
                {
                    bReadPass = false;
                }
                else
                {
                    var i = 0;
                    for (var j = 8; j < 58; j++)
                    {
                        redundancyCalTable[i] = strReceived[j];
                        i++;
                    }

                    mainWindow.reportPanel.AddRedundancyCalData(redundancyCalTable);
                    // With Main also requested, the result stays as Main set it; with Redundancy
                    // alone this makes it true.
                    bReadPass = bReadPass || (role & Role.Main) != Role.Main;
                }
            }
            return bReadPass;
        }

        /// <summary>
        /// Writes the current contents of both cal tables, converted to degrees, as "main,
        /// redundancy" lines with no header into a timestamped CSV under Phase. Entries not yet
        /// read or calibrated are written as 0.
        /// </summary>
        public void SaveCurrentPhaseToFile(string dutName)
        {
            DutSerialNumber = dutName;
            Directory.CreateDirectory(Environment.CurrentDirectory + @"\Phase");
            using (StreamWriter sw = File.CreateText(Environment.CurrentDirectory + @"\Phase\" + DutSerialNumber + "-ReadPhase-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".csv"))
            {
                string text;
                double main, redun;
                for (int i = 0; i < mainCalTable.Length; i++)
                {
                    main = mainCalTable[i];
                    // Step code to degrees: for example code 12 gives 12 * 5.625 = 67.5.
                    main = main * 5.625;
                    redun = redundancyCalTable[i];
                    redun = redun * 5.625;
                    text = string.Format("{0}, {1}", main, redun);
                    sw.WriteLine(text);
                }
            }
        }

        /// <summary>
        /// Worker body for StartCalibration. It connects the DUT and the analyzer, sets up the
        /// sweep, then calibrates Main and/or Redundancy. Each role runs up to calibrationCount + 1
        /// passes over the three paths; the last pass only measures. Each role that runs gets its
        /// phases saved to the workbook and its table saved as CSV. A stop ends the method early
        /// without these saves; the start button is re-enabled on every exit path.
        /// </summary>
        private void RunTest(string naResourceName, string DUTPort, Role selectedRole, int aveCount, int delay, int calibrationCount, double targetRange)
        {
            string error = string.Empty;
            bool DEBUG = false;
            Logger.Instance.Step("캘리브레이션을 시작합니다.");

            mainWindow.EnableStartButton(false);
            mainWindow.reportPanel.RemoveReportList(Role.Main | Role.Redundancy);
            mainWindow.reportPanel.SetMainTitle("");
            mainWindow.reportPanel.SetRedundancyTitle("");

            // With DEBUG false the serial connection must succeed; the DEBUG flag is also handed
            // to e5071C.Connect and GetFrequencyList.
            if (!DEBUG && !dutControl.Connect(DUTPort, DUTBaudrate, ref error))
            {
                Logger.Instance.Error(error);
                mainWindow.EnableStartButton(true);
                return;
            }
            Logger.Instance.Info(DUTPort + " connected.");

            if (!e5071C.Connect(naResourceName, 1000, DEBUG))
            {
                mainWindow.EnableStartButton(true);
                return;
            }
            if (!DEBUG)
                e5071C.SetAnalyzer(StartFreq, EndFreq, points, aveCount);

            Thread.Sleep(300);

            frequencyList = e5071C.GetFrequencyList(DEBUG);
            // MeasureAllFrequency and the reports index frequencyList up to points - 1, so any
            // other length aborts the run here.
            if (frequencyList.Length != points)
            {
                Logger.Instance.Error("Frequency list error!");
                mainWindow.EnableStartButton(true);
                return;
            }
            // bRolePass and isAdjusted are shared by both role sections and reset at the start of
            // every pass.
            bool bRolePass = true;
            bool isAdjusted = false;
            // Path index 0, 1 and 2 selects S21, S31 and S41 on the analyzer.
            string[] sParameters = { "S21", "S31", "S41" };

            double[][] measuredMainPhase = new double[3][];
            for (int i = 0; i < measuredMainPhase.Length; i++)
            {
                measuredMainPhase[i] = new double[points];
            }

            #region Calibrating Main
            if ((selectedRole & Role.Main) == Role.Main)
            {
                short role = 0;
                Logger.Instance.Step("===== Calibrating Main =====");
                mainWindow.reportPanel.AddMainFrequency(frequencyList);

                // Example with calibrationCount = 2: passes 0 and 1 may adjust the table (up to
                // five loops per path each), and pass 2 only measures. The loop ends early when a
                // pass has every path in range with no table written, so a pass that corrected
                // something is always followed by another pass that checks it. With
                // calibrationCount = 0 there is a single measure-only pass.
                for (int retry = 0; retry <= calibrationCount; retry++)
                {
                    bRolePass = true;
                    isAdjusted = false;
                    for (int path = 0; path < 3; path++)
                    {
                        mainWindow.reportPanel.SetMainTitle(string.Format("Path{0}...", path + 1));
                        // A stop here returns without logging UserStoppedTestMsg and without
                        // saving results.
                        if (StopEvent.WaitOne(0))
                        {
                            e5071C.Disconnect();
                            mainWindow.EnableStartButton(true);
                            return;
                        }
                        PauseEvent.WaitOne(Timeout.Infinite);
                        Logger.Instance.Step(string.Format("Calibrating Main Path{0}... ", path + 1));
                        e5071C.SetSParameters(sParameters[path]);
                        bool isAdjustedInPath = false;
                        bool measureOnly = false;
                        // The final pass measures without changing codes, so the reported
                        // pass/fail reflects the table as it was last written.
                        if (retry == calibrationCount) measureOnly = true;
                        // The cal table is changed in place and written to the device; the
                        // measured row for this path receives the latest phase at each frequency.
                        bRolePass &= this.MeasureAllFrequency(sParameters[path], role, ref mainCalTable, ref measuredMainPhase[path], delay, aveCount, measureOnly, ref isAdjustedInPath);
                        isAdjusted = isAdjusted | isAdjustedInPath;

                        mainWindow.reportPanel.UpdateMainMeasured(mainCalTable, measuredMainPhase[path], path);
                    }

                    // Stop only when nothing was out of range and nothing was written; a pass that
                    // wrote new codes still needs a fresh measurement.
                    if (bRolePass && !isAdjusted)
                        break;

                    if (StopEvent.WaitOne(0))
                    {
                        e5071C.Disconnect();
                        mainWindow.EnableStartButton(true);
                        Logger.Instance.Step(UserStoppedTestMsg);

                        return;
                    }
                    PauseEvent.WaitOne(Timeout.Infinite);
                }

                // Reflects the last pass run; after the loop ends through the final measure-only
                // pass, this is that pass's result.
                if (bRolePass)
                {
                    Logger.Instance.Step("Main calibration: All paths passed.");
                    mainWindow.reportPanel.SetMainTitle("passed");
                }
                else
                {
                    Logger.Instance.Warning("Main calibration: Failed!");
                    mainWindow.reportPanel.SetMainTitle("failed");
                }
                // Main results go to the DUT's workbook with the redundancy argument null, so only
                // Main columns are written.
                SaveCalibrationResult(DutSerialNumber, measuredMainPhase, null, targetRange);
                SaveCalData(Role.Main.ToString(), frequencyList, mainCalTable);
            }
            #endregion
            // Allocated even when Redundancy is not selected, since the Main section above does
            // not use it.
            double[][] measuredRedunPhase = new double[3][];
            for (int i = 0; i < measuredRedunPhase.Length; i++)
            {
                measuredRedunPhase[i] = new double[points];
            }

            #region Calibrating Redundancy
            // Mirrors the Main section with device channel 1, the redundancy table and the
            // redundancy report columns.
            if ((selectedRole & Role.Redundancy) == Role.Redundancy)
            {
                short role = 1;
                Logger.Instance.Step("===== Calibrating Redundancy =====");
                mainWindow.reportPanel.AddRedundancyFrequency(frequencyList);
                for (int retry = 0; retry <= calibrationCount; retry++)
                {
                    bRolePass = true;
                    isAdjusted = false;
                    for (int path = 0; path < 3; path++)
                    {
                        mainWindow.reportPanel.SetRedundancyTitle(string.Format("Path{0}...", path + 1));

                        if (StopEvent.WaitOne(0))
                        {
                            e5071C.Disconnect();
                            mainWindow.EnableStartButton(true);
                            return;
                        }
                        PauseEvent.WaitOne(Timeout.Infinite);

                        Logger.Instance.Step(string.Format("Calibrating Redundancy Path{0}... ", path + 1));
                        e5071C.SetSParameters(sParameters[path]);

                        bool isAdjustedInPath = false;
                        bool measureOnly = false;
                        if (retry == calibrationCount) measureOnly = true;
                        bRolePass &= this.MeasureAllFrequency(sParameters[path], role, ref redundancyCalTable, ref measuredRedunPhase[path], delay, aveCount, measureOnly, ref isAdjustedInPath);
                        isAdjusted = isAdjusted | isAdjustedInPath;

                        mainWindow.reportPanel.UpdateRedundancyMeasured(redundancyCalTable, measuredRedunPhase[path], path);
                    }

                    if (bRolePass && !isAdjusted)
                    {
                        break;
                    }

                    if (StopEvent.WaitOne(0))
                    {
                        e5071C.Disconnect();
                        mainWindow.EnableStartButton(true);
                        Logger.Instance.Step(UserStoppedTestMsg);

                        return;
                    }
                    PauseEvent.WaitOne(Timeout.Infinite);
                }

                if (bRolePass)
                {
                    mainWindow.reportPanel.SetRedundancyTitle("passed");
                    Logger.Instance.Step("Redundancy calibration: All paths passed.");
                }
                else
                {
                    mainWindow.reportPanel.SetRedundancyTitle("failed");
                    Logger.Instance.Warning("Redundancy calibration: Failed!");
                }
                // Opens the same DUT workbook that the Main section may have just created, so both
                // roles end up in one file.
                SaveCalibrationResult(DutSerialNumber, null, measuredRedunPhase, targetRange);
                SaveCalData(Role.Redundancy.ToString(), frequencyList, redundancyCalTable);
            }
            #endregion

            e5071C.Disconnect();
            mainWindow.EnableStartButton(true);
            Logger.Instance.Step("Calibration complete.");
        }



        /// <summary>
        /// 전주파수 측정
        /// measure phases of all frequencies
        /// </summary>
        private bool MeasureAllFrequency(string s_parameter, short role, ref short[] calTable, ref double[] phaseData, int delay, int aveCount, bool measureOnly, ref bool bCalibrated)
        {
            // Control packets in this method always use power mode 3.
            const short powerMode = 3;
            bool isFreqAllPassed = true;
            // Marks frequencies already in range; once marked, a frequency is skipped for the rest
            // of this call, and its phaseData entry keeps the value that passed.
            bool[] stablefrequencyPhase = new bool[points];
            for (int i = 0; i < points; i++)
                stablefrequencyPhase[i] = false;

            int nLoopUntilCalibration = 0;
            // Up to five measure/correct loops when calibrating, one when only measuring.
            int loopCount = 5;

            if (measureOnly)
                loopCount = 1;

            // Each loop measures the frequencies still out of range, adjusts their codes in
            // memory, then writes the whole table to the device once at the end of the loop.
            for (int loop = 0; loop < loopCount; loop++)
            {
                string resultString = "";
                // Reset every loop, so the return value reflects only the frequencies re-measured
                // in the last loop run; the skipped ones had already passed.
                isFreqAllPassed = true;

                if (!measureOnly)
                    Logger.Instance.Step(string.Format("Calibration loop {0}", loop + 1));
                for (short freq = 1; freq <= points; freq++)
                {
                    // freq is the device's 1-based frequency index; array positions use freq - 1.
                    if (stablefrequencyPhase[freq - 1]) continue;

                    // Switches the device to this frequency and role before the analyzer reads,
                    // then waits the caller's delay to settle; the send result is not checked.
                    WriteControlPacket(freq, role, powerMode);
                    Thread.Sleep(delay);

                    if (StopEvent.WaitOne(0))
                        return false;
                    PauseEvent.WaitOne(Timeout.Infinite);
                    // Reads the phase at this exact frequency from frequencyList, averaged
                    // aveCount times.
                    double measuredPhase = e5071C.MeasurePhaseAverage(s_parameter, frequencyList[freq - 1], aveCount);
                    Logger.Instance.Info(string.Format("f {0} 's phase {1}", freq, measuredPhase));
                    System.Threading.Thread.Sleep(200);

                    phaseData[freq - 1] = measuredPhase;
                    // phaseCalibrator decides pass/fail against the target set in
                    // StartCalibration.
                    if (phaseCalibrator.IsStableAngular(measuredPhase))
                    {// pass freq
                        stablefrequencyPhase[freq - 1] = true;
                    }
                    else
                    {// fail freq
                        stablefrequencyPhase[freq - 1] = false;
                        isFreqAllPassed = false;
                        resultString = resultString + string.Format("f{0}={1},", freq, measuredPhase);

                        if (!measureOnly)
                        {
                            // Error in whole 5.625-degree steps, rounded with Math.Round's default
                            // ToEven rule. Example: measured 20 with target 5 gives 15 / 5.625 =
                            // 2.67, so 3 steps.
                            short code = (short)Math.Round((measuredPhase - phaseCalibrator.TargetPoint) / 5.625);
                            // Exactly ±2 is cut to ±1, so an error of 11.5 degrees (2.04 steps)
                            // moves the code by one step only; ±3 and larger are applied in full.
                            if (Math.Abs(code) == 2) code = (short)(code / 2);

                            calTable[freq - 1] += code;
                            // C# % keeps the sign, so adding 64 before the second % keeps the code
                            // in 0..63: 62 + 3 = 65 becomes 1, and 0 - 1 = -1 becomes 63.
                            calTable[freq - 1] = (short)((calTable[freq - 1] % 64 + 64) % 64);
                        }

                    }
                } // freq



                // Writes only when something failed. If the fifth loop fails, the new codes are
                // written but not measured again here; the caller's next pass does that.
                if (!measureOnly && !isFreqAllPassed)
                {
                    nLoopUntilCalibration++;

                    WritePhasePacket(role, calTable);
                    Thread.Sleep(delay);
                }

                if (resultString != "")
                {
                    Logger.Instance.Warning("out : " + resultString);
                }

                // Every re-measured frequency passed, so no further loop is needed.
                if (isFreqAllPassed == true)
                {// Path 모든 주파수에서 Limit in!!!!! 
                    break;
                }

            } // loop
            // bCalibrated is set only when at least one table write happened; a stop returns
            // earlier and leaves it unchanged.
            if (nLoopUntilCalibration > 0)
                bCalibrated = true;

            return isFreqAllPassed;
        }

        /// <summary>
        /// Resets the events and starts MeasurePhaseProc on an STA worker thread, returning
        /// immediately.
        /// </summary>
        public void MeasurePhase(string naResourceName, string DUTPort, Role selectedRole, int aveCount, int delay)
        {
            PauseEvent.Set();
            StopEvent.Reset();

            Thread measureThread = new Thread(() => MeasurePhaseProc(naResourceName, DUTPort, selectedRole, aveCount, delay));
            measureThread.SetApartmentState(ApartmentState.STA);
            measureThread.Start();
        }

        /// <summary>
        /// Reads the stored codes of each selected role from the device, then measures every path
        /// at every frequency without changing any code and adds one report per role. A missing
        /// read leaves the table with its previous contents.
        /// </summary>
        private void MeasurePhaseProc(string naResourceName, string DUTPort, Role selectedRole, int aveCount, int delay)
        {
            string error = string.Empty;
            double[][] measuredMainPhase = new double[3][];
            for (int i = 0; i < measuredMainPhase.Length; i++)
            {
                measuredMainPhase[i] = new double[points];
            }

            double[][] measuredRedunPhase = new double[3][];
            for (int i = 0; i < measuredRedunPhase.Length; i++)
            {
                measuredRedunPhase[i] = new double[points];
            }

            Logger.Instance.Step("측정을 시작합니다.");

            mainWindow.EnableStartButton(false);
            mainWindow.reportPanel.RemoveReportList(Role.Main | Role.Redundancy);
            mainWindow.reportPanel.SetMainTitle("");
            mainWindow.reportPanel.SetRedundancyTitle("");

            if (!dutControl.Connect(DUTPort, DUTBaudrate, ref error))
            {
                Logger.Instance.Error(error);
                mainWindow.EnableStartButton(true);
                return;
            }

            if (!e5071C.Connect(naResourceName, 1000, false))
            {
                mainWindow.EnableStartButton(true);
                return;
            }

            e5071C.SetAnalyzer(StartFreq, EndFreq, points, aveCount);

            Thread.Sleep(300);

            double[] freqList = e5071C.GetFrequencyList(false);
            if (freqList.Length != points)
            {
                Logger.Instance.Error("Frequency list error!");
                mainWindow.EnableStartButton(true);
                return;
            }

            string[] sParameters = { "S21", "S31", "S41" };
            if ((selectedRole & Role.Main) == Role.Main)
            {
                short role = 0;
                var strReceived = ReadPhasePacket(0);
                if (strReceived != null)
                {
                    var j = 0;
                    for (var i = 8; i < 58; i++)
                    {
                        mainCalTable[j] = strReceived[i];
                        j++;
                    }
                }
                // For each path, the device is stepped through frequencies 1..50 and the phase at
                // the matching sweep point is kept.
                for (int path = 0; path < 3; path++)
                {
                    e5071C.SetSParameters(sParameters[path]);
                    for (short freq = 1; freq <= points; freq++)
                    {
                        WriteControlPacket(freq, role, 3);
                        Thread.Sleep(delay);
                        // A stop ends only this frequency loop. On later paths WriteControlPacket
                        // returns false without sending and this check breaks at their first
                        // frequency, so the report is still added with what was measured.
                        if (StopEvent.WaitOne(0))
                            break;
                        PauseEvent.WaitOne(Timeout.Infinite);

                        double[] serialPhase;
                        // MeasurePhase returns a whole sweep; only the point for the current
                        // frequency index is used. A shorter array ends this path's loop.
                        serialPhase = e5071C.MeasurePhase(points, aveCount);
                        if (serialPhase.Length < points)
                            break;
                        measuredMainPhase[path][freq - 1] = serialPhase[freq - 1];
                        Logger.Instance.Info(string.Format("f {0} 's phase {1}", freq, measuredMainPhase[path][freq - 1]));
                        System.Threading.Thread.Sleep(200);
                        // A second sweep after 200 ms overwrites the first value, so the later
                        // reading is the one reported.
                        serialPhase = e5071C.MeasurePhase(points, aveCount);
                        if (serialPhase.Length < points)
                            break;
                        measuredMainPhase[path][freq - 1] = serialPhase[freq - 1];
                        Logger.Instance.Info(string.Format("f {0} 's phase {1}", freq, measuredMainPhase[path][freq - 1]));
                    }
                }
                // The report pairs the frequencies with the Main table read from the device and
                // the three measured rows.
                mainWindow.reportPanel.AddMainReport(freqList, mainCalTable, measuredMainPhase);
            }

            if ((selectedRole & Role.Redundancy) == Role.Redundancy)
            {
                short role = 1;
                var strReceived = ReadPhasePacket(1);
                if (strReceived != null)
                {
                    var j = 0;
                    for (var i = 8; i < 58; i++)
                    {
                        redundancyCalTable[j] = strReceived[i];
                        j++;
                    }
                }
                for (int path = 0; path < 3; path++)
                {
                    e5071C.SetSParameters(sParameters[path]);
                    for (short freq = 1; freq <= points; freq++)
                    {
                        WriteControlPacket(freq, role, 3);
                        Thread.Sleep(delay);

                        if (StopEvent.WaitOne(0))
                            break;
                        PauseEvent.WaitOne(Timeout.Infinite);

                        double[] serialPhase;
                        serialPhase = e5071C.MeasurePhase(points, aveCount);
                        if (serialPhase.Length < points)
                            break;
                        measuredRedunPhase[path][freq - 1] = serialPhase[freq - 1];
                        Logger.Instance.Info(string.Format("f {0} 's phase {1}", freq, measuredRedunPhase[path][freq - 1]));
                        System.Threading.Thread.Sleep(200);
                        serialPhase = e5071C.MeasurePhase(points, aveCount);
                        if (serialPhase.Length < points)
                            break;
                        measuredRedunPhase[path][freq - 1] = serialPhase[freq - 1];
                        Logger.Instance.Info(string.Format("f {0} 's phase {1}", freq, measuredRedunPhase[path][freq - 1]));
                    }
                }
                mainWindow.reportPanel.AddRedundancyReport(freqList, redundancyCalTable, measuredRedunPhase);
            }

            e5071C.Disconnect();

            mainWindow.EnableStartButton(true);
        }

        /// <summary>
        /// Shows reports without touching the serial port or the analyzer: it logs the text of the
        /// calls instead, builds a frequency list and fills phases with pseudo-random values in [0,
        /// 1).
        /// </summary>
        private void MeasurePhaseTestProc(Role role, int delay)
        {
            int i = 0;

            double[][] measuredMainPhase = new double[3][];
            for (i = 0; i < measuredMainPhase.Length; i++)
            {
                measuredMainPhase[i] = new double[points];
            }

            double[][] measuredRedunPhase = new double[3][];
            for (i = 0; i < measuredRedunPhase.Length; i++)
            {
                measuredRedunPhase[i] = new double[points];
            }
            mainWindow.reportPanel.RemoveReportList(Role.Main | Role.Redundancy);

            Logger.Instance.Step("측정을 시작합니다.");

            mainWindow.EnableStartButton(false);
            mainWindow.reportPanel.RemoveReportList(Role.Main | Role.Redundancy);
            Logger.Instance.Info("dutControl.Connect(DUTPort, 921600, ref error)");
            Logger.Instance.Info("e5071C.Connect(naResourceName, 1000, false)");
            Logger.Instance.Info("e5071C.SetAnalyzer(StartFreq, EndFreq, points, aveCount");

            Thread.Sleep(300);

            double[] freqList = new double[points];
            for (int j = 0; j < points; j++)
            {
                // Values 3.0, 3.0078, ... up to 3.0 + 0.0078 * 49 = 3.3822.
                freqList[j] = 3.0 + 0.0078 * j;
            }
            Logger.Instance.Info("e5071C.GetFrequencyList");


            string[] sParameters = { "S21", "S31", "S41" };
            if ((role & Role.Main) == Role.Main)
            {
                for (int path = 0; path < 3; path++)
                {
                    Logger.Instance.Info($"Main path {path + 1}");

                    for (short freq = 1; freq <= points; freq++)
                    {
                        // Each frequency overwrites the whole row, so the row reported is the one
                        // from the last frequency iteration.
                        System.Random rand = new System.Random();
                        rand.Next();
                        for (int j = 0; j < points; j++)
                        {
                            measuredMainPhase[path][j] = rand.NextDouble();
                        }

                        if (StopEvent.WaitOne(0))
                            break;
                        PauseEvent.WaitOne(Timeout.Infinite);
                    }
                    System.Threading.Thread.Sleep(2000);
                }
                mainWindow.reportPanel.AddMainReport(freqList, mainCalTable, measuredMainPhase);
            }

            if ((role & Role.Redundancy) == Role.Redundancy)
            {
                for (int path = 0; path < 3; path++)
                {
                    Logger.Instance.Info($"Redundancy path {path + 1}");
                    for (short freq = 1; freq <= points; freq++)
                    {
                        System.Random rand = new System.Random();
                        rand.Next();
                        for (int j = 0; j < points; j++)
                        {
                            measuredRedunPhase[path][j] = rand.NextDouble();
                        }
                        if (StopEvent.WaitOne(0))
                            break;
                        PauseEvent.WaitOne(Timeout.Infinite);
                    }
                    System.Threading.Thread.Sleep(2000);
                }
                mainWindow.reportPanel.AddRedundancyReport(freqList, redundancyCalTable, measuredRedunPhase);
            }
            mainWindow.EnableStartButton(true);
        }

        /// <summary>
        /// Connects the analyzer and applies the standard sweep and the given S-parameter; the
        /// returned frequency list is discarded, so frequencyList is not updated here.
        /// </summary>
        public void SetNetworkAnalyzer(string naResourceName, string sParameter, int aveCount, int delay)
        {
            e5071C.Connect(naResourceName, 1000, false);
            e5071C.SetAnalyzer(StartFreq, EndFreq, points, aveCount);
            e5071C.SetSParameters(sParameter);
            e5071C.GetFrequencyList(false);
        }

        /// <summary>
        /// Opens the DUT port at DUTBaudrate, logs the outcome and reports it.
        /// </summary>
        public bool ConnectDUT(string DUTPort)
        {
            string error = string.Empty;
            if (!dutControl.Connect(DUTPort, DUTBaudrate, ref error))
            {
                Logger.Instance.Error(error);
                return false;
            }
            Logger.Instance.Info(DUTPort + " connected.");

            return true;
        }

        public void DisconnectDUT()
        {
        }


        /// <summary>
        /// Sends one control packet that selects frequency index freq and channel (0 Main, 1
        /// Redundancy) in powerMode, then waits 100 ms and reads the reply. It returns true when
        /// any bytes came back; their content is not checked.
        /// </summary>
        public bool WriteControlPacket(short freq, short channel, short powerMode)
        {
            // When stopped, nothing is sent and false is returned; when paused, this blocks until
            // resumed.
            if (StopEvent.WaitOne(0))
                return false;

            PauseEvent.WaitOne(Timeout.Infinite);
            PacketBuilder pb = new PacketBuilder();
            byte[] controlpacket = pb.BuildControlPacket(freq, channel, powerMode);

            dutControl.Send(controlpacket, controlpacket.Length);
            Thread.Sleep(100);

            byte[] buffRcv = new byte[100];

            var received_count = dutControl.Receive(buffRcv, 87);
            if (received_count > 0)
            {
                return true;
            }
            else
            { return false; }
        }
        /// <summary>
        /// Sends the 50 step codes for the given role to the device and logs the reply as hex at
        /// debug level. Nothing is returned, so callers cannot tell whether the write took effect.
        /// </summary>
        public void WritePhasePacket(short role, short[] phase_values)
        {
            if (StopEvent.WaitOne(0))
                return;

            PauseEvent.WaitOne(Timeout.Infinite);

            PacketBuilder pb = new PacketBuilder();
            byte[] controlpacket = pb.BuildPhaseWritePacket(role, phase_values);

            dutControl.Send(controlpacket, controlpacket.Length);
            Thread.Sleep(100);
            byte[] buffRcv = new byte[100];
            int received_count = dutControl.Receive(buffRcv, 100);


            StringBuilder strRcv = new StringBuilder();

            for (int i = 0; i < received_count; i++)
            {
                strRcv = strRcv.Append(string.Format("{0:X2} ", buffRcv[i]));
            }
            // Each byte is logged as two hex digits plus a space, for example 0x0A as "0A ".
            Logger.Instance.Debug("[Phase Write Response ] " + strRcv.ToString());
        }

        /// <summary>
        /// Requests the stored step codes for channel 0 (Main) or 1 (Redundancy). It returns the
        /// 100-byte buffer only when exactly 60 bytes arrived and byte 1 is 0xEF; otherwise,
        /// including after a stop, it returns null. Callers read the codes from bytes 8..57.
        /// </summary>
        public byte[] ReadPhasePacket(short channel)
        {
            if (StopEvent.WaitOne(0))
                return null;

            PauseEvent.WaitOne(Timeout.Infinite);
            PacketBuilder pb = new PacketBuilder();
            byte[] readPhasePacket = pb.BuildReadPhasePacket(channel);

            dutControl.Send(readPhasePacket, readPhasePacket.Length);
            // Waits 500 ms before reading, longer than the 100 ms used for the other packets.
            Thread.Sleep(500);
            byte[] buffRcv = new byte[100];
            int received_count = dutControl.Receive(buffRcv, 100);

            StringBuilder strRcv = new StringBuilder();

            for (int i = 0; i < received_count; i++)
            {
                strRcv = strRcv.Append(string.Format("{0:X2} ", buffRcv[i]));
            }
            string strREAD_ch;
            strREAD_ch = "";
            if (channel == 0)
                strREAD_ch = "Main";
            else if (channel == 1)
                strREAD_ch = "Redundancy";

            // Any other length or marker byte counts as a failed read, and the received bytes are
            // logged as an error.
            if (received_count == 60 && buffRcv[1] == 0xef)
            {
                Logger.Instance.Info("[READ][" + strREAD_ch + "] " + strRcv.ToString());
                return buffRcv;
            }
            else
            {
                Logger.Instance.Error("[" + strREAD_ch + "]Phase 읽기 실패! [Received] " + strRcv.ToString());
                return null;
            }
        }

        /// <summary>
        /// Asks the running worker to end at its next stop check.
        /// </summary>
        public void StopCalibration()
        {
            StopEvent.Set();
        }

        /// <summary>
        /// true blocks the worker at its next pause wait; false releases it.
        /// </summary>
        public void PauseTest(bool bPause)
        {
            if (bPause)
                PauseEvent.Reset();
            else
                PauseEvent.Set();
        }

        /// <summary>
        /// Converts degrees to the nearest step count. Negative angles are shifted by 360 first:
        /// -11.25 becomes 348.75, and 348.75 / 5.625 = 62. An input of 360 gives 64, not 0.
        /// </summary>
        public short FindNearestStep(double input, double stepSize = 5.625)
        {
            if (input < 0)
                input = 360 + input;
            return (short)Math.Round(input / stepSize);
        }

        /// <summary>
        /// Writes measured phases into Output\&lt;DutName&gt;.xls, creating it from the template on
        /// first use, so later calls for the same DUT update the same file. Null row sets are
        /// skipped, so Main and Redundancy can be saved by separate calls. Errors inside the try
        /// are logged as warnings, and the workbook is then closed with saving.
        /// </summary>
        public void SaveCalibrationResult(string DutName, double[][] mainPhase, double[][] redunPhase, double targetRange)
        {
            string outputPath = Environment.CurrentDirectory + @"\Output\" + DutName + ".xls";
            // An existing file is kept, so results from an earlier run or role remain unless
            // overwritten by the cells below.
            if (!File.Exists(outputPath))
            {
                // copy the template file
                string templatePath = Environment.CurrentDirectory + @"\Template\Template_LSAM.xls";
                Directory.CreateDirectory(Environment.CurrentDirectory + @"\Output");
                File.Copy(templatePath, outputPath, true);
            }

            _Workbook xlWorkbook = null;

            Worksheet xlWorksheet;
            try
            {
                xlWorkbook = xApp.Workbooks.Open(outputPath, ReadOnly: false);
                xlWorksheet = xlWorkbook.Sheets["LSAM"];

                // The "LSAM" sheet must exist; otherwise the exception is logged and nothing else
                // is written.
                xlWorksheet.Cells[33, "L"].Value = DutName;

                if (mainPhase != null)
                    this.WriteMain(xlWorksheet, mainPhase);
                if (redunPhase != null)
                    this.WriteRedundancy(xlWorksheet, redunPhase);

                // Target point and the ±range limits come from phaseCalibrator, not from the
                // targetRange argument.
                xlWorksheet.Cells[32, "O"].Value = phaseCalibrator.TargetPoint;
                xlWorksheet.Cells[33, "O"].Value = -phaseCalibrator.TargetRange;
                xlWorksheet.Cells[34, "O"].Value = phaseCalibrator.TargetRange;
            }
            catch (Exception ex)
            {
                Logger.Instance.Warning(ex.Message);
            }
            finally
            {
                // Close(true) saves changes; the COM reference is released even when opening
                // failed.
                if (xlWorkbook != null)
                    xlWorkbook.Close(true);
                MainProcedure.ReleaseExcelObject(xlWorkbook);
            }
        }

        /// <summary>
        /// Writes one CSV per role and run under CalData, named with DutSerialNumber, the role name
        /// and a timestamp. Each row holds the analyzer frequency, the step code and the code times
        /// 5.625 degrees.
        /// </summary>
        private void SaveCalData(string role, double[] frequencyList, short[] calTable)
        {
            Directory.CreateDirectory(Environment.CurrentDirectory + @"\CalData");
            using (StreamWriter sw = File.CreateText(Environment.CurrentDirectory + @"\CalData\" + DutSerialNumber + "-" + role + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".csv"))
            {
                sw.WriteLine("Frequency, Step, Phase");
                double calPhase;
                for (int i = 0; i < points; i++)
                {
                    calPhase = calTable[i];
                    calPhase = calPhase * 5.625;
                    sw.Write(string.Format("{0}, {1}, {2}\r\n", frequencyList[i], calTable[i], calPhase));
                }
            }
        }

        /// <summary>
        /// Places each path's 50 phases in two columns of rows 6..30: indices 0..24 in the first
        /// column and 25..49 in the second. Path 1 uses C and G, path 2 D and H, path 3 E and I.
        /// </summary>
        private void WriteMain(Worksheet sheet1, double[][] measuredPhase)
        {
            // path1 : C(6~30), G(6~30)
            // path2 : D(6~30), H(6~30)
            // path3 : E(6~30), I(6~30)
            object[,] phase = new object[25, 1];
            string[,] path = new string[,] { { "C", "G" }, { "D", "H" }, { "E", "I" } };
            for (int p = 0; p < 3; p++)
            {
                int nLoop = 0;

                for (int i = 0; i < 25; i++)
                {
                    // nLoop counts to 25 here, so the second loop continues at index 25.
                    phase[i, 0] = (measuredPhase[p][i]);
                    nLoop++;
                }
                // A 25x1 object array matches the 25-row range and is assigned in one call.
                sheet1.Range[path[p, 0] + "6", path[p, 0] + "30"].Value = phase;

                for (int i = 0; i < 25; i++)
                {
                    phase[i, 0] = (measuredPhase[p][nLoop]);
                    nLoop++;
                }
                sheet1.Range[path[p, 1] + "6", path[p, 1] + "30"].Value = phase;

            }
        }
        /// <summary>
        /// Same layout as WriteMain but in the redundancy columns K/O, L/P and M/Q.
        /// </summary>
        private void WriteRedundancy(Worksheet sheet1, double[][] measuredPhase)
        {
            // path1 : K(6~30), O(6~30)
            // path2 : L(6~30), P(6~30)
            // path3 : M(6~30), Q(6~30)
            object[,] phase = new object[25, 1];
            string[,] path = new string[,] { { "K", "O" }, { "L", "P" }, { "M", "Q" } };
            for (int p = 0; p < 3; p++)
            {
                int nLoop = 0;

                for (int i = 0; i < 25; i++)
                {
                    phase[i, 0] = (measuredPhase[p][i]);
                    nLoop++;
                }
                sheet1.Range[path[p, 0] + "6", path[p, 0] + "30"].Value = phase;

                for (int i = 0; i < 25; i++)
                {
                    phase[i, 0] = (measuredPhase[p][nLoop]);
                    nLoop++;
                }
                sheet1.Range[path[p, 1] + "6", path[p, 1] + "30"].Value = phase;

            }
        }

        /// <summary>
        /// Releases a COM wrapper if it is non-null and forces a garbage collection; an exception
        /// from the release is rethrown after the collection in finally runs.
        /// </summary>
        public static void ReleaseExcelObject(object obj)
        {
            try
            {
                if (obj != null)
                {
                    Marshal.ReleaseComObject(obj);
                    obj = null;
                }
            }
            catch (Exception ex)
            {
                obj = null;
                throw ex;
            }
            finally
            {
                // Runs whether or not the release succeeded.
                GC.Collect();
            }
        }

        /// <summary>
        /// Quits the Excel instance created in the constructor and releases it, then closes the
        /// serial port. Call it once, when no worker is still using Excel or the port.
        /// </summary>
        public void Close()
        {
            if (xApp != null)
            {
                xApp.Quit();
                MainProcedure.ReleaseExcelObject(xApp);
            }
            dutControl.Close();
        }
    }
}
