using System;
using System.Collections.Generic;
using System.Data;
using DatabaseLib;
using MeterStandIn;
using WelviDex.TallaRen;
using WelviDex.TreeLogic;
using Xunit;
using static OPCClient.Tests.KaratXModemTests;

namespace OPCClient.Tests
{
    /// <summary>
    /// KARAT, KARAT-2001 and KARAT-M over the ModBus gateway (0x70/0x71): channels 00 (heat,
    /// channel 1), 11 (mass, channel 2) and 23 (temperature, channel 3); the hourly archive holds
    /// three records, oldest first, the newest in ring slot 1 (the data and checks of KaratXModemTests).
    /// </summary>
    public class KaratModBusTests
    {
        /// <summary>
        /// The XModem tests' data file, framed for ModBus.
        /// </summary>
        static Poll Meter(string type, params string[] more)
        {
            return new Poll(Data(type, more));
        }

        static string[] Data(string type, params string[] more)
        {
            List<string> Data = new List<string> { "framing = modbus" };
            Data.AddRange(more);
            return KaratXModemTests.Data(type, Data.ToArray());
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

        /// <summary>
        /// A meter (one channel) whose reads of the tree's channel and clock get the gateway's
        /// error answer: the poll ends and nothing is stored for them (KARAT's archive and clock,
        /// KARAT-2001's archive and current value were stored from the failed answer, or threw).
        /// </summary>
        [Fact]
        public void UnansweredReadsStoreNothing()
        {
            foreach (PriborType Type in new[] { PriborType.Karat, PriborType.Karat2001 })
                using (Poll p = Meter(Type.ToString(), "channels = 00", "current = 12.5"))
                {
                    TreeData Dev = p.Add(Type, ProtocolType.ModBus, 3);
                    TreeData User = Node(Dev, "Пользовательские данные");
                    TreeData Clock = Node(Dev, "Таймер", "Астрономическое дата и время");
                    StandIn Moved = KaratXModemTests.Moved(Dev, Data(Type.ToString(), "channels = 01", "timers = 0F"));
                    try
                    {
                        p.ReadCur(Dev);
                        Assert.Equal(0, p.Project.cTaskProc.MRead.Count);
                        Assert.Equal(0, p.Values(Node(User, "Почасовой архив", Names[0])).Rows.Count);
                        Assert.Equal(0, p.Values(Node(User, "Текущие данные", Names[0])).Rows.Count);
                        Assert.Equal(0, p.Project.CBase.Execute("DData", new Parameter("ItemID", Clock.DBCode)).Rows.Count);
                    }
                    finally
                    {
                        Moved.Stop();
                    }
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

        /// <summary>
        /// A KARAT-M whose gateway refuses the current values and the clock: nothing is made of the
        /// failed answers, and the poll ends.
        /// </summary>
        [Fact]
        public void KaratMRefusedRequestsStoreNothing()
        {
            using (Poll p = Meter("KaratM", "timers = 09", "refuse = 42 02 C8 09", "refuse = 4A 02 18 09"))
            {
                TreeData Dev = p.Add(PriborType.KaratM, ProtocolType.ModBus, 3);
                p.ReadCur(Dev);
                Assert.Equal(0, p.Project.cTaskProc.MRead.Count);
                foreach (string Name in Names)
                    Assert.Empty(p.Values(Node(Dev, "Текущие данные", "1-я  Подсистема", Name)).Rows);
                Assert.Empty(p.Project.CBase.Execute("DData", new Parameter("ItemID", Node(Dev, "Таймер", "Астрономическое дата и время").DBCode)).Rows);
                AssertHourly(p, Node(Dev, "Почасовой архив", "1-я  Подсистема"));
            }
        }
    }
}
