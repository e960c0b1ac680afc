// Stands in for the KARAT-520 heat meter over ModBus RTU (PriborKarat520): serial and firmware date, record maxima and current indexes, archive records, event log, current values, clock.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MeterStandIn
{
    /// <summary>
    /// Data file: address; serial (8 characters); firmware (date); clock (device time); max (ring
    /// sizes of the hourly, daily, monthly, yearly archive and the log); current ("hours run,
    /// fault bits, V1, V2, V"); records "hour = yyyy-MM-dd HH:00 / hours fault V1 V2", "day",
    /// "month", "year" (dated yyyy-MM-dd) and "log = yyyy-MM-dd HH:00 / text", oldest first.
    /// Hours run and V are floats, the fault bits an integer, V1 and V2 doubles; all low byte first
    /// in wire order (the driver reads with function 0x1F).
    /// Registers: 0x101 serial (bytes 0..7) and firmware date (day, month, year-2000 at 9..11);
    /// 0x102 the ring sizes and 0x1002 the current indexes (one word each, in the order above; the
    /// index is the slot the next record goes to); 0x1000 the current values; 0x62 the clock (hour,
    /// day, month, year-2000, minute, second); 0x2000/0x3000/0x4000/0x5000/0x6000 + slot the
    /// hourly/daily/monthly/yearly record or log message (hour, day, month, year-2000, then the
    /// values or the text); a slot with no record is zeros. "refuse = register" (4 hex digits,
    /// repeated): that register is answered with ModBus exception 4 (device failure).
    /// </summary>
    public class Karat520 : IMeter
    {
        static readonly string[] Kinds = { "hour", "day", "month", "year", "log" };
        readonly MeterData D;

        public Karat520(MeterData d)
        {
            D = d;
        }

        static DateTime Time(string s)
        {
            return DateTime.Parse(s, CultureInfo.InvariantCulture);
        }

        static string[] Split(string s)
        {
            return s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        static double Num(string s)
        {
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Hours run (float), fault bits (int), then doubles and a last float when there are five.
        /// </summary>
        static byte[] Values(string[] v)
        {
            List<byte> b = new List<byte>();
            b.AddRange(BitConverter.GetBytes((float)Num(v[0])));
            b.AddRange(BitConverter.GetBytes(int.Parse(v[1])));
            b.AddRange(BitConverter.GetBytes(Num(v[2])));
            b.AddRange(BitConverter.GetBytes(Num(v[3])));
            if (v.Length > 4)
                b.AddRange(BitConverter.GetBytes((float)Num(v[4])));
            return b.ToArray();
        }

        static byte[] Words(IEnumerable<int> w)
        {
            List<byte> b = new List<byte>();
            foreach (int x in w)
            {
                b.Add((byte)x);
                b.Add((byte)(x >> 8));
            }
            return b.ToArray();
        }

        byte[] Slot(int kind, int slot)
        {
            byte[] b = new byte[28];
            List<string> recs = D.All(Kinds[kind]);
            if (slot >= recs.Count)
                return b;
            int p = recs[slot].IndexOf('/');
            DateTime t = Time(recs[slot].Substring(0, p).Trim());
            string rest = recs[slot].Substring(p + 1).Trim();
            b[0] = (byte)t.Hour;
            b[1] = (byte)t.Day;
            b[2] = (byte)t.Month;
            b[3] = (byte)(t.Year - 2000);
            byte[] v = kind == 4 ? Encoding.GetEncoding(1251).GetBytes(rest) : Values(Split(rest));
            Array.Copy(v, 0, b, 4, Math.Min(v.Length, b.Length - 4));
            return b;
        }

        public byte[] Answer(byte[] rq)
        {
            if (rq.Length != 8 || !ModBus.CrcOk(rq) || rq[0] != (byte)D.Number("address") || rq[1] != 3)
                return null;
            int reg = rq[2] << 8 | rq[3], count = rq[4] << 8 | rq[5];
            if (D.All("refuse").Contains(reg.ToString("X4")))
                return ModBus.Frame(rq[0], (byte)(rq[1] | 0x80), 4);
            byte[] src;
            if (reg == 0x101)
            {
                src = new byte[20];
                Encoding.ASCII.GetBytes(D["serial"]).CopyTo(src, 0);
                DateTime f = Time(D["firmware"]);
                src[9] = (byte)f.Day;
                src[10] = (byte)f.Month;
                src[11] = (byte)(f.Year - 2000);
            }
            else if (reg == 0x102)
                src = Words(Array.ConvertAll(Split(D["max"]), int.Parse));
            else if (reg == 0x1002)
                src = Words(Array.ConvertAll(Kinds, k => D.All(k).Count));
            else if (reg == 0x1000)
                src = Values(Split(D["current"]));
            else if (reg == 0x62)
            {
                DateTime c = Time(D["clock"]);
                src = new byte[] { (byte)c.Hour, (byte)c.Day, (byte)c.Month, (byte)(c.Year - 2000), (byte)c.Minute, (byte)c.Second, 0, 0 };
            }
            else if (reg >= 0x2000 && reg < 0x7000)
                src = Slot(reg / 0x1000 - 2, reg % 0x1000);
            else
                return null;
            return ModBus.Registers(rq[0], src, count);
        }
    }
}
