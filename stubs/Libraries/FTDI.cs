// Stand-in for FTD2XX_NET.FTDI, the driver of the outside FTDI USB chip (the USB radio module).
// With no meter set (FTDI.Meter, or the KARAT_USB_RADIO variable, "host:port") the driver lists no
// device and every call on a closed device answers FT_DEVICE_NOT_OPENED. With one, it plays the
// module "KARAT USB RADIO" as FTDIUtil drives it in bit-bang mode: the radio chip's register frames
// (config select low) and FIFO byte frames (data select low), the chip's IRQ line, and the air: a
// packet sent (TX mode) goes, without its length byte, to the meter stand-ins over TCP, and the first
// answer (already a radio packet: length, header, data) is received when the module is back in RX mode,
// after the packet of another sender if one is set (FTDI.Heard): one packet each time RX mode is set.
// Only the members the program calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS { FT_OK, FT_INVALID_HANDLE, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED, FT_IO_ERROR }

        public class FT_DEVICE_INFO_NODE
        {
            public uint Flags;
            public uint ID;
            public string SerialNumber;
            public string Description;
        }

        /// <summary>
        /// "host:port" of the meter behind the module (several: comma-separated); null: no module attached.
        /// </summary>
        public static string Meter = Environment.GetEnvironmentVariable("KARAT_USB_RADIO");

        /// <summary>
        /// A packet of another sender (length, header, data) heard on air before each answer; null: none.
        /// </summary>
        public static byte[] Heard;

        const string Name = "KARAT USB RADIO";
        // Pins: SDO out, SDI in, SCK, config select, data select, IRQ in.
        const byte SDO = 0x10, SDI = 0x08, CSC = 0x01, CSD = 0x40, IRQ = 0x20;

        // One module on the machine, whichever handle drives it.
        static readonly object Lock = new object();
        static readonly List<byte> Samples = new List<byte>();
        static readonly byte[] Regs = new byte[32];
        static readonly List<byte> TxFifo = new List<byte>();
        static readonly Queue<byte> RxFifo = new Queue<byte>();
        static readonly Queue<byte[]> OnAir = new Queue<byte[]>();
        static bool Irq;
        static readonly Dictionary<string, TcpClient> Links = new Dictionary<string, TcpClient>();

        bool opened;

        FT_STATUS IfOpen() { return opened ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED; }

        public FT_STATUS GetLibraryVersion(ref uint version) { version = 0x00030200; return FT_STATUS.FT_OK; }
        public FT_STATUS GetNumberOfDevices(ref uint count) { count = Meter == null ? 0u : 1u; return FT_STATUS.FT_OK; }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] list)
        {
            if (Meter != null && list.Length > 0)
                list[0] = new FT_DEVICE_INFO_NODE { Description = Name, SerialNumber = "KR000001" };
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByDescription(string description)
        {
            if (Meter == null || description != Name)
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            opened = true;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS CyclePort() { return IfOpen(); }
        public FT_STATUS Rescan() { return FT_STATUS.FT_OK; }
        public FT_STATUS Close() { opened = false; return FT_STATUS.FT_OK; }
        public FT_STATUS SetBaudRate(uint baud) { return IfOpen(); }
        public FT_STATUS SetLatency(byte latency) { return IfOpen(); }
        public FT_STATUS SetBitMode(byte mask, byte mode) { return IfOpen(); }
        public FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout) { return IfOpen(); }

        /// <summary>
        /// Mask bit 1 drops the pin samples not yet read.
        /// </summary>
        public FT_STATUS Purge(uint mask)
        {
            lock (Lock)
                if ((mask & 1) != 0)
                    Samples.Clear();
            return IfOpen();
        }

        public FT_STATUS GetPinStates(ref byte pins)
        {
            pins = Irq ? IRQ : (byte)0;
            return IfOpen();
        }

        public FT_STATUS GetRxBytesAvailable(ref uint count)
        {
            lock (Lock)
                count = opened ? (uint)Samples.Count : 0;
            return IfOpen();
        }

        public FT_STATUS Read(byte[] buffer, uint count, ref uint read)
        {
            read = 0;
            if (!opened)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            lock (Lock)
            {
                read = (uint)Math.Min(count, Samples.Count);
                Samples.CopyTo(0, buffer, 0, (int)read);
                Samples.RemoveRange(0, (int)read);
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Write(byte[] buffer, int count, ref uint written) { return Write(buffer, (uint)count, ref written); }

        /// <summary>
        /// Each byte written sets the pins once and gives back one pin sample.
        /// </summary>
        public FT_STATUS Write(byte[] buffer, uint count, ref uint written)
        {
            written = 0;
            if (!opened)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            lock (Lock)
            {
                byte[] samples = new byte[count];
                for (int i = 0; i < count; i++)
                    samples[i] = (byte)(buffer[i] & ~(SDI | IRQ));
                if (count >= 34 && (buffer[1] & CSC) == 0)
                    Register(buffer, samples);
                else if (count >= 18 && (buffer[1] & CSD) == 0)
                    Fifo(buffer, samples);
                Samples.AddRange(samples);
            }
            written = count;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Register frame: SDO at 3 set for a read, address bits 4..0 at 5, 7, .. 13, data bits 7..0
        /// at 17, 19, .. 31; a read answers data bit 7-k on SDI at sample 19 + 2k.
        /// </summary>
        static void Register(byte[] frame, byte[] samples)
        {
            int addr = 0, data = 0;
            for (int k = 0; k < 5; k++)
                addr = addr << 1 | ((frame[5 + 2 * k] & SDO) != 0 ? 1 : 0);
            for (int k = 0; k < 8; k++)
                data = data << 1 | ((frame[17 + 2 * k] & SDO) != 0 ? 1 : 0);
            if ((frame[3] & SDO) != 0)
            {
                for (int k = 0; k < 8; k++)
                    if ((Regs[addr] & (0x80 >> k)) != 0)
                        samples[19 + 2 * k] |= SDI;
                return;
            }
            Regs[addr] = (byte)data;
            if (addr != 0)
                return;
            int mode = data >> 5;
            if (mode == 4)
            {
                // TX: the FIFO goes on air; the flag says it went.
                byte[] packet = TxFifo.ToArray();
                TxFifo.Clear();
                OnAir.Clear();
                byte[] answer = null;
                foreach (string m in Meter.Split(','))
                    if (answer == null && packet.Length > 1)
                        answer = Exchange(m.Trim(), packet, 1, Math.Min(packet[0], packet.Length - 1));
                if (answer != null && Heard != null)
                    OnAir.Enqueue(Heard);
                if (answer != null)
                    OnAir.Enqueue(answer);
                Irq = true;
            }
            else if (mode == 3)
            {
                // RX: the next packet on air fills the FIFO and raises the flag.
                RxFifo.Clear();
                if (OnAir.Count > 0)
                    foreach (byte b in OnAir.Dequeue())
                        RxFifo.Enqueue(b);
                Irq = RxFifo.Count > 0;
            }
        }

        /// <summary>
        /// FIFO byte frame: bits 7..0 on SDO at 1, 3, .. 15 (written in FIFO write mode, register
        /// 0x1F bit 6 clear); read back bit 7-k on SDI at sample 3 + 2k. The flag stays up while
        /// received bytes remain.
        /// </summary>
        static void Fifo(byte[] frame, byte[] samples)
        {
            if ((Regs[0x1F] & 0x40) == 0)
            {
                int data = 0;
                for (int k = 0; k < 8; k++)
                    data = data << 1 | ((frame[1 + 2 * k] & SDO) != 0 ? 1 : 0);
                TxFifo.Add((byte)data);
                return;
            }
            byte b = RxFifo.Count > 0 ? RxFifo.Dequeue() : (byte)0;
            Irq = RxFifo.Count > 0;
            for (int k = 0; k < 8; k++)
                if ((b & (0x80 >> k)) != 0)
                    samples[3 + 2 * k] |= SDI;
        }

        /// <summary>
        /// Sends the packet's data to one meter, and takes its answer: the bytes until 100 ms of
        /// quiet, or null after 1 s of none.
        /// </summary>
        static byte[] Exchange(string meter, byte[] buf, int from, int count)
        {
            try
            {
                TcpClient Link;
                if (!Links.TryGetValue(meter, out Link) || !Link.Connected)
                {
                    string[] hp = meter.Split(':');
                    Links[meter] = Link = new TcpClient(hp[0], int.Parse(hp[1]));
                }
                NetworkStream s = Link.GetStream();
                s.Write(buf, from, count);
                List<byte> ans = new List<byte>();
                int wait = 1000;
                while (Link.Client.Poll(wait * 1000, SelectMode.SelectRead) && Link.Available > 0)
                {
                    byte[] b = new byte[Link.Available];
                    ans.AddRange(new ArraySegment<byte>(b, 0, s.Read(b, 0, b.Length)));
                    wait = 100;
                }
                return ans.Count > 0 ? ans.ToArray() : null;
            }
            catch (IOException) { }
            catch (SocketException) { }
            return null;
        }
    }
}
