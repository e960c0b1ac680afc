/*
 * Pushes XML archives to the program's XML server over TCP while the default thread culture is
 * ru-RU. The first push is a fragment with no XML declaration and the second a full document. The
 * test then checks that only the second one reaches the project: the tree, the stored values, and
 * the grid filled by ShowData. The test class sets and resets the culture around each test.
 */
using System;
using System.Data;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using WelviDex.TreeLogic;
using Xunit;

namespace OPCClient.Tests
{
    /// <summary>
    /// An XML archive pushed to the program's XML server, on a machine whose decimal separator is
    /// a comma.
    /// </summary>
    public class XmlServerTests : IDisposable
    {
        public XmlServerTests()
        {
            // New threads, including server threads, will use a comma decimal separator, so
            // Val="15.5" must still be stored as 15.5.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("ru-RU");
        }

        public void Dispose()
        {
            // Resetting to null returns new threads to the system culture, so ru-RU does not leak
            // into other tests.
            CultureInfo.DefaultThreadCurrentCulture = null;
        }

        [Fact]
        public void StoresPushedArchiveAndShowsItInTree()
        {
            using (Poll p = new Poll("type = KM", "address = 1"))
            {
                string Xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><Usel><Pribor Name=\"Узел 1\">" +
                    "<Arhive Name=\"Суточный архив\"><Parameter Name=\"Q\" VarType=\"4\">" +
                    "<Value Date=\"2026-12-01T00:00:00\" Val=\"15.5\"/><Value Date=\"2026-12-02T00:00:00\" Val=\"17\"/>" +
                    "</Parameter></Arhive></Pribor></Usel>";
                // a transfer with no XML declaration is dropped, and the server takes the next one
                foreach (string Push in new[] { "<Usel><Pribor Name=\"Узел 0\">", Xml })
                    using (TcpClient c = new TcpClient("127.0.0.1", p.Main.CProjectLib.CXMLServer.NumPort))
                    {
                        byte[] b = Encoding.UTF8.GetBytes(Push);
                        c.GetStream().Write(b, 0, b.Length);
                    }
                TreeNode Top = p.Project.CPForm.TopNode;
                DateTime End = DateTime.Now.AddSeconds(30);
                // The loop waits up to 30 seconds for the server to add a node, pumping messages
                // so the tree can update.
                while (Top.Nodes.Count == 0 && DateTime.Now < End)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(20);
                }
                // A single node named Узел 1 shows that the Узел 0 fragment created nothing.
                Assert.Single(Top.Nodes);
                Assert.Equal("Узел 1", Top.Nodes[0].Text);
                Assert.Equal("Суточный архив", Top.Nodes[0].Nodes[0].Text);

                TreeData Dev = (TreeData)Top.Nodes[0].Tag;
                Assert.Single(p.Project.RootData.Items);
                TreeData Q = (TreeData)((TreeData)Dev.Items[0]).Items[0];
                Assert.Equal("Q", Q.Name);
                DataTable Tab = p.Values(Q);
                Assert.Equal(2, Tab.Rows.Count);
                // Both dates and values come back unchanged: 15.5 is not misread under the comma
                // culture, and 17 is stored as 17.0.
                Assert.Equal(new DateTime(2026, 12, 1), Convert.ToDateTime(Tab.Rows[0]["Time"]));
                Assert.Equal(15.5, Convert.ToDouble(Tab.Rows[0]["Value"]));
                Assert.Equal(17.0, Convert.ToDouble(Tab.Rows[1]["Value"]));

                // and the archive's grid shows them
                FormOPCProject f = p.Project.CPForm.CFormProj;
                // Selecting the archive node and setting the range from 1 to 3 December puts both
                // stored days in the window that ShowData fills.
                f.TWTreeMain.SelectedNode = Top.Nodes[0].Nodes[0];
                f.DTPBeg.Value = new DateTime(2026, 12, 1);
                f.DTPEnd.Value = new DateTime(2026, 12, 3);
                f.ShowData();
                Assert.Equal(2, f.DGVData.Rows.Count);
                Assert.Equal(new DateTime(2026, 12, 2), f.DGVData.Rows[1].Cells["PDate"].Value);
                // The second row's value cell holds the text "17", with no decimal part shown.
                Assert.Equal("17", f.DGVData.Rows[1].Cells[1].Value);
            }
        }
    }
}
