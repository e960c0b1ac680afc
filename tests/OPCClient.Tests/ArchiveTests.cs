/*
 * Each test gets its own project file in the temp folder, holding one device whose first archive
 * has a leaf Q with thirty hourly values, saved before the test starts. The tests then show that
 * archive in the grid, delete the whole device, or delete only its values, and check the database
 * tables or reopen the file to see what was kept. Dispose closes the project and deletes the file,
 * so no test sees another's data.
 */
using System;
using System.IO;
using WelviDex;
using WelviDex.TreeLogic;
using Xunit;

namespace OPCClient.Tests
{
    public class ArchiveTests : IDisposable
    {
        readonly string File1 = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        readonly MainForm Main = new MainForm();
        readonly ClProject p;
        readonly TreeData Dev, Arh, Q;
        readonly DateTime Day = new DateTime(2026, 3, 10);

        public ArchiveTests()
        {
            Main.NewProject(File1);
            p = Main.CProjectLib.CProject;
            Dev = ProjectTests.Device(p);
            Arh = (TreeData)Dev.Items[0];
            Q = (TreeData)Arh.Items[0];
            // The type is set before the device is added and saved, so the stored item carries it;
            // type 4 keeps its values in the Data table.
            Q.VarType = 4;
            p.AddPribor(Dev, 1);
            p.UpdateItem(Dev, 1);
            p.SaveItems();
            // Each value is h * 1.5, so hour 5 holds 7.5; hours 24 to 29 lie past the one-day
            // window the grid test asks for.
            for (int h = 0; h < 30; h++)
                p.DM1.AddValue(0, Q.DBCode, Day.AddHours(h), Day.AddHours(h), 192, h * 1.5);
            p.DM1.EndSave();
            p.SaveProject("");
        }

        public void Dispose()
        {
            Main.CloseProject();
            Main.Dispose();
            File.Delete(File1);
        }

        [Fact]
        public void GridShowsTheArchiveForThePeriod()
        {
            FormOPCProject f = p.CPForm.CFormProj;
            f.TWTreeMain.SelectedNode = Arh.pNode;
            f.DTPBeg.Value = Day;
            f.DTPEnd.Value = Day.AddDays(1);
            f.ShowData();

            // 24 rows means hours 0 to 23; the value at exactly the end time is not shown.
            Assert.Equal(24, f.DGVData.Rows.Count);
            Assert.Equal(Day.AddHours(5), f.DGVData.Rows[5].Cells["PDate"].Value);
            // The cell holds text in the current culture, so a decimal comma is turned into a
            // point before comparing.
            Assert.Equal("7.5", ((string)f.DGVData.Rows[5].Cells[1].Value).Replace(',', '.'));
        }

        [Fact]
        public void DeleteRemovesTheNodeWithAllItsRows()
        {
            p.CPForm.CFormProj.TWTreeMain.SelectedNode = Dev.pNode;
            p.RemoveNodes();
            Assert.Same(p.RootData, p.CPForm.CurData);
            p.SaveProject("");

            foreach (string sql in new[] { "SELECT COUNT(*) FROM refObject WHERE ObjectCode <> " + p.RootData.ElemCode,
                                           "SELECT COUNT(*) FROM refLink", "SELECT COUNT(*) FROM refPriborConn", "SELECT COUNT(*) FROM Items", "SELECT COUNT(*) FROM Data",
                                           "SELECT COUNT(*) FROM refObjectProp WHERE ObjectCode <> " + p.RootData.ElemCode })
                Assert.Equal(0L, p.CBase.ExecuteScalar(sql));
            Main.OpenProject(File1);
            Assert.Empty(Main.CProjectLib.CProject.CPForm.TopNode.Nodes);
        }

        [Fact]
        public void DeleteDataKeepsTheNode()
        {
            p.DelData(Dev);
            p.SaveItems();

            Assert.Equal(0L, p.CBase.ExecuteScalar("SELECT COUNT(*) FROM Data"));
            Main.OpenProject(File1);
            Assert.Equal("Q", Main.CProjectLib.CProject.CPForm.TopNode.Nodes[0].Nodes[0].Nodes[0].Text);
        }

        /// <summary>
        /// A radio counter's inputs are VarType 19, stored in Data like 3 and 4.
        /// </summary>
        [Fact]
        public void DeleteDataClearsRadioCounterInputs()
        {
            Q.VarType = 19;
            p.DelData(Dev);

            Assert.Equal(0L, p.CBase.ExecuteScalar("SELECT COUNT(*) FROM Data"));
        }
    }
}
