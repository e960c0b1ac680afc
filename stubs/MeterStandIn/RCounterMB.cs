// Stands in for the radio pulse counter over ModBus RTU (PriborRCounterMB): serial, inputs, status, counters, hourly and daily archive pages, clock.
using System;

namespace MeterStandIn
{
    /// <summary>
    /// Data file: that of RadioCounter. The device sends its words and counters low byte first.
    /// Registers 0x0101.. are the system block; 0x02pp are pages of one 32-bit value per fitted
    /// input; a refused page is answered with exception 02 (illegal data address). Function FF 82
    /// gives the clock as registers (state, time, date).
    /// </summary>
    public class RCounterMB : RadioCounter
    {
        public RCounterMB(MeterData d) : base(d)
        {
        }

        static void Put16(byte[] b, int at, int v)
        {
            b[at] = (byte)v;
            b[at + 1] = (byte)(v >> 8);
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
            b[7] = (byte)Days();
            foreach (int i in Inputs)
                b[10] |= (byte)(1 << (i - 1));
            Put16(b, 12, TimeWord(Since));
            Put16(b, 14, DateWord(Since));
            return b;
        }

        byte[] Page(int page)
        {
            string[] vals = PageValues(page);
            byte[] b = new byte[Inputs.Count * 4];
            for (int i = 0; vals != null && i < Inputs.Count; i++)
            {
                uint v = uint.Parse(vals[i]);
                Put16(b, i * 4, (int)v);
                Put16(b, i * 4 + 2, (int)(v >> 16));
            }
            return b;
        }

        public override byte[] Answer(byte[] rq)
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
            else if (rq.Length == 8 && rq[1] == 3 && rq[2] == 2 && Refused(rq[3]))
                return ModBus.Frame(rq[0], 0x83, 0x02);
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
