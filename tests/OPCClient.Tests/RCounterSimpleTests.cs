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
    /// Radio counter over the Simple protocol (TCP) with inputs 1, 3 and 4 fitted; archive values
    /// are 1000 * age + input. The data and the checks serve the other radio counter tests too.
    /// </summary>
    public class RCounterSimpleTests
    {
        readonly DateTime Now = DateTime.Now;
        readonly DateTime Hour = DateTime.Now.Date.AddHours(DateTime.Now.Hour);
        static readonly int[] In = { 1, 3, 4 };

        /// <summary>
        /// The data file of the radio counter at address 7 without archive records.
        /// </summary>
        internal static string[] Lines(string Type, DateTime Clock, DateTime Since)
        {
            return new[] { "type = " + Type, "address = 7", "serial = 12345678", "inputs = 1 3 4",
                "clock = " + T(Clock), "since = " + T(Since), "current = 70000 123456 16777217" };
        }

        /// <summary>
        /// 24 hourly records back from Hour and the given number of days back from Now.
        /// </summary>
        internal static Poll Meter(string Type, DateTime Now, DateTime Hour, DateTime Since, int Days)
        {
            List<string> Data = new List<string>(Lines(Type, Now, Since));
            for (int h = 0; h < 24; h++)
                Data.Add("hour = " + T(Hour.AddHours(-h)) + " / " + (1000 * h + 1) + " " + (1000 * h + 3) + " " + (1000 * h + 4));
            for (int d = 0; d < Days; d++)
                Data.Add("day = " + T(Now.Date.AddDays(-d)) + " / " + (1000 * d + 1) + " " + (1000 * d + 3) + " " + (1000 * d + 4));
            return new Poll(Data.ToArray());
        }

        /// <summary>
        /// 24 hourly records (the archive starts 30 h back) and 5 days.
        /// </summary>
        Poll Meter()
        {
            return Meter("RCounter", Now, Hour, Hour.AddHours(-30), 5);
        }

        /// <summary>
        /// The device's name, and its current counters once polled.
        /// </summary>
        internal static void AssertCounters(Poll p, TreeData Dev)
        {
            Assert.Equal("Радио-Модуль (12345678)", Dev.Name);
            TreeData Cur = (TreeData)Dev.Items[0];
            p.ReadCur(Cur);
            double[] Counters = { 70000, 123456, 16777217 };
            for (int i = 0; i < 3; i++)
            {
                DataTable C = p.Values((TreeData)Cur.Items[i]);
                Assert.Single(C.Rows);
                Assert.Equal(Counters[i], Convert.ToDouble(C.Rows[0]["Value"]));
            }
        }

        /// <summary>
        /// Adds the device over the protocol and checks its tree, counters and clock.
        /// </summary>
        internal static TreeData AssertTreeCountersAndClock(Poll p, ProtocolType Protocol, DateTime Now)
        {
            TreeData Dev = p.Add(PriborType.RadioCounter, Protocol, 7);
            AssertCounters(p, Dev);
            string[] Branches = { "Мгновенные значения", "Почасовой архив", "Посуточный архив", "Таймер" };
            Assert.Equal(Branches, Array.ConvertAll(Dev.Items.ToArray(), x => ((TreeData)x).Name));
            for (int i = 0; i < 3; i++)
                Assert.Equal(new[] { "Input1", "Input3", "Input4" },
                    Array.ConvertAll(((TreeData)Dev.Items[i]).Items.ToArray(), x => ((TreeData)x).Name));
            TreeData Timer = (TreeData)Dev.Items[3];
            p.ReadCur(Timer);
            // the clock counts 2-second units
            DataTable Clock = p.Project.CBase.Execute("DData", new Parameter("ItemID", ((TreeData)Timer.Items[0]).DBCode));
            Assert.Single(Clock.Rows);
            Assert.Equal(Now.AddTicks(-(Now.Ticks % (2 * TimeSpan.TicksPerSecond))), Convert.ToDateTime(Clock.Rows[0]["Value"]));
            return Dev;
        }

        /// <summary>
        /// Adds the device over the protocol and polls the archive branch: each input holds the
        /// records of the given ages, oldest first.
        /// </summary>
        internal static void AssertArchive(Poll p, ProtocolType Protocol, int Branch, int MaxAge, Func<int, DateTime> Time)
        {
            TreeData Arh = (TreeData)p.Add(PriborType.RadioCounter, Protocol, 7).Items[Branch];
            p.ReadCur(Arh);
            for (int i = 0; i < 3; i++)
            {
                DataTable Tab = p.Values((TreeData)Arh.Items[i]);
                Assert.Equal(MaxAge + 1, Tab.Rows.Count);
                for (int r = 0; r <= MaxAge; r++)
                {
                    Assert.Equal(Time(MaxAge - r), Convert.ToDateTime(Tab.Rows[r]["Time"]));
                    Assert.Equal(1000 * (MaxAge - r) + In[i], Convert.ToDouble(Tab.Rows[r]["Value"]));
                }
            }
        }

        /// <summary>
        /// Polls the counters of a meter over the protocol that refuses their read: no value is
        /// stored.
        /// </summary>
        internal static void AssertRefusedCounters(string Type, ProtocolType Protocol)
        {
            DateTime Now = DateTime.Now;
            using (Poll p = new Poll(Array.FindAll(Lines(Type, Now, Now.AddDays(-1)), l => !l.StartsWith("current"))))
            {
                TreeData Cur = (TreeData)p.Add(PriborType.RadioCounter, Protocol, 7).Items[0];
                p.ReadCur(Cur);
                Assert.Equal(3, Cur.Items.Count);
                foreach (TreeData Leaf in Cur.Items)
                    Assert.Empty(p.Values(Leaf).Rows);
            }
        }

        [Fact]
        public void AddsAndPollsCountersAndClock()
        {
            using (Poll p = Meter())
                AssertTreeCountersAndClock(p, ProtocolType.Simple, Now);
        }

        /// <summary>
        /// All 24 hourly slots.
        /// </summary>
        [Fact]
        public void PollsHourlyArchive()
        {
            using (Poll p = Meter())
                AssertArchive(p, ProtocolType.Simple, 1, 23, h => Hour.AddHours(-h));
        }

        [Fact]
        public void PollsDailyArchive()
        {
            using (Poll p = Meter())
                AssertArchive(p, ProtocolType.Simple, 2, 4, d => Now.Date.AddDays(-d));
        }

        [Fact]
        public void MeterRefusingCountersStoresNoValues()
        {
            AssertRefusedCounters("RCounter", ProtocolType.Simple);
        }
    }
}
