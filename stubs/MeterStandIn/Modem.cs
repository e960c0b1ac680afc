// Stands in for a plain dial-up modem (Modem_Device) in front of the meter: AT commands, numeric result codes.
using System;
using System.Collections.Generic;
using System.Text;

namespace MeterStandIn
{
    /// <summary>
    /// Data file: phone (the number it answers), dial (the numeric result code of a dial to that
    /// number: 1 CONNECT, 3 NO CARRIER, 7 BUSY, 8 NO ANSWER, ...; repeated, the dials take them in
    /// turn and the last one stays). Other AT commands answer 0 (OK);
    /// after CONNECT the bytes go to the meter until "+++".
    /// </summary>
    public class Modem : IMeter
    {
        readonly IMeter Meter;
        readonly MeterData D;
        bool Online;
        int Dials;

        public Modem(IMeter meter, MeterData d)
        {
            Meter = meter;
            D = d;
        }

        static byte[] Code(string code)
        {
            return Encoding.ASCII.GetBytes(code + "\r");
        }

        public byte[] Answer(byte[] rq)
        {
            string text = Encoding.ASCII.GetString(rq);
            if (Online)
            {
                if (text != "+++")
                    return Meter.Answer(rq);
                Online = false;
                return Code("0");
            }
            string cmd = text.Trim().ToUpperInvariant();
            if (!cmd.StartsWith("AT"))
                return null;
            if (!cmd.StartsWith("ATD"))
                return Code("0");
            if (cmd.Substring(3).TrimStart('T', 'P') != D["phone"])
                return Code("3");
            List<string> Codes = D.All("dial");
            string Result = Codes[Math.Min(Dials++, Codes.Count - 1)];
            Online = Result == "1";
            return Code(Result);
        }
    }
}
