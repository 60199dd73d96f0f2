/*
 * Wraps the native VISA library so callers can list instruments, open one session, and exchange
 * ASCII commands and replies with it. The default resource manager is opened lazily by
 * OpenResourceManager and kept for the object's lifetime; ScanDevices and Connect both go through
 * it, while Disconnect closes only the instrument session. Send and Query first pass through
 * WaitWhilePaused, so the pause/stop events from SetEventHandle can hold or cancel I/O. Query
 * calls Send and then reads. In simulation mode, writes are logged but skipped, and Query then
 * returns false without reading.
 */
using BKA.Common.Logger;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace VisaInterface
{
    /// <summary>
    /// Instrument connection over the VISA library (visa32)
    /// </summary>
    public class VisaConnection : IConnection
    {
        /// <summary>
        /// Attribute id passed to viSetAttribute in Connect, with the timeout in milliseconds as
        /// its value.
        /// </summary>
        private const uint VI_ATTR_TMO_VALUE = 0x3FFF001A;
        /// <summary>
        /// Capacity of the description buffer that viFindRsrc and viFindNext write each resource
        /// name into.
        /// </summary>
        private const int VI_FIND_BUFLEN = 256;

        [DllImport("visa32")]
        private static extern int viOpenDefaultRM(out uint sesn);
        [DllImport("visa32")]
        private static extern int viFindRsrc(uint sesn, string expr, out uint findList, out uint retCnt, StringBuilder desc);
        [DllImport("visa32")]
        private static extern int viFindNext(uint findList, StringBuilder desc);
        [DllImport("visa32")]
        private static extern int viOpen(uint sesn, string name, uint mode, uint timeout, out uint vi);
        [DllImport("visa32")]
        private static extern int viSetAttribute(uint vi, uint attrName, UIntPtr attrValue);
        [DllImport("visa32")]
        private static extern int viWrite(uint vi, byte[] buf, uint cnt, out uint retCnt);
        [DllImport("visa32")]
        private static extern int viRead(uint vi, byte[] buf, uint cnt, out uint retCnt);
        [DllImport("visa32")]
        private static extern int viClose(uint vi);

        /// <summary>
        /// A value of 0 means the resource manager is not open yet; OpenResourceManager relies on
        /// this.
        /// </summary>
        private uint resourceManager = 0;
        /// <summary>
        /// A value of 0 means no instrument session is open; Disconnect checks this before closing.
        /// </summary>
        private uint session = 0;
        private bool bSimulation = false;

        private ManualResetEvent PauseEvent;
        private ManualResetEvent StopEvent;

        public List<string> ScanDevices()
        {
            List<string> devices = new List<string>();
            StringBuilder desc = new StringBuilder(VI_FIND_BUFLEN);

            // A negative VISA status counts as failure everywhere in this class; zero and positive
            // statuses are treated as success. On failure an empty list is returned, and there is
            // no find list to close.
            if (this.OpenResourceManager() < 0 || viFindRsrc(this.resourceManager, "?*INSTR", out uint findList, out uint count, desc) < 0)
            {
                return devices;
            }

            // viFindRsrc has already written the first match into desc, so the loop below starts
            // at index 1 and asks for count - 1 more names. It stops early if viFindNext fails.
            devices.Add(desc.ToString());
            for (uint i = 1; i < count && viFindNext(findList, desc) >= 0; i++)
            {
                devices.Add(desc.ToString());
            }
            // The find list is a separate VISA handle and is closed here. The resource manager
            // stays open for later calls.
            viClose(findList);

            return devices;
        }

        public void SetSimulation(bool bSimulation)
        {
            this.bSimulation = bSimulation;
        }

        public void SetEventHandle(ManualResetEvent pauseEvent, ManualResetEvent stopEvent)
        {
            this.PauseEvent = pauseEvent;
            this.StopEvent = stopEvent;
        }

        public bool Connect(string resourceName, double timeoutSec, bool bLog)
        {
            int status = this.OpenResourceManager();
            if (status >= 0)
                status = viOpen(this.resourceManager, resourceName, 0, 0, out this.session);
            if (status >= 0)
                status = viSetAttribute(this.session, VI_ATTR_TMO_VALUE, (UIntPtr)(uint)(timeoutSec * 1000));

            if (status < 0)
            {
                Logger.Instance.Error(string.Format("VISA open {0} failed! status 0x{1:X8}", resourceName, status));
                // Closes a session that viOpen may have opened before viSetAttribute failed. The
                // shared resource manager is left open.
                this.Disconnect();
                return false;
            }

            if (bLog)
                Logger.Instance.Debug(resourceName + " connected.");
            return true;
        }

        public void Disconnect()
        {
            if (this.session != 0)
            {
                viClose(this.session);
                // Resetting the handle to 0 makes repeated Disconnect calls no-ops.
                this.session = 0;
            }
        }

        public bool Send(string command, bool bLog)
        {
            if (!this.WaitWhilePaused())
                return false;

            // Logging happens before the simulation check, so simulated commands still show in the
            // log.
            if (bLog)
                Logger.Instance.Debug("[VISA SEND] " + command);

            if (this.bSimulation)
                return true;

            // Each command gets a newline terminator. Non-ASCII characters are replaced by ASCII
            // encoding.
            byte[] buffer = Encoding.ASCII.GetBytes(command + "\n");
            int status = viWrite(this.session, buffer, (uint)buffer.Length, out uint written);
            if (status < 0)
            {
                Logger.Instance.Error(string.Format("VISA write failed! status 0x{0:X8}", status));
                return false;
            }
            return true;
        }

        public bool Query(string command, ref string response, bool bLog, int bufferSize)
        {
            // Returns false in simulation or when Send fails (paused into stop, or write error);
            // response is then left unchanged.
            if (!this.Send(command, bLog) || this.bSimulation)
                return false;

            byte[] buffer = new byte[bufferSize];
            // A single read of at most bufferSize bytes. Only the returned count is decoded below,
            // and trailing newlines are trimmed.
            int status = viRead(this.session, buffer, (uint)bufferSize, out uint read);
            if (status < 0)
            {
                Logger.Instance.Error(string.Format("VISA read failed! status 0x{0:X8}", status));
                return false;
            }

            response = Encoding.ASCII.GetString(buffer, 0, (int)read).TrimEnd('\n');
            if (bLog)
                Logger.Instance.Debug("[VISA RECV] " + response);
            return true;
        }

        private int OpenResourceManager()
        {
            // The cached handle is reused, so the resource manager is opened once and then returns
            // status 0.
            if (this.resourceManager != 0)
                return 0;

            return viOpenDefaultRM(out this.resourceManager);
        }

        // wait while paused; false once stopped
        private bool WaitWhilePaused()
        {
            // Without both events, I/O is never gated.
            if (this.StopEvent == null || this.PauseEvent == null)
                return true;

            // Blocks until the stop event or the pause event is set. A set pause event means
            // "running". The second check returns false whenever stop is set, even if pause is
            // also set. For example, pause reset and stop set returns false immediately.
            WaitHandle.WaitAny(new WaitHandle[] { this.StopEvent, this.PauseEvent });
            return !this.StopEvent.WaitOne(0);
        }
    }
}
