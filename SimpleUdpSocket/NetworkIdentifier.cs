using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace SimpleUdpSocket
{
    /// <summary>
    /// UDP Port Enumeration for all zwir Ports
    /// </summary>
    public enum ZwirUdpPorts
    {
        /// <summary>
        /// This UDP Port is for parameter distribution and remote debugging
        /// </summary>
        ParameterDistribute = 20000,
        
        /// <summary>
        /// For communication with the box via XML
        /// </summary>
        BoxMessages = 20001,

        /// <summary>
        /// for communication with the Sim900Transparent console
        /// </summary>
        SIM900Transparent = 20002,

        /// <summary>
        /// for communication with the debug channels
        /// </summary>
        DebugChannel = 20003,

        /// <summary>
        /// for communication with the device EEPROM
        /// </summary>
        EEpromParameters = 20004,

        /// <summary>
        /// opens all remote debug channels, mainly used for testing
        /// </summary>
        OpenDebugChannels = 20005,

        /// <summary>
        /// for communication with the OTA update application
        /// </summary>
        OverTheAirUpdate = 1357
    }

    /// <summary>
    /// Pairs an adapter with a UDP port; UdpSocket uses it to pick its local address and port.
    /// </summary>
    public class NetworkIdentifier
    {
        public readonly int UdpPort;
        public readonly NetworkInterface WinNetworkIf;

        /// <summary>
        /// Returns windows network interface under a certain name
        /// </summary>
        /// <param name="Name"></param>
        public static NetworkInterface getWindowsNetInterfaceFromName(string Name)
        {
            NetworkInterface[] allInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            for (int i = 0; i < allInterfaces.Length; i++)
            {
                NetworkInterface If = allInterfaces[i];
                if (If.Name == Name) return If;
            }
            return null;
        }

        /// <summary>
        /// Lists the names of adapters that have at least one IPv6 unicast address; the break stops
        /// a name from being added twice.
        /// </summary>
        public static string[] getIPv6NetInterfaceNames()
        {
            List<string> potentialInterfaces = new List<string>();
            NetworkInterface[] allInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            for (int i = 0; i < allInterfaces.Length; i++)
            {
                foreach (System.Net.NetworkInformation.UnicastIPAddressInformation ip in allInterfaces[i].GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                    {
                        potentialInterfaces.Add(allInterfaces[i].Name);
                        break;
                    }
                }
            }
            return potentialInterfaces.ToArray();
        }


        /// <summary>
        /// Constructor: Assigns values to the read-only fields UdpPort and WinNetworkIf.
        /// </summary>
        /// <param name="WindowsNetInterface"></param>
        /// <param name="UdpPort"></param>
        public NetworkIdentifier(NetworkInterface WindowsNetInterface, int UdpPort)
        {
            this.UdpPort = UdpPort;
            this.WinNetworkIf = WindowsNetInterface;
        }

        /// <summary>
        /// Compares the port and the adapter Id, not the object reference; null is never equal.
        /// </summary>
        public bool isEqual(NetworkIdentifier IfCompare)
        {
            if (IfCompare == null) return false;
            if (IfCompare.UdpPort != UdpPort) return false;
            // WinNetworkIf must not be null on either side, or this throws.
            if (IfCompare.WinNetworkIf.Id != WinNetworkIf.Id) return false;
            return true;
        }
    }
}
