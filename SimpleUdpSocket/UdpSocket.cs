/*
 * Binds a UDP client to an IPv6 unicast address of the given interface and port, can join the
 * all-nodes multicast group FF02::1, and runs a continuous receive loop. ReceiveCallback re-arms
 * BeginReceive on each pass and raises onDataReceived with the datagram and its sender.
 * closeSocket and the callback share the volatile StartClose and isClosed flags to stop that loop
 * and wait for it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace SimpleUdpSocket
{
    /// <summary>
    /// Passed as the async state, so each callback knows which client to end and re-arm, plus an
    /// endpoint for EndReceive.
    /// </summary>
    class UdpState
    {
        public UdpClient u;
        public IPEndPoint e;
        public UdpState(UdpClient u, IPEndPoint e)
        {
            this.u = u;
            this.e = e;
        }
    }

    public class UdpSocket
    {
        private volatile NetworkIdentifier NetID;
        private volatile IPEndPoint LocalIpEndpoint;
        volatile UdpClient udpClient;

        public readonly int UdpPortNum;

        public event EventHandler<UdpRXdEventArgs> onDataReceived;

        /// <summary>
        /// StartClose tells the next callback to stop without reading; isClosed is set by the
        /// callback to end closeSocket's wait.
        /// </summary>
        volatile bool StartClose = false;
        volatile bool isClosed = false;

        public void closeSocket()
        {
            if(udpClient != null)
            {
                StartClose = true;
                udpClient.Close();
                // Spins until the pending receive's callback sets isClosed.
                while(isClosed == false)
                {}
            }
        }

        public UdpSocket(NetworkIdentifier NetID, bool acceptMulticast)
        {
            this.NetID = NetID;
            this.UdpPortNum = NetID.UdpPort;
            closeSocket();

            // Each IPv6 unicast address overwrites the endpoint, so the last one listed is bound;
            // an interface without IPv6 leaves it null and reaches the exception below.
            foreach (System.Net.NetworkInformation.UnicastIPAddressInformation ip in NetID.WinNetworkIf.GetIPProperties().UnicastAddresses)
            {
                if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                {
                    LocalIpEndpoint = new IPEndPoint(ip.Address, NetID.UdpPort);
                }
            }
            if (LocalIpEndpoint == null) throw new Exception("Konnte Netzwerkverbindung auf Adapter " + NetID.WinNetworkIf.Name + " und UDP-Port " + NetID.UdpPort + "nicht erstellen!");

            udpClient = new UdpClient(LocalIpEndpoint);

            // The flags are reset for the new client before the first receive is queued.
            StartClose = false;
            isClosed = false;
            // The interface's IPv6 index selects the link on which FF02::1 is joined.
            if (acceptMulticast) udpClient.JoinMulticastGroup(NetID.WinNetworkIf.GetIPProperties().GetIPv6Properties().Index, IPAddress.Parse("FF02::1"));

            Console.WriteLine("listening for messages...");
            udpClient.BeginReceive(new AsyncCallback(ReceiveCallback), new UdpState(udpClient, LocalIpEndpoint));
        }

        public int send(IPEndPoint adr, byte[] data)
        {
            // Sends synchronously and returns the byte count that the client reports as sent.
            return udpClient.Send(data, data.Length, adr);
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            if (StartClose)
            {
                isClosed = true;
                return;
            }

            // e is passed by ref to EndReceive, which replaces it with the sender's endpoint.
            UdpClient u = ((UdpState)ar.AsyncState).u;
            IPEndPoint e = ((UdpState)ar.AsyncState).e;


            byte[] receiveBytes = null;
            try
            {
                receiveBytes = u.EndReceive(ar, ref e);
            }
            catch (SocketException)
            {
                // E.g. an ICMP "port unreachable" for an earlier send: this datagram is lost, and
                // reception goes on.
            }
            catch (ObjectDisposedException)
            {
                // closeSocket came after the check above; BeginReceive below ends the loop.
            }


            // The next receive is queued before the event is raised, so a slow or throwing handler
            // does not stop reception. Once the client is closed, closeSocket is signalled instead.
            try
            {
                u.BeginReceive(new AsyncCallback(ReceiveCallback), new UdpState(u, null));
            }
            catch (ObjectDisposedException)
            {
                isClosed = true;
                return;
            }
            if (receiveBytes == null) return;

            // Strips any scope suffix, so fe80::1%12 becomes fe80::1 and the reported sender
            // carries no interface index.
            string adrWithoutScope = e.Address.ToString().Split('%')[0];
            e.Address = IPAddress.Parse(adrWithoutScope);
            if (onDataReceived != null) onDataReceived(this, new UdpRXdEventArgs(receiveBytes, e));
        }
    }
}
