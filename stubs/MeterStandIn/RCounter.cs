// Stands in for the radio pulse counter over the Simple protocol (PriborRCounter): serial, inputs, counters, hourly and daily archive pages, clock.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MeterStandIn
{
    /// <summary>
    /// Data file as for RCounterMB: address; serial (8 digits); inputs (fitted input numbers);
    /// clock; since (archive start); current (one counter per fitted input); "hour = ... / v v v"
    /// and "day = ... / v v v" repeated. An answer is a length byte, then the radio header (to
    /// 0xFF, from the address, identifier 0: one packet) and the data, no checksum; words and
    /// counters low byte first.
    /// Data of "addr 3 01 rr 00 n" (system block from register 0x01rr, n registers): a byte count,
    /// then the block from byte (rr-1)*2: serial (BCD) at 0..3, day record count at 6, input mask
    /// at 8, archive start time and date words at 10..13.
    /// Data of "addr 3 02 pp ... n" (n values of page pp): a byte count, the page number, then one
    /// 32-bit value per fitted input: page 0 the counters, 1..0x7F the day pp-1 days before the
    /// clock's date, 0x80+h the hourly slot of hour h (the last 24 hours).
    /// Data of "addr FF 82": state byte, time word, date word.
    /// </summary>
    public class RCounter : IMeter
    {
        readonly MeterData D;
        readonly DateTime Clock, Since;
        readonly List<int> Inputs = new List<int>();

        public RCounter(MeterData d)
        {
            D = d;
            Clock = Time(d["clock"]);
            Since = Time(d["since"]);
            foreach (string s in d["inputs"].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                Inputs.Add(int.Parse(s));
        }

        static DateTime Time(string s)
        {
            return DateTime.Parse(s, CultureInfo.InvariantCulture);
        }

        static void Put16(List<byte> b, int v)
        {
            b.Add((byte)v);
            b.Add((byte)(v >> 8));
        }

        /// <summary>
        /// Hour in the top 5 bits, 2-second units since the hour below; date: days since 1 Jan 2012.
        /// </summary>
        static int TimeWord(DateTime t)
        {
            return t.Hour << 11 | (t.Minute * 60 + t.Second) / 2;
        }

        static int DateWord(DateTime t)
        {
            return (t.Date - new DateTime(2012, 1, 1)).Days;
        }

        string[] Record(string key, Func<DateTime, bool> at)
        {
            foreach (string r in D.All(key))
            {
                string[] p = r.Split('/');
                if (at(Time(p[0].Trim())))
                    return p[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            }
            return null;
        }

        List<byte> SysBlock()
        {
            List<byte> b = new List<byte>();
            int serial = Convert.ToInt32(D["serial"], 16);
            Put16(b, serial >> 16);
            Put16(b, serial);
            int days = 0;
            foreach (string r in D.All("day"))
                days = Math.Max(days, (Clock.Date - Time(r.Split('/')[0].Trim())).Days + 1);
            Put16(b, 0);
            Put16(b, days);
            int mask = 0;
            foreach (int i in Inputs)
                mask |= 1 << (i - 1);
            Put16(b, mask);
            Put16(b, TimeWord(Since));
            Put16(b, DateWord(Since));
            while (b.Count < 32)
                b.Add(0);
            return b;
        }

        List<byte> Page(int page)
        {
            string[] vals;
            if (page == 0)
                vals = D["current"].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            else if (page < 0x80)
                vals = Record("day", t => t == Clock.Date.AddDays(1 - page));
            else
                vals = Record("hour", t => t.Hour == page - 0x80 && t <= Clock && t > Clock.AddDays(-1));
            List<byte> b = new List<byte>();
            for (int i = 0; i < Inputs.Count; i++)
            {
                uint v = vals == null ? 0 : uint.Parse(vals[i]);
                Put16(b, (int)v);
                Put16(b, (int)(v >> 16));
            }
            return b;
        }

        public byte[] Answer(byte[] rq)
        {
            if (rq.Length < 3 || rq[0] != (byte)D.Number("address"))
                return null;
            List<byte> data = new List<byte>();
            if (rq.Length == 3 && rq[1] == 0xFF && rq[2] == 0x82)
            {
                data.Add(0);
                Put16(data, TimeWord(Clock));
                Put16(data, DateWord(Clock));
            }
            else if (rq.Length >= 6 && rq[1] == 3 && rq[2] == 1)
            {
                List<byte> block = SysBlock();
                int count = rq[5] * 2;
                data.Add((byte)count);
                data.AddRange(block.GetRange((rq[3] - 1) * 2, count));
            }
            else if (rq.Length >= 6 && rq[1] == 3 && rq[2] == 2)
            {
                List<byte> page = Page(rq[3]);
                data.Add((byte)(page.Count + 1));
                data.Add(rq[3]);
                data.AddRange(page);
            }
            else
                return null;
            List<byte> ans = new List<byte> { (byte)(data.Count + 3), 0xFF, rq[0], 0 };
            ans.AddRange(data);
            return ans.ToArray();
        }
    }
}
