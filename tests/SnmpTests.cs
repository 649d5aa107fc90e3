using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using _velriLix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SnmpTests
{
    /// <summary>
    /// Exactly one space between bytes, e.g. "30 26" gives { 0x30, 0x26 }.
    /// </summary>
    static byte[] Hex(string hex)
    {
        return hex.Split(' ').Select(b => Convert.ToByte(b, 16)).ToArray();
    }

    // BER tag, length (short form, or 0x82 and two bytes) and content.
    static byte[] Tlv(int tag, params byte[][] parts)
    {
        byte[] content = parts.SelectMany(p => p).ToArray();
        var head = new List<byte> { (byte)tag };
        // Lengths above 0xFFFF are cut to two bytes. Example: 300 becomes 82 01 2C.
        if (content.Length < 0x80) head.Add((byte)content.Length);
        else head.AddRange(new byte[] { 0x82, (byte)(content.Length >> 8), (byte)content.Length });
        return head.Concat(content).ToArray();
    }

    /// <summary>
    /// Builds a version-0 "public" message whose PDU has request id 7, the given error status,
    /// index 0 and one varbind for 1.3.6.1.2.1.1.1.0. 0xA2 is the GetResponse tag.
    /// </summary>
    static SNMPPacket Parse(byte[] value, int error = 0, int pduTag = 0xA2)
    {
        byte[] bytes = Tlv(0x30, Hex("02 01 00"), Tlv(4, Encoding.ASCII.GetBytes("public")),
            Tlv(pduTag, Hex("02 01 07"), Tlv(2, new[] { (byte)error }), Hex("02 01 00"),
                Tlv(0x30, Tlv(0x30, Hex("06 08 2B 06 01 02 01 01 01 00"), value))));
        return new SNMPPacket(ref bytes);
    }

    [Fact]
    public void GetRequestEncodesAsBer()
    {
        var packet = new SNMPPacket { PacketType = SnmpType.GetRequestPDU, Community = "public", ObjectID = "1.3.6.1.2.1.1.1.0" };

        // 0x26 = 38 bytes follow the header. The default request id is 1, and the value is NULL
        // (05 00).
        Assert.Equal(Hex("30 26 02 01 00 04 06 70 75 62 6C 69 63 A0 19 02 01 01 02 01 00 02 01 00 30 0E 30 0C 06 08 2B 06 01 02 01 01 01 00 05 00"),
            packet.GetBytes());
        packet = new SNMPPacket { PacketType = SnmpType.GetRequestPDU, Community = "public", ObjectID = "1.3.6.1.2.1.1.1.0", RequestID = 200 };
        // 200 = 0xC8 has its top bit set, so a leading 00 is added, and the PDU length grows from
        // 0x19 to 0x1A. Byte 13 is the PDU tag.
        Assert.Equal(Hex("A0 1A 02 02 00 C8"), packet.GetBytes().Skip(13).Take(6).ToArray());
    }

    [Fact]
    public void MultiByteOidArcsEncodeAndParseBack()
    {
        var request = new SNMPPacket { PacketType = SnmpType.GetNextRequestPDU, Community = "public", ObjectID = "1.3.6.1.4.1.311.300.1" };
        byte[] bytes = request.GetBytes();
        // 311 = 2*128+55 → 82 37; 300 = 2*128+44 → 82 2C. The OID starts at byte 28.
        Assert.Equal(Hex("06 0A 2B 06 01 04 01 82 37 82 2C 01"), bytes.Skip(28).Take(12).ToArray());

        // Rewriting the PDU tag turns the request into a GetResponse the parser accepts. Its value
        // stays NULL.
        bytes[13] = (byte)SnmpType.GetResponse;
        var response = new SNMPPacket(ref bytes);

        Assert.Equal("1.3.6.1.4.1.311.300.1", response.ObjectID);
        Assert.Equal(SnmpType.Null, response.ValueType);
    }

    [Theory]
    [InlineData("06 03 2B 06 01", "1.3.6.1")]
    [InlineData("04 05 4C 61 73 65 72", "Laser")]
    [InlineData("04 06 00 1B 2C 3D 4E 5F", "00-1B-2C-3D-4E-5F")]
    [InlineData("04 08 07 D0 01 0F 0A 1E 00 05", "2000-01-15 10:30:00.5")]
    [InlineData("04 08 07 E8 03 0F 0A 1E 00 05", "2024-03-15 10:30:00.5")]
    [InlineData("40 04 C0 A8 01 0A", "192.168.1.10")]
    [InlineData("43 03 05 7E 40", "01:00:00")]
    [InlineData("41 02 01 2C", "300")]
    [InlineData("80 02 AB CD", "AB-CD")]
    public void GetResponseValueReadsByType(string value, string expected)
    {
        SNMPPacket packet = Parse(Hex(value));

        Assert.Equal(7, packet.RequestID);
        Assert.Equal("1.3.6.1.2.1.1.1.0", packet.ObjectID);
        Assert.Equal(expected, Convert.ToString(packet.Value));
    }

    [Fact]
    public void LongFormLengthsParse()
    {
        // 300 bytes forces the 0x82 long-form length.
        string text = new string('A', 300);

        Assert.Equal(text, Parse(Tlv(4, Encoding.ASCII.GetBytes(text))).Value);
    }

    [Fact]
    public void ErrorStatusLeavesNoValue()
    {
        SNMPPacket packet = Parse(Hex("04 05 4C 61 73 65 72"), error: 2);

        Assert.Equal(2, packet.Error);
        Assert.Equal(SnmpType.Unknown, packet.ValueType);
        Assert.Null(packet.Value);
    }

    [Fact]
    public void OtherPduThanGetResponseLeavesDefaults()
    {
        SNMPPacket packet = Parse(Hex("04 05 4C 61 73 65 72"), pduTag: 0xA0);

        Assert.Equal("public", packet.Community);
        Assert.Equal(0, packet.RequestID);
        Assert.Null(packet.ObjectID);
        Assert.Null(packet.Value);
    }

    [Fact]
    public void SocketAsksTheStandInPrinterForItsDeviceType()
    {
        var socket = new SNMPSocket { SocketTimeout = 2000 };
        var packet = new SNMPPacket { PacketType = SnmpType.GetRequestPDU, Community = "public", ObjectID = "1.3.6.1.2.1.25.3.2.1.2.1" };

        Assert.Equal("1.3.6.1.2.1.25.3.1.5", socket.Send("127.0.0.2", packet).Value);
    }

    // 40 arcs of three bytes make lengths of 128 to 255, 90 arcs lengths of 256 and more.
    [Theory]
    [InlineData(40)]
    [InlineData(90)]
    public void LongRequestsReachTheStandInPrinter(int arcs)
    {
        var socket = new SNMPSocket { SocketTimeout = 2000 };
        var packet = new SNMPPacket { PacketType = SnmpType.GetNextRequestPDU, Community = "public",
            ObjectID = "1.3.6.1.2.1.1.1.0" + string.Concat(Enumerable.Repeat(".16384", arcs)) };

        // GetNext past a longer sysDescr suffix still lands on the next OID, 1.3.6.1.2.1.1.2.0.
        Assert.Equal("1.3.6.1.2.1.1.2.0", socket.Send("127.0.0.2", packet).ObjectID);
    }

    [Fact]
    public void SocketThrowsWhenNoAgentAnswersInTime()
    {
        var socket = new SNMPSocket { SocketTimeout = 300 };
        var packet = new SNMPPacket { PacketType = SnmpType.GetRequestPDU, Community = "public", ObjectID = "1.3.6.1.2.1.1.1.0" };
        var clock = Stopwatch.StartNew();

        Assert.ThrowsAny<SocketException>(() => socket.Send("127.0.0.3", packet));
        // The lower bound allows timer slack under the 300 ms timeout; the upper bound keeps the
        // wait short.
        Assert.InRange(clock.ElapsedMilliseconds, 250, 5000);
    }

    [Fact]
    public void CpcaReturnsTheReplyAsHexAndNothingOnSilence()
    {
        using (var device = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.5"), 47545)))
        {
            // Answers only the first datagram.
            device.BeginReceive(ar =>
            {
                IPEndPoint from = null;
                device.EndReceive(ar, ref from);
                device.Send(new byte[] { 0x00, 0x3B, 0x7E, 0xFF }, 4, from);
            }, null);

            Assert.Equal("00-3B-7E-FF", new CPCA { packetTimeout = 2000 }.getCPCA("127.0.0.1", "127.0.0.5"));
        }
        Assert.Equal("", new CPCA { packetTimeout = 300 }.getCPCA("127.0.0.1", "127.0.0.6"));
    }

    [Fact]
    public void LocalDeviceQueryNamesAnAddressOrSaysError()
    {
        var query = new localDeviceQuery();

        Assert.Equal("[OK]::::localhost::::", query.getLocalDevice("127.0.0.1"));
        Assert.StartsWith("[ERROR]::::", query.getLocalDevice("0.0.0.0"));
    }
}
