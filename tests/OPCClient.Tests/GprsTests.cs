using System;
using System.Data;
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
            using (Poll p = new Poll("type = RCounterMB", "address = 7", "serial = 12345678", "inputs = 1 3 4",
                "clock = " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "since = 2000-01-01 00:00:00",
                "current = 70000 123456 16777217"))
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
                Assert.Equal("Радио-Модуль (12345678)", Dev.Name);

                TreeData Cur = (TreeData)Dev.Items[0];
                p.ReadCur(Cur);
                double[] Counters = { 70000, 123456, 16777217 };
                for (int i = 0; i < 3; i++)
                {
                    DataTable C = p.Values((TreeData)Cur.Items[i]);
                    Assert.Single(C.Rows);
                    Assert.Equal(Counters[i], Convert.ToDouble(C.Rows[0]["Value"]));
                }

                // the server outlives the project: the reopened project polls through it too
                TreeNode Top = p.Reopen();
                Cur = (TreeData)((TreeData)Top.Nodes[0].Tag).Items[0];
                p.ReadCur(Cur);
                Assert.Equal(2, p.Values((TreeData)Cur.Items[0]).Rows.Count);
            }
        }
    }
}
