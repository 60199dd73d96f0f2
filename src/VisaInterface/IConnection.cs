/*
 * Contract for an instrument connection: scan resources, choose simulation, connect with a
 * timeout, then send commands or query replies.
 */
using System.Collections.Generic;
using System.Threading;

namespace VisaInterface
{
    /// <summary>
    /// Instrument connection
    /// </summary>
    public interface IConnection
    {
        List<string> ScanDevices();
        void SetSimulation(bool bSimulation);
        void SetEventHandle(ManualResetEvent pauseEvent, ManualResetEvent stopEvent);
        bool Connect(string resourceName, double timeoutSec, bool bLog);
        void Disconnect();
        bool Send(string command, bool bLog);
        /// <summary>
        /// The reply comes back through the ref string, and the bool gives the call's outcome.
        /// </summary>
        bool Query(string command, ref string response, bool bLog, int bufferSize);
    }
}
