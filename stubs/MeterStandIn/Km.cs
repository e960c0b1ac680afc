// Stands in for the KM meter (PriborKM) over ModBus RTU: serial number, inputs and output.
using System;
using System.Text;

namespace MeterStandIn
{
    /// <summary>
    /// Data file: address, serial (6 characters: holding registers 1..3, two characters each,
    /// first one high), "input" repeated once per input and "output" repeated once per output,
    /// 0 or 1 each, packed one bit per input from bit 0 of the first data byte (ModBus functions
    /// 2 and 1). A read past the inputs or outputs listed gets exception 2 (illegal data address).
    /// </summary>
    public class Km : IMeter
    {
        readonly MeterData D;

        public Km(MeterData d)
        {
            D = d;
        }

        public byte[] Answer(byte[] rq)
        {
            if (rq.Length != 8 || !ModBus.CrcOk(rq) || rq[0] != (byte)D.Number("address"))
                return null;
            int start = rq[2] << 8 | rq[3], count = rq[4] << 8 | rq[5];
            byte[] data;
            switch (rq[1])
            {
                case 3:
                    data = new byte[count * 2];
                    Array.Copy(Encoding.ASCII.GetBytes(D["serial"].PadRight(6)), (start - 1) * 2, data, 0, data.Length);
                    break;
                case 2:
                case 1:
                    data = new byte[(count + 7) / 8];
                    var vals = D.All(rq[1] == 2 ? "input" : "output");
                    if (start + count > vals.Count)
                        return ModBus.Frame(rq[0], (byte)(rq[1] | 0x80), 2);
                    for (int i = 0; i < count; i++)
                        data[i / 8] |= (byte)(byte.Parse(vals[start + i]) << (i % 8));
                    break;
                default:
                    return null;
            }
            byte[] body = new byte[3 + data.Length];
            body[0] = rq[0];
            body[1] = rq[1];
            body[2] = (byte)data.Length;
            data.CopyTo(body, 3);
            return ModBus.Frame(body);
        }
    }
}
