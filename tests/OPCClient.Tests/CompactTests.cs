/*
 * A scripted meter answers one M-Bus telegram per poll; Meter lists up to eighteen monthly records
 * newest first. The tests add the device at address 3, read it once, and check the tree and the
 * stored values. The monthly integrator is filled from those records, oldest first, and slots that
 * are still zero are skipped.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DatabaseLib;
using WelviDex.TallaRen;
using WelviDex.TreeLogic;
using Xunit;

using static OPCClient.Tests.Poll;

namespace OPCClient.Tests
{
    /// <summary>
    /// KARAT-Компакт (Engelmann make) over M-Bus: one telegram, and the monthly integrator from two memory blocks.
    /// </summary>
    public class CompactTests
    {
        /// <summary>
        /// Month is the newest record's date; every month line counts back from it.
        /// </summary>
        static readonly DateTime Month = new DateTime(2026, 12, 1);

        static Poll Meter(int Months = 18)
        {
            List<string> Data = new List<string> { "type = Compact", "address = 3", "serial = 31245678", "clock = 2026-12-13 10:25",
                "energy = 123457", "volume = 4567.891", "tsupply = 85.4", "treturn = 61.2", "dt = 24.2", "flow = 1.234" };
            // Month m back carries volume 100 + m + 0.5 and energy 1000 + 10 * m; for m = 2 the
            // line ends "/ 102.5 1020".
            for (int m = 0; m < Months; m++)
                Data.Add("month = " + Month.AddMonths(-m).ToString("yyyy-MM-dd") + " / " + (100 + m) + ".5 " + (1000 + 10 * m));
            return new Poll(Data.ToArray());
        }

        [Fact]
        public void AddsAndPollsCurrentValuesAndMonthlyIntegrator()
        {
            using (Poll p = Meter())
            {
                TreeData Dev = p.Add(PriborType.Karat_Kompact, ProtocolType.MBus, 3);
                Assert.Equal("КАРАТ-Компакт (31245678)", Dev.Name);
                Assert.Equal(new[] { "Мгновенные значения", "Интегратор", "Помесячный интегратор" }, Names(Dev));
                TreeData Inst = (TreeData)Dev.Items[0], Integr = (TreeData)Dev.Items[1], Mon = (TreeData)Dev.Items[2];
                Assert.Equal(new[] { "Астрономическое дата и время", "Tпод", "Tобр", "Tдт", "V" }, Names(Inst));
                Assert.Equal(new[] { "Q", "V" }, Names(Integr));
                // The monthly group lists V before Q, the reverse of the integrator.
                Assert.Equal(new[] { "V", "Q" }, Names(Mon));

                p.ReadCur(Dev);
                DataTable Clock = p.Project.CBase.Execute("DData", new Parameter("ItemID", ((TreeData)Inst.Items[0]).DBCode));
                Assert.Single(Clock.Rows);
                Assert.Equal(new DateTime(2026, 12, 13, 10, 25, 0), Convert.ToDateTime(Clock.Rows[0]["Value"]));
                double[] Vals = { 85.4, 61.2, 24.2, 1.234, 123.457, 4567.891 };
                // The fourth instant leaf, named V, takes the flow line's 1.234; the integrator's
                // Q and V take energy in MWh (123457 kWh gives 123.457) and the volume.
                TreeData[] Leaves = { (TreeData)Inst.Items[1], (TreeData)Inst.Items[2], (TreeData)Inst.Items[3], (TreeData)Inst.Items[4],
                                      (TreeData)Integr.Items[0], (TreeData)Integr.Items[1] };
                for (int i = 0; i < Vals.Length; i++)
                {
                    DataTable C = p.Values(Leaves[i]);
                    Assert.Single(C.Rows);
                    Assert.Equal(Vals[i], Convert.ToDouble(C.Rows[0]["Value"]), 6);
                }
                // 18 months, oldest first; Q is read as kWh * 0.98849 / 1000
                DataTable V = p.Values((TreeData)Mon.Items[0]), Q = p.Values((TreeData)Mon.Items[1]);
                Assert.Equal(18, V.Rows.Count);
                Assert.Equal(18, Q.Rows.Count);
                // Row r is the month 17 - r back, so row 0 is the oldest: its V is 117.5 and its Q
                // is 1170 * 0.98849 / 1000 = 1.15653.
                for (int r = 0; r < 18; r++)
                {
                    Assert.Equal(Month.AddMonths(r - 17), Convert.ToDateTime(V.Rows[r]["Time"]));
                    Assert.Equal(100 + 17 - r + 0.5, Convert.ToDouble(V.Rows[r]["Value"]), 6);
                    Assert.Equal(Month.AddMonths(r - 17), Convert.ToDateTime(Q.Rows[r]["Time"]));
                    Assert.Equal((1000 + 10 * (17 - r)) * 0.98849 / 1000, Convert.ToDouble(Q.Rows[r]["Value"]), 6);
                }
            }
        }

        /// <summary>
        /// A meter ten months old: the slots not yet filled (zeros) are passed over.
        /// </summary>
        [Fact]
        public void UnfilledMonthSlotsArePassedOver()
        {
            // With 10 records, the other 8 of the 18 slots are zero; only 10 rows remain, and the
            // oldest is nine months back.
            using (Poll p = Meter(10))
            {
                TreeData Dev = p.Add(PriborType.Karat_Kompact, ProtocolType.MBus, 3);
                TreeData Mon = (TreeData)Dev.Items[2];
                p.ReadCur(Dev);
                // MRead is empty once ReadCur returns, even with zero slots in the answer.
                Assert.Equal(0, p.Project.cTaskProc.MRead.Count);
                DataTable V = p.Values((TreeData)Mon.Items[0]);
                Assert.Equal(10, V.Rows.Count);
                Assert.Equal(Month.AddMonths(-9), Convert.ToDateTime(V.Rows[0]["Time"]));
                Assert.Equal(10, p.Values((TreeData)Mon.Items[1]).Rows.Count);
            }
        }
    }
}
