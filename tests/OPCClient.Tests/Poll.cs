using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using DatabaseLib;
using MeterStandIn;
using WelviDex;
using WelviDex.TallaRen;
using WelviDex.TreeLogic;

// The tests share the program's static state (log files, project counters): one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace OPCClient.Tests
{
    /// <summary>
    /// A new project in the program's windows with one meter stand-in on a free TCP port.
    /// </summary>
    public class Poll : IDisposable
    {
        public readonly MainForm Main = new MainForm();
        public ClProject Project;
        public readonly StandIn Meter;
        readonly string ProjectFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

        public Poll(params string[] data)
        {
            Meter = Play(data);
            Main.NewProject(ProjectFile);
            Project = Main.CProjectLib.CProject;
        }

        public void Dispose()
        {
            Meter.Stop();
            Main.CloseProject();
            Main.Dispose();
            File.Delete(ProjectFile);
        }

        /// <summary>
        /// A meter stand-in that plays the data file's lines on a free TCP port.
        /// </summary>
        public static StandIn Play(params string[] data)
        {
            string DataFile = Path.GetTempFileName();
            File.WriteAllLines(DataFile, data);
            StandIn s = new StandIn(Meters.Create(new MeterData(DataFile)));
            File.Delete(DataFile);
            s.Start(0);
            return s;
        }

        /// <summary>
        /// Adds the device at 127.0.0.1 (on pMeter's port, or the Poll's stand-in's) as the project
        /// window's Add device command does.
        /// </summary>
        public TreeData Add(PriborType pType, ProtocolType pProt, int pAddr, StandIn pMeter = null)
        {
            ConnParam cParam = new ConnParam();
            cParam.PrbType = pType;
            cParam.ProtType = pProt;
            cParam.tConn = ConnType.TCPConn;
            cParam.IPAddr = "127.0.0.1";
            cParam.IPPort = (pMeter ?? Meter).Port.ToString();
            cParam.PriborAddr = pAddr;
            return Project.CPForm.CFormProj.AddDevice(cParam);
        }

        /// <summary>
        /// Saves the project and opens it again from its file.
        /// </summary>
        public TreeNode Reopen()
        {
            Project.SaveProject("");
            Main.OpenProject(ProjectFile);
            Project = Main.CProjectLib.CProject;
            return Project.CPForm.TopNode;
        }

        /// <summary>
        /// Polls one node as the Poll current node command does, and waits for the end.
        /// </summary>
        public void ReadCur(TreeData pData)
        {
            Project.CPForm.CFormProj.TWTreeMain.SelectedNode = pData.pNode;
            Project.ReadCurPrb();
            Wait();
        }

        /// <summary>
        /// Waits until the queued reads have ended.
        /// </summary>
        public void Wait()
        {
            DateTime End = DateTime.Now.AddSeconds(120);
            do
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            } while (Project.cTaskProc.MRead.Count > 0 && DateTime.Now < End);
        }

        /// <summary>
        /// A time as the stand-in's data files write it.
        /// </summary>
        public static string T(DateTime t)
        {
            return t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The names of a node's children, in tree order.
        /// </summary>
        public static string[] Names(TreeData pData)
        {
            return Array.ConvertAll(pData.Items.ToArray(), x => ((TreeData)x).Name);
        }

        /// <summary>
        /// The stored numeric values of a leaf, in ascending time.
        /// </summary>
        public DataTable Values(TreeData pLeaf)
        {
            return Project.CBase.Execute("Data", new Parameter("ItemID", pLeaf.DBCode));
        }
    }
}
