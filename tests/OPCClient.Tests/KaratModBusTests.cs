using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using DatabaseLib;
using WelviDex.TallaRen;
using WelviDex.TreeLogic;
using Xunit;

namespace OPCClient.Tests
{
    /// <summary>
    /// KARAT, KARAT-2001 and KARAT-M over the ModBus gateway (0x70/0x71): channels 00 (heat,
    /// channel 1), 11 (mass, channel 2) and 23 (temperature, channel 3); the hourly archive holds
    /// three records, oldest first, the newest in ring slot 1.
    /// </summary>
    public class KaratModBusTests
    {
        static readonly DateTime Hour = DateTime.Now.Date.AddHours(DateTime.Now.Hour);
        static readonly DateTime Clock = Hour.AddMinutes(42);
        static readonly string[] Names = { "Количество теплоты - канал 1", "Масса - канал 2", "Температура - канал 3" };

        static string T(DateTime t)
        {
            return t.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        static Poll Meter(string type, params string[] more)
        {
            List<string> Data = new List<string> { "type = " + type, "framing = modbus", "address = 3", "serial = 20011234", "clock = " + T(Clock),
                "channels = 00 11 23", "current = 12.5 340.25 71.5", "newest = 1" };
            for (int age = 2; age >= 0; age--)
                Data.Add("hourly = " + T(Hour.AddHours(-age)) + " | " + (10 + age / 10.0) + " " + (20 + age / 10.0) + " " + (30 + age / 10.0));
            Data.AddRange(more);
            return new Poll(Data.ToArray());
        }

        static TreeData Node(TreeData pData, params string[] Path)
        {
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

        static void AssertCurrent(Poll p, TreeData Cur)
        {
            double[] Vals = { 12.5, 340.25, 71.5 };
            for (int i = 0; i < 3; i++)
            {
                DataTable Tab = p.Values(Node(Cur, Names[i]));
                Assert.Equal(1, Tab.Rows.Count);
                Assert.Equal(Vals[i], Convert.ToDouble(Tab.Rows[0]["Value"]), 3);
            }
        }

        static void AssertHourly(Poll p, TreeData Arh)
        {
            for (int i = 0; i < 3; i++)
            {
                DataTable Tab = p.Values(Node(Arh, Names[i]));
                Assert.Equal(3, Tab.Rows.Count);
                for (int r = 0; r < 3; r++)
                {
                    Assert.Equal(Hour.AddHours(r - 2), Convert.ToDateTime(Tab.Rows[r]["Time"]));
                    Assert.Equal(10 * (i + 1) + (2 - r) / 10.0, Convert.ToDouble(Tab.Rows[r]["Value"]), 4);
                }
            }
        }

        static DateTime Date(Poll p, TreeData Leaf)
        {
            DataTable Tab = p.Project.CBase.Execute("DData", new Parameter("ItemID", Leaf.DBCode));
            Assert.Equal(1, Tab.Rows.Count);
            return Convert.ToDateTime(Tab.Rows[0]["Value"]);
        }

        [Fact]
        public void KaratReadsTreeCurrentHourlyAndClock()
        {
            using (Poll p = Meter("Karat"))
            {
                TreeData Dev = p.Add(PriborType.Karat, ProtocolType.ModBus, 3);
                Assert.Equal("КАРАТ (20011234)", Dev.Name);
                TreeData User = Node(Dev, "Пользовательские данные");
                p.ReadCur(Dev);
                AssertCurrent(p, Node(User, "Текущие данные"));
                AssertHourly(p, Node(User, "Почасовой архив"));
                Assert.Equal(Hour, Date(p, Node(Dev, "Таймер", "Астрономическое дата и время")));
            }
        }

        [Fact]
        public void Karat2001ReadsTreeCurrentHourlyAndTimers()
        {
            using (Poll p = Meter("Karat2001", "timers = 09 29 39", "version = 2025-06-01 10:00", "config = 2026-01-10 09:30"))
            {
                TreeData Dev = p.Add(PriborType.Karat2001, ProtocolType.ModBus, 3);
                Assert.Equal("КАРАТ 2001 (20011234)", Dev.Name);
                TreeData User = Node(Dev, "Пользовательские данные");
                TreeData Timer = Node(Dev, "Таймер");
                p.ReadCur(Dev);
                AssertCurrent(p, Node(User, "Текущие данные"));
                AssertHourly(p, Node(User, "Почасовой архив"));
                Assert.Equal(Hour, Date(p, Node(Timer, "Астрономическое дата и время")));
                Assert.Equal(new DateTime(2025, 6, 1, 10, 0, 0), Date(p, Node(Timer, "Версия ПО прибора")));
                Assert.Equal(new DateTime(2026, 1, 10, 9, 0, 0), Date(p, Node(Timer, "Дата и время изменения конфигурации прибора")));
            }
        }

        [Fact]
        public void KaratMReadsGroupsClockAndState()
        {
            using (Poll p = Meter("KaratM", "timers = 09 0F", "state = 5"))
            {
                TreeData Dev = p.Add(PriborType.KaratM, ProtocolType.ModBus, 3);
                Assert.Equal("КАРАТ-М (20011234)", Dev.Name);
                p.ReadCur(Dev);
                AssertCurrent(p, Node(Dev, "Текущие данные", "1-я  Подсистема"));
                AssertHourly(p, Node(Dev, "Почасовой архив", "1-я  Подсистема"));
                Assert.Equal(Hour, Date(p, Node(Dev, "Таймер", "Астрономическое дата и время")));
                DataTable State = p.Values(Node(Dev, "Таймер", "Состояние прибора"));
                Assert.Equal(1, State.Rows.Count);
                Assert.Equal(5.0, Convert.ToDouble(State.Rows[0]["Value"]));
            }
        }
    }
}
