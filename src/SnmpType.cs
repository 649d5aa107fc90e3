namespace _velriLix
{
    /// <summary>
    /// SNMP/BER tags of the value types and PDUs that SNMPPacket reads and writes.
    /// </summary>
    public enum SnmpType
    {
        Boolean = 0x01,
        Integer = 0x02,
        OctetString = 0x04,
        Null = 0x05,
        ObjectIdentifier = 0x06,
        Sequence = 0x30,
        IPAddress = 0x40,
        Counter32 = 0x41,
        Gauge = 0x42,
        TimeTicks = 0x43,
        Opaque = 0x44,
        NetAddress = 0x45,
        Counter64 = 0x46,
        UInt32 = 0x47,
        GetRequestPDU = 0xA0,
        GetNextRequestPDU = 0xA1,
        GetResponse = 0xA2,
        // No tag uses this value: it marks a value not yet read.
        Unknown = -1
    }

    public enum SnmpPacketType
    {
        SNMP = 0x30
    }
}
