// Stands in for the radio pulse counter over ModBus RTU (PriborRCounterMB): serial, inputs, status, counters, hourly and daily archive pages, clock.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MeterStandIn
{
    /// <summary>
    /// Data file: address; serial (8 digits); inputs (fitted input numbers, e.g. "1 3 4"); clock (device
    /// time); since (time the archives start from: records up to it are not valid); current (one counter
    /// per fitted input); "hour = yyyy-MM-dd HH:00 / v v v" and "day = yyyy-MM-dd / v v v" repeated.
    /// The device sends its words and counters low byte first. Registers 0x0101.. are the system
    /// block; 0x02pp are pages of one 32-bit value per fitted input: page 0 the counters, page k
    /// (1..0x7F) the day k-1 days before the clock's date, page 0x80+h the hourly slot of hour h
    /// (the last 24 hours). Function FF 82 gives the clock as registers (state, time, date).
    /// </summary>
    public class RCounterMB : IMeter
    {
        readonly MeterData D;
        readonly DateTime Clock, Since;
        readonly List<int> Inputs = new List<int>();

        public RCounterMB(MeterData d)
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

        static void Put16(byte[] b, int at, int v)
        {
            b[at] = (byte)v;
            b[at + 1] = (byte)(v >> 8);
        }

        /// <summary>
        /// The time word: hour in the top 5 bits, 2-second units since the hour below; the date
        /// word: days since 1 Jan 2012.
        /// </summary>
        static int TimeWord(DateTime t)
        {
            return t.Hour << 11 | (t.Minute * 60 + t.Second) / 2;
        }

        static int DateWord(DateTime t)
        {
            return (t.Date - new DateTime(2012, 1, 1)).Days;
        }

        /// <summary>
        /// Values of a "hour"/"day" record whose time part meets the test.
        /// </summary>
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

        /// <summary>
        /// Bytes of the system block from register 0x0101: serial (BCD) at 2..5, day record count
        /// at 7, input mask at 10, archive start time and date at 12..15.
        /// </summary>
        byte[] SysBlock()
        {
            byte[] b = new byte[32];
            int serial = Convert.ToInt32(D["serial"], 16);
            Put16(b, 2, serial >> 16);
            Put16(b, 4, serial);
            int days = 0;
            foreach (string r in D.All("day"))
                days = Math.Max(days, (Clock.Date - Time(r.Split('/')[0].Trim())).Days + 1);
            b[7] = (byte)days;
            foreach (int i in Inputs)
                b[10] |= (byte)(1 << (i - 1));
            Put16(b, 12, TimeWord(Since));
            Put16(b, 14, DateWord(Since));
            return b;
        }

        byte[] Page(int page)
        {
            string[] vals;
            if (page == 0)
                vals = D["current"].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            else if (page < 0x80)
                vals = Record("day", t => t == Clock.Date.AddDays(1 - page));
            else
                vals = Record("hour", t => t.Hour == page - 0x80 && t <= Clock && t > Clock.AddDays(-1));
            byte[] b = new byte[Inputs.Count * 4];
            for (int i = 0; vals != null && i < Inputs.Count; i++)
            {
                uint v = uint.Parse(vals[i]);
                Put16(b, i * 4, (int)v);
                Put16(b, i * 4 + 2, (int)(v >> 16));
            }
            return b;
        }

        public byte[] Answer(byte[] rq)
        {
            if (!ModBus.CrcOk(rq) || rq[0] != (byte)D.Number("address"))
                return null;
            byte[] data;
            if (rq.Length == 5 && rq[1] == 0xFF && rq[2] == 0x82)
            {
                data = new byte[6];
                int[] regs = { 0, TimeWord(Clock), DateWord(Clock) };
                for (int i = 0; i < 3; i++)
                {
                    data[i * 2] = (byte)(regs[i] >> 8);
                    data[i * 2 + 1] = (byte)regs[i];
                }
            }
            else if (rq.Length == 8 && rq[1] == 3)
            {
                int count = rq[4] << 8 | rq[5];
                byte[] src = rq[2] == 1 ? SysBlock() : Page(rq[3]);
                int from = rq[2] == 1 ? (rq[3] - 1) * 2 : 0;
                data = new byte[count * 2];
                Array.Copy(src, from, data, 0, Math.Min(data.Length, src.Length - from));
            }
            else
                return null;
            byte[] body = new byte[3 + data.Length];
            body[0] = rq[0];
            body[1] = 3;
            body[2] = (byte)data.Length;
            data.CopyTo(body, 3);
            return ModBus.Frame(body);
        }
    }
}
