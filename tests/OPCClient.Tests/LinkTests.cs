using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MeterStandIn;
using WelviDex.TallaRen;
using WelviDex.TreeLogic;
using Xunit;

namespace OPCClient.Tests
{
    /// <summary>
    /// The KM meter behind a serial link: a socat pty pair joins the program's serial port to the
    /// stand-in (needs stubs/PtyLines preloaded, as .ci/run does); the radio counter behind the USB
    /// radio module (the FTDI stand-in) over the Simple protocol.
    /// </summary>
    public class LinkTests
    {
        static readonly string[] Km = { "type = KM", "address = 5", "serial = KM1234",
            "input = 1", "input = 0", "input = 1", "input = 1", "output = 1",
            "phone = 84951234567", "dial = 1" };

        /// <summary>
        /// A pty pair: the program opens Port, the stand-in (with a modem in front if asked) the other end.
        /// </summary>
        class Line : IDisposable
        {
            readonly string Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            readonly Process Socat;
            readonly StandIn Meter;
            public readonly string Port;

            public Line(bool modem, string[] data)
            {
                Directory.CreateDirectory(Dir);
                Port = Path.Combine(Dir, "prog");
                string far = Path.Combine(Dir, "meter");
                Socat = Process.Start(new ProcessStartInfo("socat", "pty,link=" + Port + ",raw,echo=0 pty,link=" + far + ",raw,echo=0") { UseShellExecute = false });
                for (int i = 0; i < 100 && !(File.Exists(Port) && File.Exists(far)); i++)
                    Thread.Sleep(20);
                string file = Path.Combine(Dir, "data");
                File.WriteAllLines(file, data);
                MeterData d = new MeterData(file);
                Meter = new StandIn(modem ? new Modem(Meters.Create(d), d) : Meters.Create(d));
                try
                {
                    Meter.StartSerial(far);
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }

            public void Dispose()
            {
                Meter.Stop();
                Socat.Kill();
                Socat.WaitForExit();
                Directory.Delete(Dir, true);
            }
        }

        static TreeData Add(Poll p, ConnType tConn, string port)
        {
            ConnParam cParam = new ConnParam();
            cParam.PrbType = PriborType.KM;
            cParam.ProtType = ProtocolType.ModBus;
            cParam.tConn = tConn;
            cParam.ComPort = port;
            cParam.BaudRate = 9600;
            cParam.TelNum = "84951234567";
            cParam.ModemInit = "ATE0V0";
            cParam.PriborAddr = 5;
            return p.Project.CPForm.CFormProj.AddDevice(cParam);
        }

        /// <summary>
        /// Configured and polled; the third input reads 1.
        /// </summary>
        static void AddsAndPolls(ConnType tConn, bool modem)
        {
            using (Poll p = new Poll(Km))
            using (Line l = new Line(modem, Km))
            {
                TreeData Dev = Add(p, tConn, l.Port);
                Assert.Equal("КМ (KM1234)", Dev.Name);
                p.ReadCur(Dev);
                DataTable T = p.Values((TreeData)((TreeData)Dev.Items[0]).Items[2]);
                Assert.Single(T.Rows);
                Assert.Equal(1, Convert.ToDouble(T.Rows[0]["Value"]));
            }
        }

        [Fact]
        public void ComPort()
        {
            AddsAndPolls(ConnType.ComPort, false);
        }

        [Fact]
        public void Radio485()
        {
            AddsAndPolls(ConnType.RadioConn485, false);
        }

        /// <summary>
        /// The radio counter (Simple protocol) behind the USB radio module: configured, and its
        /// counters polled, though another meter's packet (address 9) is heard before each answer.
        /// </summary>
        [Fact]
        public void UsbRadio()
        {
            using (Poll p = new Poll(RCounterSimpleTests.Lines("RCounter", new DateTime(2026, 1, 2, 3, 4, 6), new DateTime(2026, 1, 1))))
            {
                FTD2XX_NET.FTDI.Meter = "127.0.0.1:" + p.Meter.Port;
                FTD2XX_NET.FTDI.Heard = new byte[] { 8, 0xFF, 9, 0, 0, 0x12, 0x34, 0x56, 0x78 };
                try
                {
                    RCounterSimpleTests.AssertCounters(p, AddRadio(p, 7));
                }
                finally
                {
                    FTD2XX_NET.FTDI.Meter = null;
                    FTD2XX_NET.FTDI.Heard = null;
                }
            }
        }

        /// <summary>
        /// Two radio counters (addresses 7 and 9) behind the one module, polled in one run: each
        /// answers with its own counters.
        /// </summary>
        [Fact]
        public void UsbRadioTwoMeters()
        {
            string[] Second = { "type = RCounter", "address = 9", "serial = 87654321", "inputs = 2",
                "clock = 2026-01-02 03:04:06", "since = 2026-01-01 00:00:00", "current = 4242" };
            StandIn Meter9 = Poll.Play(Second);
            using (Poll p = new Poll("type = RCounter", "address = 7", "serial = 12345678", "inputs = 1",
                "clock = 2026-01-02 03:04:06", "since = 2026-01-01 00:00:00", "current = 70000"))
            {
                FTD2XX_NET.FTDI.Meter = "127.0.0.1:" + p.Meter.Port + ",127.0.0.1:" + Meter9.Port;
                try
                {
                    TreeData Dev7 = AddRadio(p, 7), Dev9 = AddRadio(p, 9);
                    Assert.Equal("Радио-Модуль (87654321)", Dev9.Name);
                    TreeData Cur7 = (TreeData)Dev7.Items[0], Cur9 = (TreeData)Dev9.Items[0];
                    p.Project.cTaskProc.AppendMode = 1;
                    p.Project.cTaskProc.ProcTaskNode(1, Cur7);
                    p.Project.cTaskProc.ProcTaskNode(1, Cur9);
                    p.Project.cTaskProc.ReleaseQue();
                    p.Project.CPForm.CFormProj.StartRead();
                    p.Wait();
                    Assert.Equal(70000, Convert.ToDouble(p.Values((TreeData)Cur7.Items[0]).Rows[0]["Value"]));
                    Assert.Equal(4242, Convert.ToDouble(p.Values((TreeData)Cur9.Items[0]).Rows[0]["Value"]));
                }
                finally
                {
                    FTD2XX_NET.FTDI.Meter = null;
                    Meter9.Stop();
                }
            }
        }

        static TreeData AddRadio(Poll p, int pAddr)
        {
            ConnParam cParam = new ConnParam();
            cParam.PrbType = PriborType.RadioCounter;
            cParam.ProtType = ProtocolType.Simple;
            cParam.tConn = ConnType.RadioConn;
            cParam.RemoteAddr = (uint)pAddr;
            cParam.PriborAddr = pAddr;
            return p.Project.CPForm.CFormProj.AddDevice(cParam);
        }

        [Fact]
        public void Modem()
        {
            AddsAndPolls(ConnType.Modem, true);
        }

        /// <summary>
        /// NO ANSWER (8) to the dial: no device is added, and at once (taken as connected, the meter
        /// requests would wait out their timeouts first). When the modem answers the next dial, the
        /// serial read's second try dials again on the port the failed dial closed, and the device is added.
        /// </summary>
        [Fact]
        public void FailedDial()
        {
            string[] Data = (string[])Km.Clone();
            Data[Data.Length - 1] = "dial = 8";
            using (Poll p = new Poll(Data))
            {
                using (Line l = new Line(true, Data))
                {
                    Stopwatch Time = Stopwatch.StartNew();
                    Assert.Null(Add(p, ConnType.Modem, l.Port));
                    Assert.InRange(Time.Elapsed.TotalSeconds, 0, 10);
                }
                using (Line l = new Line(true, Data.Concat(new[] { "dial = 1" }).ToArray()))
                    Assert.Equal("КМ (KM1234)", Add(p, ConnType.Modem, l.Port).Name);
            }
        }
    }
}
