/*
 * Sends Modbus ASCII requests over a serial port or a UDP socket and waits for the matching reply.
 * SendRequest frames the function's bytes, clears the shared receive buffers, sends, and blocks on
 * an auto-reset event. The receive handler for the active link collects raw characters until their
 * count reaches the expected frame length, decodes the hex pairs into rxModbusData and signals the
 * event. SendRequest then records the elapsed time and passes the decoded bytes to the function's
 * parser. The buffers and the expected length are single fields, so they serve one request at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Diagnostics;
using System.Threading;
using ModbusLib.Functions;

namespace ModbusLib
{
    public class ModbusMaster
    {
        private bool useAsciiMode;
        public enum InterfaceType { SERIAL, IPv6 };
        public InterfaceType ConType;

        System.Net.IPEndPoint destEP;
        int InOut_port;

        /// <summary>
        /// Only the UDP link has a socket, so for serial this does nothing.
        /// </summary>
        public void CloseSocket()
        {
            if (ConType == InterfaceType.IPv6)
                SocketModbusZwir.closeSocket();
        }

        private SerialPort sp = new SerialPort();
        
        private ASCIIEncoding asciiEnc = new System.Text.ASCIIEncoding();
        /// <summary>
        /// Auto-reset means one Set releases one waiting SendRequest and then clears itself.
        /// </summary>
        private EventWaitHandle WaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
        private volatile bool expectingAnswer=false;
        /// <summary>
        /// Length of the full ASCII reply in characters. SendRequest sets it and both receive
        /// handlers compare against it.
        /// </summary>
        private volatile UInt16 expectedAnswerSize=0;

        /// <summary>
        /// In UDP mode this byte is sent ahead of the ':' in each frame; serial frames leave it
        /// out.
        /// </summary>
        public byte currentBaudrateByte = 0;
        private NetworkAdapterSelectorForm ConSelForm = new NetworkAdapterSelectorForm();

        /// <summary>
        /// Decoded binary reply bytes, ending with the LRC byte, which are passed to the function's
        /// parser.
        /// </summary>
        private volatile List<byte> rxModbusData = new List<byte>();
        /// <summary>
        /// Raw ASCII characters as received, before hex decoding.
        /// </summary>
        private volatile List<byte> rxDataRaw = new List<byte>();

        /// <summary>
        /// use8n1 selects 8 data bits with no parity; otherwise the port uses 7 data bits with even
        /// parity. Both use one stop bit. The port is not opened here, because SendRequest opens it
        /// on demand.
        /// </summary>
        public ModbusMaster(string ComPort, bool useAsciiMode, int Baudrate, bool use8n1)
        {
            sp.BaudRate = Baudrate;
            sp.PortName = ComPort;
            if (use8n1)
            {
                sp.DataBits = 8;
                sp.Parity = Parity.None;
                sp.StopBits = StopBits.One;
            }
            else
            {
                sp.DataBits = 7;
                sp.Parity = Parity.Even;
                sp.StopBits = StopBits.One;
            }
            sp.DataReceived += new SerialDataReceivedEventHandler(sp_DataReceived);
            this.useAsciiMode = useAsciiMode;
            ConType = InterfaceType.SERIAL;
        }

        SimpleUdpSocket.NetworkIdentifier networkID;
        SimpleUdpSocket.UdpSocket SocketModbusZwir;

        /// <summary>
        /// Shows the adapter dialog modally and blocks until it is dismissed, then binds a UDP
        /// socket on the chosen interface. The same port number is used locally and at the
        /// destination. ASCII mode is forced, since SendRequest frames only ASCII.
        /// </summary>
        public ModbusMaster(System.Net.IPAddress ipDestination, int InOut_port)
        {
            ConType = InterfaceType.IPv6;
            ConSelForm.ShowDialog();
            this.InOut_port = InOut_port;

            networkID = new SimpleUdpSocket.NetworkIdentifier(SimpleUdpSocket.NetworkIdentifier.getWindowsNetInterfaceFromName(ConSelForm.NetIfName), InOut_port);
            // An interface name that cannot be resolved ends construction here with an exception.
            if (networkID.WinNetworkIf == null) throw new Exception("Netzwerk Interface nicht gefunden");
            SocketModbusZwir = new SimpleUdpSocket.UdpSocket(networkID, false);
            
            destEP = new System.Net.IPEndPoint(ipDestination, InOut_port);
            SocketModbusZwir.onDataReceived += new EventHandler<SimpleUdpSocket.UdpRXdEventArgs>(SocketModbusZwir_onDataReceived);
            useAsciiMode = true;
        }

        /// <summary>
        /// The port is closed first because SerialPort rejects a new PortName while it is open. The
        /// next request reopens it.
        /// </summary>
        public void SetComPort(string ComPort)
        {
            if (this.ConType != InterfaceType.SERIAL) return;
            CloseComPort();
            sp.PortName = ComPort;

        }

        public void OpenComPort()
        {
            if (this.ConType != InterfaceType.SERIAL) return;
            if (!sp.IsOpen)
            {
                sp.Open();
            }
        }

        public void CloseComPort()
        {
            if (this.ConType != InterfaceType.SERIAL) return;
            if (sp.IsOpen)
                sp.Close();
        }

        public bool SendRequest(GenericModbusFunction Function, int Timeout_ms)
        {
            List<byte> txBuffer = new List<byte>();
            // Must come before the expected-size calculation below, since getRequestBytes is what
            // sets ExpectedRawAnswerSize.
            List<byte> fnByteList = Function.getRequestBytes();
            OpenComPort();
            if (useAsciiMode)
            {
                if (this.ConType == InterfaceType.IPv6)
                {
                    // Prepended only for UDP, and not counted in expectedAnswerSize.
                    txBuffer.Add(this.currentBaudrateByte);
                }

                txBuffer.Add(0x3a);
                foreach (byte b in fnByteList)
                {
                    // Each binary byte becomes two uppercase hex digits, so 0x1A is sent as
                    // '1','A'.
                    string sHex = (b.ToString("X2"));

                    txBuffer.Add((byte)sHex[0]);
                    txBuffer.Add((byte)sHex[1]);
                }
                // The LRC is computed over the binary bytes, not over their hex text.
                string lrc = (GenericModbusFunction.calculateLRC(fnByteList)).ToString("X2");
                txBuffer.Add((byte)lrc[0]);
                txBuffer.Add((byte)lrc[1]);

                txBuffer.Add(0x0d); //CR
                txBuffer.Add(0x0a); //LF

                byte[] txbytes = txBuffer.ToArray();


                // Counts 2 characters per binary byte, plus ':', plus 2 LRC digits, plus CR LF. A
                // write-single-register reply of 6 bytes gives 12+1+2+2 = 17.
                expectedAnswerSize = (ushort)(Function.ExpectedRawAnswerSize * 2);
                expectedAnswerSize += 1; 
                expectedAnswerSize += 2; //LRC
                expectedAnswerSize += 2; //crlf
                // Both buffers are cleared and the handle is reset before sending so that a late
                // reply from an earlier request is neither counted in this frame's length nor
                // taken as its answer.
                expectingAnswer = true;
                rxModbusData.Clear();
                rxDataRaw.Clear();
                WaitHandle.Reset();
                Stopwatch reqElapsedTime = new Stopwatch();
                reqElapsedTime.Start();
                Console.WriteLine("tx:");
                foreach (byte b in txbytes)
                    Console.Write((char)(b));
                Console.WriteLine("tx (hex):");
                foreach (byte b in txbytes)
                {
                    string s = string.Format("{0:X} ", b) ;
                    Console.Write(s);
                }
                if (this.ConType == InterfaceType.SERIAL) sp.Write(txbytes, 0, txbytes.Length);
                else if (this.ConType == InterfaceType.IPv6)
                {
                    SocketModbusZwir.send(this.destEP, txbytes);
                }
                // Blocks the caller for up to Timeout_ms. A false result means no complete frame
                // was decoded in time, and the function's result fields keep their previous
                // values.
                if (WaitHandle.WaitOne(Timeout_ms))
                {
                    reqElapsedTime.Stop();
                    Function.RequestElapsedTime = reqElapsedTime.ElapsedMilliseconds;
                    // Parser exceptions, such as a wrong echoed address, propagate from here to
                    // the caller.
                    Function.parseReceivedBytes(rxModbusData);
                    expectingAnswer = false;
                    return true;
                }
                else
                {
                    expectingAnswer = false;
                    return false;
                }
            }
            else
                throw new Exception("Not Implemented");


        }


        /// <summary>
        /// Runs on the serial port's event thread, possibly several times per reply as characters
        /// arrive.
        /// </summary>
        void sp_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            while (sp.BytesToRead != 0)
                rxDataRaw.Add((byte)sp.ReadByte());

            // Decoding starts only when the count equals the expected length exactly. If more
            // characters arrive than expected, the count passes that length and the request times
            // out.
            if (rxDataRaw.Count == expectedAnswerSize)
            {
                if (useAsciiMode)
                {
                    // A malformed frame (e.g. line noise) is dropped here, on the port's event
                    // thread, so the request times out instead of the process ending.
                    try
                    {
                        if (rxDataRaw[0] != 0x3a) throw new Exception("Wrong Ascii Frame Start!");
                        Console.WriteLine("rx:");
                        foreach (byte b in rxDataRaw)
                            Console.Write(((char)(b)));
                            
                        // Reads the pairs after the ':' and stops before CR LF. For 17 characters,
                        // i runs from 0 to 12, giving 7 bytes: six data bytes and the LRC.
                        for (int i = 0; i < expectedAnswerSize - 3; i += 2)
                        {
                            rxModbusData.Add(Byte.Parse(asciiEnc.GetString(new byte[] { rxDataRaw[1 + i], rxDataRaw[2 + i] }), System.Globalization.NumberStyles.HexNumber));

                        }
                        // Wakes the SendRequest call waiting on this handle.
                        WaitHandle.Set();
                    }
                    catch (Exception)
                    {
                    }

                }
            }
        }
        /// <summary>
        /// Each datagram is appended whole, so a reply may arrive in one datagram or several.
        /// Decoding then follows the same exact-length rule as the serial handler.
        /// </summary>
        void SocketModbusZwir_onDataReceived(object sender, SimpleUdpSocket.UdpRXdEventArgs e)
        {
            rxDataRaw.AddRange(e.rxBytes);
            Console.WriteLine("\r\nGot " + e.rxBytes.Length.ToString() + "/" + this.expectedAnswerSize + " Bytes:");
            foreach (byte b in e.rxBytes)
            {
                Console.Write((char)b);
                Console.Write("[" + b.ToString("x2") + "] ");
            }

            if (rxDataRaw.Count == expectedAnswerSize)
            {
                if (useAsciiMode)
                {
                    // As for serial, a malformed frame is dropped and the request times out.
                    try
                    {
                        if (rxDataRaw[0] != 0x3a) throw new Exception("Wrong Ascii Frame Start!");
                        for (int i = 0; i < expectedAnswerSize - 3; i += 2)
                        {
                            rxModbusData.Add(Byte.Parse(asciiEnc.GetString(new byte[] { rxDataRaw[1 + i], rxDataRaw[2 + i] }), System.Globalization.NumberStyles.HexNumber));

                        }
                        WaitHandle.Set();
                    }
                    catch (Exception)
                    {
                    }

                }
            }
        }
    }
}
