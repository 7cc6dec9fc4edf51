/*
 * Base for Modbus function objects, which the master drives in order: it calls getRequestBytes,
 * reads ExpectedRawAnswerSize, then hands the decoded reply to parseReceivedBytes. Static helpers
 * turn register pairs into 32-bit integers, floats and text and back, and compute the LRC checksum
 * used by ASCII framing. The pair helpers take and return the lower 16-bit word first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ModbusLib.Functions
{
    public abstract class GenericModbusFunction
    {
        /// <summary>
        /// Set by the master to the milliseconds from send to a complete reply. It stays 0 until a
        /// request succeeds.
        /// </summary>
        public long RequestElapsedTime = 0;
        public byte FunctionNumber;
        public byte SlaveAddress;

        /// <summary>
        /// Reply length in binary bytes, without the checksum. Each subclass sets it inside
        /// getRequestBytes.
        /// </summary>
        public UInt16 ExpectedRawAnswerSize;

        public abstract List<byte> getRequestBytes();
        public abstract void parseReceivedBytes(List<byte> rxedBytes);
        
        /// <summary>
        /// Places LSB as the low word and MSB as the high word, so LSB 0x0001 and MSB 0x0002 give
        /// 0x00020001 on a little-endian host.
        /// </summary>
        public static UInt32 Uint32FromRegs(ushort LSB, ushort MSB)
        {
            byte[] LSBbytes = BitConverter.GetBytes(LSB);
            byte[] MSBbytes = BitConverter.GetBytes(MSB);
            byte[] data = new byte[4];
            data[0] = LSBbytes[0];
            data[1] = LSBbytes[1];
            data[2] = MSBbytes[0];
            data[3] = MSBbytes[1];
            return BitConverter.ToUInt32(data, 0);

        }
        /// <summary>
        /// Each register gives two characters, high byte first, so 0x4142 yields "AB". Zero bytes
        /// are kept as '\0' characters rather than ending the string.
        /// </summary>
        public static String StringFromRegs(ushort[] Regs)
        {
            byte[] c;
            StringBuilder sb = new StringBuilder();
            foreach(ushort u in Regs)
            {
                c= System.BitConverter.GetBytes(u);
                sb.Append((char)c[1]);
                sb.Append((char)c[0]);
            }
            return sb.ToString();

        }

        /// <summary>
        /// Uses the same word order as Uint32FromRegs, with the four bytes read as an IEEE 754
        /// single.
        /// </summary>
        public static float FloatFromRegs(ushort LSB, ushort MSB)
        {
            byte[] LSBbytes = BitConverter.GetBytes(LSB);
            byte[] MSBbytes = BitConverter.GetBytes(MSB);
            byte[] data = new byte[4];
            data[0] = LSBbytes[0];
            data[1] = LSBbytes[1];
            data[2] = MSBbytes[0];
            data[3] = MSBbytes[1];
            return BitConverter.ToSingle(data, 0);
        }
        /// <summary>
        /// Inverse of FloatFromRegs: element 0 is the low word and element 1 the high word.
        /// </summary>
        public static ushort[] FloatToRegs(float floatval) //lsb msb
        {
            byte[] lsbmsb = BitConverter.GetBytes(floatval);
            ushort lsb, msb;
            byte[] workbytes = { lsbmsb[0], lsbmsb[1] };
            lsb = BitConverter.ToUInt16(workbytes, 0);
            workbytes = new byte[] { lsbmsb[2], lsbmsb[3] };
            msb = BitConverter.ToUInt16(workbytes, 0);
            ushort[] ret = { lsb, msb };
            return ret;
        }
        /// <summary>
        /// Inverse of Uint32FromRegs, so 0x00020001 gives {1, 2}.
        /// </summary>
        public static ushort[] Uint32ToRegs(uint uint32val) //lsb msb
        {
            byte[] lsbmsb = BitConverter.GetBytes(uint32val);
            ushort lsb, msb;
            byte[] workbytes = { lsbmsb[0], lsbmsb[1] };
            lsb = BitConverter.ToUInt16(workbytes, 0);
            workbytes = new byte[] { lsbmsb[2], lsbmsb[3] };
            msb = BitConverter.ToUInt16(workbytes, 0);
            ushort[] ret = { lsb, msb };
            return ret;
        }

        /// <summary>
        /// Takes the sum of all bytes modulo 256, then its two's complement. For bytes 0x01,0x03
        /// the sum 4 gives ~4 = 0xFB, plus 1 = 0xFC, so the sum plus the LRC is 0 modulo 256. An
        /// empty list gives 0, since 0xFF+1 wraps to 0.
        /// </summary>
        public static byte calculateLRC(List<byte> bytes)
        {
            byte sum = 0;
            
            for (int i = 0; i < bytes.Count; i++)
            {
                sum += bytes[i];
                sum = (byte)(sum & 0xff);
                
            }
            byte ret = Convert.ToByte(~sum & 0xff);
            ret++;
            return Convert.ToByte(ret & 0xff);
        }
    }
}
