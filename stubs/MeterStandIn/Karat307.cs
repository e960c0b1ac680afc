// Stands in for the KARAT-307 heat meter over ModBus RTU (PriborKarat307): serial, parameter codes and names, current values, archive pointer and records, event log, clock, configuration date.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MeterStandIn
{
    /// <summary>
    /// Data file: address; serial (8 characters); codes (the parameter code list in hex, subsystems
    /// closed by "C0 B0"); "name = code / text" for each code of groups 0x1x..0x5x; current (one
    /// value per code, in list order); clock (device time); config (configuration date); records
    /// "hour = yyyy-MM-dd HH:00 / v ..", "day", "month", "integr", "alarm" (dated yyyy-MM-dd) with one
    /// value per code, and "log = yyyy-MM-dd HH:mm / text". Values are the meter's: code B0 (hours
    /// run, in minutes) and C0 (fault bits) are integers, all others floats; words go in wire order
    /// (the driver reads with function 0x1F).
    /// Registers: 0x101.. the system block (serial at byte 1, the code list at byte 11, ended by
    /// 0xFF); 0x201+n, 0x221+n, 0x301+n, 0x401+n, 0x501+n a 12-register description of parameter
    /// code 0xGn with its name at byte 19, 11, 15, 23, 2; 0x2000 the current values; 0x60 (write)
    /// moves the archive pointers to the first record at or after hour, day, month, year-2000;
    /// 0x00/0x10/0x20/0x30/0x40/0x50 give the record at the pointer of the hourly, daily, monthly,
    /// integrator, daily alarm archive and the log, +5 moves the pointer on first; a record has
    /// minute, hour, day, month, year-2000 at bytes 13..17 and the values (or the log text) from 18,
    /// day 0xFF when there is none. 0x62 the clock (minute, hour, day at 1..3, month at 5, year
    /// at 6..7 low byte first); 0x601 the configuration date (day, month, year-2000 at 1..3).
    /// "refuse = register" (4 hex digits, repeated): that register is answered with ModBus
    /// exception 4 (device failure).
    /// </summary>
    public class Karat307 : IMeter
    {
        static readonly string[] Kinds = { "hour", "day", "month", "integr", "alarm", "log" };
        readonly MeterData D;
        readonly List<byte> Codes = new List<byte>();
        readonly int[] Pointer = new int[Kinds.Length];
        static readonly Encoding Win1251 = Encoding.GetEncoding(1251);

        public Karat307(MeterData d)
        {
            D = d;
            foreach (string s in d["codes"].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                Codes.Add(Convert.ToByte(s, 16));
        }

        static DateTime Time(string s)
        {
            return DateTime.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Records of one kind in file order (time ascending): time and the text after '/'.
        /// </summary>
        List<KeyValuePair<DateTime, string>> Records(int kind)
        {
            List<KeyValuePair<DateTime, string>> res = new List<KeyValuePair<DateTime, string>>();
            foreach (string r in D.All(Kinds[kind]))
            {
                int p = r.IndexOf('/');
                res.Add(new KeyValuePair<DateTime, string>(Time(r.Substring(0, p).Trim()), r.Substring(p + 1).Trim()));
            }
            return res;
        }

        /// <summary>
        /// One value per code, each in 4 bytes at b[at + 4 * i].
        /// </summary>
        void PutValues(byte[] b, int at, string vals)
        {
            string[] v = vals.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < Codes.Count; i++)
            {
                byte[] x = Codes[i] == 0xB0 || Codes[i] == 0xC0 ? BitConverter.GetBytes(int.Parse(v[i]))
                    : BitConverter.GetBytes(float.Parse(v[i], CultureInfo.InvariantCulture));
                x.CopyTo(b, at + 4 * i);
            }
        }

        byte[] SysBlock()
        {
            byte[] b = new byte[80];
            Encoding.ASCII.GetBytes(D["serial"]).CopyTo(b, 1);
            Codes.CopyTo(b, 11);
            b[11 + Codes.Count] = 0xFF;
            return b;
        }

        byte[] Description(int reg)
        {
            int[] bases = { 0x201, 0x221, 0x301, 0x401, 0x501 }, at = { 19, 11, 15, 23, 2 };
            byte[] b = new byte[24];
            for (int g = 0; g < 5; g++)
                if (reg >= bases[g] && reg < bases[g] + 16)
                    foreach (string n in D.All("name"))
                    {
                        string[] p = n.Split('/');
                        if (Convert.ToInt32(p[0].Trim(), 16) == ((g + 1) << 4 | reg - bases[g]))
                        {
                            byte[] t = Win1251.GetBytes(p[1].Trim());
                            Array.Copy(t, 0, b, at[g], Math.Min(t.Length, b.Length - at[g]));
                        }
                    }
            return b;
        }

        /// <summary>
        /// Moves every pointer to the first record at or after the written time (the hour for the
        /// hourly archive and the log, the day for daily ones, the month for monthly ones).
        /// </summary>
        void SetPointers(byte[] rq)
        {
            DateTime t = new DateTime(rq[10] + 2000, rq[9], rq[8], rq[7], 0, 0);
            for (int k = 0; k < Kinds.Length; k++)
            {
                DateTime from = k == 0 || k == 5 ? t : k == 2 || k == 3 ? new DateTime(t.Year, t.Month, 1) : t.Date;
                List<KeyValuePair<DateTime, string>> r = Records(k);
                Pointer[k] = 0;
                while (Pointer[k] < r.Count && r[Pointer[k]].Key < from)
                    Pointer[k]++;
            }
        }

        byte[] Record(int kind)
        {
            byte[] b = new byte[240];
            List<KeyValuePair<DateTime, string>> r = Records(kind);
            if (Pointer[kind] >= r.Count)
            {
                b[15] = 0xFF;
                return b;
            }
            DateTime t = r[Pointer[kind]].Key;
            b[13] = (byte)t.Minute;
            b[14] = (byte)t.Hour;
            b[15] = (byte)t.Day;
            b[16] = (byte)t.Month;
            b[17] = (byte)(t.Year - 2000);
            if (kind == 5)
                Win1251.GetBytes(r[Pointer[kind]].Value).CopyTo(b, 18);
            else
                PutValues(b, 18, r[Pointer[kind]].Value);
            return b;
        }

        public byte[] Answer(byte[] rq)
        {
            if (!ModBus.CrcOk(rq) || rq[0] != (byte)D.Number("address"))
                return null;
            int reg = rq[2] << 8 | rq[3], count = rq[4] << 8 | rq[5];
            if (D.All("refuse").Contains(reg.ToString("X4")))
                return ModBus.Frame(rq[0], (byte)(rq[1] | 0x80), 4);
            if (rq.Length == 13 && rq[1] == 0x10 && reg == 0x60 && count == 2)
            {
                SetPointers(rq);
                return ModBus.Frame(rq[0], 0x10, rq[2], rq[3], rq[4], rq[5]);
            }
            if (rq.Length != 8 || rq[1] != 3)
                return null;
            byte[] src;
            if (reg == 0x101 || reg == 0x106)
            {
                src = new byte[count * 2];
                Array.Copy(SysBlock(), (reg - 0x101) * 2, src, 0, src.Length);
            }
            else if (reg >= 0x201 && reg < 0x600 && count == 12)
                src = Description(reg);
            else if (reg == 0x2000)
            {
                src = new byte[240];
                PutValues(src, 0, D["current"]);
            }
            else if (reg < 0x60 && reg % 16 == 0 && reg / 16 < Kinds.Length)
                src = Record(reg / 16);
            else if (reg < 0x60 && reg % 16 == 5 && reg / 16 < Kinds.Length)
            {
                Pointer[reg / 16]++;
                src = Record(reg / 16);
            }
            else if (reg == 0x62)
            {
                DateTime c = Time(D["clock"]);
                src = new byte[] { (byte)c.Second, (byte)c.Minute, (byte)c.Hour, (byte)c.Day, (byte)c.DayOfWeek, (byte)c.Month, (byte)c.Year, (byte)(c.Year >> 8) };
            }
            else if (reg == 0x601)
            {
                DateTime c = Time(D["config"]);
                src = new byte[] { 0, (byte)c.Day, (byte)c.Month, (byte)(c.Year - 2000) };
            }
            else
                return null;
            return ModBus.Registers(rq[0], src, count);
        }
    }
}
