/*
 * Builds a Modbus write-single-register request (function 6) and checks the reply, which for this
 * function echoes the request fields. getRequestBytes also sets ExpectedRawAnswerSize to the
 * six-byte echo length, which the master needs before the reply arrives. parseReceivedBytes
 * returns nothing and reports a mismatch only by throwing.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ModbusLib.Functions
{
    public class F06_WriteHoldingReg : GenericModbusFunction
    {
        public ushort RegAddress;
        public ushort DataToWrite;
        public List<UInt16> ReceivedRegContents;

        public F06_WriteHoldingReg(byte SlaveAddress, ushort RegAddress, ushort DataToWrite)
        {
            FunctionNumber = 6;
            this.SlaveAddress = SlaveAddress;
            this.RegAddress = RegAddress;
            this.DataToWrite = DataToWrite;
        }
        public override void parseReceivedBytes(List<byte> rxedBytes)
        {
            if (rxedBytes[0] != this.SlaveAddress) throw new Exception("Wrong Slave Address for this Parser!");
            if (rxedBytes[1] != this.FunctionNumber) throw new Exception("Wrong FunctionNum for this Parser!");

            // Bytes 2–3 must echo the register address and bytes 4–5 the written value, each read
            // high byte first. Either mismatch throws.
            if (BitConverter.ToUInt16(new byte[2] { rxedBytes[3], rxedBytes[2] }, 0) != RegAddress) throw new Exception("Wrong adresses echoed!");
            if (BitConverter.ToUInt16(new byte[2] { rxedBytes[5], rxedBytes[4] }, 0) != DataToWrite) throw new Exception("Wrong adresses echoed!");

            
        }
        public override List<byte> getRequestBytes()
        {
            List<byte> writeReqList = new List<byte>();

            writeReqList.Add(SlaveAddress);
            writeReqList.Add(FunctionNumber);

            // Uses the same big-endian layout as the read request, taking the high byte first from
            // a little-endian GetBytes.
            byte[] converter = BitConverter.GetBytes(RegAddress);
            writeReqList.Add(converter[1]);
            writeReqList.Add(converter[0]);

            converter = BitConverter.GetBytes(DataToWrite);
            writeReqList.Add(converter[1]);
            writeReqList.Add(converter[0]);



            // Counts 1 address + 1 function + 2 address + 2 value = 6 bytes, the same length as
            // the request itself.
            this.ExpectedRawAnswerSize = 1;
            this.ExpectedRawAnswerSize += 1;
            this.ExpectedRawAnswerSize += 2;
            this.ExpectedRawAnswerSize += 2;
            return writeReqList;
        }
    }
}
