/*
 * Runs a SET4TM meter over ModBus at address 7 through Poll. Each test adds the device, reads it
 * with ReadCur, and checks the rows that Values returns for each leaf. The device has two groups,
 * Интегратор (current energies) and Посутоный архив (yesterday's energies), with four leaves each.
 * Stored values are raw counts divided by twice the meter constant. The tests also cover a
 * reopened project, two devices at the same address, a noisy constant read and a serial that does
 * not match the device's name.
 */
using System;
using System.Data;
using MeterStandIn;
using WelviDex;
using WelviDex.TallaRen;
using WelviDex.TreeLogic;
using Xunit;

namespace OPCClient.Tests
{
    public class Set4tmTests
    {
        /// <summary>
        /// Lists the meter's settings: serial 12345, constant 5000, four current energies and four
        /// for yesterday, in the leaf order of each group.
        /// </summary>
        static readonly string[] Meter = { "type = SET4TM", "address = 7", "serial = 12345", "constant = 5000",
                                           "energy = 123450 20000 3000 400", "yesterday = 120000 19000 2500 0" };

        [Fact]
        public void AddsPollsAndStoresEnergies()
        {
            using (Poll p = new Poll(Meter))
            {
                TreeData Dev = p.Add(PriborType.SET4TM, ProtocolType.ModBus, 7);
                // The device name carries the serial padded to eight digits.
                Assert.Equal("СЭТ-4ТМ (00012345)", Dev.Name);
                TreeData Integr = (TreeData)Dev.Items[0], Day = (TreeData)Dev.Items[1];
                Assert.Equal("Интегратор", Integr.Name);
                Assert.Equal("Посутоный архив", Day.Name);
                Assert.Equal(4, Integr.Items.Count);
                Assert.Equal("ER_пр", ((TreeData)Day.Items[2]).Name);

                p.ReadCur(Dev);
                // Pending window messages are pumped so that status and log updates are in place
                // before StReq and LBMess are checked.
                System.Windows.Forms.Application.DoEvents();
                Assert.Equal(2, Integr.StReq);   // Все прочитано
                Assert.Equal(2, Day.StReq);
                Assert.Contains("Посутоный архив; Прочитано 4 значений", p.Main.LBMess.Items[p.Main.LBMess.Items.Count - 1].ToString());
                long[] Now = { 123450, 20000, 3000, 400 }, Yest = { 120000, 19000, 2500, 0 };
                for (int i = 0; i < 4; i++)
                {
                    DataTable Cur = p.Values((TreeData)Integr.Items[i]);
                    Assert.Equal(1, Cur.Rows.Count);
                    // With constant 5000, a count of 123450 gives 123450 / 10000 = 12.345. The
                    // comparison is to 4 decimal places.
                    Assert.Equal(Now[i] / (2.0 * 5000), Convert.ToDouble(Cur.Rows[0]["Value"]), 4);
                    DataTable Arh = p.Values((TreeData)Day.Items[i]);
                    Assert.Equal(1, Arh.Rows.Count);
                    Assert.Equal(Yest[i] / (2.0 * 5000), Convert.ToDouble(Arh.Rows[0]["Value"]), 4);
                    // Archive rows are stamped with yesterday's midnight, not the time of reading.
                    Assert.Equal(DateTime.Today.AddDays(-1), Convert.ToDateTime(Arh.Rows[0]["Time"]));
                }
            }
        }

        [Fact]
        public void PollsFromAReopenedProject()
        {
            using (Poll p = new Poll(Meter))
            {
                p.Add(PriborType.SET4TM, ProtocolType.ModBus, 7);
                // Reopen yields the tree's top node. The device is then taken from the first
                // child's Tag, so that the connection settings read back are those stored in the
                // project.
                TreeData Dev = (TreeData)p.Reopen().Nodes[0].Tag;
                Assert.Equal(p.Meter.Port.ToString(), Dev.GetConnection().IPPort);

                p.ReadCur(Dev);
                TreeData Integr = (TreeData)Dev.Items[0];
                Assert.Equal(123450 / (2.0 * 5000), Convert.ToDouble(p.Values((TreeData)Integr.Items[0]).Rows[0]["Value"]), 4);
            }
        }

        [Fact]
        public void TwoDevicesKeepTheirOwnValues()
        {
            // A second meter with serial 54321 and first energy 60000 is started separately. Its
            // expected first value is 60000 / 10000 = 6.0.
            StandIn Meter2 = Poll.Play("type = SET4TM", "address = 7", "serial = 54321", "constant = 5000",
                                       "energy = 60000 0 0 0", "yesterday = 50000 0 0 0");
            using (Poll p = new Poll(Meter))
            {
                try
                {
                    p.Add(PriborType.SET4TM, ProtocolType.ModBus, 7);
                    // Both devices share address 7 and differ only in the meter each connects to.
                    // Each must still read its own first energy: 12.345 and 6.0.
                    p.Add(PriborType.SET4TM, ProtocolType.ModBus, 7, Meter2);
                    System.Windows.Forms.TreeNode Top = p.Reopen();
                    long[] Now = { 123450, 60000 };
                    for (int d = 0; d < 2; d++)
                    {
                        TreeData Dev = (TreeData)Top.Nodes[d].Tag;
                        p.ReadCur(Dev);
                        DataTable Cur = p.Values((TreeData)((TreeData)Dev.Items[0]).Items[0]);
                        Assert.Equal(1, Cur.Rows.Count);
                        Assert.Equal(Now[d] / (2.0 * 5000), Convert.ToDouble(Cur.Rows[0]["Value"]), 4);
                    }
                }
                finally
                {
                    // Meter2 was started outside the Poll, so it is stopped here even when an
                    // assertion fails.
                    Meter2.Stop();
                }
            }
        }

        /// <summary>
        /// A meter whose answers to the constant read (8 18) are hit by noise: the energies are not
        /// stored, as they can't be scaled.
        /// </summary>
        [Fact]
        public void FailedConstantReadStoresNoEnergies()
        {
            // Constant 1250 differs from the other tests' 5000, and the garble setting corrupts
            // the answers to the 8 18 request.
            using (Poll p = new Poll("type = SET4TM", "address = 7", "serial = 12345", "constant = 1250",
                "energy = 123450 20000 3000 400", "yesterday = 120000 19000 2500 0", "garble = 8 18"))
            {
                TreeData Dev = p.Add(PriborType.SET4TM, ProtocolType.ModBus, 7);
                p.ReadCur(Dev);
                // Every leaf of every group must be empty, current energies and archive alike.
                foreach (TreeData Group in Dev.Items)
                    foreach (TreeData Leaf in Group.Items)
                        Assert.Empty(p.Values(Leaf).Rows);
            }
        }

        [Fact]
        public void AnotherSerialIsReportedNotStored()
        {
            using (Poll p = new Poll(Meter))
            {
                TreeData Dev = p.Add(PriborType.SET4TM, ProtocolType.ModBus, 7);
                // The name now claims serial 54321, while the meter answers with 12345.
                Dev.Name = "СЭТ-4ТМ (00054321)";
                TreeData Integr = (TreeData)Dev.Items[0];
                // Only the Интегратор group is read, so the check below concerns its status alone.
                p.ReadCur(Integr);
                System.Windows.Forms.Application.DoEvents();
                Assert.Equal(0, p.Values((TreeData)Integr.Items[0]).Rows.Count);
                // Status 9, not 2, marks a group left unread because the meter's serial did not
                // match.
                Assert.Equal(9, Integr.StReq);
                Assert.Contains("Обнаружен другой прибор", p.Main.LBMess.Items[p.Main.LBMess.Items.Count - 1].ToString());
            }
        }
    }
}
