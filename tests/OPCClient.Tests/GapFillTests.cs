/*
 * Checks that hourly records deleted from the store are read again from a radio counter. Meter
 * builds a simulated counter holding 24 hourly records. Each test reads the hourly branch once
 * with ReadCur and then deletes rows from the Data table. FillsGaps counts the grid rows before
 * and after ReadNullBlank and Wait. The rows are shown in FormOPCProject with its date range set
 * to the hours under test.
 */
using System;
using System.Collections.Generic;
using DatabaseLib;
using WelviDex;
using WelviDex.TallaRen;
using WelviDex.TreeLogic;
using Xunit;

using static OPCClient.Tests.Poll;

namespace OPCClient.Tests
{
    /// <summary>
    /// Radio counter over ModBus with a full day of hourly records (1000 * age + input).
    /// </summary>
    public class GapFillTests
    {
        readonly DateTime Hour = DateTime.Now.Date.AddHours(DateTime.Now.Hour);

        /// <summary>
        /// The record of age h holds 1000 * h + input for inputs 1, 3 and 4, so age 2 gives 2001
        /// 2003 2004. Ages run 0..23, so no hour older than 23 can be refilled from this meter.
        /// </summary>
        Poll Meter()
        {
            List<string> Data = new List<string> { "type = RCounterMB", "address = 7", "serial = 12345678",
                "inputs = 1 3 4", "clock = " + T(DateTime.Now), "since = " + T(Hour.AddHours(-30)),
                "current = 1 3 4" };
            for (int h = 0; h < 24; h++)
                Data.Add("hour = " + T(Hour.AddHours(-h)) + " / " + (1000 * h + 1) + " " + (1000 * h + 3) + " " + (1000 * h + 4));
            return new Poll(Data.ToArray());
        }

        /// <summary>
        /// The shown rows before and after the gaps are filled.
        /// </summary>
        static void FillsGaps(Poll p, FormOPCProject f, int Before, int After)
        {
            f.ShowData();
            Assert.Equal(Before, f.DGVData.Rows.Count);
            // Wait has to come before the second ShowData, so that the grid is built from what the
            // queued reads stored.
            p.Project.ReadNullBlank();
            p.Wait();
            f.ShowData();
            Assert.Equal(After, f.DGVData.Rows.Count);
        }

        [Fact(DisplayName = "gap fill queues and stores the missing hours")]
        public void GapFillQueuesAndStoresTheMissingHours()
        {
            using (Poll p = Meter())
            {
                TreeData Arh = (TreeData)p.Add(PriborType.RadioCounter, ProtocolType.ModBus, 7).Items[1];
                p.ReadCur(Arh);
                FormOPCProject f = p.Project.CPForm.CFormProj;
                // The range Hour-23 .. Hour+1 covers the 24 polled hours, ages 23 down to 0, one
                // row each.
                f.DTPBeg.Value = Hour.AddHours(-23);
                f.DTPEnd.Value = Hour.AddHours(1);
                f.ShowData();
                Assert.Equal(24, f.DGVData.Rows.Count);

                // hours 10, 11 and 12 before this one are lost from the file
                foreach (TreeData Leaf in Arh.Items)
                    for (int h = 10; h <= 12; h++)
                        p.Project.CBase.Delete("Data", new Parameter("ItemID", Leaf.DBCode), new Parameter("Time", Hour.AddHours(-h)));
                // Three hours are deleted from every leaf, so 24 - 3 = 21 rows are shown before
                // the fill and 24 after it.
                FillsGaps(p, f, 21, 24);
                for (int r = 0; r < 24; r++)
                {
                    // Rows run oldest first. Row r is age 23 - r, and cell 2 holds input 3, so row
                    // 0 shows 23003 and row 23 shows 3.
                    Assert.Equal(Hour.AddHours(r - 23), f.DGVData.Rows[r].Cells["PDate"].Value);
                    Assert.Equal((1000 * (23 - r) + 3).ToString(), f.DGVData.Rows[r].Cells[2].Value);
                }
                for (int i = 0; i < 3; i++)
                    Assert.Equal(24, p.Values((TreeData)Arh.Items[i]).Rows.Count);
            }
        }

        [Fact]
        public void GapOfADayIsFilled()
        {
            using (Poll p = Meter())
            {
                TreeData Arh = (TreeData)p.Add(PriborType.RadioCounter, ProtocolType.ModBus, 7).Items[1];
                p.ReadCur(Arh);
                // a record from an earlier poll, 25 h old; then all but the last two polled hours are lost
                foreach (TreeData Leaf in Arh.Items)
                {
                    // After these deletions three rows remain: the 25-hour record and ages 1 and
                    // 0.
                    p.Project.DM1.AddValue(0, Leaf.DBCode, Hour.AddHours(-25), Hour.AddHours(-25), 192, 25000);
                    for (int h = 2; h <= 23; h++)
                        p.Project.CBase.Delete("Data", new Parameter("ItemID", Leaf.DBCode), new Parameter("Time", Hour.AddHours(-h)));
                }
                p.Project.DM1.EndSave();
                FormOPCProject f = p.Project.CPForm.CFormProj;
                f.DTPBeg.Value = Hour.AddHours(-25);
                f.DTPEnd.Value = Hour.AddHours(1);
                // The fill adds ages 2..23, 22 hours, giving 25 rows. Age 24 stays empty because
                // the meter holds nothing that old, so row 1 is age 23.
                FillsGaps(p, f, 3, 25);
                Assert.Equal(Hour.AddHours(-23), f.DGVData.Rows[1].Cells["PDate"].Value);
            }
        }
    }
}
