/*
 * These tests check the project lifecycle in the main window: a project is created in a temporary
 * database file, saved, and then reopened from that same file. The tree that comes back is checked
 * against what was saved. Device builds a device with an archive and one parameter, AddPribor
 * places it in the project, and SaveProject writes it out. OpenProject then rebuilds the nodes and
 * connection settings from the database.
 */
using System;
using System.Data;
using System.IO;
using System.Windows.Forms;
using DatabaseLib;
using WelviDex;
using WelviDex.TallaRen;
using WelviDex.TreeLogic;
using Xunit;

namespace OPCClient.Tests
{
    public class ProjectTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own file path.
        /// </summary>
        readonly string File1 = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        readonly MainForm Main = new MainForm();

        /// <summary>
        /// The project is closed and the form disposed before the file is deleted.
        /// </summary>
        public void Dispose()
        {
            Main.CloseProject();
            Main.Dispose();
            File.Delete(File1);
        }

        /// <summary>
        /// A КАРАТ-307 device node on TCP with an hourly archive holding one parameter Q.
        /// </summary>
        public static TreeData Device(ClProject p)
        {
            TreeData Dev = new TreeData(p, TreeData.Pribor, 1);
            Dev.Name = "КАРАТ-307";
            Dev.TechType = 1;
            Dev.DataCode = 7;
            Dev.Connection = new ConnParam();
            Dev.Connection.PrbType = PriborType.SET4TM;
            Dev.Connection.tConn = ConnType.TCPConn;
            Dev.Connection.IPAddr = "127.0.0.1";
            Dev.Connection.IPPort = "5000";
            Dev.Connection.PriborAddr = 3;
            TreeData Arh = new TreeData(p, TreeData.Pribor, 1);
            Arh.Name = "Почасовой архив";
            Arh.TechType = 1;
            Arh.PParent = Dev;
            Dev.AddItem(Arh);
            // Unlike the two Pribor nodes, this leaf uses type 6. Setting PParent and calling
            // AddItem together link the node in both directions.
            TreeData Q = new TreeData(p, 6, 1);
            Q.Name = "Q";
            Q.TechType = 1;
            Q.PParent = Arh;
            Arh.AddItem(Q);
            return Dev;
        }

        [Fact]
        public void NewSaveOpenRebuildsTheTree()
        {
            Main.NewProject(File1);
            ClProject p = Main.CProjectLib.CProject;
            Assert.Equal("Проект", p.CPForm.CFormProj.TWTreeMain.Nodes[0].Text);
            // A freshly created project file holds 12 tables.
            Assert.Equal(12, p.CBase.Execute("SELECT name FROM sqlite_master WHERE type = 'table'").Rows.Count);

            TreeData Dev = Device(p);
            p.AddPribor(Dev, 1);
            p.SaveProject("");

            Main.OpenProject(File1);
            TreeNode Root = Main.CProjectLib.CProject.CPForm.CFormProj.TWTreeMain.Nodes[0];
            Assert.Equal("Проект", Root.Text);
            TreeData Dev2 = (TreeData)Root.Nodes[0].Tag;
            Assert.Equal("КАРАТ-307", Root.Nodes[0].Text);
            // Device never sets TypeArh, so the 10 here and the 2 on the archive are assigned by
            // the save or the reload.
            Assert.Equal(10, Dev2.TypeArh);
            Assert.Equal(TreeData.Pribor, Dev2.Type);
            Assert.Equal(7, Dev2.DataCode);
            Assert.Equal("5000", Dev2.GetConnection().IPPort);
            Assert.Equal(PriborType.SET4TM, Dev2.GetConnection().PrbType);
            Assert.Equal("Почасовой архив", Root.Nodes[0].Nodes[0].Text);
            Assert.Equal(2, ((TreeData)Root.Nodes[0].Nodes[0].Tag).TypeArh);
            Assert.Equal("Q", Root.Nodes[0].Nodes[0].Nodes[0].Text);
        }

        /// <summary>
        /// A radio device keeps its remote address (stored in the BaudRate column), and a property
        /// whose row the file lacks is stored when the node is saved again.
        /// </summary>
        [Fact]
        public void RadioDeviceAndAPropertyMissingFromTheFileAreSaved()
        {
            Main.NewProject(File1);
            ClProject p = Main.CProjectLib.CProject;
            TreeData Dev = Device(p);
            Dev.Connection.tConn = ConnType.RadioConn;
            Dev.Connection.BaudRate = 9600;
            Dev.Connection.RemoteAddr = 21;
            p.AddPribor(Dev, 1);
            p.SaveProject("");
            // This deletes the device's property row of type 2, and the reopened node then reports
            // a DataCode of -1.
            p.CBase.Delete("refObjectProp", new Parameter("ObjectCode", Dev.ElemCode), new Parameter("ObjectPropType", 2));

            Main.OpenProject(File1);
            TreeData Dev2 = (TreeData)Main.CProjectLib.CProject.CPForm.CFormProj.TWTreeMain.Nodes[0].Nodes[0].Tag;
            // RemoteAddr comes back as 21 even though BaudRate was also set to 9600.
            Assert.Equal(21u, Dev2.GetConnection().RemoteAddr);
            Assert.Equal(-1, Dev2.DataCode);
            Dev2.DataCode = 9;
            // The node is flagged as changed so the save writes it again, and the reopen then
            // finds DataCode 9.
            Dev2.bChange = 1;
            Main.CProjectLib.CProject.SaveProject("");

            Main.OpenProject(File1);
            Assert.Equal(9, ((TreeData)Main.CProjectLib.CProject.CPForm.CFormProj.TWTreeMain.Nodes[0].Nodes[0].Tag).DataCode);
        }

        [Fact]
        public void PollingAProjectWithNoDeviceDoesNothing()
        {
            Main.NewProject(File1);
            // With no devices in the project, polling everything queues no reads.
            Main.CProjectLib.CProject.ReadAllPrb();
            Assert.Empty(Main.CProjectLib.CProject.cTaskProc.MRead);
        }
    }
}
