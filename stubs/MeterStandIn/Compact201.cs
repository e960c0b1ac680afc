// Stands in for the KARAT-Компакт-201 heat meter over M-Bus (PriborKaratCompact201): a cycle of ten RSP_UD telegrams.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace MeterStandIn
{
    /// <summary>
    /// M-Bus framing: short frames 10 C A CS 16, long frames 68 L L 68 C A CI data CS 16 (CS the
    /// byte sum from C on), the single E5 acknowledgement; and the record data types.
    /// </summary>
    public static class MBus
    {
        /// <summary>
        /// C field of a request (short or long frame) whose checksum and address are right, else -1.
        /// Long frames (SND_UD) give 0x100 + C.
        /// </summary>
        public static int Request(byte[] r, int addr)
        {
            if (r.Length == 5 && r[0] == 0x10 && r[4] == 0x16 && (byte)(r[1] + r[2]) == r[3] && r[2] == addr)
                return r[1];
            if (r.Length >= 9 && r[0] == 0x68 && r[3] == 0x68 && r[1] == r[2] && r.Length == r[1] + 6
                && r[r.Length - 1] == 0x16 && Sum(r, 4, r[1]) == r[r.Length - 2] && r[5] == addr)
                return 0x100 + r[4];
            return -1;
        }

        static byte Sum(byte[] b, int from, int count)
        {
            byte s = 0;
            for (int i = from; i < from + count; i++)
                s += b[i];
            return s;
        }

        /// <summary>
        /// RSP_UD long frame with CI 0x72: fixed header (ID as 8 BCD digits, manufacturer's three
        /// letters, version, medium heat, access number, status, signature), then the records.
        /// </summary>
        public static byte[] Respond(int addr, string serial, string manuf, byte access, List<byte> records)
        {
            List<byte> b = new List<byte> { 0x08, (byte)addr, 0x72 };
            b.AddRange(Bcd(long.Parse(serial), 4));
            int m = (manuf[0] - 64) << 10 | (manuf[1] - 64) << 5 | (manuf[2] - 64);
            b.AddRange(new byte[] { (byte)m, (byte)(m >> 8), 0x01, 0x04, access, 0x00, 0x00, 0x00 });
            b.AddRange(records);
            List<byte> f = new List<byte> { 0x68, (byte)b.Count, (byte)b.Count, 0x68 };
            f.AddRange(b);
            f.Add(Sum(b.ToArray(), 0, b.Count));
            f.Add(0x16);
            return f.ToArray();
        }

        public static byte[] Bcd(long v, int n)
        {
            byte[] b = new byte[n];
            for (int i = 0; i < n; i++, v /= 100)
                b[i] = (byte)(v % 10 | (v / 10 % 10) << 4);
            return b;
        }

        public static byte[] Int(long v, int n)
        {
            byte[] b = new byte[n];
            for (int i = 0; i < n; i++)
                b[i] = (byte)(v >> 8 * i);
            return b;
        }

        /// <summary>
        /// Type G date (day, month, year in 7 bits split 3 + 4) and type F date-time (minute, hour, then G).
        /// </summary>
        public static byte[] DateG(DateTime t)
        {
            int y = t.Year % 100;
            return new byte[] { (byte)(t.Day | (y & 7) << 5), (byte)(t.Month | (y >> 3) << 4) };
        }

        public static byte[] DateF(DateTime t)
        {
            byte[] g = DateG(t);
            return new byte[] { (byte)t.Minute, (byte)t.Hour, g[0], g[1] };
        }

        /// <summary>
        /// Records "key = time / v v ..." of the data file, newest first.
        /// </summary>
        public static List<KeyValuePair<DateTime, double[]>> Archive(MeterData d, string key)
        {
            List<KeyValuePair<DateTime, double[]>> res = new List<KeyValuePair<DateTime, double[]>>();
            foreach (string r in d.All(key))
            {
                string[] p = r.Split('/');
                string[] v = p[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                res.Add(new KeyValuePair<DateTime, double[]>(DateTime.Parse(p[0].Trim(), CultureInfo.InvariantCulture),
                    Array.ConvertAll(v, x => double.Parse(x, CultureInfo.InvariantCulture))));
            }
            res.Sort((a, b) => b.Key.CompareTo(a.Key));
            return res;
        }

        public static long Round(double v)
        {
            return (long)Math.Round(v);
        }
    }

    /// <summary>
    /// Data file: address; serial (8 digits); clock; unit (energy unit: kWh, VIF 0x06, or MJ, VIF
    /// 0x0E); current values energy (in unit), volume (m³, sent in litres), tsupply, treturn, dt (°C,
    /// sent in 0.1 °C), flow (m³/h, sent in l/h), tariff1 (energy of tariff 1, BCD) and errors;
    /// or instead of tariff1 and errors optime (hours run, VIF 0x26) and actuality (s, VIF 0x74,
    /// sent last), and instead of dt pressure (bar, VIF 0x69, sent in
    /// 0.01 bar), so that telegram 1 keeps its length;
    /// archives "month = date / Q V", "day = date / Q V", "hour = date time / Q", "in2 month", "in2 day",
    /// "in3 month", "in3 day" = date / V.
    /// Telegram 1 (L = 0x46) holds the serial and the current values. Telegrams 2..10: monthly Q,
    /// monthly V, daily Q, daily V, hourly Q, input 2 monthly and daily V, input 3 monthly and
    /// daily V, each as: date of the newest record, date of the one before, the serial, then one
    /// value record per storage number 1, 2, ... (newest first). All but the last end with 0x1F
    /// (more telegrams follow). A REQ_UD2 with its FCB toggled gives the next telegram, with the
    /// same FCB the last one again; after the last comes the first. "hangup = n" (repeated): the
    /// meter hangs up at its n-th request (counted from its start) instead of answering.
    /// </summary>
    public class Compact201 : IMeter
    {
        readonly MeterData D;
        readonly int Addr;
        int Next, LastFcb = -1, Count;
        byte[] Last;

        public Compact201(MeterData d)
        {
            D = d;
            Addr = int.Parse(d["address"]);
        }

        byte EnergyVif
        {
            get { return (byte)(D["unit"] == "MJ" ? 0x0E : 0x06); }
        }

        public byte[] Answer(byte[] request)
        {
            if (D.All("hangup").Contains((++Count).ToString()))
                throw new IOException("hang up");
            int c = MBus.Request(request, Addr);
            if (c >= 0x100)
                return new byte[] { 0xE5 };
            if ((c & 0xCF) != 0x4B)
                return null;
            int fcb = c >> 5 & 1;
            if (fcb != LastFcb || Last == null)
            {
                Last = Telegram(Next);
                Next = (Next + 1) % 10;
                LastFcb = fcb;
            }
            return Last;
        }

        List<byte> Rec(params byte[] b)
        {
            return new List<byte>(b);
        }

        byte[] Telegram(int n)
        {
            List<byte> r = new List<byte> { 0x0C, 0x78 };
            r.AddRange(MBus.Bcd(long.Parse(D["serial"]), 4));
            if (n == 0)
            {
                r.AddRange(Rec(0x04, 0x6D));
                r.AddRange(MBus.DateF(DateTime.Parse(D["clock"], CultureInfo.InvariantCulture)));
                bool Run = D.All("optime").Count > 0;
                r.AddRange(Rec(0x04, EnergyVif));
                r.AddRange(MBus.Int(MBus.Round(D.Number("energy")), 4));
                r.AddRange(Rec(0x04, 0x13));
                r.AddRange(MBus.Int(MBus.Round(D.Number("volume") * 1000), 4));
                if (Run)
                {
                    r.AddRange(Rec(0x04, 0x26));
                    r.AddRange(MBus.Int(MBus.Round(D.Number("optime")), 4));
                }
                else
                {
                    r.AddRange(Rec(0x8C, 0x10, EnergyVif));
                    r.AddRange(MBus.Bcd(MBus.Round(D.Number("tariff1")), 4));
                }
                r.AddRange(Rec(0x02, 0x5A));
                r.AddRange(MBus.Int(MBus.Round(D.Number("tsupply") * 10), 2));
                r.AddRange(Rec(0x02, 0x5E));
                r.AddRange(MBus.Int(MBus.Round(D.Number("treturn") * 10), 2));
                bool Press = D.All("pressure").Count > 0;
                r.AddRange(Rec(0x02, Press ? (byte)0x69 : (byte)0x62));
                r.AddRange(MBus.Int(MBus.Round(D.Number(Press ? "pressure" : "dt") * (Press ? 100 : 10)), 2));
                r.AddRange(Rec(0x04, 0x3B));
                r.AddRange(MBus.Int(MBus.Round(D.Number("flow") * 1000), 4));
                if (Run)
                {
                    r.AddRange(Rec(0x04, 0x74));
                    r.AddRange(MBus.Int(MBus.Round(D.Number("actuality")), 4));
                }
                else
                {
                    r.AddRange(Rec(0x02, 0xFD, 0x17));
                    r.AddRange(MBus.Int(MBus.Round(D.Number("errors")), 2));
                }
            }
            else
            {
                string[] Keys = { "month", "month", "day", "day", "hour", "in2 month", "in2 day", "in3 month", "in3 day" };
                List<KeyValuePair<DateTime, double[]>> a = MBus.Archive(D, Keys[n - 1]);
                bool Energy = n == 1 || n == 3 || n == 5;
                // the date records go first (storage number 0), the serial in between
                List<byte> recs = new List<byte>();
                for (int i = 0; i < 2; i++)
                {
                    recs.AddRange(n == 5 ? Rec(0x04, 0x6D) : Rec(0x02, 0x6C));
                    recs.AddRange(n == 5 ? MBus.DateF(a[i].Key) : MBus.DateG(a[i].Key));
                }
                recs.AddRange(r);
                for (int s = 1; s <= a.Count; s++)
                {
                    double v = Energy ? a[s - 1].Value[0] : a[s - 1].Value[n == 2 || n == 4 ? 1 : 0] * 1000;
                    recs.AddRange(Rec((byte)(0x84 | (s & 1) << 6), (byte)(s >> 1), Energy ? EnergyVif : (byte)0x13));
                    recs.AddRange(MBus.Int(MBus.Round(v), 4));
                }
                r = recs;
            }
            if (n < 9)
                r.Add(0x1F);
            return MBus.Respond(Addr, D["serial"], "KAR", (byte)n, r);
        }
    }
}
