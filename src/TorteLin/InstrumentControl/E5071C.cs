/*
 * Drives a network analyzer through a VISA IConnection by sending SCPI-style text commands and
 * parsing the comma-separated replies into doubles. A caller first opens the link with Connect or
 * switches to simulation. It then sets up the sweep with SetAnalyzer and SetSParameters, and reads
 * data with MeasurePhase, MeasurePhaseAverage or GetFrequencyList. The pause and stop events given
 * to the constructor are shared with the connection and are checked between repeated marker reads,
 * so a running test can be held or cut short. In simulation mode some reads return fixed reply
 * strings in place of instrument data.
 */
using System;
using System.Collections.Generic;

using System.Threading;
using VisaInterface;
using BKA.Common.Logger;

namespace TorteLin
{
    /// <summary>
    /// Network analyzer control
    /// </summary>
    public class E5071C
    {
        /// <summary>
        /// Set by Connect; MeasurePhase reads it to replace the instrument's trace reply with a
        /// fixed string.
        /// </summary>
        bool bSimulation = false;

        /// <summary>
        /// Built once in the constructor, and every command and query in this class goes through
        /// it.
        /// </summary>
        private IConnection _connection;

        /// <summary>
        /// Checked with WaitOne(0) in GetMeasureAverage; once it is set, the average stops and
        /// returns 0.
        /// </summary>
        private ManualResetEvent StopEvent;
        /// <summary>
        /// GetMeasureAverage waits on this without a timeout, so it blocks for as long as the event
        /// is reset and runs only while it is set.
        /// </summary>
        private ManualResetEvent PauseEvent;
        string UserStoppedTestMsg = " User Stopped Test ";

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="pauseEvent"></param>
        /// <param name="stopEvent"></param>
        public E5071C(ManualResetEvent pauseEvent, ManualResetEvent stopEvent)
        {

            _connection = new VisaConnection();

            StopEvent = stopEvent;
            PauseEvent = pauseEvent;

        }

        /// <summary>
        /// Scan visa resurces
        /// </summary>
        /// <returns></returns>
        public List<string> ScanVisaResources()
        {
            return _connection.ScanDevices();
        }

        /// <summary>
        /// connect Network Anaylzer.
        /// </summary>
        /// <param name="resourceName">visa resource Name ex) "GPIB0::16::INSTR"</param>
        /// <param name="timeoutSec">timeout sec value</param>
        /// <param name="bsimulation">simulation mode</param>
        /// <param name="bLog">log communication</param>
        /// <returns></returns>
        public bool Connect(string resourceName, double timeoutSec, bool bsimulation, bool bLog = true)
        {
            bSimulation = bsimulation;
            Logger.Instance.Debug("open " + resourceName + " ...");

            // In simulation the connection is only put into simulation mode: no events are
            // attached, no resource is opened, and Connect reports success.
            if (bSimulation)
            {
                _connection.SetSimulation(bsimulation);

                return true;
            }


            // Hands the pause and stop events to the connection before the resource is opened.
            _connection.SetEventHandle(PauseEvent, StopEvent);


            return _connection.Connect(resourceName, timeoutSec, bLog);
        }

        /// <summary>
        /// disconnect Network Analyzer
        /// </summary>
        /// <returns></returns>
        public void Disconnect()
        {
            _connection.Disconnect();
        }

        /// <summary>
        /// Sets phase format, start and stop frequency and point count on channel 1, then returns
        /// true only if the first error-queue entry is code 0.
        /// </summary>
        public bool SetAnalyzer(double startFrequency, double endFrequency, int points, int aveCount)
        {
            _connection.Send("CALC1:FORM PHASe ", true);

            _connection.Send(string.Format("SENS1:FREQ:STAR {0}", startFrequency), true);
            _connection.Send(string.Format("SENS1:FREQ:STOP {0}", endFrequency), true);
            _connection.Send(string.Format("SENS1:SWE:POIN {0}", points), true);
            string res = string.Empty;

            // The error reply is expected as "code,message", and only the field before the first
            // comma is parsed. For example, "0,..." gives true, while "-222,..." or text that is
            // not an integer gives false.
            _connection.Query("SYST:ERR?", ref res, true, 1024 * 10);

            if (!int.TryParse(res.Split(',')[0], out int error) || error != 0)
            {
                return false;
            }

            return true;
        }

        public void SetSParameters(string sParameter)
        {
            _connection.Send("CALC1:PAR:DEF " + sParameter, true);

            string res = string.Empty;
            // The error queue is read after the parameter is defined, but the reply is not
            // examined and nothing is returned.
            _connection.Query("SYST:ERR?", ref res, true, 1024 * 10);
        }

        public double MeasurePhaseAverage(string s_parameter, double freq, int ntimes)
        {
            string sndstr;
            string rcvstr = "";

            ///////////////// setting S-parameter ////////////////////////////////////////////
            sndstr = "calc:par1:def " + s_parameter;
            _connection.Send(sndstr, true);
            ///////////////// initail Reset of mkr ////////////////////////////////////////////
            sndstr = "calc:mark1:x 2900000000";
            _connection.Send(sndstr, true);
            sndstr = "calc:mark1:y?";
            _connection.Query(sndstr, ref rcvstr, true, 1024 * 10);

            // Waits 50 ms before placing the marker at the requested frequency and selecting phase
            // format.
            System.Threading.Thread.Sleep(50);

            //Set Marker Position
            sndstr = "calc:mark1:x " + freq.ToString();
            _connection.Send(sndstr, true);
            sndstr = "calc:form PHASE";
            _connection.Send(sndstr, true);

            // The returned value is a trimmed mean of ntimes marker readings at freq, taken by
            // GetMeasureAverage.
            return GetMeasureAverage(ntimes);
        }

        /// <summary>
        /// Sums numOfTimes marker y readings, then removes one minimum and one maximum and averages
        /// the rest. Example: readings 10, 12, 11 and 30 sum to 63. Taking away min 10 and max 30
        /// leaves 23, and 23 divided by 4 - 2 gives 11.5.
        /// </summary>
        private double GetMeasureAverage(int numOfTimes)
        {
            string sndstr = "";
            string rcvstr = "";

            double fMRSAVG = 0;

            string strmeasure = "";


            double[] fMeasureArr = new double[numOfTimes];

            for (int iCount = 0; iCount < numOfTimes; iCount++)
            {
                // Stop is checked before each read; a set stop event logs the step message and
                // returns 0 instead of a partial average.
                if (StopEvent.WaitOne(0))
                {
                    Logger.Instance.Step(UserStoppedTestMsg);
                    return 0;
                }

                PauseEvent.WaitOne(Timeout.Infinite);

                ///////////////// Query Loss data using Marker ////////////////////////////////////////////
                sndstr = "calc:mark1:y?";
                // Only the first comma field of the reply is parsed. When the query returns false,
                // that slot keeps its initial 0, and it still takes part in the min/max search and
                // in the divisor.
                if (_connection.Query(sndstr, ref rcvstr, true, 1024 * 10))
                {
                    string[] tmpstr = rcvstr.Split(',');
                    fMeasureArr[iCount] = double.Parse(tmpstr[0]);
                    fMRSAVG += fMeasureArr[iCount];

                    strmeasure += fMeasureArr[iCount].ToString() + ", ";
                }
            }

            // Stop and pause are checked again after the loop, before any result is computed.
            if (StopEvent.WaitOne(0))
            {
                Logger.Instance.Step(UserStoppedTestMsg);
                return 0;
            }

            PauseEvent.WaitOne(Timeout.Infinite);

            // Both extremes start from the first reading and are narrowed over all readings.
            double min = fMeasureArr[0];
            double max = fMeasureArr[0];

            for (int i = 0; i < numOfTimes; i++)
            {
                if (fMeasureArr[i] < min)
                    min = fMeasureArr[i];
                if (max < fMeasureArr[i])
                    max = fMeasureArr[i];
            }

            // If several readings tie for an extreme, only one copy of it is taken away.
            fMRSAVG = (fMRSAVG) - min - max;

            Logger.Instance.Debug("measure : " + strmeasure + "min = " + min.ToString() + ", max = " + max.ToString());
            return fMRSAVG / (numOfTimes - 2);
        }

        /// <summary>
        /// Clears averaging, waits on *OPC? and then sleeps 12 ms per averaging count before
        /// reading the formatted trace. For example, aveCount 16 gives a 192 ms wait.
        /// </summary>
        public double[] MeasurePhase(int points, int aveCount)
        {
            string rcvstr = "";

            _connection.Send("SENSe:AVERage:CLE", true);
            _connection.Query("*OPC?", ref rcvstr, true, 1024 * 10);

            System.Threading.Thread.Sleep(12 * aveCount);

            _connection.Query("CALCulate1:DATA:FDATa?", ref rcvstr, false, 1024 * 10);

            // The instrument query above still runs in simulation; only its reply is replaced
            // here.
            if (bSimulation)
            {
                rcvstr = "+5.80633560520E+001,+0.00000000000E+000,-7.29373944274E+000,+0.00000000000E+000,-1.72181557181E+002,+0.00000000000E+000,-7.67989234092E+000,+0.00000000000E+000,+1.32123963219E+002,+0.00000000000E+000,-6.41232060587E+001,+0.00000000000E+000,+1.71651508044E+002,+0.00000000000E+000,+1.30985544428E+002,+0.00000000000E+000,+6.85671725236E+001,+0.00000000000E+000,+6.30231095721E+001,+0.00000000000E+000,-1.44945402206E+002,+0.00000000000E+000,+1.23806116075E+002,+0.00000000000E+000,+1.68277692878E+002,+0.00000000000E+000,+9.88311582051E+001,+0.00000000000E+000,-6.81198696184E+001,+0.00000000000E+000,-4.96253436230E+000,+0.00000000000E+000,+3.38640704535E+001,+0.00000000000E+000,-7.72232841149E+001,+0.00000000000E+000,+3.48415983030E+001,+0.00000000000E+000,-6.27186191338E+001,+0.00000000000E+000,+4.06946519284E+001,+0.00000000000E+000,-1.77112862508E+001,+0.00000000000E+000,+1.41135037961E+002,+0.00000000000E+000,+1.26228223666E+002,+0.00000000000E+000,+4.33092520948E+001,+0.00000000000E+000,+1.48174402635E+002,+0.00000000000E+000,-8.59722279773E+001,+0.00000000000E+000,-1.21614297625E+002,+0.00000000000E+000,-1.78909441645E+002,+0.00000000000E+000,-4.60116857999E+001,+0.00000000000E+000,-4.31778443947E+000,+0.00000000000E+000,+2.62415738095E+001,+0.00000000000E+000,+1.30367923945E+002,+0.00000000000E+000,-9.30436752923E+001,+0.00000000000E+000,-1.27279426903E+002,+0.00000000000E+000,+1.58062381377E+002,+0.00000000000E+000,-1.18439953430E+002,+0.00000000000E+000,+6.28127131678E+001,+0.00000000000E+000,+1.45837183251E+002,+0.00000000000E+000,-1.41602304896E+002,+0.00000000000E+000,-9.98281872749E-001,+0.00000000000E+000,-1.28328035921E+002,+0.00000000000E+000,-1.92056668523E+001,+0.00000000000E+000,-5.57245857353E+001,+0.00000000000E+000,-4.98313645858E+001,+0.00000000000E+000,+4.40752519606E+001,+0.00000000000E+000,+1.72088650089E+002,+0.00000000000E+000,+2.91016286029E+001,+0.00000000000E+000,-2.32860049961E+001,+0.00000000000E+000,-1.38950775764E+002,+0.00000000000E+000";
            }


            List<double> list = new List<double>();
            // The reply carries two values per point, and only the first value of each pair, at
            // the even indexes, is kept.
            string[] strdata = rcvstr.Split(',');

            // If the reply holds fewer pairs than points, an empty array is returned. If it holds
            // more, every pair is kept, not just the first points of them.
            if (strdata.Length / 2 >= points)
            {
                for (int i = 0; i < strdata.Length; i += 2)
                {
                    list.Add(double.Parse(strdata[i]));
                }
            }

            return list.ToArray();
        }


        /// <summary>
        /// Get Frequency list
        /// </summary>
        /// <returns>frequency list</returns>
        public double[] GetFrequencyList(bool bSimulation = false)
        {
            // The bSimulation parameter hides the field of the same name. The fixed list is used
            // only when the caller passes true, whatever mode Connect set.
            string res = string.Empty;
            List<double> fList;

            if (bSimulation)
            {
                res = "+3.00000000000E+009,+3.00816326531E+009,+3.01632653061E+009,+3.02448979592E+009,+3.03265306122E+009,+3.04081632653E+009,+3.04897959184E+009,+3.05714285714E+009,+3.06530612245E+009,+3.07346938776E+009,+3.08163265306E+009,+3.08979591837E+009,+3.09795918367E+009,+3.10612244898E+009,+3.11428571429E+009,+3.12244897959E+009,+3.13061224490E+009,+3.13877551020E+009,+3.14693877551E+009,+3.15510204082E+009,+3.16326530612E+009,+3.17142857143E+009,+3.17959183673E+009,+3.18775510204E+009,+3.19591836735E+009,+3.20408163265E+009,+3.21224489796E+009,+3.22040816327E+009,+3.22857142857E+009,+3.23673469388E+009,+3.24489795918E+009,+3.25306122449E+009,+3.26122448980E+009,+3.26938775510E+009,+3.27755102041E+009,+3.28571428571E+009,+3.29387755102E+009,+3.30204081633E+009,+3.31020408163E+009,+3.31836734694E+009,+3.32653061224E+009,+3.33469387755E+009,+3.34285714286E+009,+3.35102040816E+009,+3.35918367347E+009,+3.36734693878E+009,+3.37551020408E+009,+3.38367346939E+009,+3.39183673469E+009,+3.40000000000E+009";

                var strList = res.Split(',');
                List<double> dlist = new List<double>();
                foreach (string strLine in strList)
                {
                    dlist.Add(double.Parse(strLine));
                }
                return dlist.ToArray();
            }



            // Reads the channel 1 frequency axis. Every comma field becomes one double with no
            // count check, and double.Parse throws on any field it cannot read.
            _connection.Query("SENS1:FREQ:DATA?", ref res, true, 1024 * 10);

            string[] data = res.Split(',');

            fList = new List<double>(data.Length);

            foreach (string s in data)
            {
                fList.Add(double.Parse(s));
            }

            return fList.ToArray();
        }
    }
}
