using System.Data;
using WelviDex;
using WelviDex.TallaRen;
using WelviDex.TreeLogic;
using Xunit;

namespace OPCClient.Tests
{
    public class KmTests
    {
        [Fact]
        public void AddsAndPollsInputsAndOutput()
        {
            using (Poll p = new Poll("type = KM", "address = 5", "serial = KM1234",
                "input = 1", "input = 0", "input = 1", "input = 1", "output = 1"))
            {
                TreeData Dev = p.Add(PriborType.KM, ProtocolType.ModBus, 5);
                Assert.Equal("КМ (KM1234)", Dev.Name);
                TreeData In = (TreeData)Dev.Items[0], Out = (TreeData)Dev.Items[1];
                Assert.Equal("Входы", In.Name);
                Assert.Equal(4, In.Items.Count);
                Assert.Equal("Выходы", Out.Name);
                Assert.Equal("Выход", ((TreeData)Out.Items[0]).Name);

                p.ReadCur(Dev);
                // These follow the input lines of the data in order: 1, 0, 1, 1.
                int[] Want = { 1, 0, 1, 1 };
                for (int i = 0; i < 4; i++)
                {
                    TreeData Leaf = (TreeData)In.Items[i];
                    Assert.Equal("Вход" + (i + 1), Leaf.Name);
                    DataTable T = p.Values(Leaf);
                    Assert.Single(T.Rows);
                    // One poll stores exactly one row per leaf, and its value is compared as a
                    // double.
                    Assert.Equal(Want[i], System.Convert.ToDouble(T.Rows[0]["Value"]));
                }
                DataTable O = p.Values((TreeData)Out.Items[0]);
                Assert.Single(O.Rows);
                Assert.Equal(1, System.Convert.ToDouble(O.Rows[0]["Value"]));
            }
        }

        /// <summary>
        /// A KM that refuses the input read (its data file lists no inputs): no input value is
        /// stored, the output still is.
        /// </summary>
        [Fact]
        public void RefusedInputReadStoresNoInputs()
        {
            using (Poll p = new Poll("type = KM", "address = 5", "serial = KM1234", "output = 1"))
            {
                TreeData Dev = p.Add(PriborType.KM, ProtocolType.ModBus, 5);
                p.ReadCur(Dev);
                TreeData In = (TreeData)Dev.Items[0];
                for (int i = 0; i < 4; i++)
                    Assert.Empty(p.Values((TreeData)In.Items[i]).Rows);
                Assert.Single(p.Values((TreeData)((TreeData)Dev.Items[1]).Items[0]).Rows);
            }
        }
    }
}
