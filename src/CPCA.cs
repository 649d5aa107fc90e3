using System;
using System.Net;
using System.Net.Sockets;

namespace _velriLix
{
    /// <summary>
    /// Asks a device's CPCA port (Canon's administration interface, UDP 47545) for its counters.
    /// The CPCA packet layout is not public: this class does only the network part, one short
    /// query datagram and the reply's bytes returned as hyphenated hex, as SNMPPacket writes
    /// binary values. It returns "" when nothing answers or on any error, so a device without
    /// CPCA adds nothing.
    /// </summary>
    class CPCA
    {
        public int packetTimeout;

        private static readonly Byte[] Query = { 0x01, 0x00 };

        public string getCPCA(string localIP, string deviceIP)
        {
            try
            {
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    socket.Bind(new IPEndPoint(IPAddress.Parse(localIP), 0));
                    socket.ReceiveTimeout = packetTimeout;
                    socket.SendTo(Query, new IPEndPoint(IPAddress.Parse(deviceIP), 47545));

                    Byte[] reply = new Byte[10240];
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int received = socket.ReceiveFrom(reply, ref from);
                    return BitConverter.ToString(reply, 0, received);
                }
            }
            catch (Exception e)
            {
                return "";
            }
        }
    }
}
