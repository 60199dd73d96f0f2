/*
 * Builds the byte frames sent to the device: a fixed 80-byte control frame, a variable-length
 * phase-write frame and a 10-byte phase-read request. Each frame starts with STX 0x7E and ends
 * with ETX 0xFE. Just before the ETX sits an XOR checksum of the bytes after the STX. Each builder
 * also logs its frame in hex.
 */
using BKA.Common.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TorteLin
{
    public class PacketBuilder
    {
        // 16ビットを BigEndian（上位→下位）に変換
        private byte[] ToBigEndian(ushort value)
        {
            // Example: 0x003C becomes 00 3C on a little-endian machine, where GetBytes gives 3C 00
            // and the reverse puts the high byte first.
            byte[] bytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return bytes;
        }

        // 16ビットを BigEndian（上位→下位）に変換
        private byte[] ToBigEndian(short value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return bytes;
        }

        /// <summary>
        /// Only bytes 0-21 and 62-79 are set; the rest stay zero, and the log prints just those two
        /// ranges. frequency, role and powerMode are truncated to their low byte.
        /// </summary>
        public byte[] BuildControlPacket(short frequency, short role, short powerMode)
        {
            byte[] packet = new byte[80];
            Array.Clear(packet, 0, 80);

            StringBuilder log = new StringBuilder();

            packet[0] = 0x7E;               // stx
            packet[1] = 0xF0;               // command
            packet[2] = 0x01;               // mpu id
            packet[3] = 0x00;               // seq
            packet[4] = 0x50;               // Length
            packet[5] = 0xFF; packet[6] = 0xFF; //device address
            packet[7] = 0x08; packet[8] = 0x00; packet[9] = 0x00;

            packet[10] = 0x12; packet[11] = 0x00;   //CMD_SET_PUM_MODE 0x12
            packet[12] = 0x5A; packet[13] = 0x00;
            packet[14] = 0x0A; packet[15] = 0x1F;

            packet[16] = 0x01;
            packet[17] = (byte)frequency;
            packet[18] = 0x01;

            packet[19] = (byte)role;
            packet[20] = 0x00;
            packet[21] = 0x00;

            packet[62] = 0xFE;
            packet[63] = 0x7E;
            packet[64] = (byte)powerMode;

            packet[71] = 0x12;
            packet[73] = 0x01;

            // チェックサム
            byte checksum = 0;
            // Bytes 1-76 are XORed. Byte 77 is never written and stays zero, so leaving it out
            // does not change the result.
            for (int i = 1; i < 77; i++)
                checksum ^= packet[i];

            packet[78] = checksum;   // chksum XOR
            packet[79] = 0xFE;       // ETX

            for (int i = 0; i < 22; i++)
            {
                log = log.Append($"{packet[i]:X2} ");
            }

            for (int i = 62; i < 80; i++)
            {
                log = log.Append($"{packet[i]:X2} ");
            }

            Logger.Instance.Debug($"[CTRL] {log.ToString()}");

            return packet;
        }

        public byte[] BuildPhaseWritePacket(short role, short[] phase_values)
        {
            List<byte> packet = new List<byte>();
            StringBuilder log = new StringBuilder();

            packet.Add(0x7E);     // STX
            packet.Add(0xE1);     // command
            packet.Add(0x01);     // mpu id

            packet.AddRange(ToBigEndian((ushort)0x3C)); // 60 Length
            packet.AddRange(ToBigEndian((ushort)0xFFFF)); // device address

            short mpuId = 0x01;
            // Puts the MPU id in the high nibble and the low four bits of role in the low nibble.
            // Role 18 (0x12) gives 0x12, and role 2 gives 0x12 as well.
            packet.Add((byte)((mpuId << 4) | (role & 0x0F)));

            // Each phase value keeps only its low byte, so the frame grows by one byte per
            // element. Values outside 0-255 wrap, for example 300 becomes 44.
            foreach (var value in phase_values)
                packet.Add((byte)value); // 位相値

            byte checksum = 0;
            for (int i = 1; i < packet.Count; i++) // STXを除く
                checksum ^= packet[i];

            packet.Add(checksum);
            packet.Add(0xFE); // ETX

            for (int i = 0; i < packet.Count; i++)
            {
                log = log.Append($"{packet[i]:X2} ");
            }

            Logger.Instance.Info($"[Phase] [Data] {log.ToString()}");

            return packet.ToArray();
        }

        public byte[] BuildReadPhasePacket(short role)
        {
            byte[] packet = new byte[10];
            Array.Clear(packet, 0, 10);

            packet[0] = 0x7E; // STX
            packet[1] = 0xE0; // CMD
            packet[2] = 0x01; // MPUID
            packet[3] = 0x00;
            packet[4] = 0x0A; // LEN
            packet[5] = 0xFF;
            packet[6] = 0xFF;

            short mpu = 0x01; // MPU ID
            packet[7] = (byte)((mpu << 4) | (role & 0x0F)); // CheckByte

            // Example for role 2: E0^01^00^0A^FF^FF^12 gives the checksum 0xF9.
            byte checksum = 0;
            for (int i = 1; i < 8; i++)
                checksum ^= packet[i];

            packet[8] = checksum;   // CksumByte
            packet[9] = 0xFE;       // ETX

            StringBuilder log = new StringBuilder();
            for (int i = 0; i < 10; i++)
            {
                log = log.Append($"{packet[i]:X2} ");
            }

            Logger.Instance.Debug($"[READ] {log.ToString()}");

            return packet;
        }
    }
}
