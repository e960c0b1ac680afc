/*
 * Drives a simulated KARAT-307 over ModBus. Meter writes the device lines, Rec gives the 11 values
 * of a record of a given age, and Line formats them. Each test adds the device, reads one branch
 * with ReadCur and compares the stored rows with Rec through Shown. Leaves flattens the two
 * subsystems into 11 leaves in the order of Names, which is also the order of Rec's values. Branch
 * indexes are fixed: 0 current, 1 hourly, 2 daily, 3 monthly, 4 integrator, 5 daily alarm, 6
 * message log, 7 timer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using DatabaseLib;
using WelviDex;
using WelviDex.TallaRen;
using WelviDex.TreeLogic;
using Xunit;

using static OPCClient.Tests.Poll;

namespace OPCClient.Tests
{
    /// <summary>
    /// KARAT-307 with two subsystems: G1 T1 P1 Тнв C1 fault hours-run, then G2 T2 fault hours-run.
    /// Hours run are kept in minutes (the program shows hours), fault bits as integers.
    /// </summary>
    public class Karat307Tests
    {
        readonly DateTime Now = DateTime.Now;
        readonly DateTime Hour = DateTime.Now.Date.AddHours(DateTime.Now.Hour);
        /// <summary>
        /// Leaf names in flattened order, one per code in Meter's codes line. The idle-reason and
        /// running-time names appear once in each subsystem.
        /// </summary>
        static readonly string[] Names = { "G1", "T1", "P1", "Тнв", "C1", "Причина ненаработки", "Наработка", "G2", "T2", "Причина ненаработки", "Наработка" };

        /// <summary>
        /// The record values of age a: 10 * a + parameter index + 0.5, faults a + 1, minutes 60 * (a + 1) * (index + 1).
        /// </summary>
        static double[] Rec(int a)
        {
            double[] v = new double[11];
            for (int i = 0; i < 11; i++)
                v[i] = i == 5 || i == 9 ? a + 1 : i == 6 || i == 10 ? 60 * (a + 1) * (i + 1) : 10 * a + i + 0.5;
            return v;
        }

        static string Line(double[] v)
        {
            // InvariantCulture keeps '.' as the decimal point in the meter's lines, whatever the
            // machine's culture is.
            return string.Join(" ", Array.ConvertAll(v, x => x.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// What the program stores for value i of a record: hours run in hours.
        /// </summary>
        static double Shown(double[] v, int i)
        {
            // The 840 minutes of Rec(1) index 6 become 14 h, and the 1320 of index 10 become 22 h.
            return i == 6 || i == 10 ? v[i] / 60 : v[i];
        }

        Poll Meter(params string[] More)
        {
            List<string> Data = new List<string> { "type = Karat307", "address = 5", "serial = 30712345",
                "codes = 10 20 30 50 60 C0 B0 11 21 C0 B0", "name = 10 / G1", "name = 20 / T1", "name = 30 / P1",
                "name = 50 / Тнв", "name = 11 / G2", "name = 21 / T2",
                "current = 12.5 65.25 4.5 -3.75 100.5 5 1440 7.25 45.5 0 2880",
                "clock = " + T(Now.AddMinutes(-3)), "config = 2025-03-15" };
            // Extra lines are appended after the base set, so archive, refusal and log lines only
            // add to it.
            Data.AddRange(More);
            return new Poll(Data.ToArray());
        }

        static List<TreeData> Leaves(TreeData Arh)
        {
            List<TreeData> res = new List<TreeData>();
            // Subsystem 1 gives 7 leaves and subsystem 2 gives 4, which makes the 11 checked in
            // AssertArchive.
            foreach (TreeData Sub in Arh.Items)
                foreach (TreeData Leaf in Sub.Items)
                    res.Add(Leaf);
            return res;
        }

        /// <summary>
        /// Each leaf of the archive holds the records of the given ages, oldest first.
        /// </summary>
        static void AssertArchive(Poll p, TreeData Arh, int[] Ages, Func<int, DateTime> Time)
        {
            List<TreeData> L = Leaves(Arh);
            Assert.Equal(11, L.Count);
            for (int i = 0; i < 11; i++)
            {
                DataTable Tab = p.Values(L[i]);
                Assert.Equal(Ages.Length, Tab.Rows.Count);
                for (int r = 0; r < Ages.Length; r++)
                {
                    // Row r must be the record of age Ages[r] at Time(Ages[r]). Hours run are
                    // compared in hours, to 4 decimals.
                    Assert.Equal(Time(Ages[r]), Convert.ToDateTime(Tab.Rows[r]["Time"]));
                    Assert.Equal(Shown(Rec(Ages[r]), i), Convert.ToDouble(Tab.Rows[r]["Value"]), 4);
                }
            }
        }

        [Fact]
        public void AddsAndPollsCurrentClockAndHourlyArchive()
        {
            List<string> Hours = new List<string>();
            for (int h = 2; h >= 0; h--)
                Hours.Add("hour = " + T(Hour.AddHours(-h)) + " / " + Line(Rec(h)));
            using (Poll p = Meter(Hours.ToArray()))
            {
                TreeData Dev = p.Add(PriborType.Karat307, ProtocolType.ModBus, 5);
                Assert.Equal("КАРАТ-307 (30712345)", Dev.Name);
                string[] Branches = { "Мгновенные значения", "Почасовой архив", "Посуточный архив", "Помесячный архив",
                    "Помесячный интегратор", "Посуточный аварийный архив", "Журнал сообщений", "Таймер" };
                Assert.Equal(Branches, Array.ConvertAll(Dev.Items.ToArray(), x => ((TreeData)x).Name));
                TreeData Cur = (TreeData)Dev.Items[0], Timer = (TreeData)Dev.Items[7];
                Assert.Equal(new[] { "1-я Подсистема", "2-я Подсистема" }, Array.ConvertAll(Cur.Items.ToArray(), x => ((TreeData)x).Name));
                Assert.Equal(Names, Leaves(Cur).ConvertAll(x => x.Name).ToArray());

                p.ReadCur(Cur);
                // These are the current line's values, with its 1440 and 2880 minutes of hours run
                // stored as 24 and 48.
                double[] Values = { 12.5, 65.25, 4.5, -3.75, 100.5, 5, 24, 7.25, 45.5, 0, 48 };
                for (int i = 0; i < 11; i++)
                {
                    DataTable C = p.Values(Leaves(Cur)[i]);
                    Assert.Single(C.Rows);
                    Assert.Equal(Values[i], Convert.ToDouble(C.Rows[0]["Value"]), 4);
                }

                p.ReadCur(Timer);
                DataTable Clock = p.Project.CBase.Execute("DData", new Parameter("ItemID", ((TreeData)Timer.Items[0]).DBCode));
                Assert.Single(Clock.Rows);
                DateTime Min = Now.AddMinutes(-3);
                // The stored clock is cut to the whole minute, so a meter clock of 10:27:45 is
                // expected as 10:27:00.
                Assert.Equal(Min.AddTicks(-(Min.Ticks % TimeSpan.TicksPerMinute)), Convert.ToDateTime(Clock.Rows[0]["Value"]));
                DataTable Conf = p.Project.CBase.Execute("DData", new Parameter("ItemID", ((TreeData)Timer.Items[1]).DBCode));
                Assert.Equal(new DateTime(2025, 3, 15), Convert.ToDateTime(Conf.Rows[0]["Value"]));

                p.ReadCur((TreeData)Dev.Items[1]);
                AssertArchive(p, (TreeData)Dev.Items[1], new[] { 2, 1, 0 }, h => Hour.AddHours(-h));
            }
        }

        [Fact]
        public void PollsDatedArchives()
        {
            DateTime Month = new DateTime(Now.Year, Now.Month, 1);
            List<string> Data = new List<string>();
            foreach (int d in new[] { 12, 11, 1, 0 })
            {
                Data.Add("day = " + T(Now.Date.AddDays(-d)) + " / " + Line(Rec(d)));
                Data.Add("alarm = " + T(Now.Date.AddDays(-d)) + " / " + Line(Rec(d + 1)));
            }
            for (int m = 2; m >= 0; m--)
            {
                Data.Add("month = " + T(Month.AddMonths(-m)) + " / " + Line(Rec(m)));
                Data.Add("integr = " + T(Month.AddMonths(-m)) + " / " + Line(Rec(m + 2)));
            }
            using (Poll p = Meter(Data.ToArray()))
            {
                TreeData Dev = p.Add(PriborType.Karat307, ProtocolType.ModBus, 5);
                // the first read reaches back 10 days (daily) and 15 days (monthly): the pointer
                // skips the records of 12 and 11 days ago
                int[] Days = { 1, 0 };
                DateTime From = Now.AddDays(-15);
                // Whether last month's record is read depends on where 15 days back falls. On the
                // 10th it falls in the previous month and ages 1 and 0 are read; on the 20th only
                // age 0 is read.
                int[] Months = From.Month != Now.Month ? new[] { 1, 0 } : new[] { 0 };
                p.ReadCur((TreeData)Dev.Items[2]);
                AssertArchive(p, (TreeData)Dev.Items[2], Days, d => Now.Date.AddDays(-d));
                p.ReadCur((TreeData)Dev.Items[3]);
                AssertArchive(p, (TreeData)Dev.Items[3], Months, m => Month.AddMonths(-m));
                p.ReadCur((TreeData)Dev.Items[4]);
                // Integrator records carry Rec(m + 2) at month m, so value age a is dated
                // Month.AddMonths(2 - a).
                AssertArchive(p, (TreeData)Dev.Items[4], Array.ConvertAll(Months, m => m + 2), m => Month.AddMonths(2 - m));
                p.ReadCur((TreeData)Dev.Items[5]);
                // Alarm records carry Rec(d + 1) at day d, so value age a is dated a - 1 days
                // back.
                AssertArchive(p, (TreeData)Dev.Items[5], Array.ConvertAll(Days, d => d + 1), d => Now.Date.AddDays(1 - d));
            }
        }

        /// <summary>
        /// A meter that refuses the clock, the configuration date and the archive pointer: nothing
        /// is made of the failed answers, and no record is read from where the pointer was.
        /// </summary>
        [Fact]
        public void RefusedRequestsStoreNothing()
        {
            // The meter holds hourly records 40 days back and at this hour, but with the refused
            // requests neither may be stored.
            using (Poll p = Meter("refuse = 0062", "refuse = 0601", "refuse = 0060",
                "hour = " + T(Hour.AddDays(-40)) + " / " + Line(Rec(1)), "hour = " + T(Hour) + " / " + Line(Rec(0))))
            {
                TreeData Dev = p.Add(PriborType.Karat307, ProtocolType.ModBus, 5);
                TreeData Timer = (TreeData)Dev.Items[7];
                p.ReadCur(Timer);
                // No read is left waiting in the task queue after the refused answers.
                Assert.Equal(0, p.Project.cTaskProc.MRead.Count);
                foreach (TreeData t in Timer.Items)
                    Assert.Empty(p.Project.CBase.Execute("DData", new Parameter("ItemID", t.DBCode)).Rows);
                p.ReadCur((TreeData)Dev.Items[1]);
                Assert.Equal(0, p.Project.cTaskProc.MRead.Count);
                foreach (TreeData Leaf in Leaves((TreeData)Dev.Items[1]))
                    Assert.Empty(p.Values(Leaf).Rows);
            }
        }

        [Fact]
        public void GridShowsAlarmRecordsAtTheirOwnTimes()
        {
            // Yesterday's alarm record carries Rec(2) and today's carries Rec(1).
            using (Poll p = Meter("alarm = " + T(Now.Date.AddDays(-1)) + " / " + Line(Rec(2)), "alarm = " + T(Now.Date) + " / " + Line(Rec(1))))
            {
                TreeData Alarm = (TreeData)p.Add(PriborType.Karat307, ProtocolType.ModBus, 5).Items[5];
                p.ReadCur(Alarm);
                FormOPCProject f = p.Project.CPForm.CFormProj;
                f.TWTreeMain.SelectedNode = Alarm.pNode;
                f.DTPBeg.Value = Now.Date.AddDays(-1);
                f.DTPEnd.Value = Now.Date.AddDays(1);
                f.ShowData();
                Assert.Equal(2, f.DGVData.Rows.Count);
                for (int r = 0; r < 2; r++)
                {
                    Assert.Equal(Now.Date.AddDays(r - 1), f.DGVData.Rows[r].Cells["PDate"].Value);
                    // Row r is day r - 1 and its G1 is Rec(2 - r)[0], so 20.5 yesterday and 10.5
                    // today. The grid text may carry a comma, which is turned into a point before
                    // parsing.
                    Assert.Equal(Rec(2 - r)[0], double.Parse(((string)f.DGVData.Rows[r].Cells["G1"].Value).Replace(',', '.'), CultureInfo.InvariantCulture));
                }
            }
        }

        [Fact]
        public void PollsEventLog()
        {
            DateTime At = Hour.AddHours(-1).AddMinutes(17), Later = Hour.AddHours(-1).AddMinutes(42);
            // Two messages share the minute At, and the third has a double space.
            using (Poll p = Meter("log = " + T(At) + " / Power off", "log = " + T(At) + " / Power on", "log = " + T(Later) + " / Дверь  открыта"))
            {
                TreeData Dev = p.Add(PriborType.Karat307, ProtocolType.ModBus, 5);
                TreeData Log = (TreeData)((TreeData)Dev.Items[6]).Items[0];
                // Reading the log's parent branch is what fills the log leaf.
                p.ReadCur(Log.PParent);
                // Messages are read from the DataText table, not from the numeric values that
                // p.Values returns.
                DataTable Tab = p.Project.CBase.Execute("DataText", new Parameter("ItemID", Log.DBCode));
                Assert.Equal(2, Tab.Rows.Count);
                Assert.Equal(At, Convert.ToDateTime(Tab.Rows[0]["Time"]));
                // same-minute messages are joined; runs of spaces shrink to one
                Assert.Equal("Power off; Power on", Tab.Rows[0]["Value"]);
                Assert.Equal(Later, Convert.ToDateTime(Tab.Rows[1]["Time"]));
                Assert.Equal("Дверь открыта", Tab.Rows[1]["Value"]);
            }
        }
    }
}
