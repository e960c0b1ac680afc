// Stands in for the SET-4TM electricity meter (PriborSET4TM) in its ModBus-like RTU exchange (ModBusProtocol, reply function 8).
using System;
using System.Globalization;

namespace MeterStandIn
{
    /// <summary>
    /// Data file: address, serial (a number), constant (imp/kWh: 5000, 25000, 1250 or 6250; the meter sends
    /// its code 0..3), "energy" (four pulse counts since reset: A+ A- R+ R-) and "yesterday" (the same four
    /// for the previous day). Replies carry no function byte: address, data, CRC. "garble = bytes"
    /// (repeatable): answers to requests whose bytes after the address start with these values have
    /// their second data byte flipped, as line noise would, so their checksum fails.
    /// </summary>
    public class Set4tm : IMeter
    {
        static readonly int[] Constants = { 5000, 25000, 1250, 6250 };
        readonly MeterData D;

        public Set4tm(MeterData d)
        {
            D = d;
        }

        public byte[] Answer(byte[] rq)
        {
            if (rq.Length < 4 || !ModBus.CrcOk(rq) || rq[0] != (byte)D.Number("address"))
                return null;
            byte[] data;
            switch (rq[1])
            {
                case 0: // link test
                case 1: // access password
                    data = new byte[1];
                    break;
                case 8:
                    if (rq[2] == 0) // serial (4 bytes) and the make date (3 bytes, not read by the driver)
                    {
                        data = new byte[7];
                        Put(data, 0, uint.Parse(D["serial"]));
                    }
                    else if (rq[2] == 0x12) // variant: the low nibble of the second byte is the constant's code
                    {
                        data = new byte[3];
                        data[1] = (byte)Array.IndexOf(Constants, (int)D.Number("constant"));
                    }
                    else
                        return null;
                    break;
                case 5: // energies: the high nibble of byte 2 is the array (0 since reset, 5 the previous day)
                    string key = rq[2] == 0 ? "energy" : rq[2] == 0x50 ? "yesterday" : null;
                    if (key == null)
                        return null;
                    string[] counts = D[key].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    data = new byte[16];
                    for (int i = 0; i < 4; i++)
                        Put(data, i * 4, uint.Parse(counts[i], CultureInfo.InvariantCulture));
                    break;
                default:
                    return null;
            }
            byte[] body = new byte[1 + data.Length];
            body[0] = rq[0];
            data.CopyTo(body, 1);
            byte[] frame = ModBus.Frame(body);
            // the request's bytes after the address, before its CRC
            if (D.All("garble").Exists(g => MeterData.Starts(new ArraySegment<byte>(rq, 1, rq.Length - 3), g)))
                frame[2] ^= 0xFF;
            return frame;
        }

        static void Put(byte[] buf, int pos, uint v)
        {
            buf[pos] = (byte)(v >> 24);
            buf[pos + 1] = (byte)(v >> 16);
            buf[pos + 2] = (byte)(v >> 8);
            buf[pos + 3] = (byte)v;
        }
    }
}
