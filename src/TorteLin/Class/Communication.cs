/*
 * Wraps one SerialPort used for both line-based text exchange and framed binary packets. Connect
 * configures the port (8 data bits, no parity, no handshake), opens it and stores the timeout.
 * ReceiveETX uses the stored Timeout as a wall-clock deadline, while SerialQuery and Receive count
 * polling passes against the port's ReadTimeout. The text methods return false or null when the
 * port is closed.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;


namespace TorteLin
{
    class SerialComm
    {
        /// <summary>
        /// Returns true at once when the same port is already open, keeping its current settings
        /// and timeout. In any other case it reopens the port through the private overload with a
        /// CRLF line terminator.
        /// </summary>
        public bool Connect(string commPort, int baudrate, ref string error, int timeout = 1000)
        {
            if (serialPort.IsOpen == true && serialPort.PortName == commPort)
            {
                return true;
            }
            return Connect(commPort, baudrate, ref error, "\r\n", timeout);
        }


        private bool Connect(string commPort, int baudrate, ref string error, string newline = "\r\n", int timeout = 1000)
        {
            // An open port is closed even when the name differs, because SerialPort rejects a
            // PortName change while open. The thread then pauses 100 ms before the new settings
            // are applied.
            if (serialPort.IsOpen)
            {
                serialPort.Close();
                Thread.Sleep(100);
            }

            // Stored separately because ReceiveETX builds its deadline from this field, not from
            // the port's ReadTimeout.
            Timeout = timeout;

            serialPort.PortName = commPort;
            serialPort.BaudRate = baudrate;

            // Set the other port parameters to their default values.
            // Port parameters can be changed with serial parameters communicated with protocol.
            serialPort.DataBits = 8;
            serialPort.Parity = Parity.None;
            serialPort.Handshake = Handshake.None;
            serialPort.ReadTimeout = timeout;
            serialPort.WriteTimeout = timeout;
            serialPort.NewLine = newline;

            try
            {
                serialPort.Open();
            }
            catch (Exception exception)
            {
                error = exception.Message;

                BKA.Common.Logger.Logger.Instance.Error(error);

                return false;
            }

            return serialPort.IsOpen;
        }

        public bool IsOpen()
        {
            return serialPort.IsOpen;
        }

        public void Close()
        {
            if (serialPort.IsOpen)
            {
                serialPort.Close();
                BKA.Common.Logger.Logger.Instance.Info("serial port closed.");
            }
        }

        public void DiscardInBuffer()
        {
            if (serialPort.IsOpen == true)
            {
                serialPort.DiscardInBuffer();
            }
        }

        public void DiscardOutBuffer()
        {
            if (serialPort.IsOpen == true)
            {
                serialPort.DiscardOutBuffer();
            }
        }

        public bool Send(string cmd)
        {
            if (serialPort.IsOpen)
            {
                try
                {
                    serialPort.Write(cmd);

                    BKA.Common.Logger.Logger.Instance.Debug("[SEND] " + cmd);
                }
                catch (Exception e)
                {
                    BKA.Common.Logger.Logger.Instance.Debug("[SERIAL SEND ERROR] " + e.Message);

                    return false;
                }
            }
            else
                return false;

            return true;
        }

        public string ReadExisting()
        {
            if (serialPort.IsOpen == false)
                return null;

            return serialPort.ReadExisting();
        }

        public string ReadLine()
        {
            if (serialPort.IsOpen == false)
                return null;

           return serialPort.ReadLine(); 
        }

        /// <summary>
        /// Sends cmd and waits for the first non-empty reply line. Each pass sleeps 50 ms and then
        /// calls ReadLine, which itself blocks for up to ReadTimeout. With the default 1000 ms, a
        /// silent device throws on the first pass, so the method returns false with recv set to
        /// "timeout!". Empty lines are skipped.
        /// </summary>
        public bool SerialQuery(string cmd, ref string recv)
        {
            int cnt = 0;

            if (serialPort.IsOpen == false)
                return false;

            serialPort.Write(cmd);
            BKA.Common.Logger.Logger.Instance.Debug(cmd);

            while (true)
            {
                if (cnt > serialPort.ReadTimeout)
                {
                    break;
                }
                Thread.Sleep(50);
                try
                {
                    recv = serialPort.ReadLine();
                    if (recv != "")
                    {
                        return true;
                    }
                }
                catch (TimeoutException toe)
                {
                    // On failure recv holds error text rather than data, so callers must check the
                    // return value before using it.
                    recv = "timeout!";

                    return false;
                }
                catch (Exception e)
                {
                    recv = e.Message;

                    return false;
                }
                cnt++;
            }

            BKA.Common.Logger.Logger.Instance.Debug(" >> " + recv);    // string, 수신 완료된 데이터

            return false;
        }

        public bool Send(byte[] buffer, int toSendLength)
        {
            try
            {
                // Stale input is dropped before writing, so the next Receive or ReceiveETX sees
                // only bytes that arrive after this request.
                serialPort.DiscardInBuffer();
                serialPort.Write(buffer, 0, toSendLength);
            }
            catch (Exception e)
            {
                BKA.Common.Logger.Logger.Instance.Debug("[SERIAL SEND ERROR] " + e.Message);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads one byte at a time until the ETX byte 0xFE. It then copies the frame from the last
        /// STX 0x7E through the ETX into recv and returns its length. Example: bytes 00 7E 01 02 FE
        /// give qpos 1 and readCnt 4 at the ETX, which becomes 3 after the subtraction, so the four
        /// bytes 7E 01 02 FE are copied and 4 is returned. Returns -1 on timeout and -2 on any
        /// other error.
        /// </summary>
        public int ReceiveETX(byte[] recv, int numBytes, ref string error)
        {
            byte[] read = new byte[numBytes];
            int readCnt = 0;
            int qpos = 0;
            // The deadline is fixed at entry and is not extended as bytes arrive, so the whole
            // frame must finish within Timeout milliseconds.
            DateTime deadline = DateTime.Now.AddMilliseconds(Timeout);

            while (true)
            {
                try
                {
                    if (serialPort.BytesToRead > 0) // 読み取るべきデータがあればループを抜ける
                    {
                        // If more than numBytes bytes arrive before an ETX, this offset runs past
                        // the scratch buffer, so Read throws and the method returns -2.
                        serialPort.Read(read, readCnt, 1); // 1byteデータ読み取り

                        // A later STX replaces the earlier start, so bytes before the last 0x7E
                        // are left out of the result.
                        if (read[readCnt] == 0x7e)  // STX位置
                            qpos = readCnt;

                        else if (read[readCnt] == 0xFE) // ETX
                        {
                            readCnt -= qpos;
                            Array.Copy(read, qpos, recv, 0, readCnt + 1);
                            break;
                        }
                        readCnt++;
                    }
                    else if (DateTime.Now > deadline)
                    {
                        throw new TimeoutException();
                    }
                }
                catch (TimeoutException toe)
                {
                    error = "timeout!";

                    BKA.Common.Logger.Logger.Instance.Info(error);
                    return -1;
                }
                catch (Exception e)
                {
                    error = e.Message;

                    BKA.Common.Logger.Logger.Instance.Info(error);
                    return -2;
                }

                Thread.Sleep(0);
            }

            if (readCnt > 0)
            {
                StringBuilder log = new StringBuilder();
                for (int i = 0; i <= readCnt; i++)
                {
                    log.Append($"{recv[i]:00} ");
                }
            }


            return readCnt + 1;
        }

        /// <summary>
        /// Polls every 10 ms and returns whatever is buffered at the first poll that finds data,
        /// without waiting for a complete frame. The data is capped at numBytes and written from
        /// the start of buffer. After more than ReadTimeout / 10 empty polls it returns -1, for
        /// example 101 polls with a 1000 ms timeout.
        /// </summary>
        public int Receive(byte[] buffer, int numBytes)
        {
            int countSpentWhileWaitingForReceive = 0;
            int readChar = -1;
            int readMaxLen = numBytes;
            int nBytesToRead = 0;
            int qpos = 0;

            while (true)
            {
                if (countSpentWhileWaitingForReceive * 10 > serialPort.ReadTimeout)
                {
                    readChar = -1;
                    break;
                }

                Thread.Sleep(10);

                try
                {
                    nBytesToRead = serialPort.BytesToRead;
                    if (nBytesToRead > 0)
                    {
                        if (nBytesToRead > readMaxLen)
                        {
                            nBytesToRead = readMaxLen;
                        }

                        serialPort.Read(buffer, qpos, nBytesToRead);

                        readChar = nBytesToRead;
                        break;
                    }
                }
                catch (TimeoutException e)
                {
                    BKA.Common.Logger.Logger.Instance.Info("timeout!");

                    return -1;
                }
                catch (Exception e)
                {
                    // Errors other than timeouts are logged, and polling continues until data
                    // arrives or the poll limit is reached.
                    BKA.Common.Logger.Logger.Instance.Info(e.Message);
                }

                countSpentWhileWaitingForReceive++;
            }

            return readChar;

        }

        /// <summary>
        /// Frames the text between the single bytes 0x02 and 0x03, written as three separate writes
        /// with 1 ms pauses between them.
        /// </summary>
        public void SendToRelay(string toSend)
        {
            byte[] ch1 = new byte[1];
            byte[] ch2 = new byte[1];

            ch1[0] = 0x02;
            ch2[0] = 0x03;

            serialPort.Write(ch1, 0, ch1.Length);
            Thread.Sleep(1);

            byte[] bufs = System.Text.UTF8Encoding.Default.GetBytes(toSend);
            serialPort.Write(bufs, 0, bufs.Length);
            Thread.Sleep(1);

            serialPort.Write(ch2, 0, ch2.Length);

            BKA.Common.Logger.Logger.Instance.Debug(" >> " + toSend);
        }

        protected SerialPort serialPort = new SerialPort();
        private int Timeout = 1000;
    }
}
