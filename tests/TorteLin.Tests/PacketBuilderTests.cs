/*
 * Checks the byte layout of the control, phase-write and read-phase packets from PacketBuilder.
 * Every packet starts with 0x7E and ends with 0xFE. In each test the fifth byte equals the packet
 * length: 0x50 = 80, 0x3C = 60, 0x0A = 10.
 */
using System.Linq;
using TorteLin;
using Xunit;

namespace TorteLin.Tests
{
    public class PacketBuilderTests
    {
        [Fact]
        public void ControlPacketCarriesFrequencyRoleAndPowerModeWithChecksum()
        {
            byte[] packet = new PacketBuilder().BuildControlPacket(7, 1, 3);

            Assert.Equal(80, packet.Length);
            Assert.Equal(new byte[] { 0x7E, 0xF0, 0x01, 0x00, 0x50, 0xFF, 0xFF }, packet.Take(7));
            // The three arguments 7, 1 and 3 land at offsets 17, 19 and 64 respectively.
            Assert.Equal(7, packet[17]);
            Assert.Equal(1, packet[19]);
            Assert.Equal(3, packet[64]);
            Assert.Equal(0x62, packet[78]);
            Assert.Equal(0xFE, packet[79]);
        }

        [Fact]
        public void PhaseWritePacketCarriesOneByteEachValueAfterTheRoleByte()
        {
            short[] phase = Enumerable.Range(0, 50).Select(i => (short)i).ToArray();

            byte[] packet = new PacketBuilder().BuildPhaseWritePacket(1, phase);

            Assert.Equal(60, packet.Length);
            Assert.Equal(new byte[] { 0x7E, 0xE1, 0x01, 0x00, 0x3C, 0xFF, 0xFF, 0x11 }, packet.Take(8));
            // Fifty values from 0 to 49 are narrowed to one byte each at offsets 8 to 57, right
            // after the byte that follows the header.
            Assert.Equal(phase.Select(v => (byte)v), packet.Skip(8).Take(50));
            Assert.Equal(0xCC, packet[58]);
            Assert.Equal(0xFE, packet[59]);
        }

        [Fact]
        public void ReadPhasePacketAsksForTheRole()
        {
            byte[] packet = new PacketBuilder().BuildReadPhasePacket(1);

            Assert.Equal(new byte[] { 0x7E, 0xE0, 0x01, 0x00, 0x0A, 0xFF, 0xFF, 0x11, 0xFA, 0xFE }, packet);
        }
    }
}
