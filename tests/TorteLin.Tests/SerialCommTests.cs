/*
 * Runs SerialComm against a pseudo-terminal pair created by socat. The test writes and reads the
 * other end as the device. Each test gets its own temp folder, socat process and ports, and
 * Dispose removes them. The tests cover sending, raw receiving, framed receiving with a timeout,
 * and connect failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using TorteLin;
using Xunit;

namespace TorteLin.Tests
{
    // SerialComm on one end of two linked pseudo-terminals (socat); the test plays the DUT on the other
    public class SerialCommTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory("tortelin").FullName;
        private readonly Process socat;
        private readonly SerialPort dut;
        private readonly SerialComm comm = new SerialComm();

        public SerialCommTests()
        {
            string pc = Path.Combine(this.folder, "pc"), dut = Path.Combine(this.folder, "dut");
            // raw,echo=0 passes bytes through unchanged and does not echo them back to the sender.
            this.socat = Process.Start("socat", $"pty,raw,echo=0,link={pc} pty,raw,echo=0,link={dut}");
            // Waits up to 100 × 50 ms = 5 s for socat to create both links before opening them.
            for (int i = 0; i < 100 && !(File.Exists(pc) && File.Exists(dut)); i++) Thread.Sleep(50);

            this.dut = new SerialPort(dut, 921600) { ReadTimeout = 2000 };
            this.dut.Open();
            string error = string.Empty;
            Assert.True(this.comm.Connect(pc, 921600, ref error), error);
        }

        public void Dispose()
        {
            // Both ports are closed before socat is killed and the folder holding the links is
            // deleted.
            this.comm.Close();
            this.dut.Close();
            this.socat.Kill();
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void SentPacketArrivesWhole()
        {
            byte[] packet = new PacketBuilder().BuildControlPacket(12, 0, 3);

            this.comm.Send(packet, packet.Length);

            byte[] received = new byte[packet.Length];
            // A single Read may return only part of the packet, so reads loop until all 80 bytes
            // arrive.
            for (int count = 0; count < received.Length;) count += this.dut.Read(received, count, received.Length - count);
            Assert.Equal(packet, received);
        }

        [Fact]
        public void BytesFromTheDutAreReceivedWithTheirCount()
        {
            byte[] answer = new byte[60];
            answer[0] = 0x7E; answer[1] = 0xEF; answer[59] = 0xFE;
            this.dut.Write(answer, 0, answer.Length);
            // Gives the bytes time to arrive, so one Receive call returns all 60.
            Thread.Sleep(100);

            byte[] buffer = new byte[100];
            Assert.Equal(60, this.comm.Receive(buffer, 100));
            Assert.Equal(answer, buffer[..60]);
        }

        [Fact]
        public void FrameIsCutFromItsStartByteAndAFrameWithoutEndTimesOut()
        {
            byte[] frame = new byte[60];
            frame[0] = 0x7E; frame[1] = 0xEF; frame[59] = 0xFE;
            // Two leading bytes that are not 0x7E must be dropped, leaving the received frame
            // starting at its start byte.
            this.dut.Write(new byte[] { 0x11, 0x22 }, 0, 2);
            this.dut.Write(frame, 0, frame.Length);

            byte[] received = new byte[100];
            string error = string.Empty;
            Assert.Equal(60, this.comm.ReceiveETX(received, 100, ref error));
            Assert.Equal(frame, received[..60]);

            // Half a frame without the closing 0xFE. The call runs on a task so the test can bound
            // it to 5 s and expect -1.
            this.dut.Write(frame, 0, 30);
            Task<int> unfinished = Task.Run(() => { string timeout = string.Empty; return this.comm.ReceiveETX(new byte[100], 100, ref timeout); });
            Assert.True(unfinished.Wait(5000));
            Assert.Equal(-1, unfinished.Result);
        }

        [Fact]
        public void ConnectToAMissingPortFailsWithTheErrorAndNothingIsSent()
        {
            string error = string.Empty;
            SerialComm missing = new SerialComm();

            Assert.False(missing.Connect(Path.Combine(this.folder, "none"), 921600, ref error));
            Assert.NotEmpty(error);
            Assert.False(missing.Send(new byte[] { 0x7E }, 1));
            // Connecting an already open SerialComm to a missing path also fails.
            Assert.False(this.comm.Connect(Path.Combine(this.folder, "none"), 921600, ref error));
        }
    }
}
