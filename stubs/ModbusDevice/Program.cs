// Stand-in for the sensor device, not its firmware: a Modbus ASCII slave (address 1) on UDP/IPv6 that answers
// F03 and F06 as ModbusMaster and SaveFramDialog send them, so that the program and its tests run without the sensor.
// Registers 750-759 hold the FRAM info that SaveFramDialog reads; reading N registers at 798 returns the next N/2
// stored samples (sample k = k/2) from the read pointer in 758/759 and moves the pointer on.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ModbusDevice
{
    class Program
    {
        const byte SlaveAddress = 1;
        const ushort SampleReg = 798;
        static ushort[] Regs = new ushort[65536];

        /// <summary>
        /// ModbusDevice.exe &lt;IPv6 address&gt; &lt;UDP port&gt; [stored samples] [channel bitmask]
        /// </summary>
        static void Main(string[] args)
        {
            uint storedSamples = args.Length > 2 ? Convert.ToUInt32(args[2]) : 1000;
            ushort bitmask = args.Length > 3 ? Convert.ToUInt16(args[3]) : (ushort)5;
            ushort channelCount = 0;
            for (int i = 0; i < 16; i++)
                if ((bitmask & (1 << i)) != 0) channelCount++;
            SetWords(750, BitConverter.GetBytes(1000.0f));
            SetWords(752, BitConverter.GetBytes(channelCount == 0 ? 0.0f : 1000.0f / channelCount));
            Regs[754] = channelCount;
            Regs[755] = bitmask;
            SetWords(756, BitConverter.GetBytes(storedSamples));
            SetWords(758, BitConverter.GetBytes(0u));

            UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Parse(args[0]), Convert.ToInt32(args[1])));
            Console.WriteLine("ModbusDevice listening on [" + args[0] + "]:" + args[1]);
            while (true)
            {
                IPEndPoint sender = null;
                byte[] answer = Answer(udp.Receive(ref sender));
                if (answer != null) udp.Send(answer, answer.Length, sender);
            }
        }

        /// <summary>
        /// Stores the bytes of a value as registers, low word first, as GenericModbusFunction reads them.
        /// </summary>
        static void SetWords(int reg, byte[] value)
        {
            for (int i = 0; i < value.Length; i += 2)
                Regs[reg + i / 2] = BitConverter.ToUInt16(value, i);
        }

        static byte Lrc(List<byte> bytes, int count)
        {
            byte sum = 0;
            for (int i = 0; i < count; i++) sum += bytes[i];
            return (byte)(-sum);
        }

        /// <summary>
        /// Takes one leading byte, then ':' hex pairs, LRC, CR LF; returns the answer frame, or null for a frame
        /// that is not for this slave, has a wrong LRC or asks for another function.
        /// </summary>
        static byte[] Answer(byte[] datagram)
        {
            string frame = Encoding.ASCII.GetString(datagram, 1, datagram.Length - 1);
            if (!frame.StartsWith(":") || !frame.EndsWith("\r\n")) return null;
            List<byte> rx = new List<byte>();
            for (int i = 1; i + 2 < frame.Length; i += 2) rx.Add(Convert.ToByte(frame.Substring(i, 2), 16));
            if (rx.Count != 7 || Lrc(rx, 6) != rx[6] || rx[0] != SlaveAddress) return null;

            ushort address = (ushort)(rx[2] << 8 | rx[3]);
            ushort value = (ushort)(rx[4] << 8 | rx[5]);
            List<byte> tx = new List<byte> { rx[0], rx[1] };
            if (rx[1] == 3)
            {
                if (address == SampleReg)
                {
                    uint readPointer = (uint)(Regs[758] | Regs[759] << 16);
                    for (int i = 0; i < value / 2; i++)
                        SetWords(SampleReg + 2 * i, BitConverter.GetBytes((readPointer + i) / 2.0f));
                    SetWords(758, BitConverter.GetBytes(readPointer + (uint)(value / 2)));
                }
                tx.Add((byte)(2 * value));
                for (int reg = address; reg < address + value; reg++)
                {
                    tx.Add((byte)(Regs[reg] >> 8));
                    tx.Add((byte)Regs[reg]);
                }
            }
            else if (rx[1] == 6)
            {
                Regs[address] = value;
                tx.AddRange(rx.GetRange(2, 4));
            }
            else return null;
            Console.WriteLine("F" + rx[1].ToString("D2") + " Reg " + address + ", " + (rx[1] == 3 ? "Anzahl " : "Wert ") + value);

            StringBuilder sb = new StringBuilder(":");
            foreach (byte b in tx) sb.Append(b.ToString("X2"));
            sb.Append(Lrc(tx, tx.Count).ToString("X2")).Append("\r\n");
            return Encoding.ASCII.GetBytes(sb.ToString());
        }
    }
}
