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
    /// Эльф over УСП1, protocol version 4 (firmware of 2012, subsystems 1 and 2) and version 3
    /// (firmware of 2003, one flat list). Archive values: floats 100 * age + entry number, the
    /// reason of idle time the age, the running-time counter 90 * age (1/180 h, raw in the
    /// monthly archive).
    /// </summary>
    public class ElfUsp1Tests
    {
        readonly DateTime Now = DateTime.Now;
        readonly DateTime Hour = DateTime.Now.Date.AddHours(DateTime.Now.Hour);

        static double Value(byte code, int n, int age, bool monthly)
        {
            if ((code & 0x0F) == 0x0D)
                return monthly ? 90 * age : age / 2.0;
            if ((code & 0x0F) == 0x0B)
                return age;
            return 100 * age + n;
        }

        /// <summary>
        /// Records of ages 1..3 (and age 0, the period in progress, where asked) of each list.
        /// </summary>
        static void Records(List<string> Data, string Key, Func<int, DateTime> Time, Dictionary<int, byte[]> Lists, int MinAge)
        {
            for (int age = 3; age >= MinAge; age--)
                foreach (KeyValuePair<int, byte[]> l in Lists)
                {
                    string v = "";
                    for (int n = 0; n < l.Value.Length; n++)
                        v += " " + Value(l.Value[n], n, age, true).ToString(CultureInfo.InvariantCulture);
                    Data.Add(Key + " = " + T(Time(age)) + " / " + l.Key + " /" + v);
                }
        }

        /// <summary>
        /// Each leaf under Node holds ages 3..1 of its entry (codes in leaf order).
        /// </summary>
        static void AssertArchive(Poll p, TreeData Node, byte[] Codes, Func<int, DateTime> Time, bool Monthly)
        {
            Assert.Equal(Codes.Length, Node.Items.Count);
            for (int n = 0; n < Codes.Length; n++)
            {
                DataTable Tab = p.Values((TreeData)Node.Items[n]);
                Assert.Equal(3, Tab.Rows.Count);
                for (int r = 0; r < 3; r++)
                {
                    Assert.Equal(Time(3 - r), Convert.ToDateTime(Tab.Rows[r]["Time"]));
                    Assert.Equal(Value(Codes[n], n, 3 - r, Monthly), Convert.ToDouble(Tab.Rows[r]["Value"]), 3);
                }
            }
        }

        static void AssertCurrent(Poll p, TreeData Node, double[] Vals)
        {
            Assert.Equal(Vals.Length, Node.Items.Count);
            for (int i = 0; i < Vals.Length; i++)
            {
                DataTable C = p.Values((TreeData)Node.Items[i]);
                Assert.Single(C.Rows);
                Assert.Equal(Vals[i], Convert.ToDouble(C.Rows[0]["Value"]), 3);
            }
        }

        static void AssertDates(Poll p, TreeData Timer, DateTime[] Times)
        {
            Assert.Equal(Times.Length, Timer.Items.Count);
            for (int i = 0; i < Times.Length; i++)
            {
                DataTable C = p.Project.CBase.Execute("DData", new Parameter("ItemID", ((TreeData)Timer.Items[i]).DBCode));
                Assert.Single(C.Rows);
                Assert.Equal(Times[i], Convert.ToDateTime(C.Rows[0]["Value"]));
            }
        }

        // version 4: subsystem 1 running time, Q1 supply and return, T1 supply and return;
        // subsystem 2 a T difference, Q2 and V2 supply (bit 0x20: second pipe), reason of idle time
        static readonly byte[] Sub1 = { 0x0D, 0x00, 0x10, 0x03, 0x13 }, Sub2 = { 0x83, 0x20, 0x24, 0x0B };

        /// <summary>
        /// The version 4 meter; More lines go first, so their keys win over the ones here.
        /// </summary>
        Poll Version4(params string[] More)
        {
            List<string> Data = new List<string> { "type = ElfUSP1", "address = 3", "serial = 0 1 2 3 4 5 6 7",
                "firmware = 2012-05-17", "configured = 2024-02-29", "clock = " + T(Now), "monthly = archive",
                "sub1 = 0D 00 10 03 13", "sub2 = 83 20 24 0B",
                "current = 1 / 4320 12.5 1.5 70.25 40.5", "current = 2 / 29.75 1.25 3.5 7" };
            Dictionary<int, byte[]> Lists = new Dictionary<int, byte[]> { { 1, Sub1 }, { 2, Sub2 } };
            Records(Data, "hour", a => Hour.AddHours(-a), Lists, 1);
            Records(Data, "day", a => Now.Date.AddDays(-a), Lists, 1);
            Records(Data, "month", a => Now.Date.AddDays(-a), Lists, 1);
            Data.InsertRange(0, More);
            return new Poll(Data.ToArray());
        }

        [Fact]
        public void Version4AddsAndPollsCurrentTimerAndHourlyArchive()
        {
            using (Poll p = Version4())
            {
                TreeData Dev = p.Add(PriborType.Elf, ProtocolType.USP1, 3);
                Assert.Equal("Эльф (01234567)", Dev.Name);
                Assert.Equal(new[] { "Мгновенные значения", "Почасовой архив", "Посуточный архив", "Помесячный архив", "Таймер" }, Names(Dev));
                TreeData Cur = (TreeData)Dev.Items[0], Hourly = (TreeData)Dev.Items[1], Timer = (TreeData)Dev.Items[4];
                Assert.Equal(new[] { "1-я Подсистема", "2-я Подсистема" }, Names(Cur));
                Assert.Equal(new[] { "Наработка", "Q1_под", "Q1_обр", "T1_под", "T1_обр" }, Names((TreeData)Hourly.Items[0]));
                Assert.Equal(new[] { "dT1", "Q2_под", "V2_под", "Причина ненаработки" }, Names((TreeData)Hourly.Items[1]));
                // the running time is left out of the current values
                Assert.Equal(new[] { "Q1_под", "Q1_обр", "T1_под", "T1_обр" }, Names((TreeData)Cur.Items[0]));

                p.ReadCur(Cur);
                AssertCurrent(p, (TreeData)Cur.Items[0], new[] { 12.5, 1.5, 70.25, 40.5 });
                AssertCurrent(p, (TreeData)Cur.Items[1], new[] { 29.75, 1.25, 3.5, 7 });

                p.ReadCur(Timer);
                AssertDates(p, Timer, new[] { Now.AddTicks(-(Now.Ticks % TimeSpan.TicksPerSecond)), new DateTime(2012, 5, 17), new DateTime(2024, 2, 29) });

                p.ReadCur(Hourly);
                AssertArchive(p, (TreeData)Hourly.Items[0], Sub1, a => Hour.AddHours(-a), false);
                AssertArchive(p, (TreeData)Hourly.Items[1], Sub2, a => Hour.AddHours(-a), false);
            }
        }

        [Fact]
        public void Version4PollsDailyAndMonthlyArchives()
        {
            using (Poll p = Version4())
            {
                TreeData Dev = p.Add(PriborType.Elf, ProtocolType.USP1, 3);
                TreeData Daily = (TreeData)Dev.Items[2], Monthly = (TreeData)Dev.Items[3];
                p.ReadCur(Daily);
                AssertArchive(p, (TreeData)Daily.Items[0], Sub1, a => Now.Date.AddDays(-a), false);
                AssertArchive(p, (TreeData)Daily.Items[1], Sub2, a => Now.Date.AddDays(-a), false);
                p.ReadCur(Monthly);
                AssertArchive(p, (TreeData)Monthly.Items[0], Sub1, a => Now.Date.AddDays(-a), true);
                AssertArchive(p, (TreeData)Monthly.Items[1], Sub2, a => Now.Date.AddDays(-a), true);
            }
        }

        /// <summary>
        /// A version 4 meter that garbles its first answer to the survey of subsystem 2, both
        /// answers to the current values and both to the hourly archive of subsystem 1, and whose
        /// firmware and configuration dates are unset: the survey is asked again, no current value
        /// is stored, the failed archive read is not reported read, and the unset dates are not
        /// stored.
        /// </summary>
        [Fact]
        public void Version4GarbledAnswersAndUnsetDates()
        {
            using (Poll p = Version4("firmware = 12 0 0", "configured = 0 0 0", "garble = 2 149 9",
                "garble = 3 37", "garble = 3 37", "garble = 2 133 26", "garble = 2 133 26"))
            {
                TreeData Dev = p.Add(PriborType.Elf, ProtocolType.USP1, 3);
                TreeData Cur = (TreeData)Dev.Items[0], Hourly = (TreeData)Dev.Items[1], Timer = (TreeData)Dev.Items[4];
                Assert.Equal(new[] { "1-я Подсистема", "2-я Подсистема" }, Names(Hourly));
                Assert.Equal(new[] { "dT1", "Q2_под", "V2_под", "Причина ненаработки" }, Names((TreeData)Hourly.Items[1]));

                p.ReadCur(Cur);
                foreach (TreeData Sub in Cur.Items)
                    foreach (TreeData Leaf in Sub.Items)
                        Assert.Empty(p.Values(Leaf).Rows);

                p.ReadCur(Hourly);
                foreach (TreeData Leaf in ((TreeData)Hourly.Items[0]).Items)
                    Assert.Empty(p.Values(Leaf).Rows);
                AssertArchive(p, (TreeData)Hourly.Items[1], Sub2, a => Hour.AddHours(-a), false);
                foreach (object Mess in p.Main.LBMess.Items)
                    Assert.DoesNotContain("1-я Подсистема; Прочитано", Mess.ToString());

                p.ReadCur(Timer);
                Assert.Equal(0, p.Project.cTaskProc.MRead.Count);
                for (int i = 0; i < 3; i++)
                    Assert.Equal(i == 0 ? 1 : 0, p.Project.CBase.Execute("DData", new Parameter("ItemID", ((TreeData)Timer.Items[i]).DBCode)).Rows.Count);
            }
        }

        // version 3: one list of running time, Q1, T1 and T2 supply, V1 supply, reason of idle time
        static readonly byte[] Flat = { 0x0D, 0x00, 0x03, 0x23, 0x04, 0x0B };

        /// <summary>
        /// Version 3 hourly records carry hour, month and day (the year is taken as this one); the
        /// monthly archive's last record is the month in progress, which the driver leaves out.
        /// </summary>
        [Fact]
        public void Version3AddsAndPollsCurrentHourlyAndMonthlyArchives()
        {
            List<string> Data = new List<string> { "type = ElfUSP1", "address = 4", "serial = 9 8 7 6 5 4 3 2",
                "firmware = 2003-02-10", "clock = " + T(Now), "sub0 = 0D 00 03 23 04 0B",
                "current = 0 / 2700 12.5 70.25 60.5 3.75 2" };
            Dictionary<int, byte[]> Lists = new Dictionary<int, byte[]> { { 0, Flat } };
            Records(Data, "hour", a => Hour.AddHours(-a), Lists, 1);
            Records(Data, "month", a => Now.Date.AddDays(-a), Lists, 0);
            using (Poll p = new Poll(Data.ToArray()))
            {
                TreeData Dev = p.Add(PriborType.Elf, ProtocolType.USP1, 4);
                Assert.Equal("Эльф (98765432)", Dev.Name);
                Assert.Equal(new[] { "Мгновенные значения", "Почасовой архив", "Посуточный архив", "Помесячный архив", "Помесячный интегратор", "Таймер" }, Names(Dev));
                TreeData Cur = (TreeData)Dev.Items[0], Hourly = (TreeData)Dev.Items[1], Monthly = (TreeData)Dev.Items[3];
                string[] Leaves = { "Наработка_1", "Q1_под", "T1_под", "T2_под", "V1_под", "Причина ненаработки" };
                Assert.Equal(Leaves, Names(Cur));
                Assert.Equal(Leaves, Names(Hourly));
                Assert.Equal(new[] { "Время", "Версия ПО" }, Names((TreeData)Dev.Items[5]));

                p.ReadCur(Cur);
                AssertCurrent(p, Cur, new[] { 15, 12.5, 70.25, 60.5, 3.75, 2 });

                p.ReadCur(Hourly);
                AssertArchive(p, Hourly, Flat, a => Hour.AddHours(-a), false);
                p.ReadCur(Monthly);
                AssertArchive(p, Monthly, Flat, a => Now.Date.AddDays(-a), true);
            }
        }

        /// <summary>
        /// A version 3 meter that garbles its first answer to the daily archive's survey: the
        /// survey is asked again and the daily archive gets its entries.
        /// </summary>
        [Fact]
        public void Version3AsksAGarbledSurveyAgain()
        {
            using (Poll p = new Poll("type = ElfUSP1", "address = 4", "serial = 9 8 7 6 5 4 3 2",
                "firmware = 2003-02-10", "clock = " + T(Now), "sub0 = 0D 00 03 23 04 0B", "garble = 2 5 27"))
            {
                TreeData Dev = p.Add(PriborType.Elf, ProtocolType.USP1, 4);
                Assert.Equal(new[] { "Наработка_1", "Q1_под", "T1_под", "T2_под", "V1_под", "Причина ненаработки" }, Names((TreeData)Dev.Items[2]));
            }
        }
    }
}
