// Stands in for the KARAT, KARAT-2001 and KARAT-M heat meters (PriborKarat, PriborKarat2001, PriborKaratM) and their request set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MeterStandIn
{
    /// <summary>
    /// The KARAT request set, apart from its framing: the device tree walk (function 0x48), reads
    /// (0x4A: serial, clock, timers, current values, archive rings and their date rings) and
    /// KARAT-M's group reads (0x42). Answer takes the inner request as XModemProtocol carries it
    /// (0, function, length low, length high, n, 3, address, n - 2 path codes) and gives the
    /// answer laid out as the drivers read it: 0, 0x0C, length of the rest (low, high), then the
    /// fields at the offsets each driver reads. The data accessors (Children, Current, Records,
    /// Ring) serve any other framing.
    ///
    /// Data file (type Karat, Karat2001 or KaratM; framing = xmodem, the default, or modbus):
    ///   address; serial (8 characters); clock = yyyy-MM-dd HH:mm
    ///   version, config = yyyy-MM-dd HH:mm: KARAT-2001's timer leaves 0x29 and 0x39
    ///   timers = hex codes of the timer leaves the tree lists (default 09)
    ///   channels = hex channel codes (low nibble the quantity, high nibble the channel - 1)
    ///   subsystem = hex code of KARAT-M's subsystem (default C8)
    ///   current = one value per channel
    ///   hourly, daily, monthly, integrator = yyyy-MM-dd HH:mm | one value per channel
    ///   hourly alarm, daily alarm = yyyy-MM-dd HH:mm | one a/b per channel: a two-byte count
    ///     (shown as a/60) and an error count; on KARAT-M a/u/v: a two-byte time (1/1800 h),
    ///     a unit byte and a value
    ///   (archive lines repeat, oldest first; an archive without lines is not in the tree; the
    ///   time 0000-00-00 00:00 gives a record with zero date bytes)
    ///   newest = ring slot of each archive's newest record (KARAT, KARAT-2001; default the last)
    ///   noise = hex codes of branches whose child lists reach the driver with a wrong CRC (a
    ///     noisy line; XModem)
    ///   refuse = current: KARAT-M's current values group is answered with no data (length 2)
    /// </summary>
    public class Karat
    {
        public const byte UserData = 0x01, Timer = 0x11, TimerM = 0x18, CurrentKind = 0x09, Dates = 0x0E;

        /// <summary>
        /// Archive kinds: their codes under "user data" (or a KARAT-M subsystem) and data keys.
        /// </summary>
        public static readonly byte[] Kinds = { 0x1A, 0x1B, 0x1C, 0x19, 0x5A, 0x5B };
        public static readonly string[] KindKeys = { "hourly", "daily", "monthly", "integrator", "hourly alarm", "daily alarm" };

        public readonly MeterData D;
        public readonly string Type;
        public readonly byte Address, Subsystem;
        public readonly byte[] Channels, Timers;

        public Karat(MeterData d)
        {
            D = d;
            Type = d["type"];
            Address = (byte)d.Number("address");
            Channels = Hex(d["channels"]);
            Timers = Has("timers") ? Hex(d["timers"]) : new byte[] { 0x09 };
            Subsystem = Has("subsystem") ? Hex(d["subsystem"])[0] : (byte)0xC8;
        }

        /// <summary>
        /// The meter with the framing the data file names.
        /// </summary>
        public static IMeter Create(MeterData d)
        {
            string framing = "xmodem";
            foreach (KeyValuePair<string, string> l in d.Lines)
                if (l.Key == "framing")
                    framing = l.Value;
            switch (framing)
            {
                case "xmodem":
                    Karat k = new Karat(d);
                    return new XModem(k.Answer) { Noisy = k.Noisy };
                case "modbus": return new KaratModBus(new Karat(d));
                default:
                    throw new ArgumentException("Unknown KARAT framing " + framing);
            }
        }

        bool Has(string key)
        {
            return D.All(key).Count > 0;
        }

        static byte[] Hex(string s)
        {
            string[] parts = s.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            byte[] res = new byte[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                res[i] = byte.Parse(parts[i], NumberStyles.HexNumber);
            return res;
        }

        /// <summary>
        /// "0000-00-00 00:00" stands for a record whose date bytes are all zero (not a date).
        /// </summary>
        public static DateTime Date(string s)
        {
            if (s.Trim() == "0000-00-00 00:00")
                return DateTime.MinValue;
            return DateTime.ParseExact(s.Trim(), "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        static string[] Fields(string s)
        {
            return s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public bool IsM { get { return Type == "KaratM"; } }

        string KindKey(byte kind)
        {
            int i = Array.IndexOf(Kinds, kind);
            return i < 0 ? null : KindKeys[i];
        }

        public static bool Alarm(byte kind)
        {
            return kind == 0x5A || kind == 0x5B;
        }

        /// <summary>
        /// The children (code, attribute: bit 0 marks a leaf) of the node at path (the codes below
        /// the device); null for an unknown node.
        /// </summary>
        public List<byte[]> Children(byte[] path)
        {
            List<byte[]> res = new List<byte[]>();
            byte top = IsM ? Subsystem : UserData, timer = IsM ? TimerM : Timer;
            if (path.Length == 0)
            {
                res.Add(new byte[] { top, 0 });
                res.Add(new byte[] { timer, 0 });
            }
            else if (path.Length == 1 && path[0] == timer)
                foreach (byte t in Timers)
                    res.Add(new byte[] { t, 1 });
            else if (path.Length == 1 && path[0] == top)
            {
                if (Has("current"))
                    res.Add(new byte[] { CurrentKind, 0 });
                foreach (byte k in Kinds)
                    if (Has(KindKey(k)))
                        res.Add(new byte[] { k, 0 });
            }
            else if (path.Length == 2 && path[0] == top && (path[1] == CurrentKind || KindKey(path[1]) != null))
            {
                foreach (byte ch in Channels)
                    res.Add(new byte[] { ch, 1 });
                if (path[1] != CurrentKind && !IsM)
                    res.Add(new byte[] { Dates, 1 });
            }
            else
                return null;
            return res;
        }

        public float Current(byte ch)
        {
            return float.Parse(Fields(D["current"])[Array.IndexOf(Channels, ch)], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// An archive's records, oldest first: time and the per-channel fields.
        /// </summary>
        public List<KeyValuePair<DateTime, string[]>> Records(byte kind)
        {
            List<KeyValuePair<DateTime, string[]>> res = new List<KeyValuePair<DateTime, string[]>>();
            foreach (string line in D.All(KindKey(kind)))
            {
                string[] p = line.Split('|');
                res.Add(new KeyValuePair<DateTime, string[]>(Date(p[0]), Fields(p[1])));
            }
            return res;
        }

        /// <summary>
        /// KARAT and KARAT-2001 keep each archive in a ring: the slot of record i (oldest first)
        /// when the newest is in slot "newest".
        /// </summary>
        public int Ring(int i, int count, out int newest)
        {
            newest = Has("newest") ? (int)D.Number("newest") % count : count - 1;
            return ((newest - (count - 1 - i)) % count + count) % count;
        }

        static void Float(byte[] buf, int pos, float v)
        {
            byte[] b = BitConverter.GetBytes(v);
            for (int k = 0; k < 4; k++)
                buf[pos + k] = b[3 - k];     // high byte first
        }

        static byte[] Frame(int size)
        {
            byte[] res = new byte[size];
            res[1] = 0x0C;
            res[2] = (byte)(size - 4);
            res[3] = (byte)((size - 4) >> 8);
            return res;
        }

        static void Stamp(byte[] buf, int pos, DateTime t)
        {
            if (t == DateTime.MinValue)
                return;
            buf[pos] = (byte)(t.Year - 2000);
            buf[pos + 1] = (byte)t.Month;
            buf[pos + 2] = (byte)t.Day;
            buf[pos + 3] = (byte)t.Hour;
            buf[pos + 4] = (byte)t.Minute;
        }

        /// <summary>
        /// Answers one inner request in XModemProtocol's form; null: not a request of this meter.
        /// </summary>
        public byte[] Answer(byte[] rq)
        {
            if (rq.Length < 7 || rq[0] != 0 || rq[5] != 3 || rq[6] != Address)
                return null;
            byte[] path = new byte[rq[4] - 2];
            Array.Copy(rq, 7, path, 0, path.Length);
            switch (rq[1])
            {
                case 0x48: return Tree(path);
                case 0x4A: return Read(path);
                case 0x42: return IsM && path.Length == 2 && path[0] == Subsystem ? Group(path[1]) : null;
            }
            return null;
        }

        /// <summary>
        /// Whether the answer to rq goes out with a wrong CRC: a tree request for a branch that
        /// "noise" lists.
        /// </summary>
        public bool Noisy(byte[] rq)
        {
            return Has("noise") && rq[1] == 0x48 && rq[4] > 2 && Array.IndexOf(Hex(D["noise"]), rq[rq[4] + 4]) >= 0;
        }

        byte[] Tree(byte[] path)
        {
            List<byte[]> ch = Children(path);
            if (ch == null)
                return null;
            byte[] res = Frame(6 + 2 * ch.Count);
            res[4] = 0x0C;
            res[5] = (byte)ch.Count;
            for (int i = 0; i < ch.Count; i++)
            {
                res[6 + 2 * i] = ch[i][0];
                res[7 + 2 * i] = ch[i][1];
            }
            return res;
        }

        byte[] Read(byte[] path)
        {
            byte[] res;
            if (path.Length == 3 && path[1] == 0x2F && path[2] == 0x29 && (path[0] == 'A' && !IsM || path[0] == 'H'))
            {
                res = Frame(21);
                if (path[0] == 'A' || IsM)
                    Encoding.ASCII.GetBytes(D["serial"].PadRight(8).Substring(0, 8)).CopyTo(res, 13);
                if (path[0] == 'H')
                {
                    DateTime t = Date(D["clock"]);
                    if (IsM)
                        Stamp(res, 8, t);           // year, month, day, hour at 8..11
                    else
                    {
                        // PriborKarat.GetCurDateTime: month, year, hour, day at 3..6, minute at 8
                        res[3] = (byte)t.Month;
                        res[4] = (byte)(t.Year - 2000);
                        res[5] = (byte)t.Hour;
                        res[6] = (byte)t.Day;
                        res[8] = (byte)t.Minute;
                    }
                }
                return res;
            }
            if (!IsM && path.Length == 2 && path[0] == Timer && Array.IndexOf(Timers, path[1]) >= 0)
            {
                string key = path[1] == 0x29 ? "version" : path[1] == 0x39 ? "config" : "clock";
                res = Frame(18);
                Stamp(res, 13, Date(D[key]));
                return res;
            }
            if (IsM || path.Length != 3 || path[0] != UserData)
                return null;
            if (path[1] == CurrentKind && Array.IndexOf(Channels, path[2]) >= 0)
            {
                res = Frame(18);
                Float(res, 14, Current(path[2]));
                return res;
            }
            string kk = KindKey(path[1]);
            int ch = Array.IndexOf(Channels, path[2]);
            if (kk == null || !Has(kk) || ch < 0 && path[2] != Dates)
                return null;
            List<KeyValuePair<DateTime, string[]>> recs = Records(path[1]);
            int size = path[2] == Dates || !Alarm(path[1]) ? 5 : 3, newest = 0;
            res = Frame(13 + size * recs.Count);
            for (int i = 0; i < recs.Count; i++)
            {
                int pos = 13 + size * Ring(i, recs.Count, out newest);
                if (path[2] == Dates)
                    Stamp(res, pos, recs[i].Key);
                else if (Alarm(path[1]))
                {
                    string[] f = recs[i].Value[ch].Split('/');
                    int count = int.Parse(f[0]);
                    res[pos] = (byte)(count >> 8);
                    res[pos + 1] = (byte)count;
                    res[pos + 2] = byte.Parse(f[1]);
                }
                else
                    Float(res, pos, float.Parse(recs[i].Value[ch], CultureInfo.InvariantCulture));
            }
            res[11] = (byte)newest;
            res[12] = (byte)recs.Count;
            return res;
        }

        /// <summary>
        /// KARAT-M's group read of one kind of the subsystem: the current values (count at 13,
        /// then 5 bytes a channel: value, status) or the archive records (count at 12, then each
        /// record: year, month, day, hour, id, two more bytes on the alarm archives, then a field
        /// per channel: value and status, or on the alarm archives time, unit and value).
        /// </summary>
        byte[] Group(byte kind)
        {
            byte[] res;
            if (kind == CurrentKind)
            {
                if (D.All("refuse").Contains("current"))
                    return Frame(6);
                res = Frame(14 + 5 * Channels.Length);
                res[13] = (byte)Channels.Length;
                for (int i = 0; i < Channels.Length; i++)
                    Float(res, 14 + 5 * i, Current(Channels[i]));
                return res;
            }
            string kk = KindKey(kind);
            if (kk == null || !Has(kk))
                return null;
            List<KeyValuePair<DateTime, string[]>> recs = Records(kind);
            int len = Alarm(kind) ? 7 : 5;
            res = Frame(13 + recs.Count * len * (Channels.Length + 1));
            res[12] = (byte)recs.Count;
            int m = 13;
            foreach (KeyValuePair<DateTime, string[]> r in recs)
            {
                Stamp(res, m, r.Key);
                res[m + 4] = 0;
                m += len;
                for (int i = 0; i < Channels.Length; i++, m += len)
                {
                    if (!Alarm(kind))
                    {
                        Float(res, m, float.Parse(r.Value[i], CultureInfo.InvariantCulture));
                        continue;
                    }
                    string[] f = r.Value[i].Split('/');
                    int time = int.Parse(f[0]);
                    res[m] = (byte)(time >> 8);
                    res[m + 1] = (byte)time;
                    res[m + 2] = byte.Parse(f[1]);
                    Float(res, m + 3, float.Parse(f[2], CultureInfo.InvariantCulture));
                }
            }
            return res;
        }
    }
}
