/*
 * Event payload that pairs one received datagram's bytes with the endpoint it came from; both
 * fields are fixed at construction.
 */
using System;
using System.Net;

namespace SimpleUdpSocket
{
    public class UdpRXdEventArgs : EventArgs
    {
        public readonly byte[] rxBytes;
        public readonly IPEndPoint InboundIPEndpoint;

        public UdpRXdEventArgs(byte[] rxBytes, IPEndPoint InboundIPEndpoint)
        {
            this.rxBytes = rxBytes;
            this.InboundIPEndpoint = InboundIPEndpoint;
        }
    }
}
