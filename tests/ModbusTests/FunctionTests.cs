/*
 * Checks ModbusLib's frame helpers without any device: the LRC, the register conversions, the F03
 * and F06 request bytes, their answer sizes and answer checks, and NetworkIdentifier comparison,
 * which uses the machine's own adapters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using ModbusLib.Functions;
using SimpleUdpSocket;
using Xunit;

namespace ModbusTests
{
    public class FunctionTests
    {
        /// <summary>
        /// 0x01 + 0x03 = 4, whose two's complement in a byte is 0xFC; 0xFF + 0x02 = 0x101 keeps
        /// 0x01, giving 0xFF.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 0x01, 0x03 }, 0xFC)]
        [InlineData(new byte[] { 0xFF, 0x02 }, 0xFF)] // sum wraps at 8 bits
        public void CalculateLRC_IsTwosComplementOfByteSum(byte[] frame, byte lrc)
        {
            Assert.Equal(lrc, GenericModbusFunction.calculateLRC(frame.ToList()));
        }

        [Fact]
        public void RegisterConversions_AreLowWordFirstAndRoundTrip()
        {
            // 1.0f has the IEEE 754 bit pattern 0x3F800000, so its low word 0x0000 comes first and
            // 0x3F80 second.
            Assert.Equal(new ushort[] { 0x0000, 0x3F80 }, GenericModbusFunction.FloatToRegs(1.0f));
            Assert.Equal(1.0f, GenericModbusFunction.FloatFromRegs(0x0000, 0x3F80));
            // A value with a long fraction must come back exactly equal after the round trip.
            ushort[] regs = GenericModbusFunction.FloatToRegs(-123.456f);
            Assert.Equal(-123.456f, GenericModbusFunction.FloatFromRegs(regs[0], regs[1]));

            Assert.Equal(new ushort[] { 0x5678, 0x1234 }, GenericModbusFunction.Uint32ToRegs(0x12345678));
            Assert.Equal(0x12345678u, GenericModbusFunction.Uint32FromRegs(0x5678, 0x1234));

            // Each register gives its high byte first, so 0x4142 0x4300 reads as "ABC" followed by
            // the zero byte, which is kept.
            Assert.Equal("ABC\0", GenericModbusFunction.StringFromRegs(new ushort[] { 0x4142, 0x4300 }));
        }

        [Fact]
        public void F03_RequestAndAnswerSize()
        {
            F03_ReadHoldingRegs f = new F03_ReadHoldingRegs(1, 750, 10);
            // Slave 1, function 3, start 750 = 0x02EE and count 10 = 0x000A, high bytes first and
            // no LRC; 23 is 3 bytes of address, function and count plus 2 per register.
            Assert.Equal(new byte[] { 0x01, 0x03, 0x02, 0xEE, 0x00, 0x0A }, f.getRequestBytes());
            Assert.Equal(23, f.ExpectedRawAnswerSize);
        }

        [Fact]
        public void F03_ParsesRegistersHighByteFirst()
        {
            F03_ReadHoldingRegs f = new F03_ReadHoldingRegs(1, 750, 2);
            // The count byte 4 covers the two registers; the byte after them is not part of the
            // data.
            f.parseReceivedBytes(new List<byte> { 0x01, 0x03, 0x04, 0x12, 0x34, 0xAB, 0xCD, 0x00 });
            Assert.Equal(new ushort[] { 0x1234, 0xABCD }, f.ReceivedRegContents);
        }

        [Theory]
        [InlineData(new byte[] { 0x02, 0x03, 0x04, 0x12, 0x34, 0xAB, 0xCD }, "Wrong Slave Address for this Parser!")]
        [InlineData(new byte[] { 0x01, 0x06, 0x04, 0x12, 0x34, 0xAB, 0xCD }, "Wrong FunctionNum for this Parser!")]
        [InlineData(new byte[] { 0x01, 0x03, 0x04, 0x12, 0x34, 0xAB }, "Wrong byte count for this Parser!")]
        public void F03_RejectsBadAnswers(byte[] answer, string message)
        {
            // Assert.Throws passes only for an exception of exactly type Exception; the rows cover
            // another slave, another function, and a count byte of 4 with only three data bytes.
            F03_ReadHoldingRegs f = new F03_ReadHoldingRegs(1, 750, 2);
            Assert.Equal(message, Assert.Throws<Exception>(() => f.parseReceivedBytes(answer.ToList())).Message);
        }

        [Fact]
        public void F06_RequestAnswerSizeAndEcho()
        {
            F06_WriteHoldingReg f = new F06_WriteHoldingReg(1, 758, 0x1234);
            Assert.Equal(new byte[] { 0x01, 0x06, 0x02, 0xF6, 0x12, 0x34 }, f.getRequestBytes());
            // F06 expects the six-byte echo of its own request, and parsing that echo must not
            // throw.
            Assert.Equal(6, f.ExpectedRawAnswerSize);
            f.parseReceivedBytes(new List<byte> { 0x01, 0x06, 0x02, 0xF6, 0x12, 0x34, 0xC1 });
        }

        [Theory]
        [InlineData(new byte[] { 0x02, 0x06, 0x02, 0xF6, 0x12, 0x34 }, "Wrong Slave Address for this Parser!")]
        [InlineData(new byte[] { 0x01, 0x03, 0x02, 0xF6, 0x12, 0x34 }, "Wrong FunctionNum for this Parser!")]
        [InlineData(new byte[] { 0x01, 0x06, 0x02, 0xF7, 0x12, 0x34 }, "Wrong adresses echoed!")]
        [InlineData(new byte[] { 0x01, 0x06, 0x02, 0xF6, 0x12, 0x35 }, "Wrong adresses echoed!")]
        public void F06_RejectsBadEcho(byte[] answer, string message)
        {
            // A changed address (0x02F7) and a changed value (0x1235) both give the same message.
            F06_WriteHoldingReg f = new F06_WriteHoldingReg(1, 758, 0x1234);
            Assert.Equal(message, Assert.Throws<Exception>(() => f.parseReceivedBytes(answer.ToList())).Message);
        }

        [Fact]
        public void NetworkIdentifier_IsEqualComparesPortAndAdapterId()
        {
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            // Needs at least one adapter; ids of the same adapter are equal only with the same
            // port, null never matches, and a second adapter is checked only where one exists.
            NetworkIdentifier id = new NetworkIdentifier(adapters[0], 20000);
            Assert.True(id.isEqual(new NetworkIdentifier(adapters[0], 20000)));
            Assert.False(id.isEqual(new NetworkIdentifier(adapters[0], 20001)));
            Assert.False(id.isEqual(null));
            if (adapters.Length > 1) Assert.False(id.isEqual(new NetworkIdentifier(adapters[1], 20000)));
        }
    }
}
