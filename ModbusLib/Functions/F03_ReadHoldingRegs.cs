/*
 * Builds a Modbus read-holding-registers request (function 3) and decodes the reply into a list of
 * 16-bit values. getRequestBytes must run first, because besides returning the slave, function,
 * start address and count it sets ExpectedRawAnswerSize, which the master uses to tell when a
 * reply is complete. parseReceivedBytes then fills ReceivedRegContents from that reply.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ModbusLib.Functions
{
    public class F03_ReadHoldingRegs : GenericModbusFunction
    {
        

        public UInt16 StartingAddress;
        public UInt16 QuantityOfRegs;

        /// <summary>
        /// Replaced with a new list on every parse, with one entry per byte pair in the reply's
        /// data.
        /// </summary>
        public List<UInt16> ReceivedRegContents;

        public F03_ReadHoldingRegs(byte SlaveAddress, UInt16 StartingAddress, UInt16 QuantityOfRegs)
        {
            FunctionNumber = 3;
            this.SlaveAddress = SlaveAddress;
            this.StartingAddress = StartingAddress;
            this.QuantityOfRegs = QuantityOfRegs;

        }
        public override void parseReceivedBytes(List<byte> rxedBytes)
        {
            if (rxedBytes[0] != this.SlaveAddress) throw new Exception("Wrong Slave Address for this Parser!");
            if (rxedBytes[1] != this.FunctionNumber) throw new Exception("Wrong FunctionNum for this Parser!");
            byte byteCount = rxedBytes[2];
            ReceivedRegContents = new List<ushort>();

            for (int i = 0; i < byteCount; i += 2)
            {
                // Checks the index of the second byte of the pair, the higher one, so a byte count
                // larger than the bytes present throws instead of indexing past the list.
                if (4 + i >= rxedBytes.Count) throw new Exception("Wrong byte count for this Parser!");
                // Register data in the reply is high byte first. The pair is passed swapped so
                // that on a little-endian host BitConverter yields high*256+low; for example,
                // 0x12,0x34 gives 0x1234.
                ReceivedRegContents.Add(BitConverter.ToUInt16(new byte[2] { rxedBytes[4 + i], rxedBytes[3 + i] }, 0));
            }
        }
        public override List<byte> getRequestBytes()
        {
            List<byte> readReqList = new List<byte>();

            readReqList.Add(SlaveAddress);
            readReqList.Add(FunctionNumber);

            byte[] converter = BitConverter.GetBytes(StartingAddress);
            // Writes the high byte first, since on a little-endian host GetBytes puts the low byte
            // at index 0 and the request wants big-endian fields.
            readReqList.Add(converter[1]);
            readReqList.Add(converter[0]);

            converter = BitConverter.GetBytes(QuantityOfRegs);
            readReqList.Add(converter[1]);
            readReqList.Add(converter[0]);

            // Counts 1 address + 1 function + 1 byte count + 2 per register, so reading 4
            // registers expects 11 bytes, not counting the checksum.
            this.ExpectedRawAnswerSize = 1;
            this.ExpectedRawAnswerSize += 1;
            this.ExpectedRawAnswerSize += 1;
            this.ExpectedRawAnswerSize += (ushort)(2 * this.QuantityOfRegs);
            return readReqList;
        }
    }
}
