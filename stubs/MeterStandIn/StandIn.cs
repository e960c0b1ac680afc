// Meter stand-in: plays one meter on 127.0.0.1 so that the program's real drivers can poll it over
// TCP. The meter's values come from a small text data file (MeterData); each meter type decodes the
// driver's requests and encodes its answers in that device's protocol (IMeter).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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
    /// The data file: "key = value" lines, '#' starts a comment. Keys may repeat (archive records).
    /// </summary>
    public class MeterData
    {
        public readonly List<KeyValuePair<string, string>> Lines = new List<KeyValuePair<string, string>>();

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
            Listener.Stop();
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
                        req.Add(ReadOne(s));
                        while (c.Available > 0 || WaitData(c, 50))
                            req.Add(ReadOne(s));
                        byte[] ans = Meter.Answer(req.ToArray());
                        if (ans != null)
                            s.Write(ans, 0, ans.Length);
                    }
                }
                catch (IOException) { }
            }
        }

        static bool WaitData(TcpClient c, int ms)
        {
            return c.Client.Poll(ms * 1000, SelectMode.SelectRead) && c.Available > 0;
        }

        static byte ReadOne(NetworkStream s)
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
                case "RCounterMB": return new RCounterMB(d);
                default:
                    throw new ArgumentException("Unknown meter type " + d["type"]);
            }
        }
    }

    static class Program
    {
        /// <summary>
        /// MeterStandIn DATAFILE PORT
        /// </summary>
        static void Main(string[] args)
        {
            StandIn s = new StandIn(Meters.Create(new MeterData(args[0])));
            Console.WriteLine("Meter stand-in on 127.0.0.1:" + s.Start(int.Parse(args[1])));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
