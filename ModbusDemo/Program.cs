using System;
using System.Net;
using System.Windows.Forms;
using ModbusLib;

namespace ModbusDemo {
    static class Program {
        /// <summary>
        /// ModbusDemo.exe &lt;IPv6 address&gt; &lt;UDP port&gt; &lt;slave address&gt; or
        /// ModbusDemo.exe &lt;serial port&gt; &lt;baud rate&gt; &lt;slave address&gt; (ASCII, 8N1).
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            ModbusMaster ModBus;
            IPAddress ipDestination;
            if (IPAddress.TryParse(args[0], out ipDestination)) {
                ModBus = new ModbusMaster(ipDestination, Convert.ToInt32(args[1]));
            } else {
                ModBus = new ModbusMaster(args[0], true, Convert.ToInt32(args[1]), true);
            }
            Application.Run(new SaveFramDialog(ModBus, Convert.ToByte(args[2])));
        }
    }
}
