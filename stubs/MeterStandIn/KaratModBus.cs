// Stands in for the ModBus gateway of the KARAT, KARAT-2001 and KARAT-M meters (KaratCommon.ExecMBXModem: functions 0x70/0x71).
using System;
using System.Collections.Generic;
using System.Text;

namespace MeterStandIn
{
    /// <summary>
    /// The KARAT request set behind the ModBus gateway. Function 0x70 carries the inner request
    /// (address, 0x70, n, n bytes: function, count, path...); the meter keeps the answer and gives
    /// a transfer word (2 data bytes). Function 0x71 (address, 0x71, 5, word, offset, length)
    /// gives a block: word, total length, offset (2 bytes each), the block size (always the
    /// length asked for; the driver stops when fewer bytes are left than that), then the block,
    /// padded with zeros. The inner answers are laid out as the _ModBus drivers read them:
    ///   tree (0x48, level, path padded to 3): 0, 0x0C, count, code/attribute pairs;
    ///   reads (0x4A, n, path): serial (path 'H' / 0x29) and timers (path 0x18, code: the
    ///     clock, version, config at 8..12 as year - 2000, month, day, hour, minute; 0x0F the
    ///     "state" byte at 8);
    ///   group reads (0x42, 2, path, 7 trailer bytes): KARAT and KARAT-2001 path 1, kind, channel:
    ///     a current value (count 1 at 8, the value at 9) or the archive ring as over XModem
    ///     (newest slot at 11, count at 12, records from 13); KARAT-M path subsystem, kind: the
    ///     XModem group answer 5 bytes earlier (current count at 8, archive count at 7).
    /// An inner request the meter has no answer for gets the gateway's error answer (address,
    /// 0xF0, code 2), which ModBusProtocol reads as -2.
    /// Data file: as Karat (framing = modbus), and state = the device state byte; "refuse = hex
    /// bytes" (repeated): an inner request that starts with them is answered with the gateway's
    /// error 0xF0.
    /// </summary>
    public class KaratModBus : IMeter
    {
        readonly Karat K;
        byte[] Pending;
        ushort Word;

        public KaratModBus(Karat k)
        {
            K = k;
        }

        public byte[] Answer(byte[] rq)
        {
            if (!ModBus.CrcOk(rq) || rq[0] != K.Address || rq.Length < 5 || rq[2] > rq.Length - 5)
                return null;
            if (rq[1] == 0x70)
            {
                byte[] inner = new byte[rq[2]];
                Array.Copy(rq, 3, inner, 0, inner.Length);
                if (K.D.All("refuse").Exists(r => BitConverter.ToString(inner).Replace('-', ' ').StartsWith(r)))
                    return ModBus.Frame(K.Address, 0xF0, 1);
                Pending = Inner(inner);
                if (Pending == null)
                    return ModBus.Frame(K.Address, 0xF0, 2);
                Word++;
                return ModBus.Frame(K.Address, 0x70, 2, (byte)(Word >> 8), (byte)Word);
            }
            if (rq[1] != 0x71 || rq[2] != 5 || Pending == null || (rq[3] << 8 | rq[4]) != Word)
                return null;
            int off = rq[5] << 8 | rq[6], len = rq[7];
            byte[] body = new byte[10 + len];
            body[0] = K.Address;
            body[1] = 0x71;
            body[2] = (byte)(7 + len);
            body[3] = (byte)(Word >> 8);
            body[4] = (byte)Word;
            body[5] = (byte)(Pending.Length >> 8);
            body[6] = (byte)Pending.Length;
            body[7] = (byte)(off >> 8);
            body[8] = (byte)off;
            body[9] = (byte)len;
            for (int i = 0; i < len && off + i < Pending.Length; i++)
                body[10 + i] = Pending[off + i];
            return ModBus.Frame(body);
        }

        /// <summary>
        /// The inner request in the XModem form Karat.Answer takes (0x4A or 0x42 with the path).
        /// </summary>
        byte[] XRequest(byte func, byte[] path)
        {
            byte[] res = new byte[7 + path.Length];
            res[1] = func;
            res[2] = (byte)(3 + path.Length);
            res[4] = (byte)(2 + path.Length);
            res[5] = 3;
            res[6] = K.Address;
            path.CopyTo(res, 7);
            return res;
        }

        static byte[] Skip(byte[] a, int n)
        {
            if (a == null)
                return null;
            byte[] res = new byte[a.Length - n];
            Array.Copy(a, n, res, 0, res.Length);
            return res;
        }

        byte[] Inner(byte[] rq)
        {
            if (rq.Length < 2)
                return null;
            byte[] res;
            switch (rq[0])
            {
                case 0x48:
                    if (rq[1] > 3 || rq.Length < 2 + rq[1])
                        return null;
                    byte[] path = new byte[rq[1]];
                    Array.Copy(rq, 2, path, 0, path.Length);
                    List<byte[]> ch = K.Children(path);
                    if (ch == null)
                        return null;
                    res = new byte[3 + 2 * ch.Count];
                    res[1] = 0x0C;
                    res[2] = (byte)ch.Count;
                    for (int i = 0; i < ch.Count; i++)
                    {
                        res[3 + 2 * i] = ch[i][0];
                        res[4 + 2 * i] = ch[i][1];
                    }
                    return res;
                case 0x4A:
                    if (rq.Length == 5 && rq[1] == 3 && rq[2] == 'H' && rq[3] == 0x2F && rq[4] == 0x29)
                    {
                        res = new byte[16];
                        Encoding.ASCII.GetBytes(K.D["serial"].PadRight(8).Substring(0, 8)).CopyTo(res, 8);
                        return res;
                    }
                    if (rq.Length != 4 || rq[1] != 2 || rq[2] != Karat.TimerM)
                        return null;
                    res = new byte[13];
                    if (rq[3] == 0x0F)
                    {
                        res[8] = (byte)K.D.Number("state");
                        return res;
                    }
                    if (Array.IndexOf(K.Timers, rq[3]) < 0)
                        return null;
                    DateTime t = Karat.Date(K.D[rq[3] == 0x29 ? "version" : rq[3] == 0x39 ? "config" : "clock"]);
                    res[8] = (byte)(t.Year - 2000);
                    res[9] = (byte)t.Month;
                    res[10] = (byte)t.Day;
                    res[11] = (byte)t.Hour;
                    res[12] = (byte)t.Minute;
                    return res;
                case 0x42:
                    if (rq[1] != 2 || rq.Length != (K.IsM ? 11 : 12))
                        return null;
                    byte[] p = new byte[rq.Length - 9];
                    Array.Copy(rq, 2, p, 0, p.Length);
                    if (K.IsM)
                        return Skip(K.Answer(XRequest(0x42, p)), 5);
                    if (p[0] != Karat.UserData)
                        return null;
                    if (p[1] != Karat.CurrentKind)
                        return K.Answer(XRequest(0x4A, p));
                    if (Array.IndexOf(K.Channels, p[2]) < 0)
                        return null;
                    res = new byte[14];
                    res[8] = 1;
                    byte[] f = BitConverter.GetBytes(K.Current(p[2]));
                    for (int k = 0; k < 4; k++)
                        res[9 + k] = f[3 - k];     // high byte first
                    return res;
            }
            return null;
        }
    }
}
