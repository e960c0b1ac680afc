// Stands in for the KARAT-Компакт heat meter (Engelmann make) over M-Bus (PriborKaratCompact): one RSP_UD telegram and two archive memory blocks.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MeterStandIn
{
    /// <summary>
    /// Data file: address; serial (8 digits); clock; energy (kWh, VIF 0x06, integrator), volume (m³,
    /// sent in litres, integrator), tsupply, treturn, dt (°C, sent in 0.1 °C), flow (m³/h, sent in l/h);
    /// "month = date / V Q" with V in 0.1 m³ units (m³ × 10) and Q in kWh, up to 18 records.
    /// REQ_UD2 gives the telegram (manufacturer EFE). The manufacturer's read command (SND_UD, CI
    /// 0x51, data 0F lo hi n 00) answers RSP_UD with a memory block of 14-byte month records (type G
    /// date, V, Q as 32-bit integers, 4 bytes unused): address 0x0190 gives 28 bytes of other data
    /// (zero here) then the 8 newest months, address 0x021C the 10 months before them; a slot
    /// with no record is zeros.
    /// </summary>
    public class Compact : IMeter
    {
        readonly MeterData D;
        readonly int Addr;

        public Compact(MeterData d)
        {
            D = d;
            Addr = int.Parse(d["address"]);
        }

        public byte[] Answer(byte[] request)
        {
            int c = MBus.Request(request, Addr);
            if (c < 0)
                return null;
            List<byte> r = new List<byte>();
            if (c >= 0x100)
            {
                if (request[6] != 0x51 || request[7] != 0x0F)
                    return new byte[] { 0xE5 };
                int at = request[8] | request[9] << 8;
                List<KeyValuePair<DateTime, double[]>> a = MBus.Archive(D, "month");
                int from = at == 0x0190 ? 0 : 8, count = at == 0x0190 ? 8 : 10;
                if (at == 0x0190)
                    r.AddRange(new byte[28]);
                for (int i = from; i < from + count; i++)
                {
                    if (i >= a.Count)
                    {
                        r.AddRange(new byte[14]);
                        continue;
                    }
                    r.AddRange(MBus.DateG(a[i].Key));
                    r.AddRange(MBus.Int(MBus.Round(a[i].Value[0] * 10), 4));
                    r.AddRange(MBus.Int(MBus.Round(a[i].Value[1]), 4));
                    r.AddRange(new byte[4]);
                }
                return MBus.Respond(Addr, D["serial"], "EFE", 0, r);
            }
            if ((c & 0xCF) != 0x4B)
                return null;
            r.AddRange(new byte[] { 0x04, 0x6D });
            r.AddRange(MBus.DateF(DateTime.Parse(D["clock"], CultureInfo.InvariantCulture)));
            r.AddRange(new byte[] { 0x04, 0x06 });
            r.AddRange(MBus.Int(MBus.Round(D.Number("energy")), 4));
            r.AddRange(new byte[] { 0x04, 0x13 });
            r.AddRange(MBus.Int(MBus.Round(D.Number("volume") * 1000), 4));
            r.AddRange(new byte[] { 0x02, 0x5A });
            r.AddRange(MBus.Int(MBus.Round(D.Number("tsupply") * 10), 2));
            r.AddRange(new byte[] { 0x02, 0x5E });
            r.AddRange(MBus.Int(MBus.Round(D.Number("treturn") * 10), 2));
            r.AddRange(new byte[] { 0x02, 0x62 });
            r.AddRange(MBus.Int(MBus.Round(D.Number("dt") * 10), 2));
            r.AddRange(new byte[] { 0x04, 0x3B });
            r.AddRange(MBus.Int(MBus.Round(D.Number("flow") * 1000), 4));
            return MBus.Respond(Addr, D["serial"], "EFE", 0, r);
        }
    }
}
