using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using DatabaseLib;
using WelviDex.TallaRen;
using WelviDex.TreeLogic;
using Xunit;

using static OPCClient.Tests.Poll;

namespace OPCClient.Tests
{
    /// <summary>
    /// KARAT-520: hours run, fault bits, V1, V2 (and V among the current values).
    /// </summary>
    public class Karat520Tests
    {
        /// <summary>
        /// Read once per test instance, so the data lines and the expected times of one test share
        /// the same moment.
        /// </summary>
        readonly DateTime Now = DateTime.Now;
        /// <summary>
        /// The start of the current hour, for example 14:00 when Now is 14:37:12; hourly records
        /// are dated from it.
        /// </summary>
        readonly DateTime Hour = DateTime.Now.Date.AddHours(DateTime.Now.Hour);

        /// <summary>
        /// The record of age a: hours run 100 * a + 0.5, fault bits a, V1 a + 0.125, V2 a + 1000.25.
        /// </summary>
        static double[] Rec(int a)
        {
            // The order matches the four archive leaves, and AssertArchive indexes it that way;
            // Rec(2) gives {200.5, 2, 2.125, 1002.25}.
            return new[] { 100 * a + 0.5, a, a + 0.125, a + 1000.25 };
        }

        static string Line(double[] v)
        {
            // Uses the invariant culture so the decimal point is always '.', for example "200.5 2
            // 2.125 1002.25".
            return string.Join(" ", Array.ConvertAll(v, x => x.ToString(CultureInfo.InvariantCulture)));
        }

        static Poll Meter(params string[] More)
        {
            // The "current" line's five numbers are the ones the first test expects for the five
            // current-value leaves, in the same order.
            List<string> Data = new List<string> { "type = Karat520", "address = 9", "serial = 52012345",
                "firmware = 2024-05-17", "max = 1000 400 48 10 500", "current = 1234.5 6 10.125 20.25 3.5" };
            // The test's extra lines come after the fixed identity lines.
            Data.AddRange(More);
            return new Poll(Data.ToArray());
        }

        /// <summary>
        /// Each leaf of the archive holds the records of the given ages, oldest first.
        /// </summary>
        static void AssertArchive(Poll p, TreeData Arh, int[] Ages, Func<int, DateTime> Time)
        {
            // The archive must have exactly four leaves, one per field of Rec.
            Assert.Equal(4, Arh.Items.Count);
            for (int i = 0; i < 4; i++)
            {
                DataTable Tab = p.Values((TreeData)Arh.Items[i]);
                // Row r must be the record of Ages[r], so Ages must be given oldest first.
                Assert.Equal(Ages.Length, Tab.Rows.Count);
                for (int r = 0; r < Ages.Length; r++)
                {
                    Assert.Equal(Time(Ages[r]), Convert.ToDateTime(Tab.Rows[r]["Time"]));
                    // The value is compared to four decimal places; the time comes from the
                    // caller's age-to-date mapping.
                    Assert.Equal(Rec(Ages[r])[i], Convert.ToDouble(Tab.Rows[r]["Value"]), 4);
                }
            }
        }

        [Fact]
        public void AddsAndPollsCurrentClockAndHourlyArchive()
        {
            // The meter's clock runs three minutes behind, and hourly records of ages 2, 1 and 0
            // are added oldest first.
            List<string> Data = new List<string> { "clock = " + T(Now.AddMinutes(-3)) };
            for (int h = 2; h >= 0; h--)
                Data.Add("hour = " + T(Hour.AddHours(-h)) + " / " + Line(Rec(h)));
            using (Poll p = Meter(Data.ToArray()))
            {
                TreeData Dev = p.Add(PriborType.Karat520, ProtocolType.ModBus, 9);
                Assert.Equal("КАРАТ-520 (52012345)", Dev.Name);
                string[] Branches = { "Мгновенные значения", "Почасовой архив", "Посуточный архив", "Помесячный архив",
                    "Годовой архив", "Журнал сообщений", "Таймер" };
                Assert.Equal(Branches, Array.ConvertAll(Dev.Items.ToArray(), x => ((TreeData)x).Name));
                TreeData Cur = (TreeData)Dev.Items[0], Timer = (TreeData)Dev.Items[6];
                Assert.Equal(new[] { "Наработка", "Причина ненаработки", "V1", "V2", "V" },
                    Array.ConvertAll(Cur.Items.ToArray(), x => ((TreeData)x).Name));

                p.ReadCur(Cur);
                double[] Values = { 1234.5, 6, 10.125, 20.25, 3.5 };
                for (int i = 0; i < 5; i++)
                {
                    DataTable C = p.Values((TreeData)Cur.Items[i]);
                    Assert.Single(C.Rows);
                    Assert.Equal(Values[i], Convert.ToDouble(C.Rows[0]["Value"]), 4);
                }

                p.ReadCur(Timer);
                // The clock and firmware leaves are read through the "DData" query rather than
                // p.Values.
                DataTable Clock = p.Project.CBase.Execute("DData", new Parameter("ItemID", ((TreeData)Timer.Items[0]).DBCode));
                Assert.Single(Clock.Rows);
                DateTime Sec = Now.AddMinutes(-3);
                // The stored clock keeps whole seconds only, so the expected value drops the
                // sub-second ticks: 12:00:05.678 becomes 12:00:05.
                Assert.Equal(Sec.AddTicks(-(Sec.Ticks % TimeSpan.TicksPerSecond)), Convert.ToDateTime(Clock.Rows[0]["Value"]));
                DataTable Firm = p.Project.CBase.Execute("DData", new Parameter("ItemID", ((TreeData)Timer.Items[1]).DBCode));
                Assert.Equal(new DateTime(2024, 5, 17), Convert.ToDateTime(Firm.Rows[0]["Value"]));

                p.ReadCur((TreeData)Dev.Items[1]);
                AssertArchive(p, (TreeData)Dev.Items[1], new[] { 2, 1, 0 }, h => Hour.AddHours(-h));
            }
        }

        [Fact]
        public void PollsDatedArchivesBackToTheFirstRecordBeforeTheStart()
        {
            // Month and Year are the first day of the current month and year; the monthly and
            // yearly records are dated from them.
            DateTime Month = new DateTime(Now.Year, Now.Month, 1), Year = new DateTime(Now.Year, 1, 1);
            List<string> Data = new List<string> { "clock = " + T(Now) };
            foreach (int d in new[] { 12, 11, 2, 1, 0 })
                Data.Add("day = " + T(Now.Date.AddDays(-d)) + " / " + Line(Rec(d)));
            for (int m = 2; m >= 0; m--)
                Data.Add("month = " + T(Month.AddMonths(-m)) + " / " + Line(Rec(m)));
            for (int y = 1; y >= 0; y--)
                Data.Add("year = " + T(Year.AddYears(-y)) + " / " + Line(Rec(y)));
            using (Poll p = Meter(Data.ToArray()))
            {
                TreeData Dev = p.Add(PriborType.Karat520, ProtocolType.ModBus, 9);
                // the walk goes from the newest record back to the first at or before the start
                // (10 days back for daily and yearly, 15 for monthly)
                p.ReadCur((TreeData)Dev.Items[2]);
                // The day 11 record is the first at or before the start 10 days back, so day 12 is
                // never read.
                AssertArchive(p, (TreeData)Dev.Items[2], new[] { 11, 2, 1, 0 }, d => Now.Date.AddDays(-d));
                p.ReadCur((TreeData)Dev.Items[3]);
                // This depends on the calendar day. On the 20th the month start is 19 days back,
                // at or before the 15-day start, so only age 0 is read. On the 5th the walk also
                // needs the previous month.
                AssertArchive(p, (TreeData)Dev.Items[3], Month <= Now.AddDays(-15) ? new[] { 0 } : new[] { 1, 0 }, m => Month.AddMonths(-m));
                p.ReadCur((TreeData)Dev.Items[4]);
                AssertArchive(p, (TreeData)Dev.Items[4], Year <= Now.AddDays(-10) ? new[] { 0 } : new[] { 1, 0 }, y => Year.AddYears(-y));
            }
        }

        /// <summary>
        /// A meter that refuses the current values and the archive indexes: no values are made of
        /// the failed answers, and the archive read is not reported as read.
        /// </summary>
        [Fact]
        public void RefusedRequestsStoreNothing()
        {
            using (Poll p = Meter("clock = " + T(Now), "refuse = 1000", "refuse = 1002", "hour = " + T(Hour) + " / " + Line(Rec(0))))
            {
                TreeData Dev = p.Add(PriborType.Karat520, ProtocolType.ModBus, 9);
                List<string> Said = new List<string>();
                WelviDex.PutMessageCB Shown = WelviDex.CUtils.PutMess;
                // Every message is recorded and still passed on to the saved handler; the lock is
                // there because messages may come from another thread.
                WelviDex.CUtils.PutMess = m => { lock (Said) Said.Add(m); Shown(m); };
                p.ReadCur((TreeData)Dev.Items[0]);
                foreach (TreeData Leaf in ((TreeData)Dev.Items[0]).Items)
                    Assert.Empty(p.Values(Leaf).Rows);
                p.ReadCur((TreeData)Dev.Items[1]);
                // No "Прочитано" message may appear for the hourly archive, even though an hour
                // record exists.
                Assert.DoesNotContain(Said, m => m.Contains("Прочитано"));
            }
        }

        [Fact]
        public void PollsEventLogKeepingMessagesOfOneHour()
        {
            using (Poll p = Meter("clock = " + T(Now), "log = " + T(Hour.AddHours(-2)) + " / Power off",
                "log = " + T(Hour.AddHours(-1)) + " / Door open", "log = " + T(Hour.AddHours(-1)) + " / Дверь закрыта"))
            {
                TreeData Dev = p.Add(PriborType.Karat520, ProtocolType.ModBus, 9);
                TreeData Log = (TreeData)((TreeData)Dev.Items[5]).Items[0];
                // The read is started on the log branch, which is the parent of the log leaf.
                p.ReadCur(Log.PParent);
                // Text messages are read back through the "DataText" query, oldest first.
                DataTable Tab = p.Project.CBase.Execute("DataText", new Parameter("ItemID", Log.DBCode));
                Assert.Equal(3, Tab.Rows.Count);
                Assert.Equal(Hour.AddHours(-2), Convert.ToDateTime(Tab.Rows[0]["Time"]));
                Assert.Equal("Power off", Tab.Rows[0]["Value"]);
                // read newest first: the second message of an hour is moved a minute on
                Assert.Equal(Hour.AddHours(-1), Convert.ToDateTime(Tab.Rows[1]["Time"]));
                Assert.Equal("Дверь закрыта", Tab.Rows[1]["Value"]);
                // With Hour at 14:00 the rows are Power off at 12:00, Дверь закрыта at 13:00 and
                // Door open at 13:01.
                Assert.Equal(Hour.AddHours(-1).AddMinutes(1), Convert.ToDateTime(Tab.Rows[2]["Time"]));
                Assert.Equal("Door open", Tab.Rows[2]["Value"]);
            }
        }
    }
}
