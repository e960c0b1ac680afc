// Stands in for the Эльф heat meter over УСП1 (PriborElf_USP1, USPProtocol): identification, month type, survey per subsystem, current values, archives, clock and configuration date.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MeterStandIn
{
    /// <summary>
    /// Data file: address; serial (8 byte values); firmware (yyyy-MM-dd: its year byte tells the
    /// driver the protocol version, 2004 and later being version 4); configured (yyyy-MM-dd;
    /// either date may also be given as its three bytes, year - 2000, month and day, e.g. "12 0 0");
    /// clock (yyyy-MM-dd HH:mm:ss); monthly ("archive" or "integrator", asked by version 4);
    /// "sub1".."sub7" (entry codes of subsystems 1..7, hex, surveyed by version 4) or "sub0" (the
    /// flat entry list that older versions survey); "current = N / values" and archive records
    /// "hour = yyyy-MM-dd HH:00 / N / values", "day = ..." and "month = ..." with one value per entry
    /// of list N. Entries of type 0x0D are raw 16-bit counters, 0x0B integers, the others floats.
    /// УСП1 framing: a 5-byte header (address, command, class, payload length, 0) and blocks
    /// (tag 0xF1, length, payload; a length of 0x80 or more is followed by the real length), each
    /// closed by CRC-16/XMODEM high byte first and acknowledged by echoing the address; 0xF4 ends
    /// the request. The answer is a header (address, 0xFF, class, total length low, high) and
    /// 0xF1 blocks, each sent after the program's 0xFF acknowledgement, then 0xF4.
    /// "garble = bytes" (repeatable, each line used once): the answer to the next request whose
    /// first block starts with these byte values has a wrong header checksum.
    /// </summary>
    public class ElfUSP1 : IMeter
    {
        readonly MeterData D;
        readonly int Version;
        byte[] Header;
        readonly List<byte[]> Blocks = new List<byte[]>();
        readonly Queue<byte[]> Reply = new Queue<byte[]>();
        readonly List<string> Garble;
        bool InRequest;

        public ElfUSP1(MeterData d)
        {
            D = d;
            Garble = d.All("garble");
            int y = Date(d["firmware"], 1)[0];
            Version = y >= 4 ? 4 : y > 1 ? 3 : 1;
        }

        static DateTime Time(string s)
        {
            return DateTime.Parse(s, CultureInfo.InvariantCulture);
        }

        static string[] Words(string s)
        {
            return s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// CRC-16 0x1021 from 0 over the bytes and two zero bytes (CRC-16/XMODEM).
        /// </summary>
        static ushort Crc(byte[] b, int from, int count)
        {
            ushort crc = 0;
            for (int i = 0; i < count + 2; i++)
            {
                int v = i < count ? b[from + i] : 0;
                for (int k = 0; k < 8; k++)
                {
                    bool top = (crc & 0x8000) != 0;
                    crc = (ushort)((crc << 1) | ((v & 0x80) != 0 ? 1 : 0));
                    if (top)
                        crc ^= 0x1021;
                    v <<= 1;
                }
            }
            return crc;
        }

        static bool CrcOk(byte[] b)
        {
            ushort c = Crc(b, 0, b.Length - 2);
            return b.Length > 2 && b[b.Length - 2] == (byte)(c >> 8) && b[b.Length - 1] == (byte)c;
        }

        static byte[] WithCrc(List<byte> b)
        {
            byte[] a = b.ToArray();
            ushort c = Crc(a, 0, a.Length);
            b.Add((byte)(c >> 8));
            b.Add((byte)c);
            return b.ToArray();
        }

        public byte[] Answer(byte[] rq)
        {
            byte addr = (byte)D.Number("address");
            if (rq.Length == 1 && rq[0] == 0xFF && Reply.Count > 0)
                return Reply.Dequeue();
            if (InRequest && rq.Length == 1 && rq[0] == 0xF4)
            {
                InRequest = false;
                Send(Data());
                byte[] head = Reply.Dequeue();
                // a "garble" line that the request's first block starts with
                string g = Garble.Find(l => MeterData.Starts(Blocks.Count > 0 ? Blocks[0] : new byte[0], l));
                if (g != null)
                {
                    Garble.Remove(g);
                    head[head.Length - 1] ^= 0xFF;
                }
                return head;
            }
            if (rq.Length < 4 || !CrcOk(rq))
                return null;
            if (!InRequest)
            {
                if (rq.Length != 7 || rq[0] != addr)
                    return null;
                Header = rq;
                Blocks.Clear();
                Reply.Clear();
                InRequest = true;
                return new[] { addr };
            }
            int n = rq[1] < 128 ? rq[1] : rq[2];
            int at = rq[1] < 128 ? 2 : 3;
            byte[] p = new byte[n];
            Array.Copy(rq, at, p, 0, Math.Min(n, rq.Length - 2 - at));
            Blocks.Add(p);
            return new[] { addr };
        }

        /// <summary>
        /// Queues the answer header, its data in 0xF1 blocks of up to 100 bytes, and the end mark.
        /// </summary>
        void Send(List<byte> data)
        {
            Reply.Enqueue(WithCrc(new List<byte> { Header[0], 0xFF, Header[2], (byte)data.Count, (byte)(data.Count >> 8) }));
            for (int i = 0; i < data.Count; i += 100)
            {
                int n = Math.Min(100, data.Count - i);
                List<byte> b = new List<byte> { 0xF1, (byte)n };
                b.AddRange(data.GetRange(i, n));
                Reply.Enqueue(WithCrc(b));
            }
            Reply.Enqueue(new byte[] { 0xF4 });
        }

        /// <summary>
        /// Entry codes of list N.
        /// </summary>
        List<byte> Codes(int n)
        {
            List<byte> res = new List<byte>();
            foreach (string v in D.All("sub" + n))
                foreach (string c in Words(v))
                    res.Add(Convert.ToByte(c, 16));
            return res;
        }

        /// <summary>
        /// The values of list N in the given line ("N / values"), each as its type wants; 0x0B
        /// entries are big-endian in archive records and little-endian in current values.
        /// </summary>
        List<byte> Values(int n, string vals, bool archive)
        {
            List<byte> res = new List<byte>();
            List<byte> codes = Codes(n);
            string[] v = Words(vals);
            for (int i = 0; i < codes.Count; i++)
            {
                if ((codes[i] & 0x0F) == 0x0D)
                    res.AddRange(BitConverter.GetBytes(short.Parse(v[i])));
                else if ((codes[i] & 0x0F) == 0x0B)
                {
                    byte[] b = BitConverter.GetBytes(int.Parse(v[i]));
                    if (archive)
                        Array.Reverse(b);
                    res.AddRange(b);
                }
                else
                    res.AddRange(BitConverter.GetBytes(float.Parse(v[i], CultureInfo.InvariantCulture)));
            }
            return res;
        }

        /// <summary>
        /// The 4-byte date of a record: year - 2000, month, day, hour (older versions put the
        /// hour first in hourly records).
        /// </summary>
        byte[] Stamp(DateTime t, bool hourly)
        {
            if (Version < 4 && hourly)
                return new byte[] { (byte)t.Hour, (byte)t.Month, (byte)t.Day, 0 };
            return new byte[] { (byte)(t.Year - 2000), (byte)t.Month, (byte)t.Day, (byte)t.Hour };
        }

        /// <summary>
        /// List number of a survey or archive request: subsystem register 0x85 + 16 * (N - 1) in
        /// version 4, the flat list (base 5 or 37) before.
        /// </summary>
        static int List(byte reg)
        {
            return reg >= 0x85 ? (reg - 0x85) / 16 + 1 : 0;
        }

        static byte[] Date(string s, int len)
        {
            byte[] b;
            if (s.IndexOf('-') < 0)
                b = Array.ConvertAll(Words(s), byte.Parse);
            else
            {
                DateTime t = Time(s);
                b = new byte[] { (byte)(t.Year - 2000), (byte)t.Month, (byte)t.Day, (byte)t.Hour, (byte)t.Minute, (byte)t.Second };
            }
            Array.Resize(ref b, len);
            return b;
        }

        /// <summary>
        /// The answer data for the request in Header and Blocks. Read answers carry their values
        /// from data byte 7 on.
        /// </summary>
        List<byte> Data()
        {
            List<byte> d = new List<byte>(new byte[7]);
            byte[] p = Blocks.Count > 0 ? Blocks[0] : new byte[0];
            if (p.Length == 0)
                return new List<byte>();
            if (p[0] == 3 && p[1] == 69 && p[2] == 79)
            {
                foreach (string s in Words(D["serial"]))
                    d.Add(byte.Parse(s));
                d.AddRange(Date(D["firmware"], 3));
            }
            else if (p[0] == 3 && p[1] == 53 && p[2] == 37)
                d.Add((byte)(D["monthly"] == "archive" ? 4 : 0));
            else if (p[0] == 3 && p[1] == 53 && p[2] == 32)
                d.AddRange(Date(D["configured"], 3));
            else if (p[0] == 3 && p[1] == 21)
                d.AddRange(Date(D["clock"], 6));
            else if (p[0] == 3 && p[1] == 37)
            {
                // current values: one record of every list, stamped with the clock
                d[5] = 1;
                d.AddRange(Stamp(Time(D["clock"]), false));
                foreach (string l in D.All("current"))
                {
                    string[] s = l.Split('/');
                    d.AddRange(Values(int.Parse(s[0].Trim()), s[1], false));
                }
            }
            else if (p[0] == 2 && Blocks.Count == 1)
            {
                // survey: count at byte 1, codes two bytes apart from byte 2
                List<byte> codes = Codes(List(p[1]));
                d = new List<byte> { 0, (byte)codes.Count };
                foreach (byte c in codes)
                    d.AddRange(new byte[] { c, 0 });
            }
            else if (p[0] == 2)
            {
                int list = List(p[1]);
                string key = p[2] == 26 ? "hour" : p[2] == 27 ? "day" : "month";
                int count = 0;
                foreach (string l in D.All(key))
                {
                    string[] s = l.Split('/');
                    if (int.Parse(s[1].Trim()) != list)
                        continue;
                    d.AddRange(Stamp(Time(s[0].Trim()), key == "hour"));
                    d.AddRange(Values(list, s[2], true));
                    count++;
                }
                d[5] = (byte)count;
                d[6] = (byte)(count >> 8);
            }
            else
                return new List<byte>();
            return d;
        }
    }
}
