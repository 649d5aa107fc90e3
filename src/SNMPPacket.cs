using System;
using System.Collections;
using System.Text;

namespace _velriLix
{
    /// <summary>
    /// Holds an SNMP message with exactly one variable binding. The same fields are used to build a
    /// request and to hold a parsed response.
    /// </summary>
    public class SNMPPacket
    {

        // SNMP Message Sequences
        public Int64 Version;
        public String Community;
        public SnmpType PacketType;
        public Int64 RequestID;
        public Int64 Error;
        public Int64 Index;
        public String ObjectID;
        public SnmpType ValueType;
        public Object Value;


        // Constructors

        public SNMPPacket() { }

        /// <summary>
        /// Parses fields in wire order. Any malformed or truncated input is swallowed, so the
        /// fields read so far stay set and the rest keep their defaults.
        /// </summary>
        public SNMPPacket(ref Byte[] Packet)
        {

            try
            {

                int Pos = 0;

                GetSNMPSequence(ref Packet, ref Pos, (int)SnmpPacketType.SNMP);

                Version = GetSNMPInteger(ref Packet, ref Pos);

                Community = GetSNMPString(ref Packet, ref Pos);

                // Only a GetResponse PDU passes. Any other tag throws, and the catch below
                // swallows it.
                GetSNMPSequence(ref Packet, ref Pos, (int)SnmpType.GetResponse);

                RequestID = GetSNMPInteger(ref Packet, ref Pos);

                Error = GetSNMPInteger(ref Packet, ref Pos);

                Index = GetSNMPInteger(ref Packet, ref Pos);

                // These are two nested sequences: the varbind list, then its single varbind.
                GetSNMPSequence(ref Packet, ref Pos, (int)SnmpType.Sequence);

                GetSNMPSequence(ref Packet, ref Pos, (int)SnmpType.Sequence);

                ObjectID = GetSNMPObjectID(ref Packet, ref Pos);

                ValueType = SnmpType.Unknown;
                Value = null;

                // The value is read only when the agent reports no error. Otherwise ValueType
                // stays Unknown and Value stays null.
                if (Error == 0)
                {
                    // Peeks without advancing, because each reader checks and consumes the tag
                    // itself.
                    ValueType = (SnmpType)Packet[Pos];

                    switch (ValueType)
                    {
                        // Application types reuse the integer reader with their own tag, so their
                        // content is read as an unsigned big-endian number.
                        case SnmpType.Boolean: Value = GetSNMPInteger(ref Packet, ref Pos, (int)ValueType); break;
                        case SnmpType.Integer: Value = GetSNMPInteger(ref Packet, ref Pos); break;
                        case SnmpType.OctetString: Value = GetSNMPString(ref Packet, ref Pos); break;
                        case SnmpType.Null: Value = GetSNMPNull(ref Packet, ref Pos); break;
                        case SnmpType.ObjectIdentifier: Value = GetSNMPObjectID(ref Packet, ref Pos); break;
                        case SnmpType.IPAddress: Value = GetSNMPIPAddress(ref Packet, ref Pos); break;
                        case SnmpType.Counter32: Value = GetSNMPInteger(ref Packet, ref Pos, (int)ValueType); break;
                        case SnmpType.Gauge: Value = GetSNMPInteger(ref Packet, ref Pos, (int)ValueType); break;
                        // TimeTicks count hundredths of a second and a TimeSpan tick is 100 ns,
                        // hence the factor 100000. For example, 360000 ticks becomes one hour.
                        case SnmpType.TimeTicks: Value = new TimeSpan(GetSNMPInteger(ref Packet, ref Pos, (int)ValueType) * 100000L); break;
                        case SnmpType.Opaque: Value = GetSNMPInteger(ref Packet, ref Pos, (int)ValueType); break;
                        case SnmpType.NetAddress: Value = GetSNMPInteger(ref Packet, ref Pos, (int)ValueType); break;
                        case SnmpType.Counter64: Value = GetSNMPInteger(ref Packet, ref Pos, (int)ValueType); break;
                        case SnmpType.UInt32: Value = GetSNMPInteger(ref Packet, ref Pos, (int)ValueType); break;
                        // Tags not listed above come back as hyphenated hex of their content.
                        default: Value = GetSNMPBinary(ref Packet, ref Pos); break;

                    }

                }

            }
            catch { }

        }

        // SNMPPacket.GetBytes = assemble request packet bytes
        public Byte[] GetBytes()
        {

            // A zero request ID is sent as 1.
            if (RequestID == 0) RequestID = 1;
            /**** Encode packet sequence items into SNMP bytes ****/

            Byte[]
                SNMP_Version = SNMPInteger(Version),
                SNMP_Community = SNMPString(Community),
                SNMP_RequestID = SNMPInteger(RequestID),
                SNMP_Error = SNMPInteger(Error),
                SNMP_Index = SNMPInteger(Index),
                SNMP_ObjectID = SNMPObjectID(ObjectID),
                SNMP_Value = SNMPNull();

            /**** Create SNMP sub lengths ****/

            // Each header's length counts the headers inside it, so they are made from the
            // innermost out: a header takes more than two bytes once its content reaches 128.
            int Data_Header_Len = SNMP_Value.Length + SNMP_ObjectID.Length;
            Byte[] SNMP_Data_Header = SNMPSequence((long)SnmpType.Sequence, Data_Header_Len);

            int Variable_Header_Len = SNMP_Data_Header.Length + Data_Header_Len;
            Byte[] SNMP_Variable_Header = SNMPSequence((long)SnmpType.Sequence, Variable_Header_Len);

            int Tmp_Len = SNMP_Variable_Header.Length + Variable_Header_Len
                + SNMP_RequestID.Length
                + SNMP_Error.Length
                + SNMP_Index.Length;
            // PacketType supplies the PDU tag, so the caller chooses the request kind.
            Byte[] SNMP_GetResponse_Header = SNMPSequence((int)PacketType, Tmp_Len);

            int Main_Len = SNMP_GetResponse_Header.Length + Tmp_Len
                + SNMP_Version.Length
                + SNMP_Community.Length;
            Byte[] SNMP_Main_Header = SNMPSequence((long)SnmpPacketType.SNMP, Main_Len);

            Byte[] Packet = new Byte[SNMP_Main_Header.Length + Main_Len];

            /********** Copy components to packet mem block ***********/

            int Pos = 0;

            System.Buffer.BlockCopy(SNMP_Main_Header, 0, Packet, Pos, SNMP_Main_Header.Length); Pos += SNMP_Main_Header.Length;
            System.Buffer.BlockCopy(SNMP_Version, 0, Packet, Pos, SNMP_Version.Length); Pos += SNMP_Version.Length;
            System.Buffer.BlockCopy(SNMP_Community, 0, Packet, Pos, SNMP_Community.Length); Pos += SNMP_Community.Length;

            System.Buffer.BlockCopy(SNMP_GetResponse_Header, 0, Packet, Pos, SNMP_GetResponse_Header.Length); Pos += SNMP_GetResponse_Header.Length;
            System.Buffer.BlockCopy(SNMP_RequestID, 0, Packet, Pos, SNMP_RequestID.Length); Pos += SNMP_RequestID.Length;
            System.Buffer.BlockCopy(SNMP_Error, 0, Packet, Pos, SNMP_Error.Length); Pos += SNMP_Error.Length;
            System.Buffer.BlockCopy(SNMP_Index, 0, Packet, Pos, SNMP_Index.Length); Pos += SNMP_Index.Length;

            System.Buffer.BlockCopy(SNMP_Variable_Header, 0, Packet, Pos, SNMP_Variable_Header.Length); Pos += SNMP_Variable_Header.Length;
            System.Buffer.BlockCopy(SNMP_Data_Header, 0, Packet, Pos, SNMP_Data_Header.Length); Pos += SNMP_Data_Header.Length;

            System.Buffer.BlockCopy(SNMP_ObjectID, 0, Packet, Pos, SNMP_ObjectID.Length); Pos += SNMP_ObjectID.Length;
            System.Buffer.BlockCopy(SNMP_Value, 0, Packet, Pos, SNMP_Value.Length); Pos += SNMP_Value.Length;

            return Packet;

        }

        // SNMPPacket.AddSNMPLength = Insert length field into ArrayList B depending on size of Len
        private void AddSNMPLength(ref ArrayList B, int Len)
        {
            // Prepends the length field to B, in front of any content B already holds. Lengths
            // under 128 take a single byte; longer ones take 0x80 plus the count of the
            // big-endian bytes that follow, so 300 becomes 82 01 2C.
            int Pos = 0;
            bool Long = Len > 0x7f;

            B.Insert(0, (Byte)(Len & 0xff)); Pos++;
            Len >>= 8;
            while (Len != 0)
            {
                B.Insert(0, (Byte)(Len & 0xff)); Pos++;
                Len >>= 8;
            }
            if (Long) B.Insert(0, (Byte)(0x80 | Pos));
        }

        /*** Encoding packet items into SNMP bytes ***/

        private Byte[] SNMPInteger(Int64 Val)
        {

            ArrayList B = new ArrayList();

            // A do-while loop, so zero still produces one content byte and encodes as 02 01 00.
            // For example, 300 encodes as 02 02 01 2C. It stops once the rest is only sign, so
            // 200 keeps a leading zero (02 02 00 C8) and -1 encodes as 02 01 FF.
            Byte Last;
            do
            {
                Last = (Byte)(Val & 0xff);
                B.Insert(0, Last);
                Val >>= 8;
            } while (!((Val == 0 && Last < 0x80) || (Val == -1 && Last >= 0x80)));

            AddSNMPLength(ref B, B.Count);

            Byte[] Packet = new Byte[B.Count + 1];

            int Pos = 0;

            Packet[Pos++] = (Byte)SnmpType.Integer;

            for (int n = 0; n < B.Count; n++)
                Packet[Pos++] = (Byte)B[n];

            return Packet;

        }

        /// <summary>
        /// Encodes tag 4, the length, then the ASCII bytes. ASCII gives one byte per character, so
        /// Val.Length equals the byte count. For example, "public" encodes as 04 06 and six bytes.
        /// </summary>
        private Byte[] SNMPString(String Val)
        {

            ArrayList B = new ArrayList();

            AddSNMPLength(ref B, Val.Length);

            Byte[] Packet = new Byte[B.Count + 1 + Val.Length];

            int Pos = 0;

            Packet[Pos++] = (Byte)SnmpType.OctetString;

            for (int n = 0; n < B.Count; n++)
                Packet[Pos++] = (Byte)B[n];

            System.Buffer.BlockCopy(Encoding.ASCII.GetBytes(Val), 0, Packet, Pos, Val.Length);

            return Packet;

        }

        private Byte[] SNMPNull()
        {

            Byte[] Packet = new Byte[2];

            Packet[0] = (Byte)SnmpType.Null;
            Packet[1] = 0;

            return Packet;

        }

        private Byte[] SNMPObjectID(String Val)
        {

            // BER merges the first two arcs into one byte, 40*1+3 = 43. Only OIDs written with a
            // leading "1.3" get this merge.
            if (Val.StartsWith("1.3")) Val = "43" + Val.Substring(3);

            ArrayList B = new ArrayList();

            String[] Split = Val.Split('.');

            int Pos = 0;

            for (int n = 0; n < Split.Length; n++)
            {

                Int32 Int = System.Convert.ToInt32(Split[n]);

                // Each arc is encoded base-128 with the most significant group first. Every byte
                // except the last has the high bit set, so 311 becomes 82 37. A non-numeric arc
                // throws.
                B.Insert(Pos, (Byte)(Int & 0x7f));
                Int >>= 7;

                while (Int != 0)
                {
                    B.Insert(Pos, (Byte)(0x80 | (Int & 0x7f)));
                    Int >>= 7;
                }

                Pos = B.Count;

            }

            AddSNMPLength(ref B, B.Count);

            Byte[] Packet = new Byte[B.Count + 1];

            Pos = 0;

            Packet[Pos++] = (Byte)SnmpType.ObjectIdentifier;

            for (int n = 0; n < B.Count; n++)
                Packet[Pos++] = (Byte)B[n];

            return Packet;

        }

        /// <summary>
        /// Writes only the tag and length. The caller appends the content after it.
        /// </summary>
        private Byte[] SNMPSequence(Int64 Tag, Int32 Len)
        {

            ArrayList B = new ArrayList();

            AddSNMPLength(ref B, Len);

            Byte[] Packet = new Byte[B.Count + 1];

            int Pos = 0;

            Packet[Pos++] = (Byte)Tag;

            for (int n = 0; n < B.Count; n++)
                Packet[Pos++] = (Byte)B[n];

            return Packet;

        }

        /*** Decoding SNMP bytes into packet items ***/

        private int GetSNMPLength(ref Byte[] Packet, ref int Pos)
        {

            // A single byte is the length itself. Above 0x80, its low seven bits count the
            // big-endian length bytes that follow, so 82 01 2C reads as 300.
            Int32 Len = Packet[Pos++];

            if (Len > 0x80)
            {

                Int32 n = (Len & 0x7f), Acc = 0;

                for (int i = 0; i < n; i++)
                {
                    Acc = (Acc << 8) + Packet[Pos++];
                }

                Len = Acc;

            }

            return Len;

        }

        /// <summary>
        /// Reads the content as unsigned with no sign extension, so a single FF byte reads as 255.
        /// </summary>
        private Int64 GetSNMPInteger(ref Byte[] Packet, ref int Pos)
        {

            if (Packet[Pos++] != (int)SnmpType.Integer)
                throw new Exception("ASN.1 Integer expected.");

            int n = GetSNMPLength(ref Packet, ref Pos);
            Int64 Value = 0;

            for (int i = 0; i < n; i++)
            {
                Value = (Value << 8) + Packet[Pos++];
            }

            return Value;

        }

        /// <summary>
        /// Does the same as the reader above, but checks the tag the caller passes in.
        /// </summary>
        private Int64 GetSNMPInteger(ref Byte[] Packet, ref int Pos, int Tag)
        {

            if (Packet[Pos++] != Tag)
                throw new Exception("ASN.1 Integer " + string.Format("0x{0:x}", Tag) + " expected.");

            int n = GetSNMPLength(ref Packet, ref Pos);
            Int64 Value = 0;

            for (int i = 0; i < n; i++)
            {
                Value = (Value << 8) + Packet[Pos++];
            }

            return Value;

        }

        private String GetSNMPString(ref Byte[] Packet, ref int Pos)
        {
            if (Packet[Pos++] != (int)SnmpType.OctetString)
                throw new Exception("ASN.1 String expected.");

            Int32 Len = GetSNMPLength(ref Packet, ref Pos);

            // Special DateAndTime format

            try
            {

                // First tries the DateAndTime layout: a two-byte year, then month, day, hour,
                // minute, second and an eighth byte. An index past the end throws, and the code
                // falls through to plain decoding.
                Int32 Year = Packet[Pos] * 0x100 + Packet[Pos + 1],
                    Month = Packet[Pos + 2],
                    Day = Packet[Pos + 3];

                // The layout is accepted only when the year is between 1991 and 2099 and the month
                // and day are in range. The eighth byte is printed without padding.
                if (Year < 2100 && Year > 1990 && Month < 13 && Day < 32)
                {

                    Int32 Hour = Packet[Pos + 4],
                        Minute = Packet[Pos + 5],
                        Second = Packet[Pos + 6],
                        Millisecond = Packet[Pos + 7];

                    String DateString =
                        Year.ToString() + "-"
                        + ((Month < 10) ? "0" : "") + Month.ToString() + "-"
                        + ((Day < 10) ? "0" : "") + Day.ToString() + " "
                        + ((Hour < 10) ? "0" : "") + Hour.ToString() + ":"
                        + ((Minute < 10) ? "0" : "") + Minute.ToString() + ":"
                        + ((Second < 10) ? "0" : "") + Second.ToString() + "."
                        + Millisecond.ToString();

                    Pos = Pos + Len;

                    return DateString;

                }

            }
            catch { }

            // Special hex check

            String Value = "";

            // A value of up to 8 bytes with a control byte anywhere but its last position becomes
            // hex such as "00-1B-2C". Everything else is decoded as ASCII.
            if (Len <= 8)
            {

                for (int k = Pos; k < Pos + Len - 1; k++)
                    if (Packet[k] < 0x20)
                    {
                        Value = BitConverter.ToString(Packet, Pos, Len);
                        break;
                    }
            }
            if (Value == "") Value = System.Text.Encoding.ASCII.GetString(Packet, Pos, Len);

            Pos = Pos + Len;

            return Value;

        }

        private String GetSNMPNull(ref Byte[] Packet, ref int Pos)
        {

            if (Packet[Pos++] != (int)SnmpType.Null)
                throw new Exception("ASN.1 Null expected.");

            // Skips the single length byte without checking it.
            Pos++;

            return "";

        }

        private String GetSNMPObjectID(ref Byte[] Packet, ref int Pos)
        {

            if (Packet[Pos++] != (int)SnmpType.ObjectIdentifier)
                throw new Exception("ASN.1 ObjectID expected.");

            int Len = GetSNMPLength(ref Packet, ref Pos);
            String ObjectID = "";

            for (int n = Pos; n < Pos + Len; n++)
            {

                Int32 Int = 0;

                while (true)
                {
                    Byte Data = Packet[n];
                    Int = (Int << 7) + (Data & 0x7f);
                    if (Data < 0x80) break;
                    n++;
                }

                if (ObjectID != "") ObjectID += ".";
                ObjectID += Int;

            }

            // Splits the merged first byte 43 back into "1.3".
            if (ObjectID.StartsWith("43")) ObjectID = "1.3" + ObjectID.Substring(2);

            Pos = Pos + Len;

            return ObjectID;

        }

        private int GetSNMPSequence(ref Byte[] Packet, ref int Pos, int Tag)
        {

            if (Packet[Pos++] != Tag)
                throw new Exception("ASN.1 " + string.Format("0x{0:x}", Tag) + " expected.");

            // Leaves Pos at the first content byte, so the caller descends into the sequence.
            return GetSNMPLength(ref Packet, ref Pos);

        }

        private String GetSNMPIPAddress(ref Byte[] Packet, ref int Pos)
        {

            // Tag 0x40 is the application IPAddress type. Each content byte is printed in decimal
            // and joined with dots.
            if (Packet[Pos++] != (int)SnmpType.IPAddress) // returned by SNMP query
                throw new Exception("ASN.1 IPAddress expected.");

            int Len = GetSNMPLength(ref Packet, ref Pos);
            String IP = "";

            for (int n = 0; n < Len; n++)
            {
                if (IP != "") IP += ".";
                IP += Packet[Pos++];
            }

            return IP;
        }

        private String GetSNMPBinary(ref Byte[] Packet, ref int Pos)
        {

            // Skips the tag without checking it.
            Pos++;

            int Len = GetSNMPLength(ref Packet, ref Pos);
            String Value = BitConverter.ToString(Packet, Pos, Len);

            Pos = Pos + Len;

            return Value;

        }

    }
}
