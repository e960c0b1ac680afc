using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using WelviDex.TallaRen;
using WelviDex.TreeLogic;
using Xunit;

namespace OPCClient.Tests
{
    /// <summary>
    /// A radio counter behind a GPRS modem that calls the program's server and sends its number.
    /// </summary>
    public class GprsTests
    {
        /// <summary>
        /// A free port for the GPRS server, which the first GPRS device starts and which outlives
        /// the project.
        /// </summary>
        static readonly int ServerPort = FreePort();

        static int FreePort()
        {
            TcpListener Free = new TcpListener(IPAddress.Loopback, 0);
            Free.Start();
            int Port = ((IPEndPoint)Free.LocalEndpoint).Port;
            Free.Stop();
            return Port;
        }

        /// <summary>
        /// The radio counter at address 7 behind the GPRS modem 89161234567 (GPRSType: 1 dials it,
        /// 2 waits for its call).
        /// </summary>
        static ConnParam Gprs(Poll p, int pType, int pWait)
        {
            p.Main.CProjectLib.nTCPPort = ServerPort;
            ConnParam cParam = new ConnParam();
            cParam.PrbType = PriborType.RadioCounter;
            cParam.ProtType = WelviDex.TallaRen.ProtocolType.ModBus;
            cParam.tConn = ConnType.GPRSConn;
            cParam.TelNum = "89161234567";
            cParam.GPRSType = pType;
            cParam.GPRSWait = pWait;
            cParam.PriborAddr = 7;
            return cParam;
        }

        [Fact]
        public void PollsDeviceThroughCallBack()
        {
            using (Poll p = new Poll(RCounterSimpleTests.Lines("RCounterMB", DateTime.Now, new DateTime(2000, 1, 1))))
            {
                ConnParam cParam = Gprs(p, 2, 1);
                // the server starts with the first GPRS device; the modem calls it
                p.Meter.CallBack(p.Main.CProjectLib.nTCPPort, "+7 916 123-45-67");
                TreeData Dev = p.Project.CPForm.CFormProj.AddDevice(cParam);
                RCounterSimpleTests.AssertCounters(p, Dev);

                // the server outlives the project: the reopened project polls through it too
                TreeNode Top = p.Reopen();
                TreeData Cur = (TreeData)((TreeData)Top.Nodes[0].Tag).Items[0];
                p.ReadCur(Cur);
                Assert.Equal(2, p.Values((TreeData)Cur.Items[0]).Rows.Count);

                // a poll that must dial while another connection holds the modem's port: stopped,
                // it ends
                ConnParam Dial = Cur.GetConnection();
                Dial.GPRSType = 1;
                Dial.GPRSWait = 0;
                Dial.ComPort = "COM9";
                Dial.BaudRate = 9600;
                FabricaClass.CGTCPServer.ClearClient();
                FabricaClass.MModemRes.Add(Dial.sConnConfl(), new ConnParam());
                try
                {
                    p.Project.CPForm.CFormProj.TWTreeMain.SelectedNode = Cur.pNode;
                    p.Project.ReadCurPrb();
                    DateTime End = DateTime.Now.AddSeconds(2);
                    while (DateTime.Now < End)
                    {
                        Application.DoEvents();
                        System.Threading.Thread.Sleep(20);
                    }
                    p.Project.cTaskProc.DelAllTask();
                    End = DateTime.Now.AddSeconds(5);
                    while (p.Project.cTaskProc.MRead.Count > 0 && DateTime.Now < End)
                    {
                        Application.DoEvents();
                        System.Threading.Thread.Sleep(20);
                    }
                    Assert.Empty(p.Project.cTaskProc.MRead);
                    Assert.Equal(6, Cur.StReq); // прервано, though no device object was made
                }
                finally
                {
                    FabricaClass.MModemRes.Remove(Dial.sConnConfl());
                    p.Wait();
                }
            }
        }

        /// <summary>
        /// The modem's line is lost while it is asked for its settings before the dial: the add
        /// fails, and the port is left free for the next dial.
        /// </summary>
        [Fact]
        public void ModemLostWhileDialling()
        {
            using (Poll p = new Poll(RCounterSimpleTests.Lines("RCounterMB", DateTime.Now, new DateTime(2000, 1, 1))))
            {
                string Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                Directory.CreateDirectory(Dir);
                string Port = Path.Combine(Dir, "prog"), Far = Path.Combine(Dir, "modem");
                Process Socat = Process.Start(new ProcessStartInfo("socat", "pty,link=" + Port + ",raw,echo=0 pty,link=" + Far + ",raw,echo=0") { UseShellExecute = false });
                for (int i = 0; i < 100 && !(File.Exists(Port) && File.Exists(Far)); i++)
                    System.Threading.Thread.Sleep(20);
                SerialPort Modem = new SerialPort(Far, 9600);
                Modem.Open();
                // the modem is unplugged once the program's first command reaches it
                System.Threading.Thread Unplug = new System.Threading.Thread(() =>
                {
                    while (Modem.BytesToRead == 0)
                        System.Threading.Thread.Sleep(20);
                    Socat.Kill();
                });
                Unplug.Start();
                try
                {
                    ConnParam cParam = Gprs(p, 1, 0);
                    // a number that has not called the server, which then dials it
                    cParam.TelNum = "84951234567";
                    cParam.ComPort = Port;
                    cParam.BaudRate = 9600;
                    Assert.ThrowsAny<Exception>(() => p.Project.CPForm.CFormProj.AddDevice(cParam));
                    Assert.False(FabricaClass.MModemRes.ContainsKey(Port));
                }
                finally
                {
                    Unplug.Join(5000);
                    if (!Socat.HasExited)
                        Socat.Kill();
                    Modem.Close();
                    Directory.Delete(Dir, true);
                }
            }
        }
    }
}
