using System;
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
        [Fact]
        public void PollsDeviceThroughCallBack()
        {
            using (Poll p = new Poll(RCounterSimpleTests.Lines("RCounterMB", DateTime.Now, new DateTime(2000, 1, 1))))
            {
                TcpListener Free = new TcpListener(IPAddress.Loopback, 0);
                Free.Start();
                p.Main.CProjectLib.nTCPPort = ((IPEndPoint)Free.LocalEndpoint).Port;
                Free.Stop();
                ConnParam cParam = new ConnParam();
                cParam.PrbType = PriborType.RadioCounter;
                cParam.ProtType = WelviDex.TallaRen.ProtocolType.ModBus;
                cParam.tConn = ConnType.GPRSConn;
                cParam.TelNum = "89161234567";
                cParam.GPRSType = 2;
                cParam.GPRSWait = 1;
                cParam.PriborAddr = 7;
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
                }
                finally
                {
                    FabricaClass.MModemRes.Remove(Dial.sConnConfl());
                    p.Wait();
                }
            }
        }
    }
}
