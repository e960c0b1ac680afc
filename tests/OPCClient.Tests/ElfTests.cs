/*
 * A scripted Эльф meter answers over ModBus at address 5; Meter lists its serial, two active
 * subsystems, current values, clock and timer dates, and three hourly, daily and monthly records
 * per subsystem. The tests add the device, read one group at a time with ReadCur, and compare each
 * leaf with values rebuilt from the record's age, so one formula drives both the script and the
 * checks. Extra lines can garble chosen register reads.
 */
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
    /// Эльф over ModBus with subsystems 1 and 3; archive values are 100 * age + slot (+ 0.5 in
    /// subsystem 3), the reason of idle time is the age.
    /// </summary>
    public class ElfTests
    {
        readonly DateTime Now = DateTime.Now;
        /// <summary>
        /// Hour is the start of the current hour; both fields are taken when the test object is
        /// built and are shared by Meter and the checks.
        /// </summary>
        readonly DateTime Hour = DateTime.Now.Date.AddHours(DateTime.Now.Hour);
        static readonly string[] Sub1 = { "Причина ненаработки", "Q", "M_под", "T_под", "T_обр" };
        static readonly string[] Sub3 = { "Причина ненаработки", "V_под", "P_под" };

        /// <summary>
        /// The age comes first, then slots 1 to slots - 1 as 100 * age + slot + add; Rec(2, 0.5, 6)
        /// gives "2 201.5 202.5 203.5 204.5 205.5".
        /// </summary>
        static string Rec(int age, double add, int slots)
        {
            string s = age.ToString();
            for (int i = 1; i < slots; i++)
                s += " " + (100 * age + i + add).ToString(CultureInfo.InvariantCulture);
            return s;
        }

        Poll Meter(params string[] More)
        {
            List<string> Data = new List<string> { "type = Elf", "address = 5", "serial = 1 2 3 4 5 6 7 8",
                "monthly = archive", "sub1 = Q M/ T/ T\\ - - - -", "sub3 = - V/ - P/ - - - -",
                "clock = " + T(Now.AddTicks(-(Now.Ticks % TimeSpan.TicksPerMinute))), "firmware = 2012-05-17", "configured = 2024-02-29",
                "current = 1 / 3 0 12.5 3.25 70.5 40.25", "current = 3 / 0 0 0 5.5 0 0.75" };
            string[] Keys = { "hour", "day", "month" };
            DateTime[] At = { Hour, Now.Date, Now.Date };
            for (int k = 0; k < 3; k++)
                for (int age = 1; age <= 3; age++)
                {
                    // Hourly records step back by hours from Hour; daily and monthly records both
                    // step back by days from today.
                    DateTime t = k == 0 ? At[k].AddHours(-age) : At[k].AddDays(-age);
                    Data.Add(Keys[k] + " = " + T(t) + " / 1 / " + Rec(age, 0, 6));
                    Data.Add(Keys[k] + " = " + T(t) + " / 3 / " + Rec(age, 0.5, 6));
                }
            Data.AddRange(More);
            return new Poll(Data.ToArray());
        }

        /// <summary>
        /// Records of ages 3..1 in each leaf of subsystems 1 and 3 (slot codes as in the data file).
        /// </summary>
        static void AssertArchive(Poll p, TreeData Arh, Func<int, DateTime> Time)
        {
            // Subsystem 1 keeps all six slots as leaves; subsystem 3 keeps only slots 0, 1, 3 and
            // 5.
            int[][] Slots = { new[] { 0, 1, 2, 3, 4, 5 }, new[] { 0, 1, 3, 5 } };
            for (int s = 0; s < 2; s++)
            {
                TreeData Sub = (TreeData)Arh.Items[s];
                Assert.Equal(Slots[s].Length, Sub.Items.Count);
                for (int i = 0; i < Slots[s].Length; i++)
                {
                    DataTable Tab = p.Values((TreeData)Sub.Items[i]);
                    Assert.Equal(3, Tab.Rows.Count);
                    for (int r = 0; r < 3; r++)
                    {
                        int age = 3 - r;
                        Assert.Equal(Time(age), Convert.ToDateTime(Tab.Rows[r]["Time"]));
                        // Slot 0 holds the age itself, and any other slot holds 100 * age + slot,
                        // plus 0.5 in subsystem 3; for example, age 2 at slot 3 there gives 203.5.
                        double v = Slots[s][i] == 0 ? age : Slots[s][i] == 1 ? 100 * age + 1 + 0.5 * s : 100 * age + Slots[s][i] + 0.5 * s;
                        Assert.Equal(v, Convert.ToDouble(Tab.Rows[r]["Value"]), 3);
                    }
                }
            }
        }

        [Fact]
        public void AddsAndPollsCurrentTimerAndHourlyArchive()
        {
            using (Poll p = Meter())
            {
                TreeData Dev = p.Add(PriborType.Elf, ProtocolType.ModBus, 5);
                Assert.Equal("Эльф (12345678)", Dev.Name);
                Assert.Equal(new[] { "Мгновенные значения", "Почасовой архив", "Посуточный архив", "Помесячный архив", "Таймер" }, Names(Dev));
                TreeData Cur = (TreeData)Dev.Items[0], Timer = (TreeData)Dev.Items[4];
                Assert.Equal(new[] { "1-я подсстема", "3-я подсстема" }, Names(Cur));
                Assert.Equal(Sub1, Names((TreeData)Cur.Items[0]));
                Assert.Equal(Sub3, Names((TreeData)Cur.Items[1]));
                TreeData Hourly = (TreeData)Dev.Items[1];
                // The hourly subsystem group has Наработка after the reason, a leaf the current
                // group lacks.
                Assert.Equal(new[] { "Причина ненаработки", "Наработка", "Q", "M_под", "T_под", "T_обр" }, Names((TreeData)Hourly.Items[0]));

                p.ReadCur(Cur);
                // Each current line is the reason, then slot values, and only those with a leaf
                // are kept: 3 0 12.5 3.25 70.5 40.25 gives 3, 12.5, 3.25, 70.5, 40.25, and 0 0 0
                // 5.5 0 0.75 gives 0, 5.5, 0.75.
                double[][] Vals = { new double[] { 3, 12.5, 3.25, 70.5, 40.25 }, new double[] { 0, 5.5, 0.75 } };
                for (int s = 0; s < 2; s++)
                    for (int i = 0; i < Vals[s].Length; i++)
                    {
                        DataTable C = p.Values((TreeData)((TreeData)Cur.Items[s]).Items[i]);
                        Assert.Single(C.Rows);
                        Assert.Equal(Vals[s][i], Convert.ToDouble(C.Rows[0]["Value"]), 3);
                    }

                p.ReadCur(Timer);
                // The three timer leaves hold the clock, the firmware date and the configured
                // date, in that order.
                DateTime[] Times = { Now.AddTicks(-(Now.Ticks % TimeSpan.TicksPerMinute)), new DateTime(2012, 5, 17), new DateTime(2024, 2, 29) };
                for (int i = 0; i < 3; i++)
                {
                    DataTable C = p.Project.CBase.Execute("DData", new Parameter("ItemID", ((TreeData)Timer.Items[i]).DBCode));
                    Assert.Single(C.Rows);
                    Assert.Equal(Times[i], Convert.ToDateTime(C.Rows[0]["Value"]));
                }

                p.ReadCur(Hourly);
                AssertArchive(p, Hourly, age => Hour.AddHours(-age));
            }
        }

        [Fact]
        public void PollsDailyAndMonthlyArchivesByDate()
        {
            using (Poll p = Meter())
            {
                TreeData Dev = p.Add(PriborType.Elf, ProtocolType.ModBus, 5);
                p.ReadCur((TreeData)Dev.Items[2]);
                AssertArchive(p, (TreeData)Dev.Items[2], age => Now.Date.AddDays(-age));
                p.ReadCur((TreeData)Dev.Items[3]);
                // The monthly records are dated by days back, so the same day-based times apply.
                AssertArchive(p, (TreeData)Dev.Items[3], age => Now.Date.AddDays(-age));
            }
        }

        /// <summary>
        /// A meter whose answers to the window reads (register 256) and the clock read (register
        /// 0) come with a wrong checksum: each read ends, nothing of theirs is stored, the dates
        /// still are.
        /// </summary>
        [Fact]
        public void GarbledReadsEndAndStoreNothing()
        {
            using (Poll p = Meter("garble = 256", "garble = 0"))
            {
                TreeData Dev = p.Add(PriborType.Elf, ProtocolType.ModBus, 5);
                TreeData Cur = (TreeData)Dev.Items[0], Hourly = (TreeData)Dev.Items[1], Timer = (TreeData)Dev.Items[4];
                p.ReadCur(Cur);
                p.ReadCur(Hourly);
                // MRead is empty after both reads, so the garbled answers ended them.
                Assert.Equal(0, p.Project.cTaskProc.MRead.Count);
                foreach (TreeData Group in new[] { Cur, Hourly })
                    foreach (TreeData Sub in Group.Items)
                        foreach (TreeData Leaf in Sub.Items)
                            Assert.Empty(p.Values(Leaf).Rows);
                p.ReadCur(Timer);
                for (int i = 0; i < 3; i++)
                    Assert.Equal(i == 0 ? 0 : 1, p.Project.CBase.Execute("DData", new Parameter("ItemID", ((TreeData)Timer.Items[i]).DBCode)).Rows.Count);
            }
        }
    }
}
