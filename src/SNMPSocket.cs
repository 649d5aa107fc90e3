using System;
using System.Net.Sockets;
using System.Net;

namespace _velriLix
{
    /// <summary>
    /// Reuses one IPv4 UDP socket across calls. The host is resolved again only when the name
    /// changes.
    /// </summary>
    public class SNMPSocket
    {

        public int SocketTimeout;

        private Socket Socket;
        private IPEndPoint IPEndPoint;
        public EndPoint EndPoint;

        private String HostAddress;

        ~SNMPSocket()
        {
            if (Socket != null) Socket.Close();
        }

        public SNMPPacket Send(String Host, SNMPPacket SNMP)
        {

            if (HostAddress != Host)
            {

                IPHostEntry Entry = Dns.Resolve(Host);

                // Uses the first resolved address and port 161, where SNMP agents listen.
                IPEndPoint = new IPEndPoint(Entry.AddressList[0], 161);
                EndPoint = IPEndPoint;

                HostAddress = Host;

            }

            if (Socket == null)
            {
                // Create socket

                Socket = new Socket(
                     AddressFamily.InterNetwork
                    , SocketType.Dgram
                    , ProtocolType.Udp);

                // SocketTimeout is in milliseconds and applies only when the socket is created. A
                // value of 0 waits indefinitely.
                Socket.SetSocketOption(
                     SocketOptionLevel.Socket
                    , SocketOptionName.SendTimeout,
                    SocketTimeout);

                Socket.SetSocketOption(
                     SocketOptionLevel.Socket
                    , SocketOptionName.ReceiveTimeout,
                    SocketTimeout);
            }

            // Send request

            Socket.SendTo(SNMP.GetBytes(), IPEndPoint);

            // Receive response

            Byte[] Bytes = new Byte[10240];

            // Blocks until a datagram arrives; a timeout throws SocketException. EndPoint is
            // overwritten with the sender's address.
            Socket.ReceiveFrom(
                  Bytes
                , ref EndPoint);

            SNMP = new SNMPPacket(ref Bytes);

            return SNMP;

        }

    }
}
