// Stands in for the radio pulse counter over the Simple protocol (PriborRCounter): serial, inputs, counters, hourly and daily archive pages, clock.
using System;
using System.Collections.Generic;

namespace MeterStandIn
{
    /// <summary>
    /// Data file: that of RadioCounter. An answer is a length byte, then the radio header (to
    /// 0xFF, from the address, identifier 0: one packet) and the data, no checksum; words and
    /// counters low byte first.
    /// Data of "addr 3 01 rr 00 n" (system block from register 0x01rr, n registers): a byte count,
    /// then the block from byte (rr-1)*2: serial (BCD) at 0..3, day record count at 6, input mask
    /// at 8, archive start time and date words at 10..13.
    /// Data of "addr 3 02 pp ... n" (n values of page pp): a byte count, the page number, then one
    /// 32-bit value per fitted input (RadioCounter's pages); a refused page is not answered.
    /// Data of "addr FF 82": state byte, time word, date word.
    /// </summary>
    public class RCounter : RadioCounter
    {
        public RCounter(MeterData d) : base(d)
        {
        }

        static void Put16(List<byte> b, int v)
        {
            b.Add((byte)v);
            b.Add((byte)(v >> 8));
        }

        List<byte> SysBlock()
        {
            List<byte> b = new List<byte>();
            int serial = Convert.ToInt32(D["serial"], 16);
            Put16(b, serial >> 16);
            Put16(b, serial);
            Put16(b, 0);
            Put16(b, Days());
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
            string[] vals = PageValues(page);
            List<byte> b = new List<byte>();
            for (int i = 0; i < Inputs.Count; i++)
            {
                uint v = vals == null ? 0 : uint.Parse(vals[i]);
                Put16(b, (int)v);
                Put16(b, (int)(v >> 16));
            }
            return b;
        }

        public override byte[] Answer(byte[] rq)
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
                if (Refused(rq[3]))
                    return null;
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
