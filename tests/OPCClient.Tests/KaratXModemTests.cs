using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using DatabaseLib;
using MeterStandIn;
using WelviDex.TallaRen;
using WelviDex.TreeLogic;
using Xunit;

using static OPCClient.Tests.Poll;

namespace OPCClient.Tests
{
    /// <summary>
    /// KARAT, KARAT-2001 and KARAT-M over XModem: channels 00 (heat, channel 1), 11 (mass, channel
    /// 2) and 23 (temperature, channel 3); each archive holds three records, oldest first, the
    /// newest in ring slot 1. The data and the checks serve KaratModBusTests too.
    /// </summary>
    public class KaratXModemTests
    {
        /// <summary>
        /// The start of the current hour; each hourly record and most expected times are dated from
        /// it.
        /// </summary>
        internal static readonly DateTime Hour = DateTime.Now.Date.AddHours(DateTime.Now.Hour);
        /// <summary>
        /// The meter clock is 42 minutes past the hour, so a test can tell a stored clock (Clock)
        /// from an hour-aligned value (Hour).
        /// </summary>
        internal static readonly DateTime Clock = Hour.AddMinutes(42);
        /// <summary>
        /// The three channel leaf names in channel order; index i goes with the values 10 * (i + 1)
        /// in the data.
        /// </summary>
        internal static readonly string[] Names = { "Количество теплоты - канал 1", "Масса - канал 2", "Температура - канал 3" };

        internal static string T(DateTime t)
        {
            // Minute precision with the invariant culture, for example "2026-01-10 09:30".
            return t.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The given lines (a key given there wins), then hourly values 10 * channel + age / 10 for
        /// the ages 2, 1, 0 hours.
        /// </summary>
        internal static string[] Data(string type, params string[] more)
        {
            // The caller's lines are put first, ahead of the defaults for the same keys.
            List<string> Data = new List<string>(more) { "type = " + type, "address = 3", "serial = 20011234", "clock = " + T(Clock),
                "channels = 00 11 23", "current = 12.5 340.25 71.5", "newest = 1" };
            // Age 2 gives the line "hourly = <Hour - 2 h> | 10.2 20.2 30.2"; ages are added oldest
            // first, so the newest record comes last.
            for (int age = 2; age >= 0; age--)
                Data.Add("hourly = " + T(Hour.AddHours(-age)) + " | " + (10 + age / 10.0) + " " + (20 + age / 10.0) + " " + (30 + age / 10.0));
            return Data.ToArray();
        }

        internal static Poll Meter(string type, params string[] more)
        {
            return new Poll(Data(type, more));
        }

        /// <summary>
        /// Points the device at a second meter that plays the data: the same meter, now with other
        /// channels or timers, so the reads of the tree's own get no answer.
        /// </summary>
        internal static StandIn Moved(TreeData Dev, string[] data)
        {
            StandIn Other = Poll.Play(data);
            // Only the port of the device's connection changes, so the tree built from the first
            // meter stays as it was.
            Dev.GetConnection().IPPort = Other.Port.ToString();
            return Other;
        }

        internal static TreeData Node(TreeData pData, params string[] Path)
        {
            // Each name goes one level down. If several children share a name the last one is
            // taken, and a missing name fails the test with its path step.
            foreach (string Name in Path)
            {
                TreeData Next = null;
                foreach (TreeData Child in pData.Items)
                    if (Child.Name == Name)
                        Next = Child;
                Assert.True(Next != null, "no " + Name + " under " + pData.Name);
                pData = Next;
            }
            return pData;
        }

        internal static void AssertCurrent(Poll p, TreeData Cur)
        {
            // These match the default "current = 12.5 340.25 71.5" line; each leaf must hold
            // exactly one row, compared to three decimals.
            double[] Vals = { 12.5, 340.25, 71.5 };
            for (int i = 0; i < 3; i++)
            {
                DataTable Tab = p.Values(Node(Cur, Names[i]));
                Assert.Equal(1, Tab.Rows.Count);
                Assert.Equal(Vals[i], Convert.ToDouble(Tab.Rows[0]["Value"]), 3);
            }
        }

        internal static void AssertHourly(Poll p, TreeData Arh)
        {
            // Each channel leaf must hold three rows, oldest first.
            for (int i = 0; i < 3; i++)
            {
                DataTable Tab = p.Values(Node(Arh, Names[i]));
                Assert.Equal(3, Tab.Rows.Count);
                for (int r = 0; r < 3; r++)
                {
                    Assert.Equal(Hour.AddHours(r - 2), Convert.ToDateTime(Tab.Rows[r]["Time"]));
                    // Row r is dated Hour + (r - 2) h and holds 10 * (i + 1) + (2 - r) / 10; for
                    // the mass leaf (i = 1), row 0 is 20.2 at Hour - 2 h.
                    Assert.Equal(10 * (i + 1) + (2 - r) / 10.0, Convert.ToDouble(Tab.Rows[r]["Value"]), 4);
                }
            }
        }

        internal static DateTime Date(Poll p, TreeData Leaf)
        {
            // Dates are read through "DData", and exactly one row must exist.
            DataTable Tab = p.Project.CBase.Execute("DData", new Parameter("ItemID", Leaf.DBCode));
            Assert.Equal(1, Tab.Rows.Count);
            return Convert.ToDateTime(Tab.Rows[0]["Value"]);
        }

        [Fact]
        public void Karat2001ReadsTreeCurrentHourlyAndTimers()
        {
            using (Poll p = Meter("Karat2001", "timers = 09 29 39", "version = 2025-06-01 10:00", "config = 2026-01-10 09:30"))
            {
                TreeData Dev = p.Add(PriborType.Karat2001, ProtocolType.XModem, 3);
                Assert.Equal("КАРАТ 2001 (20011234)", Dev.Name);
                TreeData User = Node(Dev, "Пользовательские данные");
                // The user branch holds only the current values and the hourly archive, in that
                // order.
                Assert.Equal(new[] { "Текущие данные", "Почасовой архив" }, Names(User));
                Assert.Equal(Names, Names(Node(User, "Почасовой архив")));
                TreeData Timer = Node(Dev, "Таймер");
                Assert.Equal(new[] { "Астрономическое дата и время", "Версия ПО прибора", "Дата и время изменения конфигурации прибора" }, Names(Timer));

                p.ReadCur(Dev);
                AssertCurrent(p, Node(User, "Текущие данные"));
                AssertHourly(p, Node(User, "Почасовой архив"));
                Assert.Equal(Clock, Date(p, Node(Timer, "Астрономическое дата и время")));
                Assert.Equal(new DateTime(2025, 6, 1, 10, 0, 0), Date(p, Node(Timer, "Версия ПО прибора")));
                // Over XModem the configuration time keeps its minutes, 09:30, as given in the
                // "config" line.
                Assert.Equal(new DateTime(2026, 1, 10, 9, 30, 0), Date(p, Node(Timer, "Дата и время изменения конфигурации прибора")));
            }
        }
        [Fact]
        public void KaratReadsTreeCurrentHourlyAndClock()
        {
            using (Poll p = Meter("Karat"))
            {
                TreeData Dev = p.Add(PriborType.Karat, ProtocolType.XModem, 3);
                Assert.Equal("КАРАТ (20011234)", Dev.Name);
                TreeData User = Node(Dev, "Пользовательские данные");
                Assert.Equal(new[] { "Текущие данные", "Почасовой архив" }, Names(User));
                TreeData Cur = Node(User, "Текущие данные");
                Assert.Equal(Names, Names(Cur));
                // A channel leaf in the current values has no children of its own.
                Assert.Empty(Node(Cur, Names[0]).Items);

                p.ReadCur(Dev);
                AssertCurrent(p, Cur);
                AssertHourly(p, Node(User, "Почасовой архив"));
                Assert.Equal(Clock, Date(p, Node(Dev, "Таймер", "Астрономическое дата и время")));
            }
        }

        /// <summary>
        /// A meter that can't be reached is not "another device".
        /// </summary>
        [Fact]
        public void StoppedMeterIsNotAnotherDevice()
        {
            using (Poll p = Meter("Karat"))
            {
                TreeData Dev = p.Add(PriborType.Karat, ProtocolType.XModem, 3);
                p.Meter.Stop();
                p.ReadCur(Dev);
                // Pending window messages are processed so that messages queued for the message
                // list reach LBMess before it is checked.
                System.Windows.Forms.Application.DoEvents();
                foreach (object Mess in p.Main.LBMess.Items)
                    Assert.DoesNotContain("Обнаружен другой прибор", Mess.ToString());
            }
        }

        /// <summary>
        /// The tree walk keeps a level of more than 20 children, and a branch whose child list
        /// keeps failing its CRC stops the configuration read (no device with a partial tree).
        /// </summary>
        [Fact]
        public void TreeKeepsLongListsAndStopsOnBadAnswers()
        {
            // The 21 channels make the level longer than 20 children, and every one must appear in
            // the tree.
            using (Poll p = new Poll("type = Karat", "address = 3", "serial = 20011234", "current = 0",
                "channels = 00 01 02 03 04 05 06 07 10 11 12 13 14 15 16 17 20 21 22 23 24"))
            {
                TreeData Dev = p.Add(PriborType.Karat, ProtocolType.XModem, 3);
                Assert.NotNull(Dev);
                Assert.Equal(21, Node(Dev, "Пользовательские данные", "Текущие данные").Items.Count);
            }
            // With "noise = 1A", Add must return null for both types rather than a device with a
            // partial tree.
            foreach (PriborType Type in new[] { PriborType.Karat, PriborType.Karat2001 })
                using (Poll p = Meter(Type.ToString(), "noise = 1A"))
                    Assert.Null(p.Add(Type, ProtocolType.XModem, 3));
        }

        /// <summary>
        /// Archive values that get no answer (the date ring still answers) store nothing.
        /// </summary>
        [Fact]
        public void UnansweredArchiveStoresNothing()
        {
            foreach (PriborType Type in new[] { PriborType.Karat, PriborType.Karat2001 })
                using (Poll p = Meter(Type.ToString()))
                {
                    TreeData Dev = p.Add(Type, ProtocolType.XModem, 3);
                    TreeData Heat = Node(Dev, "Пользовательские данные", "Почасовой архив", Names[0]);
                    // The second meter offers only channel 01, so reads of the heat channel (00)
                    // in the archive get no answer.
                    StandIn Other = Moved(Dev, Data(Type.ToString(), "channels = 01"));
                    try
                    {
                        p.ReadCur(Heat);
                        Assert.Equal(0, p.Values(Heat).Rows.Count);
                    }
                    finally
                    {
                        Other.Stop();
                    }
                }
        }

        [Fact]
        public void KaratMReadsRegroupedTreeGroupsAndClock()
        {
            using (Poll p = Meter("KaratM"))
            {
                TreeData Dev = p.Add(PriborType.KaratM, ProtocolType.XModem, 3);
                Assert.Equal("КАРАТ-М (20011234)", Dev.Name);
                // KARAT-M's tree is regrouped: the timer and the two data branches sit directly
                // under the device, with a subsystem level beneath them.
                Assert.Equal(new[] { "Таймер", "Текущие данные", "Почасовой архив" }, Names(Dev));
                TreeData Cur = Node(Dev, "Текущие данные", "1-я  Подсистема");
                Assert.Equal(Names, Names(Cur));

                p.ReadCur(Dev);
                AssertCurrent(p, Cur);
                AssertHourly(p, Node(Dev, "Почасовой архив", "1-я  Подсистема"));
                // Unlike KARAT and KARAT-2001 over XModem, the stored KARAT-M clock is expected at
                // the start of the hour, not at Clock.
                Assert.Equal(Hour, Date(p, Node(Dev, "Таймер", "Астрономическое дата и время")));
            }
        }

        /// <summary>
        /// A KARAT-M that answers its current values with no data: no values are made of it, and
        /// the archive is still read.
        /// </summary>
        [Fact]
        public void KaratMEmptyCurrentAnswerStoresNothing()
        {
            // The "refuse = current" line makes the current-value answer carry no data, while the
            // archive still answers.
            using (Poll p = Meter("KaratM", "refuse = current"))
            {
                TreeData Dev = p.Add(PriborType.KaratM, ProtocolType.XModem, 3);
                p.ReadCur(Dev);
                foreach (string Name in Names)
                    Assert.Empty(p.Values(Node(Dev, "Текущие данные", "1-я  Подсистема", Name)).Rows);
                AssertHourly(p, Node(Dev, "Почасовой архив", "1-я  Подсистема"));
            }
        }

        /// <summary>
        /// KARAT and KARAT-2001 alarm rings: 3 bytes a record, a two-byte count shown as count / 60
        /// and an error count, dated by the archive's date ring.
        /// </summary>
        [Fact]
        public void AlarmRingsGiveHoursAndErrors()
        {
            string[] Alarm = new string[3];
            for (int age = 2; age >= 0; age--)
                Alarm[2 - age] = " = " + T(Hour.Date.AddDays(-age)) + " | " + (600 * age + 60) + "/" + age + " 120/0 3600/9";
            foreach (PriborType Type in new[] { PriborType.Karat, PriborType.Karat2001 })
                using (Poll p = Meter(Type.ToString(), "daily alarm" + Alarm[0], "daily alarm" + Alarm[1], "daily alarm" + Alarm[2]))
                {
                    TreeData Dev = p.Add(Type, ProtocolType.XModem, 3);
                    TreeData Arh = Node(Dev, "Пользовательские данные", "Посуточный аварийный архив");
                    p.ReadCur(Arh);
                    TreeData Heat = Node(Arh, Names[0]);
                    DataTable Hours = p.Values(Node(Heat, "Наработка")), Errors = p.Values(Node(Heat, "Код ошибки"));
                    Assert.Equal(3, Hours.Rows.Count);
                    Assert.Equal(3, Errors.Rows.Count);
                    for (int r = 0; r < 3; r++)
                    {
                        Assert.Equal(Hour.Date.AddDays(r - 2), Convert.ToDateTime(Hours.Rows[r]["Time"]));
                        // The two-byte count is divided by 60: (600 * 2 + 60) / 60 = 21 for row 0.
                        Assert.Equal((600 * (2 - r) + 60) / 60.0, Convert.ToDouble(Hours.Rows[r]["Value"]), 4);
                        Assert.Equal(2 - r, Convert.ToDouble(Errors.Rows[r]["Value"]));
                    }
                    // The temperature channel's 3600 gives 60 hours, with error 9.
                    Assert.Equal(60.0, Convert.ToDouble(p.Values(Node(Arh, Names[2], "Наработка")).Rows[0]["Value"]), 4);
                    Assert.Equal(9.0, Convert.ToDouble(p.Values(Node(Arh, Names[2], "Код ошибки")).Rows[0]["Value"]));
                }
        }

        /// <summary>
        /// KARAT-M alarm records: a 7-byte header, then per channel a two-byte time in 1/1800 h, a
        /// unit byte and a value, kept under the channel's three children. A record without a date
        /// after the oldest is skipped.
        /// </summary>
        [Fact]
        public void KaratMAlarmRecordsGiveTimeUnitAndValue()
        {
            List<string> More = new List<string>();
            for (int age = 2; age >= 0; age--)
            {
                // Age 1 gives heat "2700/1/5.25", which is expected as 2700 / 1800 = 1.5 hours,
                // unit 1 and value 5.25. The temperature field "3600/7/1.5" gives 2 hours and unit
                // 7.
                More.Add("hourly alarm = " + T(Hour.AddHours(-age)) + " | " + (1800 * age + 900) + "/" + age + "/" + (5 + age / 4.0) + " 0/0/0 3600/7/1.5");
                if (age == 2)
                    More.Add("hourly alarm = 0000-00-00 00:00 | 1/1/1 1/1/1 1/1/1");
            }
            using (Poll p = Meter("KaratM", More.ToArray()))
            {
                TreeData Dev = p.Add(PriborType.KaratM, ProtocolType.XModem, 3);
                TreeData Arh = Node(Dev, "Почасовой аварийный архив", "1-я  Подсистема");
                p.ReadCur(Arh);
                TreeData Heat = Node(Arh, Names[0]);
                Assert.Equal(new[] { "Наработка", "Код ошибки", "Значение" }, Names(Heat));
                DataTable Time = p.Values(Node(Heat, "Наработка")), Unit = p.Values(Node(Heat, "Код ошибки")), Val = p.Values(Node(Heat, "Значение"));
                // Only the three dated records are stored; the undated one adds no row.
                Assert.Equal(3, Time.Rows.Count);
                for (int r = 0; r < 3; r++)
                {
                    int age = 2 - r;
                    Assert.Equal(Hour.AddHours(-age), Convert.ToDateTime(Time.Rows[r]["Time"]));
                    Assert.Equal(age + 0.5, Convert.ToDouble(Time.Rows[r]["Value"]), 4);
                    // The unit byte is stored under the "Код ошибки" leaf.
                    Assert.Equal(age, Convert.ToDouble(Unit.Rows[r]["Value"]));
                    Assert.Equal(5 + age / 4.0, Convert.ToDouble(Val.Rows[r]["Value"]), 4);
                }
                Assert.Equal(2.0, Convert.ToDouble(p.Values(Node(Arh, Names[2], "Наработка")).Rows[0]["Value"]), 4);
                Assert.Equal(7.0, Convert.ToDouble(p.Values(Node(Arh, Names[2], "Код ошибки")).Rows[0]["Value"]));
            }
        }
    }
}
