// Meter stand-in: plays one meter on 127.0.0.1 so that the program's real drivers can poll it over
// TCP. The meter's values come from a small text data file (MeterData); each meter type decodes the
// driver's requests and encodes its answers in that device's protocol (IMeter).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MeterStandIn
{
    /// <summary>
    /// One meter: takes a request frame, gives the answer frame (null: no answer).
    /// </summary>
    public interface IMeter
    {
        byte[] Answer(byte[] request);
    }

    /// <summary>
    /// A meter that speaks unprompted while the line is quiet (an XModem receiver's 'C'). Over TCP,
    /// Idle is asked every 50 ms of quiet (null: say nothing), and the meter takes its input as a
    /// byte stream: each chunk is handed over as it arrives, without the 50 ms framing.
    /// </summary>
    public interface IIdleMeter : IMeter
    {
        byte[] Idle();
    }

    /// <summary>
    /// The data file: "key = value" lines, '#' starts a comment. Keys may repeat (archive records).
    /// </summary>
    public class MeterData
    {
        public readonly List<KeyValuePair<string, string>> Lines = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Whether the bytes start with the byte values of a data line such as "garble = 8 18".
        /// </summary>
        public static bool Starts(IList<byte> bytes, string line)
        {
            string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length > bytes.Count)
                return false;
            for (int i = 0; i < w.Length; i++)
                if (bytes[i] != byte.Parse(w[i]))
                    return false;
            return true;
        }

        public MeterData(string path)
        {
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Split('#')[0].Trim();
                int eq = line.IndexOf('=');
                if (eq > 0)
                    Lines.Add(new KeyValuePair<string, string>(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
            }
        }

        public string this[string key]
        {
            get
            {
                foreach (KeyValuePair<string, string> l in Lines)
                    if (l.Key == key)
                        return l.Value;
                throw new KeyNotFoundException("No '" + key + "' in the data file");
            }
        }

        public double Number(string key)
        {
            return double.Parse(this[key], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// All values of a repeated key, in file order.
        /// </summary>
        public List<string> All(string key)
        {
            List<string> res = new List<string>();
            foreach (KeyValuePair<string, string> l in Lines)
                if (l.Key == key)
                    res.Add(l.Value);
            return res;
        }
    }

    /// <summary>
    /// ModBus RTU framing: address, function, data, CRC-16 (0xA001) low byte first.
    /// </summary>
    public static class ModBus
    {
        public static ushort Crc(byte[] buf, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= buf[i];
                for (int b = 0; b < 8; b++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        public static bool CrcOk(byte[] frame)
        {
            return frame.Length > 2 && Crc(frame, frame.Length - 2) == (frame[frame.Length - 2] | frame[frame.Length - 1] << 8);
        }

        public static byte[] Frame(params byte[] body)
        {
            byte[] res = new byte[body.Length + 2];
            body.CopyTo(res, 0);
            ushort crc = Crc(body, body.Length);
            res[body.Length] = (byte)crc;
            res[body.Length + 1] = (byte)(crc >> 8);
            return res;
        }

        /// <summary>
        /// The framed answer to a read of count holding registers (function 3): the registers'
        /// bytes from src, zero past its end.
        /// </summary>
        public static byte[] Registers(byte address, byte[] src, int count)
        {
            byte[] body = new byte[3 + count * 2];
            body[0] = address;
            body[1] = 3;
            body[2] = (byte)(count * 2);
            Array.Copy(src, 0, body, 3, Math.Min(src.Length, count * 2));
            return Frame(body);
        }
    }

    public class StandIn
    {
        readonly IMeter Meter;
        TcpListener Listener;
        public int Port;

        public StandIn(IMeter meter)
        {
            Meter = meter;
        }

        /// <summary>
        /// Listens on 127.0.0.1:port (0: a free port) and answers each connection on its own thread.
        /// </summary>
        public int Start(int port)
        {
            Listener = new TcpListener(IPAddress.Loopback, port);
            Listener.Start();
            Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
            Thread t = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient c = Listener.AcceptTcpClient();
                        Thread s = new Thread(() => Serve(c));
                        s.IsBackground = true;
                        s.Start();
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            });
            t.IsBackground = true;
            t.Start();
            return Port;
        }

        public void Stop()
        {
            Calling = false;
            if (Listener != null)
                Listener.Stop();
            if (Serial != null)
                Serial.Close();
        }

        volatile bool Calling;

        /// <summary>
        /// Call-back modem: connects to the program's GPRS server on 127.0.0.1:port, sends the last
        /// ten digits of the phone number as byte values 0..9 (what ClassTCPServer reads), then answers
        /// as the meter on that socket. Calls again when the program hangs up, or after 50 s quiet.
        /// </summary>
        public void CallBack(int port, string phone)
        {
            string digits = "";
            foreach (char ch in phone)
                if (char.IsDigit(ch))
                    digits += ch;
            byte[] num = new byte[10];
            for (int i = 0; i < 10; i++)
                num[i] = (byte)(digits[digits.Length - 10 + i] - '0');
            Calling = true;
            Thread t = new Thread(() =>
            {
                while (Calling)
                {
                    try
                    {
                        TcpClient c = new TcpClient("127.0.0.1", port);
                        c.ReceiveTimeout = 50000;
                        c.GetStream().Write(num, 0, num.Length);
                        Serve(c);
                    }
                    catch (SocketException) { }
                    Thread.Sleep(1000);
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// A request is the bytes that arrive until the line has been quiet for 50 ms.
        /// </summary>
        public void Serve(TcpClient c)
        {
            using (c)
            {
                NetworkStream s = c.GetStream();
                try
                {
                    while (true)
                    {
                        List<byte> req = new List<byte>();
                        IIdleMeter idle = Meter as IIdleMeter;
                        while (idle != null && !WaitData(c, 50))
                        {
                            if (c.Client.Poll(0, SelectMode.SelectRead) && c.Available == 0)
                                throw new IOException("closed");
                            byte[] say = idle.Idle();
                            if (say != null)
                                s.Write(say, 0, say.Length);
                        }
                        req.Add(ReadOne(s));
                        while (c.Available > 0 || idle == null && WaitData(c, 50))
                            req.Add(ReadOne(s));
                        byte[] ans = Meter.Answer(req.ToArray());
                        if (ans != null)
                            s.Write(ans, 0, ans.Length);
                    }
                }
                catch (IOException) { }
            }
        }

        SerialPort Serial;

        /// <summary>
        /// Answers on a serial device instead (or the far end of a pty pair made by socat), on its
        /// own thread.
        /// </summary>
        public void StartSerial(string path)
        {
            Serial = new SerialPort(path, 9600);
            Serial.Open();
            Thread t = new Thread(() => Serve(Serial.BaseStream));
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// The same on a stream that can time out: a request ends after 50 ms without a byte.
        /// </summary>
        public void Serve(Stream s)
        {
            try
            {
                while (true)
                {
                    List<byte> req = new List<byte>();
                    s.ReadTimeout = Timeout.Infinite;
                    req.Add(ReadOne(s));
                    s.ReadTimeout = 50;
                    try
                    {
                        while (true)
                            req.Add(ReadOne(s));
                    }
                    catch (TimeoutException) { }
                    byte[] ans = Meter.Answer(req.ToArray());
                    if (ans != null)
                        s.Write(ans, 0, ans.Length);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        static bool WaitData(TcpClient c, int ms)
        {
            return c.Client.Poll(ms * 1000, SelectMode.SelectRead) && c.Available > 0;
        }

        static byte ReadOne(Stream s)
        {
            int b = s.ReadByte();
            if (b < 0)
                throw new IOException("closed");
            return (byte)b;
        }
    }

    public static class Meters
    {
        /// <summary>
        /// The meter that the data file's "type" names.
        /// </summary>
        public static IMeter Create(MeterData d)
        {
            switch (d["type"])
            {
                case "SET4TM": return new Set4tm(d);
                case "KM": return new Km(d);
                case "Karat307": return new Karat307(d);
                case "Karat520": return new Karat520(d);
                case "RCounterMB": return new RCounterMB(d);
                case "RCounter": return new RCounter(d);
                case "Karat": case "Karat2001": case "KaratM": return Karat.Create(d);
                case "Compact": return new Compact(d);
                case "Compact201": return new Compact201(d);
                case "Elf": return new Elf(d);
                case "ElfUSP1": return new ElfUSP1(d);
                default:
                    throw new ArgumentException("Unknown meter type " + d["type"]);
            }
        }
    }

    static class Program
    {
        /// <summary>
        /// MeterStandIn DATAFILE PORT, or MeterStandIn DATAFILE --callback PORT (calls the program's
        /// GPRS server with the data file's "phone"), or MeterStandIn DATAFILE --serial PATH (a serial
        /// device, e.g. one end of `socat pty,link=A,raw,echo=0 pty,link=B,raw,echo=0`; with "dial"
        /// in the data file a modem answers in front of the meter).
        /// </summary>
        static void Main(string[] args)
        {
            MeterData d = new MeterData(args[0]);
            StandIn s = new StandIn(d.All("dial").Count > 0 ? new Modem(Meters.Create(d), d) : Meters.Create(d));
            if (args[1] == "--serial")
            {
                s.StartSerial(args[2]);
                Console.WriteLine("Meter stand-in on " + args[2]);
            }
            else if (args[1] == "--callback")
            {
                s.CallBack(int.Parse(args[2]), d["phone"]);
                Console.WriteLine("Meter stand-in calling 127.0.0.1:" + args[2] + " as " + d["phone"]);
            }
            else
                Console.WriteLine("Meter stand-in on 127.0.0.1:" + s.Start(int.Parse(args[1])));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
