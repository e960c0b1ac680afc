// Stands in for the Эльф heat meter over ModBus RTU (PriborElf): serial, subsystem names, current values, archive records, clock and dates.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MeterStandIn
{
    /// <summary>
    /// Data file: address; serial (8 byte values, e.g. "1 2 3 4 5 6 7 8"); monthly ("archive" or
    /// "integrator": the kind of the monthly archive); "sub1".."sub6" (names of slots 2..9, at most
    /// 4 characters, "-" for an empty slot; a missing key is an absent subsystem); clock
    /// (yyyy-MM-dd HH:mm:ss); firmware and configured (yyyy-MM-dd); "current = N / v0 .. v9" per
    /// subsystem N, and archive records "hour = yyyy-MM-dd HH:00 / N / v0 .. v9", "day = ..." and
    /// "month = ..." in the same form, one line per subsystem. Slot 0 (reason of idle time) is an
    /// integer, the other slots are floats.
    /// Registers go out high byte first; the driver stores them low byte first (floats then read
    /// little-endian), except for the name reads. Holding registers 0..6 select what the window of
    /// input registers 0x100.. shows: data byte 7 is the selector (9 current values, 26/27/28 the
    /// archives from the date in bytes 0..3), byte 13 is 0x10 for the subsystem names.
    /// Each read of an archive window moves on to the next record; past the last one the year
    /// byte is 255. "garble = N" (repeatable): reads from input register N answer with a wrong
    /// checksum.
    /// </summary>
    public class Elf : IMeter
    {
        readonly MeterData D;
        byte[] Select = new byte[14];
        int Next;

        public Elf(MeterData d)
        {
            D = d;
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
        /// Register bytes as the driver stores them (low byte first) turned into wire order.
        /// </summary>
        static byte[] Wire(byte[] stored)
        {
            byte[] res = new byte[stored.Length];
            for (int i = 0; i + 1 < stored.Length; i += 2)
            {
                res[i] = stored[i + 1];
                res[i + 1] = stored[i];
            }
            return res;
        }

        /// <summary>
        /// The 240-byte window in stored order: month, year - 2000, hour, day, then 40 bytes per
        /// subsystem, 4 per slot (slot 0 a word-swapped big-endian integer, others floats).
        /// </summary>
        static byte[] Values(DateTime t, List<string[]> subs)
        {
            byte[] b = new byte[4 + 6 * 40];
            b[0] = (byte)t.Month;
            b[1] = (byte)(t.Year - 2000);
            b[2] = (byte)t.Hour;
            b[3] = (byte)t.Day;
            foreach (string[] s in subs)
            {
                int at = 4 + (int.Parse(s[0]) - 1) * 40;
                string[] v = Words(s[1]);
                uint r = uint.Parse(v[0]);
                b[at] = (byte)(r >> 16);
                b[at + 1] = (byte)(r >> 24);
                b[at + 2] = (byte)r;
                b[at + 3] = (byte)(r >> 8);
                for (int i = 1; i < v.Length; i++)
                    BitConverter.GetBytes(float.Parse(v[i], CultureInfo.InvariantCulture)).CopyTo(b, at + i * 4);
            }
            byte[] res = new byte[240];
            Array.Copy(b, res, 240);
            return res;
        }

        /// <summary>
        /// "N / values" lines of one key whose time part (if any) is t.
        /// </summary>
        List<string[]> Subs(string key, DateTime? t)
        {
            List<string[]> res = new List<string[]>();
            foreach (string l in D.All(key))
            {
                string[] p = l.Split('/');
                if (t == null)
                    res.Add(new[] { p[0].Trim(), p[1] });
                else if (Time(p[0].Trim()) == t)
                    res.Add(new[] { p[1].Trim(), p[2] });
            }
            return res;
        }

        /// <summary>
        /// Record times of an archive, oldest first, from the start time on (hourly to the hour,
        /// the others to the day).
        /// </summary>
        List<DateTime> Records(string key, DateTime from)
        {
            List<DateTime> res = new List<DateTime>();
            foreach (string l in D.All(key))
            {
                DateTime t = Time(l.Split('/')[0].Trim());
                if (!res.Contains(t) && (key == "hour" ? t >= from : t.Date >= from.Date))
                    res.Add(t);
            }
            res.Sort();
            return res;
        }

        byte[] Window()
        {
            if (Select[13] == 0x10)
            {
                byte[] n = new byte[240];
                for (int s = 0; s < 6; s++)
                {
                    List<string> v = D.All("sub" + (s + 1));
                    if (v.Count == 0)
                        continue;
                    string[] names = Words(v[0]);
                    for (int i = 0; i < names.Length; i++)
                        if (names[i] != "-")
                            Encoding.ASCII.GetBytes(names[i]).CopyTo(n, 4 + s * 40 + 8 + i * 4);
                }
                return n;
            }
            if (Select[7] == 9)
                return Wire(Values(Time(D["clock"]), Subs("current", null)));
            string key = Select[7] == 26 ? "hour" : Select[7] == 27 ? "day" : "month";
            List<DateTime> recs = Records(key, new DateTime(2000 + Select[0], Select[1], Select[2], Select[3], 0, 0));
            if (Next >= recs.Count)
            {
                byte[] end = new byte[240];
                end[0] = 255;
                return end;
            }
            DateTime t = recs[Next++];
            return Wire(Values(t, Subs(key, t)));
        }

        static byte[] Date(string s)
        {
            DateTime t = Time(s);
            return new byte[] { (byte)(t.Year - 2000), (byte)t.Month, (byte)t.Day, 0 };
        }

        public byte[] Answer(byte[] rq)
        {
            if (rq.Length < 8 || !ModBus.CrcOk(rq) || rq[0] != (byte)D.Number("address"))
                return null;
            int start = rq[2] << 8 | rq[3], count = rq[4] << 8 | rq[5];
            if (rq[1] == 0x10 && start == 0 && count == 7 && rq[6] == 14 && rq.Length == 23)
            {
                Array.Copy(rq, 7, Select, 0, 14);
                Next = 0;
                return ModBus.Frame(rq[0], 0x10, rq[2], rq[3], rq[4], rq[5]);
            }
            if (rq[1] != 4 || rq.Length != 8)
                return null;
            byte[] data;
            if (start == 834)
            {
                byte[] b = new byte[42];
                string[] s = Words(D["serial"]);
                for (int i = 0; i < 8; i++)
                    b[i] = byte.Parse(s[i]);
                // monthly archive flag: bit 2 of stored byte 41
                if (D["monthly"] == "archive")
                    b[41] = 4;
                data = Wire(b);
            }
            else if (start == 0)
            {
                DateTime t = Time(D["clock"]);
                data = new byte[] { (byte)(t.Year - 2000), (byte)t.Month, (byte)t.Day, (byte)t.Hour, (byte)t.Minute, (byte)t.Second };
            }
            else if (start == 0x400)
                data = Wire(Date(D["firmware"]));
            else if (start == 0x34F)
                data = Wire(Date(D["configured"]));
            else if (start >= 0x100 && start < 0x178)
                data = Window();
            else
                return null;
            int from = start >= 0x100 && start < 0x178 ? (start - 0x100) * 2 : 0;
            byte[] body = new byte[3 + count * 2];
            body[0] = rq[0];
            body[1] = 4;
            body[2] = (byte)(count * 2);
            Array.Copy(data, from, body, 3, Math.Min(count * 2, data.Length - from));
            byte[] frame = ModBus.Frame(body);
            if (D.All("garble").Contains(start.ToString()))
                frame[frame.Length - 1] ^= 0xFF;
            return frame;
        }
    }
}
